/*
 * Holds the album mastering queue and its album-wide settings, and hands them to AlbumBatchService
 * to export every track in one run. Files added through AddAudioFiles become numbered rows, and
 * the commands remove, reorder, clear or fill ISRCs on them while no export runs. ExportAlbumAsync
 * turns the rows and settings into specs and options, waits on the service, then writes each
 * result back to the row at the same position. IsExporting blocks every edit while an export runs,
 * and the injected busy callbacks mark the rest of the app busy for the same span. Language
 * changes replace default texts only while the user has not changed them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuaneVo.Core.Album;
using QuaneVo.Core.Licensing;
using QuaneVo.Core.Localization;
using QuaneVo.Core.Models;

namespace QuaneVo.App.ViewModels;

/// <summary>
/// ViewModel pour le mastering d'Album & EP multi-pistes avec :
/// - Homogénéisation toutes pistes au même LUFS cible (ex: -14.0 LUFS)
/// - Métadonnées : Titre, Artiste, Année, ISRC pour chaque piste
/// - Export groupé avec ALBUM_QC_REPORT.md & album_manifest.json
/// </summary>
public sealed partial class AlbumBatchViewModel : ObservableObject
{
    private readonly AlbumBatchService? _batchService;
    private readonly Func<MasteringParams> _getBaseRack;
    private readonly Action<string> _setGlobalStatus;
    private readonly ILocalizationService? _localization;
    private readonly Action<bool>? _setGlobalBusy;
    private readonly Func<Task>? _restoreConsoleEngineAsync;
    private readonly Func<ProFeature, bool>? _tryCheckProFeature;
    private readonly Func<bool>? _isGlobalBusy;
    /// <summary>
    /// Holds the default title last applied, so a language switch can tell whether the user has
    /// typed their own title.
    /// </summary>
    private string _lastDefaultAlbumTitle = "Mon Album Masterisé";
    /// <summary>
    /// Holds the default hint last applied, so a language switch only swaps a hint the user has not
    /// replaced.
    /// </summary>
    private string _lastDefaultProgressHint = string.Empty;

    public ObservableCollection<AlbumTrackRowViewModel> Tracks { get; } =
        new ObservableCollection<AlbumTrackRowViewModel>();

    public IReadOnlyList<ExportFormat> ExportFormats { get; } = Enum.GetValues<ExportFormat>();
    public IReadOnlyList<BitDepth> BitDepthOptions { get; } = Enum.GetValues<BitDepth>();
    public IReadOnlyList<DitherMode> DitherModes { get; } = Enum.GetValues<DitherMode>();
    /// <summary>
    /// These strings must match the switch in ExportAlbumAsync exactly; any other entry, such as
    /// "Native", maps to a null sample rate.
    /// </summary>
    public IReadOnlyList<string> SampleRateOptions { get; } = ["44100 Hz", "48000 Hz", "88200 Hz", "96000 Hz", "Native"];

    [ObservableProperty]
    private AlbumTrackRowViewModel? _selectedTrack;

    [ObservableProperty]
    private string _albumTitle = "Mon Album Masterisé";

    [ObservableProperty]
    private string _artist = string.Empty;

    [ObservableProperty]
    private string _year = DateTime.Now.Year.ToString(System.Globalization.CultureInfo.InvariantCulture);

    [ObservableProperty]
    private double _baseTargetLufs = -14.0;

    [ObservableProperty]
    private double _ceilingDbtp = -1.0;

    [ObservableProperty]
    private ExportFormat _exportFormat;

    [ObservableProperty]
    private BitDepth _exportBitDepth = BitDepth.Pcm24;

    [ObservableProperty]
    private DitherMode _ditherMode = DitherMode.Tpdf;

    [ObservableProperty]
    private string _selectedSampleRateOption = "44100 Hz";

    [ObservableProperty]
    private bool _isExporting;

    [ObservableProperty]
    private string _progressText = "Ajoutez les pistes de votre EP ou Album (.wav, .flac, .mp3) pour homogénéiser le loudness et embarquer les métadonnées ISRC / BWF.";

    public AlbumBatchViewModel(
        AlbumBatchService? batchService,
        Func<MasteringParams> getBaseRack,
        Action<string> setGlobalStatus,
        ILocalizationService? localization = null,
        Action<bool>? setGlobalBusy = null,
        Func<Task>? restoreConsoleEngineAsync = null,
        Func<ProFeature, bool>? tryCheckProFeature = null,
        Func<bool>? isGlobalBusy = null)
    {
        _batchService = batchService;
        _getBaseRack = getBaseRack;
        _setGlobalStatus = setGlobalStatus;
        _localization = localization;
        _setGlobalBusy = setGlobalBusy;
        _restoreConsoleEngineAsync = restoreConsoleEngineAsync;
        _tryCheckProFeature = tryCheckProFeature;
        _isGlobalBusy = isGlobalBusy;

        // Writing the backing fields here sets the localized defaults without raising change
        // notifications during construction.
        if (_localization is not null)
        {
            _lastDefaultAlbumTitle = _localization.GetString("Album.DefaultTitle");
            _lastDefaultProgressHint = _localization.GetString("Album.ProgressHint");
            _albumTitle = _lastDefaultAlbumTitle;
            _progressText = _lastDefaultProgressHint;
            _localization.LanguageChanged += OnLanguageChanged;
        }
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        if (_localization is null)
        {
            return;
        }
        var newDefaultTitle = _localization.GetString("Album.DefaultTitle");
        // An ordinal match with the old default means the title was never edited, so it follows
        // the new language; a typed title is kept.
        if (string.Equals(AlbumTitle, _lastDefaultAlbumTitle, StringComparison.Ordinal))
        {
            AlbumTitle = newDefaultTitle;
        }

        _lastDefaultAlbumTitle = newDefaultTitle;

        var newHint = _localization.GetString("Album.ProgressHint");
        // With tracks queued, ProgressText shows counts or results, so it is never replaced by the
        // hint.
        if (Tracks.Count == 0)
        {
            if (string.Equals(ProgressText, _lastDefaultProgressHint, StringComparison.Ordinal) ||
                string.IsNullOrWhiteSpace(ProgressText))
            {
                ProgressText = newHint;
            }
        }

        // Always updated, so the next switch compares against this language's default and not an
        // older one.
        _lastDefaultProgressHint = newHint;
    }
    
    /// <summary>
    /// These derived flags do not notify on their own; the partial change hooks below and the queue
    /// methods raise their notifications by hand.
    /// </summary>
    public bool HasTracks => Tracks.Count > 0;
    public bool HasSelectedTrack => SelectedTrack is not null;
    public bool CanEditQueue => !IsExporting;
    public bool CanExportAlbum => HasTracks && !IsExporting;
    public bool CanEditSelectedTrack => HasSelectedTrack && !IsExporting;

    partial void OnSelectedTrackChanged(AlbumTrackRowViewModel? value)
    {
        OnPropertyChanged(nameof(HasSelectedTrack));
        OnPropertyChanged(nameof(CanEditSelectedTrack));
    }

    partial void OnIsExportingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanEditQueue));
        OnPropertyChanged(nameof(CanExportAlbum));
        OnPropertyChanged(nameof(CanEditSelectedTrack));
    }

    /// <summary>
    /// Returns the localized string, or the fallback when no localization service was given.
    /// </summary>
    private string T(string key, string fallback) => _localization?.GetString(key) ?? fallback;
    private string Tf(string key, string fallbackFmt, params object[] args)
    {
        if (_localization is null)
        {
            return string.Format(System.Globalization.CultureInfo.CurrentCulture, fallbackFmt, args);
        }

        // With a service, the key's localized format is used and fallbackFmt is ignored.
        return _localization.Format(key, args);
    }

    public void AddAudioFiles(IEnumerable<string> filePaths)
    {
        // Adding is refused during export because rows are matched to results by position.
        if (IsExporting)
        {
            return;
        }
        var added = 0;
        var pendingStatus = T("Album.StatusPending", "En attente");
        foreach (var path in filePaths)
        {
            // Blank paths and paths with no file on disk are skipped without a message.
            if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
            {
                continue;
            }

            // Éviter doublons
            if (Tracks.Any(t => string.Equals(t.FilePath, path, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            var row = new AlbumTrackRowViewModel(Tracks.Count + 1, path, pendingStatus);
            Tracks.Add(row);
            // Selects the first added row only when nothing is selected yet.
            SelectedTrack ??= row;
            added++;
        }

        // Renumbers the whole queue, so the row numbers always run 1..Count in display order.
        ReindexTracks();
        OnPropertyChanged(nameof(HasTracks));
        OnPropertyChanged(nameof(CanExportAlbum));

        // If every path was skipped, the earlier message stays.
        if (added > 0)
        {
            ProgressText = Tf("Album.ProgressCount", "{0} piste(s) dans la file d'album - prêt pour le mastering homogénéisé ({1:F1} LUFS).", Tracks.Count, BaseTargetLufs);
        }
    }

    [RelayCommand]
    private void RemoveSelectedTrack()
    {
        if (IsExporting || SelectedTrack is null)
        {
            return;
        }

        var index = Tracks.IndexOf(SelectedTrack);
        if (index < 0)
        {
            return;
        }

        Tracks.RemoveAt(index);
        ReindexTracks();
        // Selects the previous row: removing index 2 of 3 selects index 1, and removing index 0
        // clamps −1 to 0, which selects the new first row.
        SelectedTrack = Tracks.Count > 0 ? Tracks[Math.Clamp(index - 1, 0, Tracks.Count - 1)] : null;
        OnPropertyChanged(nameof(HasTracks));
        OnPropertyChanged(nameof(CanExportAlbum));
    }

    [RelayCommand]
    private void MoveSelectedUp()
    {
        if (IsExporting || SelectedTrack is null)
        {
            return;
        }

        var index = Tracks.IndexOf(SelectedTrack);
        // An index of 0 is already first, and −1 means the selection is not in the queue.
        if (index <= 0)
        {
            return;
        }

        // The list view drops its selection when a row moves, so the moved row is selected again.
        var row = SelectedTrack;
        Tracks.Move(index, index - 1);
        SelectedTrack = row;
        ReindexTracks();
    }

    [RelayCommand]
    private void MoveSelectedDown()
    {
        if (IsExporting || SelectedTrack is null)
        {
            return;
        }

        var index = Tracks.IndexOf(SelectedTrack);
        // Stops at the last index, Count − 1, and also when the selection is not in the queue.
        if (index < 0 || index >= Tracks.Count - 1)
        {
            return;
        }

        // The list view drops its selection when a row moves, so the moved row is selected again.
        var row = SelectedTrack;
        Tracks.Move(index, index + 1);
        SelectedTrack = row;
        ReindexTracks();
    }

    [RelayCommand]
    private void AutoAssignIsrc()
    {
        if (IsExporting)
        {
            return;
        }
        var yearStr = (Year ?? string.Empty).Trim();
        // Takes the last two characters of Year; a Year shorter than two characters uses the fixed
        // suffix.
        var suffix = yearStr.Length >= 2 ? yearStr[^2..] : "26"; // Code enregistrement (2 derniers chiffres)
        
        for (int i = 0; i < Tracks.Count; i++)
        {
            // Ne générer que si l'ISRC est vide
            if (string.IsNullOrWhiteSpace(Tracks[i].Isrc))
            {
                // Structure standard ISO 3901 FR: Country(2) + Registrant(3) + Year(2) + Rec(5)
                Tracks[i].Isrc = $"FRSM1{suffix}{(i + 1):D5}"; // "FRSM1" + "26" + "00001" (12 chars)
            }
        }

        ProgressText = T("Album.IsrcFilled", "Codes ISRC séquentiels pré-remplis (modifiables par piste avant export).");
    }

    [RelayCommand]
    private void ClearQueue()
    {
        if (IsExporting)
        {
            return;
        }
        Tracks.Clear();
        SelectedTrack = null;
        OnPropertyChanged(nameof(HasTracks));
        OnPropertyChanged(nameof(CanExportAlbum));
        ProgressText = T("Album.QueueCleared", "File d'album vidée.");
    }

    /// <summary>
    /// Lance l'export groupé de l'album (homogénéisation + métadonnées + ALBUM_QC_REPORT.md).
    /// </summary>
    public async Task ExportAlbumAsync(string outputDirectory)
    {
        // Also returns when another part of the app reports busy, so two heavy jobs never overlap.
        if (IsExporting ||
            (_isGlobalBusy?.Invoke() ?? false) ||
            _batchService is null ||
            Tracks.Count == 0 ||
            string.IsNullOrWhiteSpace(outputDirectory))
        {
            return;
        }
        // Licensing: batch export
        if (_tryCheckProFeature is not null && !_tryCheckProFeature(ProFeature.AlbumBatchExport))
        {
            return;
        }
        // Set before the try so the finally block always clears it, whether the export succeeds or
        // fails.
        IsExporting = true;
        _setGlobalBusy?.Invoke(true);

        try
        {
            // Example: "48000 Hz" gives 48000u, and "Native" or any text not in the list gives
            // null.
            uint? sampleRate = SelectedSampleRateOption switch
            {
                "44100 Hz" => 44100u,
                "48000 Hz" => 48000u,
                "88200 Hz" => 88200u,
                "96000 Hz" => 96000u,
                _ => null
            };

            var options = new AlbumExportOptions(
                OutputDirectory: outputDirectory,
                AlbumTitle: string.IsNullOrWhiteSpace(AlbumTitle) ? "Album_Master" : AlbumTitle.Trim(),
                Artist: Artist.Trim(),
                Year: Year.Trim(),
                BaseTargetLufs: BaseTargetLufs,
                CeilingDbtp: CeilingDbtp,
                TargetSampleRate: sampleRate,
                ExportFormat: ExportFormat,
                BitDepth: ExportBitDepth,
                DitherMode: DitherMode);

            // The specs are taken in queue order, so the results can be mapped back by index.
            var specs = Tracks.Select(t => t.ToSpec()).ToList();
            // Progress<T> sends callbacks to the synchronization context captured here, so
            // ProgressText is set on the thread that built this object.
            var progress = new Progress<(int Current, int Total, string Name)>(p =>
            {
				// Shows Current + 1 capped at Total: Current 2 of 3 shows "3/3", and Current 3 of
				// 3 also stays "3/3".
				ProgressText = Tf("Album.ProgressTrack", "Mastering piste {0}/{1} : {2}...", Math.Min(p.Current + 1, p.Total), p.Total, p.Name);
            });

            // The base rack is read once, when the export starts.
            var report = await _batchService.ExportAlbumAsync(specs, _getBaseRack(), options, progress);

            // Mise à jour des statuts de chaque ligne
            var reviewLabel = T("Album.StatusReview", "À VÉRIFIER");
            // Pairs results and rows by position and stops at the shorter list, so a short report
            // leaves the remaining rows unchanged.
            for (int i = 0; i < report.Tracks.Count && i < Tracks.Count; i++)
            {
                var result = report.Tracks[i];
                // The pass label is the same text in every language; only the review label is
                // localized.
                Tracks[i].StatusText = result.Passed ? "OK (PASS)" : reviewLabel;
                Tracks[i].MeasuredSummary = $"{result.Report.After.IntegratedLufs:F1} LUFS • {result.Report.After.TruePeakDbtp:F2} dBTP";
            }

			var doneMessage = Tf("Album.ExportDone", "Album exporté ({0} pistes + ALBUM_QC_REPORT.md + album_manifest.json) dans : {1}", report.Tracks.Count, report.OutputDirectory);
			ProgressText = doneMessage;
			_setGlobalStatus(doneMessage);
        }
        catch (Exception ex)
        {
			// Only the exception message is shown; the text goes to both the screen and the global
			// status.
			ProgressText = Tf("Album.ExportFailed", "Échec export Album : {0}", ex.Message);
            _setGlobalStatus(ProgressText);
        }
        finally
        {
            // Restore console engine so playback/metering works again
            if (_restoreConsoleEngineAsync is not null)
            {
                // Errors from the restore are swallowed, so the busy flags below are still
                // cleared.
                try { await _restoreConsoleEngineAsync(); } catch { /* non-critical */ }
            }
            IsExporting = false;
            _setGlobalBusy?.Invoke(false);
        }
    }

    private void ReindexTracks()
    {
        // TrackNumber is one-based and follows the current collection order.
        for (int i = 0; i < Tracks.Count; i++)
        {
            Tracks[i].TrackNumber = i + 1;
        }
    }
}
