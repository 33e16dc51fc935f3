/*
 * Masters a list of tracks one after another through a shared mastering engine. Each track gets
 * its own copy of the base settings, retargeted to a per-track loudness, fades and tags. Each
 * export is scored by the quality evaluator and gathered into a result. After the loop, the album
 * Markdown summary and the JSON manifest are written into the output directory, and the results
 * are returned.
 */
using System.Text;
using System.Text.Json;
using QuaneVo.Core.Abstractions;
using QuaneVo.Core.Localization;
using QuaneVo.Core.Models;
using QuaneVo.Core.QualityControl;

namespace QuaneVo.Core.Album;

public sealed class AlbumBatchService
{
    private readonly IMasteringEngine _engine;
    private readonly ILocalizationService? _localization;

    public AlbumBatchService(IMasteringEngine engine, ILocalizationService? localization = null)
    {
        _engine = engine;
        _localization = localization;
    }

    public async Task<AlbumBatchReport> ExportAlbumAsync(
        IReadOnlyList<AlbumTrackSpec> tracks,
        MasteringParams baseRack,
        AlbumExportOptions options,
        IProgress<(int Step, int Total, string Message)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(tracks);
        ArgumentNullException.ThrowIfNull(baseRack);
        ArgumentNullException.ThrowIfNull(options);

        // An empty list is rejected before any directory or file is created, so no empty album
        // report or manifest is ever written.
        if (tracks.Count == 0)
        {
            throw new InvalidOperationException("La file d'album est vide : ajoutez au moins une piste.");
        }

        Directory.CreateDirectory(options.OutputDirectory);
        var results = new List<AlbumTrackExportResult>(tracks.Count);
        // The comparison ignores case, so two titles that differ only in letter case still get
        // distinct file names; it holds only the paths produced during this call.
        var usedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        string ext = options.ExportFormat == ExportFormat.Flac ? ".flac" : ".wav";
        string artistTrim = (options.Artist ?? string.Empty).Trim();
        string albumTrim = (options.AlbumTitle ?? string.Empty).Trim();
        string yearTrim = (options.Year ?? string.Empty).Trim();

        for (int i = 0; i < tracks.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var spec = tracks[i];
            // A track number of zero or below falls back to the 1-based list position, e.g. the
            // third spec with TrackNumber 0 becomes track 3.
            int trackNum = spec.TrackNumber > 0 ? spec.TrackNumber : i + 1;
            string title = string.IsNullOrWhiteSpace(spec.Title)
                ? Path.GetFileNameWithoutExtension(spec.FilePath)
                : spec.Title.Trim();
            string isrcTrim = (spec.Isrc ?? string.Empty).Trim().ToUpperInvariant();

            progress?.Report((i, tracks.Count, title));

            // The per-track offset shifts the album target, and the result is held in -24..-5
            // LUFS: a base of -14 with offset +1 gives -13, while -8 with +5 gives -3, which is
            // clamped to -5.
            double targetLufs = Math.Clamp(options.BaseTargetLufs + spec.LoudnessOffsetDb, -24.0, -5.0);

            // Clone a pristine parameter rack for this track
            var p = baseRack.Clone();
            // Solo, codec simulation, delta listening and monitor settings are forced to neutral
            // values, so whatever the base rack was auditioning is kept out of the exported file;
            // the limiter is always on at the track target and the album ceiling.
            p.SoloEqBand = null;
            foreach (var bandCfg in p.Multiband.Bands)
            {
                bandCfg.Solo = false;
            }
            p.CodecSimulation = CodecSimulationMode.Off;
            p.CodecDeltaOnly = false;
            p.MonitorMode = MonitorMode.Studio;
            p.LimiterEnabled = true;
            p.LimiterTargetLufs = targetLufs;
            p.LimiterCeilingDbtp = options.CeilingDbtp;
            p.TargetSampleRate = options.TargetSampleRate;
            p.ExportFormat = options.ExportFormat;
            p.ExportBitDepth = options.BitDepth;
            p.DitherMode = options.DitherMode;

            // Apply tracklist gaps (fade-in/fade-out and post-track silence)
            p.FadeInMs = Math.Clamp(spec.FadeInMs, 0.0, 15000.0);
            p.FadeOutMs = Math.Clamp(spec.FadeOutMs, 0.0, 15000.0);
            p.PostGapSilenceMs = Math.Clamp(spec.PostGapSilenceMs, 0.0, 10000.0);

            // The tag number is clamped to 1..999, while the file name below keeps trackNum as is,
            // so track 1200 is tagged 999 but named 1200.
            p.Metadata = new TrackMetadata
            {
                Title = title,
                Artist = artistTrim,
                Album = albumTrim,
                TrackNumber = (ushort)Math.Clamp(trackNum, 1, 999),
                Year = yearTrim,
                Isrc = isrcTrim,
                Comment = "Mastered with QuaneVo V2 Album Engine"
            };

            string safeArtist = SanitizeFileSegment(artistTrim);
            string safeTitle = SanitizeFileSegment(title);
            // A title made only of stripped characters sanitizes to empty and falls back to a name
            // like Track_07.
            if (string.IsNullOrEmpty(safeTitle))
            {
                safeTitle = $"Track_{trackNum:D2}";
            }

            string baseName = string.IsNullOrEmpty(safeArtist)
                ? $"{trackNum:D2} - {safeTitle}"
                : $"{trackNum:D2} - {safeArtist} - {safeTitle}";

            string outPath = Path.Combine(options.OutputDirectory, baseName + ext);
            int dedupe = 2;
            // HashSet.Add returns false for a name already taken, so the loop appends (2), (3),
            // ... until a free name is found: a second 03 - Intro.wav becomes 03 - Intro (2).wav.
            while (!usedPaths.Add(outPath))
            {
                outPath = Path.Combine(options.OutputDirectory, $"{baseName} ({dedupe}){ext}");
                dedupe++;
            }

            // Run local mastering export off the main thread
            var report = await Task.Run(() =>
            {
                // The engine is shared across tracks, so loading and exporting happen together
                // inside one task. Each task is awaited before the next track starts. The token
                // only stops the task from starting; it does not stop a running export.
                _engine.LoadFile(spec.FilePath);
                return _engine.ExportMaster(p, outPath);
            }, cancellationToken);

            var qc = QcEvaluator.Evaluate(report.After, report.OutputSampleRate, report.OutputBitDepth, _localization);
            // A track passes only if QC has no failures, its true peak is within 0.05 dB of the
            // ceiling and no samples clipped: with a -1.0 dBTP ceiling, -0.97 passes and -0.93
            // does not.
            bool passed = !qc.HasFailures && report.After.TruePeakDbtp <= options.CeilingDbtp + 0.05 && report.After.ClippedSamples == 0;

            if (options.WriteQcReports)
            {
                string md = QcEvaluator.BuildMarkdownReport(report, qc);
                // The report sits next to the audio with its extension swapped, e.g. 03 -
                // Intro.wav gives 03 - Intro.qc.md.
                await File.WriteAllTextAsync(Path.ChangeExtension(outPath, ".qc.md"), md, cancellationToken);
            }

            results.Add(new AlbumTrackExportResult(
                trackNum,
                title,
                isrcTrim,
                targetLufs,
                outPath,
                report,
                qc.Checks,
                passed));
        }

        progress?.Report((tracks.Count, tracks.Count, "ALBUM_QC_REPORT.md..."));

        // Render album summary report and JSON manifest
        string albumQcPath = Path.Combine(options.OutputDirectory, "ALBUM_QC_REPORT.md");
        string manifestPath = Path.Combine(options.OutputDirectory, "album_manifest.json");

        bool allPassed = results.All(r => r.Passed);
        string albumMd = BuildAlbumQcMarkdown(options, results, allPassed);
        await File.WriteAllTextAsync(albumQcPath, albumMd, cancellationToken);

        // The manifest uses the untrimmed option values, rounds measurements to two decimals and
        // stores only file names, relative to the output directory.
        var manifest = new
        {
            album = options.AlbumTitle,
            artist = options.Artist,
            year = options.Year,
            base_target_lufs = options.BaseTargetLufs,
            ceiling_dbtp = options.CeilingDbtp,
            all_passed = allPassed,
            tracks = results.Select(r => new
            {
                track_number = r.TrackNumber,
                title = r.Title,
                isrc = r.Isrc,
                target_lufs = r.TargetLufs,
                measured_lufs = Math.Round(r.Report.After.IntegratedLufs, 2),
                true_peak_dbtp = Math.Round(r.Report.After.TruePeakDbtp, 2),
                lra_lu = Math.Round(r.Report.After.LoudnessRangeLu, 2),
                file = Path.GetFileName(r.OutputFilePath),
                passed = r.Passed
            })
        };
        await File.WriteAllTextAsync(manifestPath, JsonSerializer.Serialize(manifest, QuaneVoJson.Options), cancellationToken);

        return new AlbumBatchReport(
            albumTrim,
            artistTrim,
            yearTrim,
            options.OutputDirectory,
            options.BaseTargetLufs,
            results,
            albumQcPath,
            manifestPath,
            allPassed);
    }

