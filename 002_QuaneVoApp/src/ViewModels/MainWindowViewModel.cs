/*
 * Holds the state of the main mastering window as bindable properties and turns user actions into
 * calls on the mastering engine, the rack history and the preferences store. Most rack-changing
 * commands follow one order: change the rack or history, call SyncFromRack, push the properties to
 * the engine with PushToEngine, rerun the preview, record a history snapshot and persist
 * preferences. Commands that need the native runtime check for NativeMasteringEngine and otherwise
 * do nothing or report that it is needed. IsBusy brackets the long async work.
 * _suppressLiveUpdates makes the reference-listening commands return early and keeps the AI genre
 * step from applying its result.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuaneVo.Core.Abstractions;
using QuaneVo.Core.Export;
using QuaneVo.Core.Localization;
using QuaneVo.Core.Models;
using QuaneVo.Core.Presets;
using QuaneVo.Core.Sessions;
using QuaneVo.NativeInterop;

namespace QuaneVo.App.ViewModels;

/// <summary>
/// Main window ViewModel.
/// Manages file I/O, chain processing, and state for the A/B comparison panes.
/// </summary>
public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    private readonly IMasteringEngine _engine;
    private readonly DistributionExportService _exportService;
    private readonly IUserPreferencesRepository _prefsRepo;
    private readonly ILocalizationService _localization;
    private readonly IExternalLinkOpener _linkOpener;
    private readonly IAppTelemetryService _telemetry;
    private readonly RackHistoryService _history;
    private readonly DispatcherTimer _meterTimer;
    private readonly DispatcherTimer _analysisDebounceTimer;
    private readonly DispatcherTimer _historyDebounceTimer;
    /// <summary>
    /// Single-slot gate created with an initial and maximum count of one, so at most one holder can
    /// be inside it at a time.
    /// </summary>
    private readonly SemaphoreSlim _previewGate = new(1, 1);
    private int _previewVersion;
    /// <summary>
    /// While true, ListenOriginal and ListenMaster return at once and ApplyAiDetectedGenreAsync
    /// skips applying the detected genre; that method also sets it just for the span of its own
    /// SyncFromRack call.
    /// </summary>
    private bool _suppressLiveUpdates;
    private bool _disposed;

    // ── File and analysis state ───────────────────────────────────────────────

    private string _loadedFilePath = string.Empty;
    private string _autoPopulatedMetaTitle = string.Empty;
    /// <summary>
    /// Starts at -1, a value no non-negative whole-second count can equal.
    /// </summary>
    private int _lastTimePosSec = -1;
    private int _lastTimeDurSec = -1;
    private ExportReport? _lastExportReport;

    [ObservableProperty]
    private LanguageDescriptor _selectedLanguage;

    [ObservableProperty]
    private AudioOutputDevice _selectedAudioDevice;

    [ObservableProperty]
    private string _onnxPackStatusText = string.Empty;

    [ObservableProperty]
    private double _chorusStartRatio;

    [ObservableProperty]
    private double _chorusEndRatio;

    [ObservableProperty]
    private bool _hasDetectedChorus;

    /// <summary>
    /// Changing this also raises change notifications for the computed CanExport and
    /// CanMatchReference, so bindings to those refresh without being set themselves.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanExport), nameof(CanMatchReference))]
    private bool _hasAudio;

    /// <summary>
    /// Raises notifications for CanExport and CanMatchReference too, so the async commands below
    /// switch those off while they run by setting IsBusy.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanExport), nameof(CanMatchReference))]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isSplitCompareMode;

    [ObservableProperty]
    private bool _isAlbumBatchMode;

    [ObservableProperty]
    private int _selectedRackTabIndex;

    /// <summary>
    /// Initial status text, shown until the first command or load replaces it.
    /// </summary>
    [ObservableProperty]
    private string _statusMessage = "加载音频文件以开始";

    [ObservableProperty]
    private string _loadedFileName = string.Empty;

    [ObservableProperty]
    private string _sourceSpecBadge = string.Empty;

    // ── Rack / preset state ───────────────────────────────────────────────────

    [ObservableProperty]
    private PlatformPreset? _selectedPreset;

    [ObservableProperty]
    private GenreProfile? _selectedGenre;

    [ObservableProperty]
    private CharacterProfile? _selectedCharacter;

    /// <summary>
    /// Starts at 0.8, but ApplyAiDetectedGenreAsync writes Probability × 100 here, clamped to
    /// 0–100.
    /// </summary>
    [ObservableProperty]
    private double _autoMasterIntensity = 0.8;

    [ObservableProperty]
    private EqBandViewModel? _selectedEqBand;

    // ── Split-Compare state ───────────────────────────────────────────────────

    [ObservableProperty]
    private IReadOnlyList<float[]>? _afterWaveformPeaks;

    [ObservableProperty]
    private double _splitCurtainRatio = 0.5;

    /// <summary>
    /// Label of the side being auditioned in split-compare view.
    /// </summary>
    [ObservableProperty]
    private string _activeListenBadge = "A / SOURCE";

    [ObservableProperty]
    private IBrush? _beforePaneBorderBrush;

    [ObservableProperty]
    private IBrush? _afterPaneBorderBrush;

    /// <summary>
    /// Both panes start at 0.35 opacity.
    /// </summary>
    [ObservableProperty]
    private double _beforePaneOpacity = 0.35;

    [ObservableProperty]
    private double _afterPaneOpacity = 0.35;

    // ── Playback / A/B state ──────────────────────────────────────────────────

    [ObservableProperty]
    private bool _isPlaying;

    [ObservableProperty]
    private bool _isBypassed;

    [ObservableProperty]
    private bool _isListeningReference;

    [ObservableProperty]
    private bool _isLoudnessMatched;

    // ── Reference track state ─────────────────────────────────────────────────

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanMatchReference))]
    private bool _hasReference;

    [ObservableProperty]
    private string _referenceFileName = string.Empty;

    [ObservableProperty]
    private string _referenceBadgeText = string.Empty;

    [ObservableProperty]
    private double _referenceMatchAmount;

    [ObservableProperty]
    private IReadOnlyList<float>? _referenceSpectrumDb;

    // ── Loop / playhead ───────────────────────────────────────────────────────

    [ObservableProperty]
    private bool _loopEnabled;

    [ObservableProperty]
    private double _loopStartRatio;

    [ObservableProperty]
    private double _loopEndRatio;

    [ObservableProperty]
    private double _positionRatio;

    [ObservableProperty]
    private double _durationSecs;

    [ObservableProperty]
    private string _timeDisplay = "0:00 / 0:00";

    [ObservableProperty]
    private IReadOnlyList<float[]>? _waveformPeaks;

    [ObservableProperty]
    private IReadOnlyList<float>? _spectrumFreqs;

    [ObservableProperty]
    private IReadOnlyList<float>? _beforeSpectrumDb;

    [ObservableProperty]
    private IReadOnlyList<float>? _afterSpectrumDb;

    [ObservableProperty]
    private EqCurveResponse? _eqCurve;

    // ── Professional production chain toggles and parameters ──────────────────

    [ObservableProperty]
    private double _inputTrimDb;

    [ObservableProperty]
    private bool _dcOffsetRemoval;

    [ObservableProperty]
    private bool _hpfEnabled;

    [ObservableProperty]
    private double _hpfFreqHz = 35.0;

    [ObservableProperty]
    private FilterSlope _hpfSlope = FilterSlope.Db18PerOctave;

    [ObservableProperty]
    private bool _eqEnabled;

    [ObservableProperty]
    private bool _eqAntiCramping;

    [ObservableProperty]
    private bool _eqLinearPhase;

    [ObservableProperty]
    private bool _soloSelectedBand;

    [ObservableProperty]
    private bool _compressorEnabled;

    [ObservableProperty]
    private double _compThresholdDb = -12.0;

    [ObservableProperty]
    private double _compRatio = 3.0;

    [ObservableProperty]
    private double _compAttackMs = 5.0;

    [ObservableProperty]
    private double _compReleaseMs = 100.0;

    [ObservableProperty]
    private double _compKneeDb = 6.0;

    [ObservableProperty]
    private double _compSidechainHpfHz = 20.0;

    [ObservableProperty]
    private double _compMakeupDb;

    [ObservableProperty]
    private double _compMix = 1.0;

    [ObservableProperty]
    private bool _compAutoRelease;

    [ObservableProperty]
    private double _compDetectorRms = 0.0;

    [ObservableProperty]
    private double _compStereoLink = 1.0;

    [ObservableProperty]
    private bool _stereoEnabled;

    [ObservableProperty]
    private double _monoMakerHz = 100.0;

    [ObservableProperty]
    private double _stereoWidth = 1.0;

    [ObservableProperty]
    private double _unmaskAmount;

    [ObservableProperty]
    private double _deharshAmount;

    [ObservableProperty]
    private bool _saturationEnabled;

    [ObservableProperty]
    private SaturationMode _saturationMode = SaturationMode.Soft;

    [ObservableProperty]
    private double _saturationDriveDb;

    [ObservableProperty]
    private double _saturationMix = 1.0;

    [ObservableProperty]
    private bool _preClipperEnabled;

    [ObservableProperty]
    private double _preClipperThresholdDb = -2.0;

    [ObservableProperty]
    private double _preClipperKneeDb = 2.0;

    [ObservableProperty]
    private double _preClipperMix = 1.0;

    [ObservableProperty]
    private bool _limiterEnabled;

    [ObservableProperty]
    private bool _useTargetLufsLock;

    [ObservableProperty]
    private double _limiterTargetLufs = -9.0;

    [ObservableProperty]
    private double _limiterCeilingDbtp = -1.0;

    [ObservableProperty]
    private double _limiterDriveDb;

    [ObservableProperty]
    private double _limiterReleaseMs = 100.0;

    [ObservableProperty]
    private double _limiterLookaheadMs = 5.0;

    [ObservableProperty]
    private uint _limiterOversampling = 4u;

    [ObservableProperty]
    private LimiterStyle _limiterStyle = LimiterStyle.Clean;

    [ObservableProperty]
    private double _limiterStereoLink = 1.0;

    // ── Export configuration ──────────────────────────────────────────────────

    [ObservableProperty]
    private string _selectedSampleRateOption = "Auto (Match Source)";

    [ObservableProperty]
    private BitDepth _exportBitDepth = BitDepth.Float32;

    [ObservableProperty]
    private DitherMode _ditherMode = DitherMode.None;

    [ObservableProperty]
    private ExportFormat _exportFormat = ExportFormat.Flac;

    [ObservableProperty]
    private CodecSimulationMode _codecSimulation;

    [ObservableProperty]
    private bool _codecDeltaOnly;

    [ObservableProperty]
    private MonitorMode _monitorMode;

    // ── Release Metadata & QC ─────────────────────────────────────────────────

    [ObservableProperty]
    private string _metaTitle = string.Empty;

    [ObservableProperty]
    private string _metaArtist = string.Empty;

    [ObservableProperty]
    private string _metaAlbum = string.Empty;

    [ObservableProperty]
    private string _metaYear = string.Empty;

    [ObservableProperty]
    private string _metaIsrc = string.Empty;

    [ObservableProperty]
    private bool _alsoExportPromoMp3;

    [ObservableProperty]
    private bool _alsoExportQcReport;

    [ObservableProperty]
    private bool _isLowGpuMode;

    // ── Commands ──────────────────────────────────────────────────────────────

    [RelayCommand]
    private void RefreshAudioDevices()
    {
        // Works only with the native engine; with any other IMasteringEngine the command does
        // nothing.
        if (_engine is QuaneVo.NativeInterop.NativeMasteringEngine nativeEngine)
        {
            AudioHardwareController.RefreshAudioDevices(nativeEngine);
        }
    }

    [RelayCommand]
    private void ToggleMonoMonitor()
    {
        if (_engine is QuaneVo.NativeInterop.NativeMasteringEngine nativeEngine)
        {
            // Flips whatever state the engine reports, then reads it again, so the status reflects
            // the engine's state after the call rather than an assumed toggle.
            AudioHardwareController.SetMonoDownmixEnabled(nativeEngine, !nativeEngine.IsMonoDownmixEnabled);
            StatusMessage = nativeEngine.IsMonoDownmixEnabled
                ? _localization.Get("Status.MonoDownmixOn")
                : _localization.Get("Status.MonoDownmixOff");
        }
    }

    /// <summary>
    /// The generated async command does not run a second time while this call is still pending, and
    /// CanProcess decides when it is enabled.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanProcess))]
    private async Task ApplyMixDoctorFixesAsync()
    {
        if (_engine is QuaneVo.NativeInterop.NativeMasteringEngine nativeEngine)
        {
            IsBusy = true;
            StatusMessage = "分析混音健康度并执行自动修复中...";

            // The fix pass runs on a thread-pool thread; the await returns to the UI context
            // before any property is set.
            var result = await Task.Run(() => nativeEngine.ApplyMixDoctorFixes());

            IsBusy = false;
            StatusMessage = $"已成功自动修正 {result} 项混音问题";

            // A result of zero fixes leaves the rack, engine and history untouched; only the count
            // is reported.
            if (result > 0)
            {
                SyncFromRack();
                PushToEngine();
                _ = RunPreviewAsync();
                // Passes true, as edits do, while undo, redo and slot switches pass false.
                PublishHistorySnapshot(true);
                PersistPreferences();
            }
        }
    }

    [RelayCommand(CanExecute = nameof(CanUndoRack))]
    private void UndoRack()
    {
        // Undo returns false when there is nothing to undo, and the command then leaves every
        // property and the engine as they were.
        if (!_history.Undo())
            return;

        // The history now holds the restored rack, so it is copied into the properties before
        // those go to the engine.
        SyncFromRack();
        PushToEngine();
        _ = RunPreviewAsync();
        StatusMessage = _localization.Get("Status.RackUndone");
        // False here, unlike the true used after new edits.
        PublishHistorySnapshot(false);
        PersistPreferences();
    }

    [RelayCommand(CanExecute = nameof(CanRedoRack))]
    private void RedoRack()
    {
        if (!_history.Redo())
            return;

        SyncFromRack();
        PushToEngine();
        _ = RunPreviewAsync();
        StatusMessage = _localization.Get("Status.RackRedone");
        PublishHistorySnapshot(false);
        PersistPreferences();
    }

    [RelayCommand(CanExecute = nameof(CanSwitchSnapshot))]
    private void SwitchSnapshotSlot(string? slot)
    {
        // The parameter is the enum member's name as text; null, blank or unknown names are
        // ignored, and Enum.TryParse also accepts a numeric string.
        if (string.IsNullOrWhiteSpace(slot) || !Enum.TryParse<RackSnapshotSlot>(slot, out var parsed))
            return;

        // A false result from SwitchSlot stops the command before anything is synced or persisted.
        if (!_history.SwitchSlot(parsed))
            return;

        SyncFromRack();
        PushToEngine();
        _ = RunPreviewAsync();
        // The label passed in is read after the switch, so it names the new slot.
        StatusMessage = _localization.Get("Runtime.RackSwitchedTo", _history.CurrentSlotLabel);
        PublishHistorySnapshot(false);
        PersistPreferences();
    }

    [RelayCommand]
    private void LoopChorus()
    {
        // The loop region is copied from the detected chorus bounds, both ratios of the track
        // length.
        LoopStartRatio = ChorusStartRatio;
        LoopEndRatio = ChorusEndRatio;
        LoopEnabled = true;
        IsListeningReference = false;
        // The first call only locks the transport and sets loop points without starting playback;
        // later calls toggle between pausing and playing the loop.
        if (!_engine.TransportLocked)
        {
            _engine.TransportLocked = true;
            _engine.SetLoopPoints(LoopEnabled, LoopStartRatio, LoopEndRatio);
            StatusMessage = "已锁定并开启主歌-副歌循环播放";
        }
        else
        {
            // Playback state is read through CommandPlaybackController even for the native engine,
            // unlike TogglePlayPause.
            bool playing = CommandPlaybackController.IsPlaying(_engine);
            if (playing)
            {
                _engine.Pause();
            }
            else
            {
                _engine.SetLoopPoints(LoopEnabled, LoopStartRatio, LoopEndRatio);
                // Chain id 2 is used only here; TogglePlayPause uses 0 for the reference and 1
                // otherwise. Loop points are set before Play and the seek comes after it, so
                // playback starts at the loop start.
                _engine.Play(chainId: 2);
                _engine.SetPositionRatio(LoopStartRatio);
            }
        }
    }

    [RelayCommand]
    private void ShowConsoleView()
    {
        // The two view flags never both end up true: the console view has both false and each
        // other view sets exactly one.
        IsSplitCompareMode = false;
        IsAlbumBatchMode = false;
    }

    [RelayCommand]
    private void ShowSplitCompareView()
    {
        IsSplitCompareMode = true;
        IsAlbumBatchMode = false;
    }

    [RelayCommand]
    private void ShowAlbumBatchView()
    {
        IsSplitCompareMode = false;
        IsAlbumBatchMode = true;
    }

    [RelayCommand]
    private void ToggleAbMode()
    {
        // The flag flips first, and the engine chain is then chosen from the new value.
        IsListeningReference = !IsListeningReference;
        ApplyChainModeForCurrentListenState();
    }

    [RelayCommand]
    private void JumpToStart()
    {
        _engine.SetPositionRatio(0);
    }

    // ── Reference track commands ──────────────────────────────────────────────

    [RelayCommand]
    private void ClearReference()
    {
        // The engine reference is dropped before the UI state, and every reference field goes back
        // to its empty value, including the spectrum overlay, which becomes null.
        _engine.ClearReference();
        HasReference = false;
        ReferenceFileName = string.Empty;
        ReferenceBadgeText = string.Empty;
        ReferenceMatchAmount = 0;
        ReferenceSpectrumDb = null;
        // If the reference was being auditioned, listening drops back to the processed chain so
        // the engine isn't left on a cleared reference.
        if (IsListeningReference)
        {
            IsListeningReference = false;
            ApplyChainModeForCurrentListenState();
        }
        // The message names the current snapshot slot.
        var removedMsg = _localization.Get("Status.RemovedCurrentSlotReference", _history.CurrentSlotLabel);
        StatusMessage = removedMsg;
        PersistPreferences();
    }

    [RelayCommand(CanExecute = nameof(CanRunReferenceMatch))]
    private async Task RunReferenceMatchAsync()
    {
        IsBusy = true;
        StatusMessage = "正在计算匹配滤波曲线并进行闭环完整仿真...";
        // Yielding lets the busy flag and the status text render before the match call starts.
        await Task.Yield();

        var result = await _engine.RunReferenceMatchAsync();
        // Cleared before the Success check, so the failure path also leaves the window unbusy.
        IsBusy = false;

        if (!result.Success)
        {
            StatusMessage = result.StatusMessage;
            return;
        }

        ReferenceMatchAmount = result.MatchAmount;
        // The match amount from the engine is applied together with the selected preset's chain
        // mode, and only then pushed to the engine.
        ApplyTonalMatchResult(result.MatchMode, SelectedPreset!.ChainMode, ReferenceMatchAmount);
        PushToEngine();
        await RunPreviewAsync();
        PublishHistorySnapshot(true);
        // Awaited after the preview and snapshot, so the before spectrum is refreshed last.
        await RefreshBeforeSpectrumAsync();
        // F2 prints the mean spectrum error with two decimals, e.g. 0.4567 becomes "0.46".
        StatusMessage = $"{result.StatusMessage} [闭环验证: MRE={result.MeanSpectrumErrorDb:F2}dB, 数量={result.EqBandCount}]";
        PersistPreferences();
    }

    [RelayCommand]
    private void ListenOriginal()
    {
        // Unlike ListenMaster, this also requires loaded audio.
        if (!HasAudio || !HasReference || _suppressLiveUpdates)
            return;

        IsListeningReference = false;
        ApplyChainModeForCurrentListenState();
        if (_engine is not NativeMasteringEngine native)
            return;

        // The current position is taken from the engine, not from PositionRatio.
        double posRatio = native.GetPositionRatio();
        double alignedTargetRatio = posRatio;

        // 同步时间指向：原始 <-> 母带
        if (native.GetDurationSecs() > 0.001)
        {
            double timeSecs = posRatio * native.GetDurationSecs();
            alignedTargetRatio = Math.Clamp(timeSecs / native.GetReferenceDurationSecs(), 0.0, 1.0);
        }

        native.SetPositionRatio(alignedTargetRatio);
        StatusMessage = _localization.Get("Status.SwitchedToOriginalSync");
    }

    [RelayCommand]
    private void ListenMaster()
    {
        if (!HasReference || _suppressLiveUpdates)
            return;

        IsListeningReference = true;
        // Looping is turned off whenever the reference is selected.
        LoopEnabled = false;
        ApplyChainModeForCurrentListenState();
        if (_engine is not NativeMasteringEngine native)
            return;
        
        double posRatio = native.GetPositionRatio();
        double alignedTargetRatio = posRatio;

        // 同步时间指向：原始 <-> 母带
        if (native.GetDurationSecs() > 0.001)
        {
            double compTimeSecs = posRatio * native.GetDurationSecs();
            alignedTargetRatio = Math.Clamp(compTimeSecs / native.GetReferenceDurationSecs(), 0.0, 1.0);
        }

        native.SetPositionRatio(alignedTargetRatio);
        StatusMessage = "已切换到参考匹配母带并同步时间指向";
    }

    [RelayCommand]
    private void TogglePlayPause()
    {
        bool playing;
        // The native engine reports its own play state; any other engine is queried through
        // CommandPlaybackController.
        switch (_engine)
        {
            case NativeMasteringEngine native:
                {
                    playing = native.IsPlaying();
                    if (playing) native.Pause();
                    else native.Play(chainId: IsListeningReference ? 0 : 1);
                    break;
                }
            default:
                {
                    playing = CommandPlaybackController.IsPlaying(_engine);
                    if (playing)
                    { _engine.Pause(); }
                    else
                    {
                        _engine.Play(chainId: IsListeningReference ? 0 : 1);
                        // Only the non-native branch seeks to the bound PositionRatio after
                        // starting.
                        _engine.SetPositionRatio(PositionRatio);
                    }
                    break;
                }
        }
        // Set to the opposite of the state read before the toggle.
        IsPlaying = !playing;
    }

    [RelayCommand]
    private void StopPlayback()
    {
        _engine.Stop();
        IsPlaying = false;
        // Stop also rewinds the bound playhead to the start.
        PositionRatio = 0;
    }
    [RelayCommand]
    private void ResetRack()
    {
        // These values repeat the field initializers above; when a default changes there, change
        // it here too or a reset will give a different rack than a fresh start.
        IsSplitCompareMode = false;
        InputTrimDb = 0.0;
        DcOffsetRemoval = false;
        HpfEnabled = false;
        HpfFreqHz = 35.0;
        HpfSlope = FilterSlope.Db18PerOctave;
        EqEnabled = false;
        EqAntiCramping = false;
        EqLinearPhase = false;
        SoloSelectedBand = false;
        CompressorEnabled = false;
        CompThresholdDb = -12.0;
        CompRatio = 3.0;
        CompAttackMs = 5.0;
        CompReleaseMs = 100.0;
        CompKneeDb = 6.0;
        CompSidechainHpfHz = 20.0;
        CompMakeupDb = 0.0;
        CompMix = 1.0;
        CompAutoRelease = false;
        CompDetectorRms = 0.0;
        CompStereoLink = 1.0;
        StereoEnabled = false;
        MonoMakerHz = 100.0;
        StereoWidth = 1.0;
        UnmaskAmount = 0.0;
        DeharshAmount = 0.0;
        SaturationEnabled = false;
        SaturationMode = SaturationMode.Soft;
        SaturationDriveDb = 0.0;
        SaturationMix = 1.0;
        PreClipperEnabled = false;
        PreClipperThresholdDb = -2.0;
        PreClipperKneeDb = 2.0;
        PreClipperMix = 1.0;
        LimiterEnabled = false;
        UseTargetLufsLock = false;
        LimiterTargetLufs = -9.0;
        LimiterCeilingDbtp = -1.0;
        LimiterDriveDb = 0.0;
        LimiterReleaseMs = 100.0;
        LimiterLookaheadMs = 5.0;
        LimiterOversampling = 4;
        LimiterStyle = LimiterStyle.Clean;
        LimiterStereoLink = 1.0;
        // History is cleared before SyncFromRack, so the reset rack becomes the new starting point
        // and earlier edits can't be undone.
        _history.Clear();
        SyncFromRack();
        PushToEngine();
        _ = RunPreviewAsync();
        StatusMessage = _localization.Get("Status.RackReset");
        PublishHistorySnapshot(true);
        PersistPreferences();
    }

    [RelayCommand(CanExecute = nameof(CanAddBand))]
    private void AddEqBand()
    {
        // Numbering is count + 1: with three bands, the new one is named "Band 4".
        var nextIndex = EqBands.Count + 1;
        // New bands are enabled bells at 1 kHz, +1 dB, Q 0.707, so adding one is heard at once.
        EqBands.Add(new EqBandViewModel
        {
            DisplayName = $"Band {nextIndex}",
            Type = EqBandType.Bell,
            FrequencyHz = 1000.0,
            GainDb = 1.0,
            Q = 0.707,
            IsEnabled = true
        });

        StatusMessage = $"已添加 {nextIndex} 段自定义 EQ 频段。";
        // The edit lives in EqBands, so it goes straight to the engine without a SyncFromRack
        // step.
        PushToEngine();
        _ = RunPreviewAsync();
        PublishHistorySnapshot(true);
        PersistPreferences();
    }

    [RelayCommand]
    private void RemoveSelectedEqBand()
    {
        var selected = SelectedEqBand;
        if (selected is null)
            return;

        // A selection that is no longer in the collection gives -1 and is ignored.
        var index = EqBands.IndexOf(selected);
        if (index < 0)
            return;

        EqBands.RemoveAt(index);
        // Selection moves to the band that now sits at the removed index, or to the new last one.
        // Removing index 3 of four leaves three bands, clamp(3, 0, 2) = 2, the last. Removing
        // index 1 selects the band that was at index 2. An empty list gives null.
        SelectedEqBand = EqBands.Count == 0
            ? null
            : EqBands[Math.Clamp(index, 0, EqBands.Count - 1)];

        StatusMessage = "已移除所选 EQ 频段。";
        PushToEngine();
        _ = RunPreviewAsync();
        PublishHistorySnapshot(true);
        PersistPreferences();
    }

    [RelayCommand(CanExecute = nameof(CanApplyAiGenre))]
    private async Task ApplyAiDetectedGenreAsync()
    {
        if (_engine is not NativeMasteringEngine native)
        {
            StatusMessage = _localization.Get("Status.NeedNativeRuntimeGenre");
            return;
        }

        IsBusy = true;
        StatusMessage = _localization.Get("Status.LoadingOnnxModel");

        // Run on background thread to avoid freezing UI
        var detection = await Task.Run(() => native.DetectGenreWithOnnx());

        IsBusy = false;

        // The engine signals failure with the Confidence value "failed". The shown reason is the
        // localized text for ReasonKey, falling back to Explanation, and a usage event records the
        // key.
        if (detection.Confidence == "failed")
        {
            var warnMsg = _localization.GetOrDefault(detection.ReasonKey ?? string.Empty, detection.Explanation);
            StatusMessage = $"⚠️ {_localization.Get("Status.GenreDetectionFailed")}：{warnMsg}";
            AppendUsageEvent("genre-detect-failed", new Dictionary<string, string?>
            {
                ["reason"] = detection.ReasonKey
            });
            return;
        }

        // A result without a genre id ends the command, and no settings change.
        if (string.IsNullOrEmpty(detection.GenreId))
        {
            StatusMessage = _localization.Get("Status.GenreDetectionNoMatch");
            return;
        }

        // Use MatchReasonKey and ReasonArgs to ensure cross-language consistency
        string localizedReason = detection.MatchReasonKey is not null
            ? string.Format(_localization.Get(detection.MatchReasonKey), detection.ReasonArgs)
            : (detection.Explanation ?? string.Empty);

        // When live updates are suppressed, neither the genre nor the intensity is applied, but
        // the status line and persistence below still run.
        if (!_suppressLiveUpdates)
        {
            // Apply genre in memory and push to audio engine immediately
            if (_engine is NativeMasteringEngine nativeEngine)
            {
                nativeEngine.ApplyGenre(detection.GenreId);
                // The flag is set only around SyncFromRack and cleared before PushToEngine, so
                // pushing and previewing run with it off.
                _suppressLiveUpdates = true;
                SyncFromRack();
                _suppressLiveUpdates = false;
                PushToEngine();
                _ = RunPreviewAsync();
                PublishHistorySnapshot(true);
            }

            const double confidenceThresholdForIntensity = 0.05;
            // Any of the three named labels passes, and so does any probability of at least 0.05.
            // A probability of 0.62 gives an intensity of 62, while a "low" result at 0.03 leaves
            // the intensity as it was.
            if (detection.Confidence == "high" || detection.Confidence == "medium" || detection.Confidence == "exploratory" || detection.Probability >= confidenceThresholdForIntensity)
            {
                AutoMasterIntensity = Math.Clamp(detection.Probability * 100.0, 0.0, 100.0);
            }
        }

        StatusMessage = $"🧠 {_localization.Get("Status.ApplyGenreSuccess", detection.GenreName, localizedReason)}";
        PersistPreferences();
    }

    [RelayCommand(CanExecute = nameof(CanAutoMaster))]
    private async Task RunAutoMasterAsync()
    {
        if (_engine is not NativeMasteringEngine native)
        {
            StatusMessage = _localization.Get("Status.NeedNativeRuntimeAutoMaster");
            return;
        }

        IsBusy = true;
        StatusMessage = _localization.Get("Status.RunningAutoMaster");

        // The auto-master call is synchronous; the await comes only with the preview that follows.
        native.RunAutoMaster();
        SyncFromRack();
        PushToEngine();
        await RunPreviewAsync();

        IsBusy = false;
        StatusMessage = _localization.Get("Status.AutoMasterCompleted");
        PersistPreferences();
    }

    [RelayCommand(CanExecute = nameof(CanProcess))]
    private async Task RunPreviewAnalysisAsync()
    {
        // The command wrapper exists so CanProcess can gate the preview and the async command can
        // block overlapping runs.
        await RunPreviewAsync();
    }

    [RelayCommand]
    private void SaveUserPreset()
    {
        // The name counts existing user presets: with two saved, the new one gets number 3.
        var profile = new UserPresetProfile
        {
            Name = $"家庭机架预设 {_history.UserPresets.Count + 1}",
            TemplateId = SelectedPreset?.Id,
            GenreId = SelectedGenre?.Id,
            CharacterId = SelectedCharacter?.Id,
            MonitorMode = MonitorMode,
            CodecSimulationMode = CodecSimulation,
            PreferredSampleRateOption = SelectedSampleRateOption,
            UseTargetLufsLock = UseTargetLufsLock,
            LimiterStyle = LimiterStyle,
            LimiterOversampling = LimiterOversampling,
            LimiterReleaseMs = LimiterReleaseMs,
            LimiterLookaheadMs = LimiterLookaheadMs,
            DitherMode = DitherMode,
            Rack = _history.CurrentState.Clone()
        };

        _history.SaveUserPreset(profile);
        StatusMessage = _localization.Get("Status.UserPresetSaved", profile.Name);
        PersistPreferences();

        // The native engine also receives the preset as JSON; other engines get only the history
        // entry and the persisted preferences.
        if (_engine is NativeMasteringEngine native)
        {
            native.SaveUserPresetJson(profile.ToJson());
        }
    }

    [RelayCommand(CanExecute = nameof(CanManageSelectedUserPreset))]
    private void ApplySelectedUserPreset()
    {
        // Nothing is synced or persisted when no preset is selected or ApplyUserPreset returns
        // false.
        if (SelectedUserPreset is null || !_history.ApplyUserPreset(SelectedUserPreset))
            return;

        SyncFromRack();
        PushToEngine();
        _ = RunPreviewAsync();
        StatusMessage = _localization.Get("Status.AppliedUserPreset", SelectedUserPreset.Name);
        PersistPreferences();
    }

    [RelayCommand(CanExecute = nameof(CanManageSelectedUserPreset))]
    private void DeleteSelectedUserPreset()
    {
        if (SelectedUserPreset is null)
            return;

        // The name is read before RemoveUserPreset, so the message does not depend on what the
        // selection becomes afterwards.
        var removedName = SelectedUserPreset.Name;
        _history.RemoveUserPreset(SelectedUserPreset);
        StatusMessage = _localization.Get("Status.RemovedUserPreset", removedName);
        PersistPreferences();
    }

    [RelayCommand]
    private void OpenReviewPage()
    {
        // Any exception from the link opener is caught and its message shown in the status line,
        // so a failure to open a page never ends the command with an error.
        try
        {
            _linkOpener.Open(ReportLinks.ReviewUrl);
            StatusMessage = _localization.Get("Status.OpenedReviewPage");
        }
        catch (Exception ex)
        {
            StatusMessage = _localization.Get("Status.OpenReviewPageFailed", ex.Message);
        }
    }

    [RelayCommand]
    private void OpenSupportPage()
    {
        // Same handling as the review page: the outcome is reported in the status line, and
        // exceptions do not propagate.
        try
        {
            _linkOpener.Open(ReportLinks.SponsorUrl);
            StatusMessage = _localization.Get("Status.OpenedSupportPage");
        }
        catch (Exception ex)
        {
            StatusMessage = _localization.Get("Status.OpenSupportPageFailed", ex.Message);
        }
    }
}
