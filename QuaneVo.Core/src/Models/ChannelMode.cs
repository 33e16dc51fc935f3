/*
 * Lists channel views: full stereo, mid, side, left alone or right alone.
 */
namespace QuaneVo.Core.Models;

public enum ChannelMode
{
    Stereo,
    Mid,
    Side,
    Left,
    Right,
}
