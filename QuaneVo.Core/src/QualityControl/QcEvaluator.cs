/*
 * Grades an analysis report against five delivery targets and builds a Markdown before/after
 * report. Evaluate runs five separate checkers. Each checker tests its rules in the order fail,
 * warning, pass and returns one QcCheckItem for the first rule that matches, so only the most
 * severe finding per target is kept. BuildMarkdownReport prints those items in the same fixed
 * order, below a metric table taken from an ExportReport. All user-facing text comes from an
 * ILocalizationService, and a shared French instance is used when the caller passes none.
 */
using QuaneVo.Core.Localization;
using QuaneVo.Core.Models;
using System.Globalization;
using System.Text;

namespace QuaneVo.Core.QualityControl;

/// <summary>
/// Severity of one check. Evaluate counts only Fail and Warning toward its two flags.
/// </summary>
public enum QcStatus
{
    Pass,
    Warning,
    Fail,
    NotApplicable
}

/// <summary>
/// Platform is the display label of the target; for the distributor and phase checks this label is
/// itself localized.
/// </summary>
public sealed record QcCheckItem(string Platform, QcStatus Status, string Summary, string Detail);

/// <summary>
/// HasFailures and HasWarnings are computed separately, so both are true when one check fails and
/// another warns.
/// </summary>
public sealed record QcEvaluationResult(
    IReadOnlyList<QcCheckItem> Checks,
    bool HasFailures,
    bool HasWarnings);

public static class QcEvaluator
{
    /// <summary>
    /// Built the first time a caller omits a localization service, then reused by every later call.
    /// </summary>
    private static readonly Lazy<JsonLocalizationService> DefaultFr = new(() => new JsonLocalizationService("fr", null, false));

    public static QcEvaluationResult Evaluate(AnalysisReport report, uint sampleRate, BitDepth bitDepth, ILocalizationService? localization = null)
    {
        ArgumentNullException.ThrowIfNull(report);
        var loc = localization ?? DefaultFr.Value;

        // The order of this list fixes the order of the lines in the Markdown report.
        var checks = new List<QcCheckItem>
        {
            EvaluateSpotify(report, loc),
            EvaluateAppleDigitalMasters(report, sampleRate, bitDepth, loc),
            EvaluateYouTubeTidal(report, loc),
            EvaluateCdDistributor(report, sampleRate, loc),
            EvaluatePhaseAndDynamics(report, loc)
        };

        return new QcEvaluationResult(
            checks,
            HasFailures: checks.Any(c => c.Status == QcStatus.Fail),
            HasWarnings: checks.Any(c => c.Status == QcStatus.Warning));
    }

    /// <summary>
    /// The true-peak ceiling depends on loudness: above -13 LUFS it is -2 dBTP, otherwise -1 dBTP,
    /// with 0.15 dB of tolerance. At -10 LUFS a peak of -1.9 dBTP passes and -1.8 fails, because
    /// the fail point is -1.85. At -14.5 LUFS the fail point is -0.85 dBTP.
    /// </summary>
    private static QcCheckItem EvaluateSpotify(AnalysisReport r, ILocalizationService loc)
    {
        // Non-finite values must fail here, because every comparison with NaN is false and would
        // let the master fall through to a pass.
        if (!double.IsFinite(r.TruePeakDbtp) || !double.IsFinite(r.IntegratedLufs))
        {
            return new QcCheckItem("Spotify", QcStatus.Fail, "Invalid audio telemetry (NaN/Inf)", loc.Format("Qc.Spotify.FailDetail", -1.0));
        }

        double limit = r.IntegratedLufs > -13.0 ? -2.0 : -1.0;
        if (r.TruePeakDbtp > limit + 0.15)
        {
            return new QcCheckItem(
                "Spotify",
                QcStatus.Fail,
                loc.Format("Qc.Spotify.FailSummary", r.TruePeakDbtp),
                loc.Format("Qc.Spotify.FailDetail", limit));
        }

        // Loudness outside -18 to -8 LUFS only warns. It is checked after the peak, so a master
        // that is over the peak ceiling reports the peak failure instead.
        if (r.IntegratedLufs < -18.0 || r.IntegratedLufs > -8.0)
        {
            return new QcCheckItem(
                "Spotify",
                QcStatus.Warning,
                loc.Format("Qc.Spotify.WarnSummary", r.IntegratedLufs),
                loc.GetString("Qc.Spotify.WarnDetail"));
        }

        // Measures how far loudness sits above -14 LUFS, floored at zero. A master at -11 LUFS
        // gives 3.0 dB and the penalty note. Anything at or below -13.7 LUFS stays within 0.3 dB
        // and gets the aligned note.
        double gainPenaltyDb = Math.Max(0.0, r.IntegratedLufs - (-14.0));
        string penaltyNote = gainPenaltyDb > 0.3
            ? loc.Format("Qc.Spotify.PassPenalty", gainPenaltyDb, r.TruePeakDbtp)
            : loc.Format("Qc.Spotify.PassAligned", r.IntegratedLufs, r.TruePeakDbtp);

        return new QcCheckItem(
            "Spotify",
            QcStatus.Pass,
            loc.GetString("Qc.Spotify.PassSummary"),
            penaltyNote);
    }

