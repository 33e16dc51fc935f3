/*
 * An audio output device as the engine lists it: its name and whether it is the system default.
 */
namespace QuaneVo.Core.Models;

public sealed class AudioOutputDevice
{
    public string Name { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
}
