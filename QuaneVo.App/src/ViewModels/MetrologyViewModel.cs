/*
 * Holds the metering panel's state: live meter values pushed by ApplyLiveMeters and lowered step
 * by step by DecayLiveMeters while playback is stopped, each setter raising change notifications
 * for bindings. Separately, it stores a before and an after AnalysisReport, formats each into
 * display strings, and recomputes after-minus-before deltas whenever either side changes.
 * Quality-control checks are evaluated from the after report only, and they rebuild QcChecks each
 * time. The vectorscope uses one shared 256-float buffer: the caller writes samples into
 * VectorscopeScratchBuffer, then calls ApplyLiveMeters with the number of points written.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using QuaneVo.Core.Localization;
using QuaneVo.Core.Models;
using QuaneVo.Core.QualityControl;

namespace QuaneVo.App.ViewModels;

public sealed partial class MetrologyViewModel : ObservableObject
{
    private readonly ILocalizationService _localization;
    /// <summary>
    /// Both reports stay null until their first Update call, so the delta and QC methods check them
    /// for null before use.
    /// </summary>
    private AnalysisReport? _beforeReport;
    private AnalysisReport? _afterReport;

    /// <summary>
    /// Cleared and refilled by UpdateQcChecks rather than edited in place.
    /// </summary>
    public ObservableCollection<QcCheckViewModel> QcChecks { get; } = new();

    /// <summary>
    /// The live meter defaults equal the floors DecayLiveMeters clamps to, so a fresh instance
    /// already counts as idle.
    /// </summary>
    [ObservableProperty]
    private double _livePeakLeftDb = -60.0;

    [ObservableProperty]
    private double _livePeakRightDb = -60.0;

    [ObservableProperty]
    private double _liveCorrelation = 1.0;

    [ObservableProperty]
    private double _liveMomentaryLufs = -70.0;

    [ObservableProperty]
    private double _liveCompGrDb;

    [ObservableProperty]
    private double _liveLimiterGrDb;

    [ObservableProperty]
    private double _liveTruePeakDb = -120.0;

    /// <summary>
    /// Raised whenever new vectorscope samples arrive (or when all M/S data is cleared to null).
    /// This is the canonical collection change notification — no polling required.
    /// </summary>
    [ObservableProperty]
    private float[]? _vectorscopeSamples;

    /// <summary>
    /// Number of valid slots in <see cref="VectorscopeSamples"/> for the current frame.
    /// </summary>
    [ObservableProperty]
    private int _vectorscopePointCount;

    /// <summary>
    /// Monotonic counter incremented on every frame that produced vectorscope data.
    /// Subscribers can use this to trigger a redraw without checking the array length.
    /// </summary>
    [ObservableProperty]
    private int _vectorscopeFrameTick;

    // One private buffer re-used for every frame, passed directly to VectorscopeSamples.
    private readonly float[] _vectorscopeBuffer = new float[256];

    /// <summary>
    /// Only replaced when UpdateAfterMetrics receives a match delta; otherwise it keeps its last
    /// text.
    /// </summary>
    [ObservableProperty]
    private string _loudnessMatchText = "A/B Match: 0.0 dB";

    // ── Per-metric text properties (no unified object) ─────────────────────────

    [ObservableProperty]
    private string _beforeLufsText = "-";

    [ObservableProperty]
    private string _afterLufsText = "-";

    [ObservableProperty]
    private string _beforeTruePeakText = "-";

    [ObservableProperty]
    private string _afterTruePeakText = "-";

    [ObservableProperty]
    private string _beforeLraText = "-";

    [ObservableProperty]
    private string _afterLraText = "-";

    [ObservableProperty]
    private string _beforeCrestText = "-";

    [ObservableProperty]
    private string _afterCrestText = "-";

    [ObservableProperty]
    private string _beforeCorrText = "-";

    [ObservableProperty]
    private string _afterCorrText = "-";

    [ObservableProperty]
    private string _beforeClipText = "-";

    [ObservableProperty]
    private string _afterClipText = "-";

    [ObservableProperty]
    private string _deltaLufsText = "-";

    [ObservableProperty]
    private string _deltaTruePeakText = "-";

    [ObservableProperty]
    private string _deltaCrestText = "-";

    [ObservableProperty]
    private string _deltaCorrText = "-";

    /// <summary>
    /// The localization service is only passed on to QcEvaluator when the checks are built.
    /// </summary>
    public MetrologyViewModel(ILocalizationService localization)
    {
        _localization = localization;
    }

    public AnalysisReport BeforeReport => _beforeReport;
    public AnalysisReport AfterReport => _afterReport;

    /// <summary>
    /// Re-runs formatting for whichever stored reports exist. It then raises notifications for four
    /// live properties without changing their values, so bound views re-read them. With no stored
    /// reports, only those notifications fire.
    /// </summary>
    public void RefreshFormattedMetrics()
    {
        if (_beforeReport is not null)
        {
            UpdateBeforeMetrics(_beforeReport);
        }

        if (_afterReport is not null)
        {
            UpdateAfterMetrics(_afterReport);
        }

        OnPropertyChanged(nameof(LiveMomentaryLufs));
        OnPropertyChanged(nameof(LiveCompGrDb));
        OnPropertyChanged(nameof(LiveLimiterGrDb));
        OnPropertyChanged(nameof(LiveCorrelation));
    }

    /// <summary>
    /// Returns a stable zero-allocation array slot. Write M/S samples here, then call
    /// <see cref="ApplyLiveMeters"/> with the number of points written.
    /// </summary>
    public float[] VectorscopeScratchBuffer => _vectorscopeBuffer;

    /// <summary>True when the meter bar is in a completely empty/idle state.</summary>
    public bool IsIdle =>
        LivePeakLeftDb <= -59.9 &&
        LivePeakRightDb <= -59.9 &&
        LiveCompGrDb <= 0.01 &&
        LiveLimiterGrDb <= 0.01 &&
        LiveMomentaryLufs <= -69.9 &&
        VectorscopePointCount == 0;

    /// <summary>
    /// The report is stored before formatting so that UpdateDeltaMetrics sees it. F1 and F2 fix the
    /// decimals, e.g. an integrated loudness of -14.04 becomes "-14.0 LUFS".
    /// </summary>
    public void UpdateBeforeMetrics(AnalysisReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        _beforeReport = report;

        BeforeLufsText   = $"{report.IntegratedLufs:F1} LUFS";
        BeforeTruePeakText = $"{report.TruePeakDbtp:F2} dBTP";
        BeforeLraText    = $"{report.LoudnessRangeLu:F1} LU";
        BeforeCrestText  = $"{report.CrestFactorDb:F1} dB";
        // The three-section format forces an explicit sign: 0.853 shows as "+0.85", -0.2 as
        // "-0.20", and zero as "0.00".
        BeforeCorrText   = $"{report.StereoCorrelation:+0.00;-0.00;0.00}";
        BeforeClipText   = $"{report.ClippedSamples}";

        UpdateDeltaMetrics();
    }

    /// <summary>
    /// Formats the after side the same way as the before side. A null loudnessMatchDeltaDb leaves
    /// LoudnessMatchText unchanged; a value of 1.26 gives "A/B Match: +1.3 dB".
    /// </summary>
    public void UpdateAfterMetrics(AnalysisReport report, double? loudnessMatchDeltaDb = null)
    {
        ArgumentNullException.ThrowIfNull(report);
        _afterReport = report;

        AfterLufsText    = $"{report.IntegratedLufs:F1} LUFS";
        AfterTruePeakText = $"{report.TruePeakDbtp:F2} dBTP";
        AfterLraText     = $"{report.LoudnessRangeLu:F1} LU";
        AfterCrestText   = $"{report.CrestFactorDb:F1} dB";
        AfterCorrText    = $"{report.StereoCorrelation:+0.00;-0.00;0.00}";
        AfterClipText    = $"{report.ClippedSamples}";

        if (loudnessMatchDeltaDb is not null)
        {
            LoudnessMatchText = $"A/B Match: {loudnessMatchDeltaDb.Value:+0.0;-0.0;0.0} dB";
        }

        UpdateDeltaMetrics();
    }

    /// <summary>
    /// Deltas are after minus before; e.g. -9.0 after and -14.5 before gives "+5.5 LU". If either
    /// report is missing, all four texts reset to "-". Loudness range and clip count have no delta
    /// text.
    /// </summary>
    public void UpdateDeltaMetrics()
    {
        if (_beforeReport is null || _afterReport is null)
        {
            DeltaLufsText = DeltaTruePeakText = DeltaCrestText = DeltaCorrText = "-";
            return;
        }

        double dLufs = _afterReport.IntegratedLufs - _beforeReport.IntegratedLufs;
        double dTp = _afterReport.TruePeakDbtp - _beforeReport.TruePeakDbtp;
        double dCrest = _afterReport.CrestFactorDb - _beforeReport.CrestFactorDb;
        double dCorr = _afterReport.StereoCorrelation - _beforeReport.StereoCorrelation;

        DeltaLufsText    = $"{dLufs:+0.0;-0.0;0.0} LU";
        DeltaTruePeakText = $"{dTp:+0.00;-0.00;0.00} dB";
        DeltaCrestText   = $"{dCrest:+0.0;-0.0;0.0} dB";
        DeltaCorrText    = $"{dCorr:+0.00;-0.00;0.00}";
    }

    /// <summary>
    /// Without an after report, it returns early and the previous checks stay listed.
    /// </summary>
    public void UpdateQcChecks(uint targetSampleRate, BitDepth exportBitDepth)
    {
        if (_afterReport is null)
        {
            return;
        }

        var result = QcEvaluator.Evaluate(_afterReport, targetSampleRate, exportBitDepth, _localization);

        QcChecks.Clear();
        foreach (var check in result.Checks)
        {
            QcChecks.Add(new QcCheckViewModel(check));
        }
    }

    /// <summary>Push live meter telemetry and M/S vectorscope data in a single call.</summary>
    public void ApplyLiveMeters(LiveMeters m, int vectorscopePoints)
    {
        // Every value is copied on every call, but the generated setters raise notifications only
        // when a value actually changes.
        LivePeakLeftDb = m.PeakLeftDb;
        LivePeakRightDb = m.PeakRightDb;
        LiveMomentaryLufs = m.MomentaryLufs;
        LiveCompGrDb = m.CompGrDb;
        LiveLimiterGrDb = m.LimiterGrDb;
        LiveCorrelation = m.StereoCorrelation;
        LiveTruePeakDb = m.LiveTruePeakDb;
        // VectorscopePointCount triggers the notification that tells the UI
        // to re-read — no polling loop needed.
        VectorscopePointCount = vectorscopePoints;

        // Promote the buffer into the observable array only when the UI must redraw.
        // Assigning _vectorscopeBuffer (the same backing array) directly keeps GC quiet.
        if (vectorscopePoints > 0)
        {
            // The same array is assigned only once. After that the setter would not fire for an
            // unchanged reference, so the tick increment is what signals new contents on later
            // frames.
            if (VectorscopeSamples != _vectorscopeBuffer)
                VectorscopeSamples = _vectorscopeBuffer;
            // Increment tick so subscribers always see a fresh change event even if the
            // array reference did not change.
            VectorscopeFrameTick++;
        }
        else if (VectorscopeSamples is not null)
        {
            // A frame with zero points clears the samples to null so views drop the old trace; the
            // next non-empty frame assigns the buffer again.
            VectorscopeSamples = null;
        }
    }

    /// <summary>
    /// Lets peaks fall while transport is stopped.
    /// VectorscopePointCount being set to 0 causes the UI to stop redrawing — no polling.
    /// </summary>
    public void DecayLiveMeters()
    {
        // On each call, peaks fall 2.5 dB toward -60, gain reduction falls 0.4 dB toward 0, and
        // true peak falls 3 dB toward -120. For example, a peak at -10 reaches the floor after 20
        // calls.
        LivePeakLeftDb = Math.Max(-60, LivePeakLeftDb - 2.5);
        LivePeakRightDb = Math.Max(-60, LivePeakRightDb - 2.5);
        LiveCompGrDb = Math.Max(0, LiveCompGrDb - 0.4);
        LiveLimiterGrDb = Math.Max(0, LiveLimiterGrDb - 0.4);
        LiveTruePeakDb = Math.Max(-120, LiveTruePeakDb - 3);

        // Momentary loudness steps only while it is above -70. From -20 it reads -68 after 12
        // calls and clamps to -70 on the 13th.
        if (LiveMomentaryLufs > -70)
            LiveMomentaryLufs = Math.Max(-70, LiveMomentaryLufs - 4);

        // Only the point count resets here. VectorscopeSamples keeps its buffer and the frame tick
        // is left unchanged.
        if (VectorscopePointCount > 0)
            VectorscopePointCount = 0;
    }
}