    /// <summary>
    /// A peak above -0.95 dBTP fails. After that, Pcm16 warns before loudness is examined, so a
    /// 16-bit master at -10 LUFS reports only the bit-depth warning. The warning for loudness above
    /// -12 LUFS is reached only with other bit depths.
    /// </summary>
    private static QcCheckItem EvaluateAppleDigitalMasters(AnalysisReport r, uint sr, BitDepth bitDepth, ILocalizationService loc)
    {
        if (!double.IsFinite(r.TruePeakDbtp) || !double.IsFinite(r.IntegratedLufs))
        {
            return new QcCheckItem("Apple Music", QcStatus.Fail, "Invalid audio telemetry (NaN/Inf)", loc.GetString("Qc.Apple.FailDetail"));
        }

        if (r.TruePeakDbtp > -0.95)
        {
            return new QcCheckItem(
                "Apple Music",
                QcStatus.Fail,
                loc.Format("Qc.Apple.FailSummary", r.TruePeakDbtp),
                loc.GetString("Qc.Apple.FailDetail"));
        }

        if (bitDepth == BitDepth.Pcm16)
        {
            return new QcCheckItem(
                "Apple Music",
                QcStatus.Warning,
                loc.GetString("Qc.Apple.Warn16Summary"),
                loc.Format("Qc.Apple.Warn16Detail", r.TruePeakDbtp, sr));
        }

        if (r.IntegratedLufs > -12.0)
        {
            return new QcCheckItem(
                "Apple Music",
                QcStatus.Warning,
                loc.Format("Qc.Apple.WarnLoudSummary", r.IntegratedLufs),
                loc.GetString("Qc.Apple.WarnLoudDetail"));
        }

        return new QcCheckItem(
            "Apple Music",
            QcStatus.Pass,
            loc.GetString("Qc.Apple.PassSummary"),
            loc.Format("Qc.Apple.PassDetail", r.IntegratedLufs, r.TruePeakDbtp, sr));
    }

    /// <summary>
    /// Only the true peak decides this result; loudness is carried into the pass detail for
    /// display.
    /// </summary>
    private static QcCheckItem EvaluateYouTubeTidal(AnalysisReport r, ILocalizationService loc)
    {
        if (!double.IsFinite(r.TruePeakDbtp) || !double.IsFinite(r.IntegratedLufs))
        {
            return new QcCheckItem("YouTube / Tidal", QcStatus.Fail, "Invalid audio telemetry (NaN/Inf)", loc.GetString("Qc.Youtube.FailDetail"));
        }

        if (r.TruePeakDbtp > -0.95)
        {
            return new QcCheckItem(
                "YouTube / Tidal",
                QcStatus.Fail,
                loc.Format("Qc.Youtube.FailSummary", r.TruePeakDbtp),
                loc.GetString("Qc.Youtube.FailDetail"));
        }

        return new QcCheckItem(
            "YouTube / Tidal",
            QcStatus.Pass,
            loc.GetString("Qc.Youtube.PassSummary"),
            loc.Format("Qc.Youtube.PassDetail", r.IntegratedLufs, r.TruePeakDbtp));
    }

