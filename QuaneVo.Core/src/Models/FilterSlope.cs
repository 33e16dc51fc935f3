/*
 * Lists filter slopes from 12 to 48 dB, numbered 0 to 3.
 */
namespace QuaneVo.Core.Models;

public enum FilterSlope
{
    Db12 = 0,
    Db24 = 1,
    Db36 = 2,
    Db48 = 3,
}
