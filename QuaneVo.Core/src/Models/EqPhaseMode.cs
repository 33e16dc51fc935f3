/*
 * Lists EQ phase modes; minimum phase is numbered zero, so it is the default.
 */
namespace QuaneVo.Core.Models;

public enum EqPhaseMode
{
    MinimumPhase = 0,
    LinearPhase = 1,
}
