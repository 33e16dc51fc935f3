/*
 * Exports finished masters through the mastering engine. A single export writes one master and,
 * on request, its QC report and a promo MP3 beside it. A distribution pack writes a 24-bit WAV
 * master, a 16-bit 44.1 kHz WAV for CD distributors and a FLAC into one folder, each with its QC
 * report when asked. Audition-only settings (solo, codec simulation, monitor simulation) are
 * cleared on a copy of the rack first, as the album export does, so they never reach a file.
 */
using QuaneVo.Core.Abstractions;
using QuaneVo.Core.Localization;
using QuaneVo.Core.Models;
using QuaneVo.Core.QualityControl;

namespace QuaneVo.Core.Export;

public sealed class DistributionExportService
{
    private readonly IMasteringEngine _engine;
    private readonly ILocalizationService _localization;

    public DistributionExportService(IMasteringEngine engine, ILocalizationService localization)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
    }

    /// <summary>
    /// Exports the loaded track to <paramref name="outputPath"/> with <paramref name="parameters"/>.
    /// Extras lists the full paths of the QC report (name.qc.md) and promo MP3 (name.promo.mp3)
    /// actually written; the MP3 is only tried when ffmpeg was reported available.
    /// </summary>
    public async Task<SingleExportResult> ExportSingleAsync(MasteringParams parameters, string outputPath, SingleExportOptions options)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        ArgumentNullException.ThrowIfNull(options);

        var dir = Path.GetDirectoryName(Path.GetFullPath(outputPath));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        var report = await ExportOneAsync(ForDelivery(parameters), outputPath).ConfigureAwait(false);
        var extras = new List<string>();

        if (options.ExportQcReport)
            extras.Add(await WriteQcReportAsync(report, outputPath).ConfigureAwait(false));

        if (options.ExportPromoMp3 && options.IsFfmpegAvailable)
        {
            var mp3Path = Path.ChangeExtension(outputPath, ".promo.mp3");
            if (await OptionalMp3Transcoder.TranscodeToMp3Async(outputPath, mp3Path).ConfigureAwait(false))
                extras.Add(mp3Path);
        }

        return new SingleExportResult(report, extras);
    }

    /// <summary>
    /// Writes the pack into <paramref name="folder"/>: "baseName - Hi-Res 24-bit.wav" (the rack's
    /// sample rate), "baseName - CD 16-bit 44.1kHz.wav" (TPDF dither unless the rack already
    /// dithers) and "baseName - Lossless.flac" (24-bit, the rack's rate). With
    /// <paramref name="includeQcReports"/> each master gets its .qc.md beside it. ExportedCount
    /// counts every file written.
    /// </summary>
    public async Task<DistributionPackResult> ExportDistributionPackAsync(MasteringParams parameters, string baseName, string folder, bool includeQcReports)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        if (string.IsNullOrWhiteSpace(baseName)) baseName = "Master";

        Directory.CreateDirectory(folder);
        var rack = ForDelivery(parameters);

        var hiRes = rack.Clone();
        hiRes.ExportFormat = ExportFormat.Wav;
        hiRes.ExportBitDepth = BitDepth.Pcm24;

        var cd = rack.Clone();
        cd.ExportFormat = ExportFormat.Wav;
        cd.ExportBitDepth = BitDepth.Pcm16;
        cd.TargetSampleRate = 44100;
        cd.DitherMode = rack.DitherMode == DitherMode.None ? DitherMode.Tpdf : rack.DitherMode;

        var flac = rack.Clone();
        flac.ExportFormat = ExportFormat.Flac;
        flac.ExportBitDepth = BitDepth.Pcm24;

        var masters = new (MasteringParams Params, string FileName)[]
        {
            (hiRes, $"{baseName} - Hi-Res 24-bit.wav"),
            (cd, $"{baseName} - CD 16-bit 44.1kHz.wav"),
            (flac, $"{baseName} - Lossless.flac"),
        };

        var reports = new List<ExportReport>(masters.Length);
        int written = 0;
        foreach (var (p, fileName) in masters)
        {
            var path = Path.Combine(folder, fileName);
            var report = await ExportOneAsync(p, path).ConfigureAwait(false);
            reports.Add(report);
            written++;
            if (includeQcReports)
            {
                await WriteQcReportAsync(report, path).ConfigureAwait(false);
                written++;
            }
        }

        return new DistributionPackResult(written, folder, reports);
    }

    /// <summary>Runs the blocking engine export off the calling thread.</summary>
    private Task<ExportReport> ExportOneAsync(MasteringParams p, string outputPath) =>
        Task.Run(() => _engine.ExportMaster(p, outputPath));

    /// <summary>Writes the QC Markdown for <paramref name="report"/> as name.qc.md beside the audio and returns its path.</summary>
    private async Task<string> WriteQcReportAsync(ExportReport report, string audioPath)
    {
        var qc = QcEvaluator.Evaluate(report.After, report.OutputSampleRate, report.OutputBitDepth, _localization);
        var qcPath = Path.ChangeExtension(audioPath, ".qc.md");
        await File.WriteAllTextAsync(qcPath, QcEvaluator.BuildMarkdownReport(report, qc)).ConfigureAwait(false);
        return qcPath;
    }

    /// <summary>A copy of the rack with solo, codec simulation and monitor simulation cleared.</summary>
    private static MasteringParams ForDelivery(MasteringParams parameters)
    {
        var p = parameters.Clone();
        p.SoloEqBand = null;
        foreach (var band in p.Multiband?.Bands ?? [])
            band.Solo = false;
        p.CodecSimulation = CodecSimulationMode.Off;
        p.CodecDeltaOnly = false;
        p.MonitorMode = MonitorMode.Studio;
        return p;
    }
}
