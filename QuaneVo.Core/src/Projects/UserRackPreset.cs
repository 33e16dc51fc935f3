/*
 * A user-saved rack preset. Each new instance gets a fresh 32-character hex Id and creation time,
 * which deserialization overwrites when the JSON supplies them.
 */
using QuaneVo.Core.Models;

namespace QuaneVo.Core.Projects;

public sealed class UserRackPreset
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Custom Preset";
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public string PresetId { get; set; } = "spotify_standard";
    public string GenreId { get; set; } = "rock_grunge";
    public string CharacterId { get; set; } = "balanced";
    public MasteringParams Params { get; set; } = new();
}
