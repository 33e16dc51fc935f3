/*
 * Lists dither choices: none, TPDF, or TPDF with noise shaping; None is the default.
 */
namespace QuaneVo.Core.Models;

public enum DitherMode
{
    None,
    Tpdf,
    TpdfNoiseShaped,
}
