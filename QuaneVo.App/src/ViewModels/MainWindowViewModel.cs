/*
 * Holds the state of the main mastering window: the services and timers it works with and the
 * bindable fields that the CommunityToolkit.Mvvm generator turns into notifying properties (file
 * and analysis state, split-compare panes, playback and A/B flags, reference, loop, rack
 * parameters, export settings and release metadata). The constructor, the commands and the change
 * hooks live in the other MainWindowViewModel partial files. IsBusy brackets the long async work.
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
    private readonly DistributionExportService? _exportService;
    private readonly IUserPreferencesRepository _prefsRepo;
    private readonly ILocalizationService _localization;
    private readonly IExternalLinkOpener _linkOpener;
    private readonly IAppTelemetryService _telemetry;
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
    /// While true, the property-change hooks skip their live work (engine update, history, status
    /// text), so a method can set many properties and then run one update at the end.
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
    /// Raises notifications for CanExport and CanMatchReference too, so the async commands switch
    /// those off while they run by setting IsBusy.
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
    private IReadOnlyList<float>? _referenceSpectrumDb;

    // ── Loop / playhead ───────────────────────────────────────────────────────

    [ObservableProperty]
    private bool _loopEnabled;

    [ObservableProperty]
    private double _loopStartRatio;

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
}
