/*
 * Lists codec simulations for lossy streaming; Off comes first, so it is the default.
 */
namespace QuaneVo.Core.Models;

public enum CodecSimulationMode
{
    Off,
    SpotifyOgg160,
    SpotifyOgg320,
    AppleAac256,
    YouTubeOpus128,
    Mp3_128,
}