    /// <summary>
    /// Builds a header with artist, year, target and overall status, then one table row per track
    /// in export order; a blank artist, year or ISRC prints as a dash, and any track that did not
    /// pass shows CHECK.
    /// </summary>
    private static string BuildAlbumQcMarkdown(
        AlbumExportOptions options,
        IReadOnlyList<AlbumTrackExportResult> tracks,
        bool allPassed)
    {
        var sb = new StringBuilder();
        // FormattableString.Invariant keeps decimal points as dots whatever the current culture,
        // so numbers read the same on any machine.
        sb.AppendLine(System.FormattableString.Invariant($"# Album / EP Mastering QC Report - {options.AlbumTitle}"));
        sb.AppendLine();
        sb.AppendLine(System.FormattableString.Invariant($"- **Artiste** : {(string.IsNullOrWhiteSpace(options.Artist) ? "-" : options.Artist)}"));
        sb.AppendLine(System.FormattableString.Invariant($"- **Année** : {(string.IsNullOrWhiteSpace(options.Year) ? "-" : options.Year)}"));
        sb.AppendLine(System.FormattableString.Invariant($"- **Cible Homogénéisée** : {options.BaseTargetLufs:F1} LUFS | Plafond : {options.CeilingDbtp:F1} dBTP"));
        sb.AppendLine(System.FormattableString.Invariant($"- **Statut Distribution (DistroKid / TuneCore / Apple / Spotify)** : {(allPassed ? "PASS (100% conforme)" : "ATTENTION - vérifier les pistes marquées WARN/FAIL")}"));
        sb.AppendLine();
        sb.AppendLine("| # | Titre | ISRC | Cible LUFS | Mesuré LUFS | True Peak | LRA | Clips | Statut |");
        sb.AppendLine("|---:|:---|:---|---:|---:|---:|---:|---:|:---:|");

        foreach (var t in tracks)
        {
            string isrcStr = string.IsNullOrWhiteSpace(t.Isrc) ? "-" : t.Isrc;
            string statusStr = t.Passed ? "PASS" : "CHECK";
            sb.AppendLine(System.FormattableString.Invariant($"| {t.TrackNumber:D2} | {t.Title} | `{isrcStr}` | {t.TargetLufs:F1} | {t.Report.After.IntegratedLufs:F1} | {t.Report.After.TruePeakDbtp:F2} dBTP | {t.Report.After.LoudnessRangeLu:F1} LU | {t.Report.After.ClippedSamples} | **{statusStr}** |"));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Trims the value, then replaces every platform-invalid file-name character, plus the
    /// explicitly listed reserved set, with an underscore, and finally trims underscores, dots and
    /// spaces from both ends: Live: Part 1? becomes Live_ Part 1_ and then Live_ Part 1.
    /// </summary>
    private static string SanitizeFileSegment(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        char[] invalids = Path.GetInvalidFileNameChars();
        string cleaned = new string(value.Trim().Select(c => invalids.Contains(c) || c == '\\' || c == '/' || c == ':' || c == '*' || c == '?' || c == '"' || c == '<' || c == '>' || c == '|' ? '_' : c).ToArray());
        return cleaned.Trim('_', '.', ' ');
    }
}