    /// <summary>
    /// Needs only a finite true peak, since loudness is not used here. Any clipped sample, or a
    /// peak above -0.1 dBTP, fails. The summary names the clip count when there is one, and
    /// otherwise shows the peak through the Qc.Apple.FailSummary text.
    /// </summary>
    private static QcCheckItem EvaluateCdDistributor(AnalysisReport r, uint sr, ILocalizationService loc)
    {
        string platform = loc.GetString("Qc.Platform.Distributors");
        if (!double.IsFinite(r.TruePeakDbtp))
        {
            return new QcCheckItem(platform, QcStatus.Fail, "Invalid audio telemetry (NaN/Inf)", loc.GetString("Qc.Dist.FailDetail"));
        }

        if (r.ClippedSamples > 0 || r.TruePeakDbtp > -0.1)
        {
            string summary = r.ClippedSamples > 0
                ? loc.Format("Qc.Dist.FailSummary", r.ClippedSamples)
                : loc.Format("Qc.Apple.FailSummary", r.TruePeakDbtp);
            return new QcCheckItem(platform, QcStatus.Fail, summary, loc.GetString("Qc.Dist.FailDetail"));
        }

        // Sample rates other than 44.1, 48, 88.2 or 96 kHz only warn; 192000 Hz, for example, gets
        // this warning.
        if (sr is not (44100 or 48000 or 88200 or 96000))
        {
            return new QcCheckItem(
                platform,
                QcStatus.Warning,
                loc.Format("Qc.Dist.WarnSrSummary", sr),
                loc.GetString("Qc.Dist.WarnSrDetail"));
        }

        return new QcCheckItem(
            platform,
            QcStatus.Pass,
            loc.GetString("Qc.Dist.PassSummary"),
            loc.Format("Qc.Dist.PassDetail", sr, r.TruePeakDbtp));
    }

    /// <summary>
    /// Negative stereo correlation fails, correlation from 0 up to but not including 0.25 warns,
    /// and then a crest factor under 5 dB warns. The crest rule is skipped at or below -40 LUFS. So
    /// a near-silent file with a 4 dB crest passes, while a -9 LUFS master with the same crest
    /// warns.
    /// </summary>
    private static QcCheckItem EvaluatePhaseAndDynamics(AnalysisReport r, ILocalizationService loc)
    {
        string platform = loc.GetString("Qc.Platform.PhaseDynamics");
        if (!double.IsFinite(r.StereoCorrelation) || !double.IsFinite(r.CrestFactorDb) || !double.IsFinite(r.IntegratedLufs))
        {
            return new QcCheckItem(platform, QcStatus.Fail, "Invalid audio telemetry (NaN/Inf)", loc.GetString("Qc.Phase.FailDetail"));
        }

        if (r.StereoCorrelation < 0.0)
        {
            return new QcCheckItem(
                platform,
                QcStatus.Fail,
                loc.Format("Qc.Phase.FailSummary", r.StereoCorrelation),
                loc.GetString("Qc.Phase.FailDetail"));
        }

        if (r.StereoCorrelation < 0.25)
        {
            return new QcCheckItem(
                platform,
                QcStatus.Warning,
                loc.Format("Qc.Phase.WarnCorrSummary", r.StereoCorrelation),
                loc.GetString("Qc.Phase.WarnCorrDetail"));
        }

        if (r.CrestFactorDb < 5.0 && r.IntegratedLufs > -40.0)
        {
            return new QcCheckItem(
                platform,
                QcStatus.Warning,
                loc.Format("Qc.Phase.WarnCrestSummary", r.CrestFactorDb),
                loc.GetString("Qc.Phase.WarnCrestDetail"));
        }

        return new QcCheckItem(
            platform,
            QcStatus.Pass,
            loc.GetString("Qc.Phase.PassSummary"),
            loc.Format("Qc.Phase.PassDetail", r.StereoCorrelation, r.LoudnessRangeLu, r.CrestFactorDb));
    }

