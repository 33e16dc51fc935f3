/*
 * Lists quality control outcomes: pass, warning or fail, with Pass as the default.
 */
namespace QuaneVo.Core.QualityControl;

public enum QcStatus
{
    Pass,
    Warning,
    Fail
}
