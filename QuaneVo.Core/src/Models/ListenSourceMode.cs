/*
 * Lists the playback sources: the master, the original track or the reference.
 */
namespace QuaneVo.Core.Models;

public enum ListenSourceMode
{
    Master,
    Original,
    Reference,
}