    /// <summary>
    /// The date comes from the local clock at call time and includes the offset. Invariant culture
    /// keeps decimal points as dots whatever the machine locale.
    /// </summary>
    public static string BuildMarkdownReport(ExportReport exportReport, QcEvaluationResult qc)
    {
        ArgumentNullException.ThrowIfNull(exportReport);
        ArgumentNullException.ThrowIfNull(qc);

        var sb = new StringBuilder();
        sb.AppendLine("# QuaneVo - Rapport Qualité (QC)");
        sb.AppendLine();
        sb.AppendLine(CultureInfo.InvariantCulture, $"- **Date** : {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}");
        // A missing SourceInfo prints N/A.
        sb.AppendLine(CultureInfo.InvariantCulture, $"- **Source** : `{exportReport.Before.SourceInfo?.FilePath ?? "N/A"}`");
        sb.AppendLine(CultureInfo.InvariantCulture, $"- **Master exporté** : `{exportReport.OutputPath}`");
        sb.AppendLine(CultureInfo.InvariantCulture, $"- **Format de sortie** : `{exportReport.OutputFormat}` / `{exportReport.OutputBitDepth}` / `{exportReport.OutputSampleRate} Hz`");
        // The three-part format always shows a sign: 1.5 prints +1.50, -0.3 prints -0.30, and zero
        // prints 0.00.
        sb.AppendLine(CultureInfo.InvariantCulture, $"- **Drive limiteur calibré** : `{exportReport.AppliedLimiterDriveDb:+0.00;-0.00;0.00} dB` (Safety trim : `{exportReport.AppliedSafetyTrimDb:0.00} dB`)");
        sb.AppendLine();

        sb.AppendLine("## Comparaison Avant / Après (ITU-R BS.1770-4 / EBU R128)");
        sb.AppendLine();
        sb.AppendLine("| Métrique | Mix Source | Master Final |");
        sb.AppendLine("| :--- | ---: | ---: |");
        sb.AppendLine(CultureInfo.InvariantCulture, $"| Integrated Loudness | {exportReport.Before.IntegratedLufs:F2} LUFS | **{exportReport.After.IntegratedLufs:F2} LUFS** |");
        sb.AppendLine(CultureInfo.InvariantCulture, $"| Short-Term Max | {exportReport.Before.ShortTermMaxLufs:F2} LUFS | {exportReport.After.ShortTermMaxLufs:F2} LUFS |");
        sb.AppendLine(CultureInfo.InvariantCulture, $"| Loudness Range (LRA) | {exportReport.Before.LoudnessRangeLu:F2} LU | {exportReport.After.LoudnessRangeLu:F2} LU |");
        sb.AppendLine(CultureInfo.InvariantCulture, $"| True Peak (4x) | {exportReport.Before.TruePeakDbtp:F2} dBTP | **{exportReport.After.TruePeakDbtp:F2} dBTP** |");
        sb.AppendLine(CultureInfo.InvariantCulture, $"| Sample Peak | {exportReport.Before.SamplePeakDbfs:F2} dBFS | {exportReport.After.SamplePeakDbfs:F2} dBFS |");
        sb.AppendLine(CultureInfo.InvariantCulture, $"| Crest Factor | {exportReport.Before.CrestFactorDb:F2} dB | {exportReport.After.CrestFactorDb:F2} dB |");
        sb.AppendLine(CultureInfo.InvariantCulture, $"| Corrélation Stéréo | {exportReport.Before.StereoCorrelation:F2} | {exportReport.After.StereoCorrelation:F2} |");
        sb.AppendLine(CultureInfo.InvariantCulture, $"| Échantillons écrêtés | {exportReport.Before.ClippedSamples} | {exportReport.After.ClippedSamples} |");
        sb.AppendLine();

        sb.AppendLine("## Conformité Plateformes de Distribution");
        sb.AppendLine();
        foreach (var c in qc.Checks)
        {
            // Any status other than Pass or Warning is shown as [FAIL].
            string icon = c.Status switch
            {
                QcStatus.Pass => "[OK]",
                QcStatus.Warning => "[WARN]",
                _ => "[FAIL]"
            };
            sb.AppendLine(CultureInfo.InvariantCulture, $"- {icon} **{c.Platform}** — {c.Summary} : {c.Detail}");
        }

        return sb.ToString();
    }
}
