/*
 * Lists limiter styles; Transparent comes first, so it is the default.
 */
namespace QuaneVo.Core.Models;

public enum LimiterStyle
{
    Transparent,
    Punchy,
    Dynamic,
    ModernLoud,
}
