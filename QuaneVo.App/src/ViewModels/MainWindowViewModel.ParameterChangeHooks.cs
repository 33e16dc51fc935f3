/*
 * Declares the observable settings of the main window view model and routes each change to the
 * right refresh. Every EQ, compressor, stereo, saturation, clipper, limiter, codec and monitor
 * setting funnels into OnAnyParamChanged. Sample rate and bit depth also rerun QC from the
 * after-report, and all export settings schedule a history record without touching live
 * processing. Codec and monitor changes post a localized status only while _suppressLiveUpdates is
 * false; the codec handler sets that flag itself when it clears delta-only mode. The low-GPU flag
 * is written to the preferences repository and changes how often the meter timer fires.
 */
using System;
using System.Text.Json;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuaneVo.App.Services;
using QuaneVo.Core.Licensing;
using QuaneVo.Core.Models;
using QuaneVo.Core.Ai;
using QuaneVo.Core.Projects;
using QuaneVo.Core.Telemetry;
using QuaneVo.NativeInterop;

namespace QuaneVo.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Fixed labels in band order B1 to B8, one entry per band.
    /// </summary>
    private static readonly string[] DefaultBandNames =
    {
        "B1 Low",
        "B2 Mud",
        "B3 Mid",
        "B4 Pres",
        "B5 De-Harsh",
        "B6 Side Air",
        "B7 Air",
        "B8 Tilt",
    };

    private static readonly string[] VariationCharacterIds = ["punchy", "analog", "balanced"];

    [ObservableProperty] private SaturationMode _saturationMode = SaturationMode.Tape;
    [ObservableProperty] private double _monitorTrimDb;

    /// <summary>
    /// A new processing property gets no live refresh unless it has a hook like these that calls
    /// OnAnyParamChanged.
    /// </summary>
    partial void OnEqAntiCrampingChanged(bool value) => OnAnyParamChanged();
    partial void OnEqLinearPhaseChanged(bool value) => OnAnyParamChanged();
    partial void OnSoloSelectedBandChanged(bool value) => OnAnyParamChanged();
    partial void OnCompressorEnabledChanged(bool value) => OnAnyParamChanged();
    partial void OnCompThresholdDbChanged(double value) => OnAnyParamChanged();
    partial void OnCompRatioChanged(double value) => OnAnyParamChanged();
    partial void OnCompAttackMsChanged(double value) => OnAnyParamChanged();
    partial void OnCompReleaseMsChanged(double value) => OnAnyParamChanged();
    partial void OnCompKneeDbChanged(double value) => OnAnyParamChanged();
    partial void OnCompSidechainHpfHzChanged(double value) => OnAnyParamChanged();
    partial void OnCompMakeupDbChanged(double value) => OnAnyParamChanged();
    partial void OnCompMixChanged(double value) => OnAnyParamChanged();
    partial void OnCompAutoReleaseChanged(bool value) => OnAnyParamChanged();
    partial void OnCompDetectorRmsChanged(double value) => OnAnyParamChanged();
    partial void OnCompStereoLinkChanged(double value) => OnAnyParamChanged();
    partial void OnStereoEnabledChanged(bool value) => OnAnyParamChanged();
    partial void OnMonoMakerHzChanged(double value) => OnAnyParamChanged();
    partial void OnStereoWidthChanged(double value) => OnAnyParamChanged();
    partial void OnUnmaskAmountChanged(double value) => OnAnyParamChanged();
    partial void OnDeharshAmountChanged(double value) => OnAnyParamChanged();
    partial void OnSaturationEnabledChanged(bool value) => OnAnyParamChanged();
    partial void OnSaturationModeChanged(SaturationMode value) => OnAnyParamChanged();
    partial void OnSaturationDriveDbChanged(double value) => OnAnyParamChanged();
    partial void OnSaturationMixChanged(double value) => OnAnyParamChanged();
    partial void OnPreClipperEnabledChanged(bool value) => OnAnyParamChanged();
    partial void OnPreClipperThresholdDbChanged(double value) => OnAnyParamChanged();
    partial void OnPreClipperKneeDbChanged(double value) => OnAnyParamChanged();
    partial void OnPreClipperMixChanged(double value) => OnAnyParamChanged();
    partial void OnLimiterEnabledChanged(bool value) => OnAnyParamChanged();
    partial void OnUseTargetLufsLockChanged(bool value) => OnAnyParamChanged();
    partial void OnLimiterTargetLufsChanged(double value) => OnAnyParamChanged();
    partial void OnLimiterCeilingDbtpChanged(double value) => OnAnyParamChanged();
    partial void OnLimiterDriveDbChanged(double value) => OnAnyParamChanged();
    partial void OnLimiterReleaseMsChanged(double value) => OnAnyParamChanged();
    partial void OnLimiterLookaheadMsChanged(double value) => OnAnyParamChanged();
    partial void OnLimiterOversamplingChanged(uint value) => OnAnyParamChanged();
    partial void OnLimiterStyleChanged(LimiterStyle value) => OnAnyParamChanged();
    partial void OnLimiterStereoLinkChanged(double value) => OnAnyParamChanged();

    /// <summary>
    /// Changing the sample rate or bit depth changes the export result, so QC is recomputed from
    /// the after-report before the change is queued into history.
    /// </summary>
    partial void OnSelectedSampleRateOptionChanged(string value)
    {
        UpdateQcFromAfterReport();
        ScheduleHistoryRecord();
    }

    partial void OnExportBitDepthChanged(BitDepth value)
    {
        UpdateQcFromAfterReport();
        ScheduleHistoryRecord();
    }

    /// <summary>
    /// Dither and format only schedule a history record; they do not refresh QC or live processing.
    /// </summary>
    partial void OnDitherModeChanged(DitherMode value) => ScheduleHistoryRecord();
    partial void OnExportFormatChanged(ExportFormat value) => ScheduleHistoryRecord();

    partial void OnCodecSimulationChanged(CodecSimulationMode value)
    {
        // Raised by hand because the generated setter notifies only CodecSimulation, not names
        // derived from it.
        OnPropertyChanged(nameof(IsCodecActive));
        // Turning the codec off also clears delta-only mode. Suppression wraps the nested
        // assignment so that its own OnCodecDeltaOnlyChanged call runs under suppression.
        if (value == CodecSimulationMode.Off && CodecDeltaOnly)
        {
            var previousSuppress = _suppressLiveUpdates;
            _suppressLiveUpdates = true;
            CodecDeltaOnly = false;
            _suppressLiveUpdates = previousSuppress;
        }

        // One refresh covers both the codec mode and any delta-only reset made above.
        OnAnyParamChanged();
        if (!_suppressLiveUpdates)
        {
            // In the active branch CodecDeltaOnly is still whatever the user set, so the delta tag
            // appears only in that case. The Off branch never reads it.
            StatusMessage = value == CodecSimulationMode.Off
                ? Loc["Status.CodecOff"]
                : Loc.Format("Status.CodecActive", value, CodecDeltaOnly ? " [DELTA ARTEFACTS]" : string.Empty);
        }
    }

    partial void OnCodecDeltaOnlyChanged(bool value) => OnAnyParamChanged();

    partial void OnMonitorModeChanged(MonitorMode value)
    {
        // The refresh runs even while suppressed; only the status text is gated.
        OnAnyParamChanged();
        if (!_suppressLiveUpdates)
        {
            StatusMessage = Loc.Format("Status.MonitorChanged", value.ToString());
        }
    }

    partial void OnIsLowGpuModeChanged(bool value)
    {
        // Load stays outside the try block, so a load failure propagates and nothing after it
        // runs.
        var prefs = _prefsRepo.Load();
        prefs.LowGpuMode = value;
        // Save failures are swallowed, so the in-memory flag, the meter cadence and the status
        // still change even if the preference is not saved.
        try
        {
            _prefsRepo.Save(prefs);
        }
        catch
        {
        }

        UpdateMeterTimerCadence();
        // Unlike the codec and monitor handlers, this status is not gated by _suppressLiveUpdates.
        StatusMessage = Loc[value ? "Status.LowGpuEnabled" : "Status.LowGpuDisabled"];
    }
}
