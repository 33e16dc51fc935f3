/*
 * Lists saturation types: tape, tube or soft clip, with Tape as the default.
 */
namespace QuaneVo.Core.Models;

public enum SaturationMode
{
    Tape,
    Tube,
    SoftClip,
}
