/*
 * One entry of an album tracklist: the source file, its number, title and ISRC, its loudness
 * offset from the album target and its fades and trailing silence.
 */
namespace QuaneVo.Core.Album;

public sealed class AlbumTrackSpec
{
    /// <summary>Zero or below means "use the list position".</summary>
    public int TrackNumber { get; set; }
    public string FilePath { get; set; } = string.Empty;
    /// <summary>Blank means "use the file name".</summary>
    public string? Title { get; set; }
    public string? Isrc { get; set; }
    public double LoudnessOffsetDb { get; set; }
    public double FadeInMs { get; set; }
    public double FadeOutMs { get; set; }
    public double PostGapSilenceMs { get; set; }
}
