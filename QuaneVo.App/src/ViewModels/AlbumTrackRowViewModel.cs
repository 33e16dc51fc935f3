/*
 * Holds one editable album track row, filled in from a file path, and turns it into an
 * AlbumTrackSpec.
 */
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using QuaneVo.Core.Album;

namespace QuaneVo.App.ViewModels;

public sealed partial class AlbumTrackRowViewModel : ObservableObject
{
    [ObservableProperty]
    private int _trackNumber;

    [ObservableProperty]
    private string _title = string.Empty;

    [ObservableProperty]
    private string _isrc = string.Empty;

    [ObservableProperty]
    private double _loudnessOffsetDb;

    [ObservableProperty]
    private double _fadeInMs;

    [ObservableProperty]
    private double _fadeOutMs;

    [ObservableProperty]
    private double _postGapSilenceMs = 1500;

    [ObservableProperty]
    private string _statusText = "En attente";

    [ObservableProperty]
    private string _measuredSummary = "-";

    public AlbumTrackRowViewModel(int trackNumber, string filePath, string? pendingStatus = null)
    {
        TrackNumber = trackNumber;
        FilePath = filePath;
        FileName = Path.GetFileName(filePath);
        // The title starts as the file name without its extension, so "intro.wav" gives "intro".
        Title = Path.GetFileNameWithoutExtension(filePath);
        if (!string.IsNullOrWhiteSpace(pendingStatus))
        {
            // This sets the field rather than the property, so no change notification is raised
            // during construction.
            _statusText = pendingStatus;
        }
    }

    public string FilePath { get; }

    public string FileName { get; }

    /// <summary>
    /// The badge is two digits in the invariant culture: 3 gives "03" and 12 stays "12".
    /// </summary>
    public string TrackBadge => TrackNumber.ToString("D2", CultureInfo.InvariantCulture);

    /// <summary>
    /// TrackBadge is computed, so it must be announced whenever TrackNumber changes, or bound views
    /// keep showing the old badge.
    /// </summary>
    partial void OnTrackNumberChanged(int value) =>
        OnPropertyChanged(nameof(TrackBadge));

    /// <summary>
    /// Only the path and the editable values are copied. StatusText, MeasuredSummary and FileName
    /// stay in the row.
    /// </summary>
    public AlbumTrackSpec ToSpec() => new()
    {
        TrackNumber = TrackNumber,
        FilePath = FilePath,
        Title = Title,
        Isrc = Isrc,
        LoudnessOffsetDb = LoudnessOffsetDb,
        FadeInMs = FadeInMs,
        FadeOutMs = FadeOutMs,
        PostGapSilenceMs = PostGapSilenceMs,
    };
}
