/*
 * Wraps Avalonia's storage provider to show pickers and returns local file-system paths rather
 * than storage items. It has open and save pickers for audio, session, ONNX model and master
 * export files, plus a folder picker. Every picker starts in the last-used folder when that folder
 * still exists. Each method returns null or an empty list when the user cancels or the chosen item
 * has no local path. The static helpers check audio and session extensions without opening any
 * dialog.
 */
using Avalonia;
using Avalonia.Platform.Storage;
using QuaneVo.Core.Models;

namespace QuaneVo.App.Services;

public sealed class StudioFileDialogService
{
    /// <summary>
    /// Picker patterns, kept in step with SupportedAudioExtensions, which holds the same list with
    /// leading dots.
    /// </summary>
    public static readonly string[] AudioPatterns = ["*.wav", "*.flac", "*.mp3", "*.aiff", "*.aif", "*.ogg", "*.m4a"];
    /// <summary>
    /// Path.GetExtension returns the dot-prefixed suffix; "Mix.WAV" gives ".WAV", which matches
    /// because the comparison ignores case. A path without an extension gives "" and fails.
    /// </summary>
    private static readonly HashSet<string> SupportedAudioExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".wav",
        ".flac",
        ".mp3",
        ".aiff",
        ".aif",
        ".ogg",
        ".m4a",
    };

    private readonly IStorageProvider _storageProvider;

    public StudioFileDialogService(IStorageProvider storageProvider)
    {
        _storageProvider = storageProvider;
    }

    public static bool IsSupportedAudioFile(string? path) =>
        !string.IsNullOrWhiteSpace(path) && SupportedAudioExtensions.Contains(Path.GetExtension(path));

    /// <summary>
    /// Both ".lfproj" and ".smproj" count as session files, without regard to case.
    /// </summary>
    public static bool IsSupportedSessionFile(string? path) =>
        !string.IsNullOrWhiteSpace(path)
        && (string.Equals(Path.GetExtension(path), ".lfproj", StringComparison.OrdinalIgnoreCase)
            || string.Equals(Path.GetExtension(path), ".smproj", StringComparison.OrdinalIgnoreCase));

    public async Task<string?> OpenAudioFileAsync(string title, string? lastFolder)
    {
        // The "All" filter after the audio filter lets the user pick any file, so callers may
        // still need IsSupportedAudioFile on the result.
        var options = new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            SuggestedStartLocation = await ResolveStartFolderAsync(lastFolder),
            FileTypeFilter =
            [
                new FilePickerFileType("Audio (WAV, FLAC, MP3, AIFF, OGG, M4A)") { Patterns = AudioPatterns },
                FilePickerFileTypes.All,
            ],
        };

        var result = await _storageProvider.OpenFilePickerAsync(options);
        // Zero results means the dialog was cancelled.
        return result.Count > 0 ? result[0].TryGetLocalPath() : null;
    }

    public async Task<IReadOnlyList<string>> OpenMultipleAudioFilesAsync(string title, string? lastFolder)
    {
        var options = new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = true,
            SuggestedStartLocation = await ResolveStartFolderAsync(lastFolder),
            FileTypeFilter =
            [
                new FilePickerFileType("Audio (WAV, FLAC, MP3, AIFF, OGG, M4A)") { Patterns = AudioPatterns },
                FilePickerFileTypes.All,
            ],
        };

        var result = await _storageProvider.OpenFilePickerAsync(options);
        // OfType drops items without a local path, so the list can be shorter than the selection;
        // it is empty on cancel.
        return result.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
    }

    public async Task<string?> OpenSessionFileAsync(string title, string? lastFolder)
    {
        var options = new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            SuggestedStartLocation = await ResolveStartFolderAsync(lastFolder),
            FileTypeFilter =
            [
                new FilePickerFileType("Session QuaneVo (.lfproj, .smproj)")
                {
                    Patterns = ["*.lfproj", "*.smproj"],
                },
            ],
        };

        var result = await _storageProvider.OpenFilePickerAsync(options);
        return result.Count > 0 ? result[0].TryGetLocalPath() : null;
    }

    public async Task<string?> SaveSessionFileAsync(string title, string suggestedFileName, string? lastFolder)
    {
        // DefaultExtension supplies "lfproj" when the user types a name without an extension.
        var options = new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedFileName,
            DefaultExtension = "lfproj",
            SuggestedStartLocation = await ResolveStartFolderAsync(lastFolder),
            FileTypeChoices =
            [
                new FilePickerFileType("Session QuaneVo (.lfproj)")
                {
                    Patterns = ["*.lfproj", "*.smproj"],
                },
            ],
        };

        var file = await _storageProvider.SaveFilePickerAsync(options);
        return file?.TryGetLocalPath();
    }

    public async Task<string?> OpenOnnxModelFileAsync(string title, string? lastFolder)
    {
        var options = new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            SuggestedStartLocation = await ResolveStartFolderAsync(lastFolder),
            FileTypeFilter =
            [
                new FilePickerFileType("ONNX Neural Stem Pack")
                {
                    Patterns = ["*.onnx"],
                },
            ],
        };

        var result = await _storageProvider.OpenFilePickerAsync(options);
        return result.Count > 0 ? result[0].TryGetLocalPath() : null;
    }

    public async Task<string?> SaveMasterFileAsync(
        string title,
        string suggestedFileName,
        ExportFormat format,
        string? lastFolder)
    {
        // Any format other than Flac defaults to WAV, and the matching type is listed first; for
        // example, Flac gives "flac" and the order FLAC, WAV.
        var defaultExtension = format == ExportFormat.Flac ? "flac" : "wav";
        var wavType = new FilePickerFileType("WAV Lossless") { Patterns = ["*.wav"] };
        var flacType = new FilePickerFileType("FLAC Lossless") { Patterns = ["*.flac"] };

        var options = new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedFileName,
            DefaultExtension = defaultExtension,
            SuggestedStartLocation = await ResolveStartFolderAsync(lastFolder),
            FileTypeChoices = format == ExportFormat.Flac
                ? [flacType, wavType]
                : [wavType, flacType],
        };

        var file = await _storageProvider.SaveFilePickerAsync(options);
        return file?.TryGetLocalPath();
    }

    public async Task<string?> PickFolderAsync(string title, string? lastFolder)
    {
        var options = new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            SuggestedStartLocation = await ResolveStartFolderAsync(lastFolder),
        };

        var result = await _storageProvider.OpenFolderPickerAsync(options);
        return result.Count > 0 ? result[0].TryGetLocalPath() : null;
    }

    private async Task<IStorageFolder?> ResolveStartFolderAsync(string? lastFolder)
    {
        // Returning null lets the picker fall back to its own start location.
        if (string.IsNullOrWhiteSpace(lastFolder) || !Directory.Exists(lastFolder))
        {
            return null;
        }

        try
        {
            // Lookup failures are swallowed, so a stale or inaccessible folder never blocks the
            // dialog.
            return await _storageProvider.TryGetFolderFromPathAsync(lastFolder);
        }
        catch
        {
            return null;
        }
    }
}
