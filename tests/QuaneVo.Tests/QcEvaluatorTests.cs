/*
 * Delivery QC: per-platform verdicts on measured reports (compliant, hot, warn-only) and the
 * Markdown report that lists them.
 */
using QuaneVo.Core.Localization;
using QuaneVo.Core.Models;
using QuaneVo.Core.QualityControl;
using Xunit;

namespace QuaneVo.Tests;

public class QcEvaluatorTests
{
    /// <summary>
    /// One English localization instance is shared by every test, both for evaluation and for the
    /// report text.
    /// </summary>
    private static readonly JsonLocalizationService En = new("en", null, false);

    /// <summary>
    /// The defaults for correlation, crest factor and clipped samples describe a master that should
    /// pass the phase and dynamics check.
    /// </summary>
    private static AnalysisReport Report(double lufs, double truePeak, double corr = 0.8, double crest = 9, ulong clipped = 0) =>
        new() { IntegratedLufs = lufs, TruePeakDbtp = truePeak, StereoCorrelation = corr, CrestFactorDb = crest, ClippedSamples = clipped };

    /// <summary>
    /// Returns only the statuses, in the evaluator's check order, at a default of 44.1 kHz and
    /// 24-bit.
    /// </summary>
    private static QcStatus[] Verdicts(AnalysisReport r, uint sr = 44100, BitDepth bd = BitDepth.Pcm24) =>
        QcEvaluator.Evaluate(r, sr, bd, En).Checks.Select(c => c.Status).ToArray();

    // Order: Spotify, Apple Music, YouTube / Tidal, distributors, phase & dynamics.
    [Fact]
    public void Each_platform_passes_a_compliant_master_and_fails_or_warns_where_it_must()
    {
        var ok = QcEvaluator.Evaluate(Report(-14, -1.5), 44100, BitDepth.Pcm24, En);
        Assert.All(ok.Checks, c => Assert.Equal(QcStatus.Pass, c.Status));
        Assert.False(ok.HasFailures || ok.HasWarnings);

        var F = QcStatus.Fail; var W = QcStatus.Warning; var P = QcStatus.Pass;
        // At -9 LUFS and -0.5 dBTP, with a crest factor of 4 and 12 clipped samples, all four
        // platform checks fail, while phase and dynamics only warns.
        Assert.Equal([F, F, F, F, W], Verdicts(Report(-9, -0.5, crest: 4, clipped: 12)));
        // Loud masters must stay under -2 dBTP on Spotify; quieter ones under -1 dBTP.
        Assert.Equal(F, Verdicts(Report(-10, -1.8))[0]);
        Assert.Equal(P, Verdicts(Report(-14.5, -1.8))[0]);
        Assert.Equal(W, Verdicts(Report(-20, -3))[0]);
        // 16-bit, an odd sample rate and weak correlation only warn.
        Assert.Equal([P, W, P, W, W], Verdicts(Report(-14, -2, corr: 0.1), 192000, BitDepth.Pcm16));
        // A negative correlation of -0.3 turns the fifth check into a failure, while 0.1 only
        // warns.
        Assert.Equal(F, Verdicts(Report(-14, -2, corr: -0.3))[4]);
        // When the loudness and peak are unmeasurable (NaN), every check fails.
        Assert.All(Verdicts(Report(double.NaN, double.NaN)), s => Assert.Equal(F, s));
    }

    [Fact]
    public void Markdown_report_lists_the_metrics_and_each_verdict()
    {
        var after = Report(-9, -0.5, crest: 4, clipped: 12);
        var qc = QcEvaluator.Evaluate(after, 44100, BitDepth.Pcm24, En);
        // The Before report supplies the left metric column and After the right, with After shown
        // in bold.
        var md = QcEvaluator.BuildMarkdownReport(new ExportReport { Before = Report(-18, -3), After = after, OutputPath = "/out/master.wav" }, qc);

        Assert.True(qc.HasFailures && qc.HasWarnings);
        Assert.Contains("`/out/master.wav`", md);
        Assert.Contains("| -18.00 LUFS | **-9.00 LUFS** |", md);
        Assert.Contains("- [FAIL] **Spotify** — ", md);
        Assert.Contains($"- [WARN] **{qc.Checks[4].Platform}** — {qc.Checks[4].Summary}", md);
        // Exactly five lines start with "- [", one per check, so no other line in the report may
        // begin that way.
        Assert.Equal(5, md.Split('\n').Count(l => l.StartsWith("- [")));
    }
}
