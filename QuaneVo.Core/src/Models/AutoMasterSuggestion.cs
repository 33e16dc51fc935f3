/*
 * Results of automatic mastering and of reference matching. Each carries a ready MasteringParams
 * and free-text notes about the choices made.
 */
namespace QuaneVo.Core.Models;

public sealed class AutoMasterSuggestion
{
    public string PresetId { get; set; } = string.Empty;
    public string GenreId { get; set; } = string.Empty;
    public string CharacterId { get; set; } = "balanced";
    public MasteringParams Params { get; set; } = new();
    public double AppliedDriveDb { get; set; }
    public List<string> Notes { get; set; } = new();
}

public sealed class ReferenceMatchSuggestion
{
    /// <summary>
    /// Without a measured reference, the reference loudness defaults to -14 LUFS.
    /// </summary>
    public double ReferenceLufs { get; set; } = -14.0;
    public double TargetLufsDeltaDb { get; set; }
    public MasteringParams Params { get; set; } = new();
    public List<string> Notes { get; set; } = new();
}
