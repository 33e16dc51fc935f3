/*
 * Runs the main mastering window as one view model. It wires the native engine, licensing, stem,
 * album batch, tour and session helpers together and routes their status text into one shared
 * status line. Parameter edits go into a debounced history: each edit restarts a 420 ms timer, and
 * the current rack is built and recorded when that timer fires or when undo, redo, slot switching
 * or the mix fixer needs a settled state. A separate 180 ms timer batches the preview analysis,
 * playing or not, since the engine already holds the edited parameters. The listen source and the
 * pane highlights both come from the reference and bypass flags, and reference listening wins
 * over bypass.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuaneVo.App.Localization;
using QuaneVo.Core.Models;
using QuaneVo.Core.Presets;

using QuaneVo.Core.Abstractions;
using QuaneVo.Core.Localization;
using QuaneVo.Core.Export;
using QuaneVo.Core.Licensing;
using QuaneVo.Core.Ai;
using QuaneVo.Core.Album;
using QuaneVo.Core.Sessions;

namespace QuaneVo.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Holds the undo/redo stack and the four snapshot slots; it is seeded once in the constructor
    /// and only fed settled states through FlushPendingHistory.
    /// </summary>
    private readonly RackHistoryService _history = new();

    public MainWindowViewModel(
        IMasteringEngine engine,
        ISessionProjectRepository sessionRepo,
        IUserPresetRepository presetRepo,
        IUserPreferencesRepository prefsRepo,
        ILocalizationService localization,
        ILicenseService licenseService,
        ILicenseFeatureGate featureGate,
        IExternalLinkOpener linkOpener,
        string? engineInitError = null,
        IAppTelemetryService? telemetry = null,
        ITrialStateService? trialService = null)
    {
        _engine = engine;
        _exportService = engine != null ? new DistributionExportService(engine, localization) : null;
        _prefsRepo = prefsRepo;
        _localization = localization;
        _linkOpener = linkOpener;
        _telemetry = telemetry ?? new Core.Abstractions.NullAppTelemetryService();

        Loc = new LocalizationProxy(_localization);
        AvailableLanguages = _localization.AvailableLanguages;
        _selectedLanguage = _localization.CurrentDescriptor;

        // Initialize text properties with dynamic defaults
        _loadedFileName = Loc["Status.NoFile"];
        _referenceFileName = Loc["Status.NoRef"];
        _activeListenBadge = Loc["Split.ListenActiveMaster"];

        Licensing = new LicensingViewModel(
            licenseService,
            featureGate,
            _localization,
            linkOpener,
            SetStatusMessage,
            unlocked =>
            {
                OnnxPackStatusText = Loc.Format("Header.OnnxStatus", Stems.InstalledOnnxPackCount);
                StatusMessage = unlocked ? Loc.Format("Status.Unlocked", licenseService.CurrentStatus.Edition) : Loc["Status.AppLicenseDeactivated"];
            },
            _telemetry,
            () =>
            {
                // Claims the one-time first-activation flag in the preferences, so only the first
                // activation is reported as the first.
                var prefs = prefsRepo.Load();
                if (prefs.HasTrackedFirstProActivation) return false;
                prefs.HasTrackedFirstProActivation = true;
                prefsRepo.Save(prefs);
                return true;
            },
            trialService);
        Metrology = new MetrologyViewModel(_localization);
        Ai = new AiAssistantViewModel(_localization);
        Sessions = new SessionPresetsViewModel(sessionRepo, presetRepo, prefsRepo);
        WhatsNew = new WhatsNewViewModel(_localization);

        // Platform presets & genre profiles
        Presets = new ObservableCollection<PlatformPreset>(PlatformPresets.GetLocalized(_localization.CurrentLanguage));
        // The first preset, genre and character become the defaults, so each localized list must
        // return at least one entry or construction throws.
        _selectedPreset = Presets[0];
        Genres = new ObservableCollection<GenreProfile>(GenreProfiles.GetLocalized(_localization.CurrentLanguage));
        _selectedGenre = Genres[0];
        Characters = new ObservableCollection<CharacterProfile>(CharacterProfiles.GetLocalized(_localization.CurrentLanguage));
        _selectedCharacter = Characters[0];

        // Checked once here and exposed through a get-only property, so installing ffmpeg later is
        // not picked up by this instance.
        IsFfmpegAvailable = Core.Export.OptionalMp3Transcoder.IsFfmpegAvailable();
        _isLowGpuMode = prefsRepo.Load().LowGpuMode;

        AudioDevices = new ObservableCollection<AudioOutputDevice>();
        // Runs silently so that startup does not post a device count to the status line.
        RefreshAudioDevicesInternal(silent: true);

        // A tour step switches the view (split compare or console) and the rack tab itself.
        Tour = new GuidedTourViewModel(
            prefsRepo,
            (split, tab) =>
            {
                if (split is bool s)
                {
                    if (s) ShowSplitCompareView(); else ShowConsoleView();
                }

                if (tab is int t) SelectedRackTabIndex = t;
            },
            SetStatusMessage,
            TrackTourStepViewed);

        // Parses the saved stem mode case-insensitively and falls back to AnalyticRealtime when the
        // stored text is missing or unknown.
        QuaneVo.Core.Ai.StemEngineMode savedMode = Enum.TryParse(prefsRepo.Load().PreferredStemEngineMode, true, out QuaneVo.Core.Ai.StemEngineMode m) ? m : QuaneVo.Core.Ai.StemEngineMode.AnalyticRealtime;
        // A saved neural mode is downgraded when the licence no longer allows the neural stem
        // packs, so a lapsed licence cannot reopen in a Pro stem mode.
        if (savedMode != QuaneVo.Core.Ai.StemEngineMode.AnalyticRealtime && !featureGate.Evaluate(ProFeature.NeuralStemPacks).IsAllowed)
        {
            savedMode = QuaneVo.Core.Ai.StemEngineMode.AnalyticRealtime;
        }

        Multiband = new MultibandViewModel(OnAnyParamChanged);
        Stems = new StemRebalanceViewModel(
            OnAnyParamChanged,
            modelManager: null,
            trialService,
            isProUnlocked: () => IsProAccessGranted(featureGate),
            onStemTrialExhausted: OnStemCutLimitReached,
            hardwareProfile: null,
            initialEngineMode: savedMode,
            initialLanguage: _localization.CurrentLanguage,
            onEngineModeChanged: OnStemEngineModeChanged);

        _onnxPackStatusText = Loc.Format("Header.OnnxStatus", Stems.InstalledOnnxPackCount);

        AlbumBatchService? batchService = engine != null ? new AlbumBatchService(engine, _localization) : null;
        // The album view model pulls parameters through BuildParams on demand, so it always sees
        // the current rack instead of a copy taken at construction.
        Album = new AlbumBatchViewModel(batchService, BuildParams, msg => StatusMessage = msg, 
            _localization, SetBusy,
            restoreConsoleEngineAsync: () => RestoreConsoleEngineAfterBatchAsync(),
            tryCheckProFeature: feature => TryCheckProFeature(feature),
            isGlobalBusy: GetBusy);

        MasteringParams defaultParams = SelectedPreset.CreateBaseParams();
        EqBands = new ObservableCollection<EqBandViewModel>();
        SyncEqBandsCollection(defaultParams.EqBands);
        // Assumes the preset's default parameters produce at least one EQ band, because index 0 is
        // read without a check.
        SelectedEqBand = EqBands[0];
        if (_engine is not null)
        {
            // Properties are filled from the defaults before history is seeded, so BuildParams
            // returns the applied rack and not empty fields.
            ApplyParamsToProperties(defaultParams);
            _history.Initialize(BuildParams());
            RefreshEqCurveOnly();
            StatusMessage = Loc["Status.Ready"];
        }
        else
        {
            // Without an engine the properties were never applied, so history is seeded straight
            // from the preset defaults.
            _history.Initialize(defaultParams);
            StatusMessage = "Native engine initialization error: " + (engineInitError ?? "unknown");
        }

        // Starts at about 30 ticks per second, or about 15 in low-GPU mode;
        // UpdateMeterTimerCadence later slows this to 4 per second when idle.
        _meterTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(_isLowGpuMode ? 66 : 33) };
        _meterTimer.Tick += OnMeterTick;
        _meterTimer.Start();

        // Each burst of restarts produces exactly one preview analysis once edits pause for 180 ms;
        // the engine already got the parameters from OnAnyParamChanged, also during playback.
        _analysisDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        _analysisDebounceTimer.Tick += OnAnalysisDebounceTick;

        _historyDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(420) };
        // Fires 420 ms after the last scheduled edit and records that settled state as one undo
        // step.
        _historyDebounceTimer.Tick += (_, _) => FlushPendingHistory();
    }

    public LocalizationProxy Loc { get; }
    public IReadOnlyList<LanguageDescriptor> AvailableLanguages { get; }
    public LicensingViewModel Licensing { get; }
    public MetrologyViewModel Metrology { get; }
    public AiAssistantViewModel Ai { get; }
    public SessionPresetsViewModel Sessions { get; }
    public WhatsNewViewModel WhatsNew { get; }
    public GuidedTourViewModel Tour { get; }
    public MultibandViewModel Multiband { get; }
    public StemRebalanceViewModel Stems { get; }
    public AlbumBatchViewModel Album { get; }
    public ObservableCollection<PlatformPreset> Presets { get; }
    public ObservableCollection<GenreProfile> Genres { get; }
    public ObservableCollection<CharacterProfile> Characters { get; }
    public ObservableCollection<AudioOutputDevice> AudioDevices { get; }

    public IReadOnlyList<EqFilterType> EqFilterTypes { get; } = Enum.GetValues<EqFilterType>();
    public IReadOnlyList<FilterSlope> FilterSlopes { get; } = Enum.GetValues<FilterSlope>();
    public IReadOnlyList<ChannelMode> ChannelModes { get; } = Enum.GetValues<ChannelMode>();
    public IReadOnlyList<SaturationMode> SaturationModes { get; } = Enum.GetValues<SaturationMode>();
    public IReadOnlyList<LimiterStyle> LimiterStyles { get; } = Enum.GetValues<LimiterStyle>();
    public IReadOnlyList<CodecSimulationMode> CodecSimulationModes { get; } = Enum.GetValues<CodecSimulationMode>();
    public IReadOnlyList<MonitorMode> MonitorModes { get; } = Enum.GetValues<MonitorMode>();
    public IReadOnlyList<BitDepth> BitDepthOptions { get; } = Enum.GetValues<BitDepth>();
    public IReadOnlyList<DitherMode> DitherModes { get; } = Enum.GetValues<DitherMode>();
    public IReadOnlyList<ExportFormat> ExportFormats { get; } = Enum.GetValues<ExportFormat>();

    public IReadOnlyList<string> SampleRateOptions { get; } = new[] { "Native", "44100 Hz", "48000 Hz", "88200 Hz", "96000 Hz" };
    public IReadOnlyList<uint> OversamplingOptions { get; } = new[] { 4u, 8u };
    public ObservableCollection<EqBandViewModel> EqBands { get; }

    /// <summary>
    /// Both are computed from other properties, so code that changes audio, reference or busy state
    /// must raise change notifications for them.
    /// </summary>
    public bool CanExport => HasAudio && !IsBusy;
    public bool CanMatchReference => HasAudio && HasReference && !IsBusy;

    /// <summary>
    /// A pending, unrecorded edit counts as undoable. UndoRack flushes it first, so the undo button
    /// is enabled right after the first edit.
    /// </summary>
    public bool CanUndo => _history.CanUndo || _historyDebounceTimer.IsEnabled;
    public bool CanRedo => _history.CanRedo;
    public bool IsSlot0Active => _history.ActiveSlotIndex == 0;
    public bool IsSlot1Active => _history.ActiveSlotIndex == 1;
    public bool IsSlot2Active => _history.ActiveSlotIndex == 2;
    public bool IsSlot3Active => _history.ActiveSlotIndex == 3;

    public bool IsFfmpegAvailable { get; }
    public bool IsCodecActive => CodecSimulation != CodecSimulationMode.Off;

    /// <summary>
    /// Picks 250 ms when nothing plays and metrology is idle, otherwise 66 ms in low-GPU mode or 33
    /// ms, and only writes the interval when it actually differs.
    /// </summary>
    private void UpdateMeterTimerCadence()
    {
        if (_meterTimer is null)
        {
            return;
        }

        TimeSpan interval = TimeSpan.FromMilliseconds(
            !IsPlaying && Metrology.IsIdle
                ? 250
                : IsLowGpuMode ? 66 : 33);
        if (_meterTimer.Interval != interval)
        {
            _meterTimer.Interval = interval;
        }
    }

    /// <summary>Reloads the licensing state from disk and refreshes the stem trial badge.</summary>
    public void SyncSharedExternalState()
    {
        // Meant for when another window or process may have changed the licence files, so both the
        // licence view and the trial badge reflect disk.
        Licensing.RefreshFromDisk();
        Stems.RefreshTrialBadge();
    }

    [RelayCommand]
    private void RefreshAudioDevices() => RefreshAudioDevicesInternal(silent: false);

    private void RefreshAudioDevicesInternal(bool silent)
    {
        if (_engine is null)
        {
            return;
        }

        try
        {
            // The previous selection is remembered by name because the refreshed list holds new
            // device objects.
            string? prevName = SelectedAudioDevice?.Name;
            var list = _engine.ListAudioDevices();
            // Suppression stops the clear and re-add, and the selection change, from scheduling
            // history records while the collection is rebuilt.
            _suppressLiveUpdates = true;
            try
            {
                AudioDevices.Clear();
                foreach (AudioOutputDevice d in list)
                {
                    AudioDevices.Add(d);
                }

                AudioOutputDevice? resolved = AudioDevices.FirstOrDefault(d =>
                    string.Equals(d.Name, prevName, StringComparison.OrdinalIgnoreCase));
                // Falls back from the same name (case-insensitive) to the default device, then to
                // the first one, and finally to null when the list is empty.
                resolved ??= AudioDevices.FirstOrDefault(d => d.IsDefault) ?? AudioDevices.FirstOrDefault();
                SelectedAudioDevice = resolved;
            }
            finally
            {
                _suppressLiveUpdates = false;
            }

            if (!silent)
            {
                StatusMessage = Loc.Format("Status.AudioDevicesRefreshed", AudioDevices.Count);
            }
        }
        catch
        {
            // Keep existing list and active device on enumeration failure.
        }
    }

    [RelayCommand]
    private void ToggleMonoMonitor() =>
        MonitorMode = MonitorMode == MonitorMode.MonoSum ? MonitorMode.Studio : MonitorMode.MonoSum;

    [RelayCommand]
    private async Task ApplyMixDoctorFixesAsync()
    {
        // Needs an engine, loaded audio, an idle app and a finished AI analysis, because every fix
        // rewrites rack parameters and then re-analyses.
        if (_engine is null || !HasAudio || IsBusy || Ai.LastAiAnalysis is null)
        {
            return;
        }

        // The healthy-mix marker is not a problem, so a report that holds only that code counts as
        // a clean mix.
        List<string> codes = Ai.LastAiAnalysis.Issues
            .Select(i => i.Code)
            .Where(c => !string.Equals(c, "HealthyMix", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (codes.Count == 0)
        {
            StatusMessage = Loc["Ai.CleanMix"];
            return;
        }

        // Records any pending manual edit first, so it stays a separate undo step from the fixes
        // below.
        FlushPendingHistory();
        IsBusy = true;
        try
        {
            var applied = 0;
            // Every fix sets many properties; suppression keeps each assignment from scheduling
            // history, and one OnAnyParamChanged call follows afterwards. Codes without a case are
            // skipped and not counted, while duplicate codes are applied and counted again.
            _suppressLiveUpdates = true;
            try
            {
                foreach (var code in codes)
                {
                    switch (code)
                    {
                        case "SubExcess":
                            HpfEnabled = true;
                            // Only raises the high-pass frequency: a cutoff of 20 Hz becomes 32
                            // Hz, and 50 Hz stays 50 Hz.
                            HpfFreqHz = Math.Max(HpfFreqHz, 32d);
                            applied++;
                            break;
                        case "MudBuildup":
                        {
                            EqEnabled = true;
                            // Prefers an existing bell cut in the 160–420 Hz mud range and falls
                            // back to the second band. If fewer than two bands exist, nothing is
                            // changed or counted.
                            var mud = EqBands.FirstOrDefault(b => b.FilterType == EqFilterType.Bell && b.FreqHz is >= 160d and <= 420d)
                                ?? EqBands.ElementAtOrDefault(1);
                            if (mud is not null)
                            {
                                mud.Enabled = true;
                                mud.DynamicEnabled = true;
                                mud.DynamicThresholdDb = -18d;
                                // Min with -3 only deepens the dynamic range, so -1 becomes -3 and
                                // -6 stays -6.
                                mud.DynamicRangeDb = Math.Min(mud.DynamicRangeDb, -3d);
                                // Forces at least a 1.2 dB cut, limited to ±6 dB. A gain of +2
                                // becomes -1.2, -3 stays -3, and -8 clamps to -6.
                                mud.GainDb = Math.Clamp(Math.Min(mud.GainDb, -1.2), -6d, 6d);
                                applied++;
                            }

                            break;
                        }
                        case "HarshSibilance":
                        {
                            EqEnabled = true;
                            // Same approach as the mud fix, but it searches the 2800–6500 Hz
                            // sibilance range and falls back to the fifth band.
                            var sib = EqBands.FirstOrDefault(b => b.FilterType == EqFilterType.Bell && b.FreqHz is >= 2800d and <= 6500d)
                                ?? EqBands.ElementAtOrDefault(4);
                            if (sib is not null)
                            {
                                sib.Enabled = true;
                                sib.DynamicEnabled = true;
                                sib.DynamicThresholdDb = -18d;
                                sib.DynamicRangeDb = Math.Min(sib.DynamicRangeDb, -3d);
                                sib.GainDb = Math.Clamp(Math.Min(sib.GainDb, -1.2), -6d, 6d);
                                applied++;
                            }

                            break;
                        }
                        case "PhaseRisk":
                            StereoEnabled = true;
                            // Raises the mono-maker frequency to at least 125 Hz and caps stereo
                            // width at 1.05, so the low end is summed and a wide image is
                            // narrowed.
                            MonoMakerHz = Math.Max(MonoMakerHz, 125d);
                            StereoWidth = Math.Min(StereoWidth, 1.05);
                            applied++;
                            break;
                        case "ClippedSource":
                            // Guarantees at least 2 dB of input cut within ±12 dB. A trim of 0
                            // becomes -2, and -5 stays -5.
                            InputTrimDb = Math.Clamp(Math.Min(InputTrimDb, -2.0), -12d, 12d);
                            applied++;
                            break;
                        case "OverCompressed":
                            // Halves the compressor mix and caps it at 0.45. A mix of 0.8 becomes
                            // 0.4, and 1.0 becomes 0.5, which is then capped to 0.45.
                            CompMix = Math.Clamp(CompMix * 0.5, 0d, 0.45);
                            LimiterStyle = LimiterStyle.Transparent;
                            // Lowers limiter drive by 1 dB but never below 0, so 0.5 dB becomes 0.
                            LimiterDriveDb = Math.Max(0d, LimiterDriveDb - 1d);
                            applied++;
                            break;
                    }
                }
            }
            finally
            {
                _suppressLiveUpdates = false;
            }

            if (applied > 0)
            {
                // Switches to the processed master so the user hears the fixes right away rather
                // than the reference or the bypassed source.
                IsListeningReference = false;
                IsBypassed = false;
                OnAnyParamChanged();
                await RunPreviewAnalysisAsync();
                StatusMessage = Loc.Format("Status.MixDoctorFixed", applied);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    public string LastOpenedFolder => Sessions.LastOpenedFolder;

    public void RememberFolder(string fileOrFolderPath) => Sessions.RememberFolder(fileOrFolderPath);

    public void SetLanguageByCode(string code)
    {
        LanguageDescriptor? lang = AvailableLanguages.FirstOrDefault(l =>
            string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase));
        if (lang != null)
        {
            SelectedLanguage = lang;
        }
    }

    private void SyncListenModeToEngine()
    {
        // Reference listening applies only when a reference is loaded; otherwise bypass selects
        // the original, and the processed master is the default. The loudness-match flag is passed
        // with every mode.
        ListenSourceMode mode = IsListeningReference && HasReference
            ? ListenSourceMode.Reference
            : IsBypassed
                ? ListenSourceMode.Original
                : ListenSourceMode.Master;
        _engine?.SetListenMode(mode, IsLoudnessMatched);
    }

    private void ScheduleHistoryRecord()
    {
        // Batch updates set this flag so that their many property writes do not each restart the
        // history timer.
        if (_suppressLiveUpdates)
        {
            return;
        }

        // Stop then Start restarts the 420 ms window, so a drag of many edits is recorded once
        // after it settles.
        _historyDebounceTimer.Stop();
        _historyDebounceTimer.Start();
        // CanUndo depends on whether the timer is running, so it is raised as soon as an edit is
        // pending.
        OnPropertyChanged(nameof(CanUndo));
    }

    private void NotifyHistoryStateChanged()
    {
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        OnPropertyChanged(nameof(IsSlot0Active));
        OnPropertyChanged(nameof(IsSlot1Active));
        OnPropertyChanged(nameof(IsSlot2Active));
        OnPropertyChanged(nameof(IsSlot3Active));
    }

    private void FlushPendingHistory()
    {
        // With no pending edit there is nothing to record, and the rack is not rebuilt.
        if (!_historyDebounceTimer.IsEnabled)
        {
            return;
        }

        _historyDebounceTimer.Stop();
        // RecordState reports whether history actually changed. When it does not, only CanUndo is
        // raised, because stopping the timer still changed its value.
        if (_history.RecordState(BuildParams()))
        {
            NotifyHistoryStateChanged();
        }
        else
        {
            OnPropertyChanged(nameof(CanUndo));
        }
    }

    [RelayCommand]
    private void UndoRack()
    {
        if (IsBusy)
        {
            return;
        }

        // Records a pending edit first, so the first undo reverts that edit and not the step
        // before it.
        FlushPendingHistory();
        MasteringParams? restored = _history.Undo();
        if (restored is null)
        {
            return;
        }

        // The restored rack is applied with live updates suppressed, and OnAnyParamChanged gets
        // recordHistory: false, so the restore is not recorded as a new edit.
        ApplyParamsToProperties(restored);
        OnAnyParamChanged(recordHistory: false);
        NotifyHistoryStateChanged();
        StatusMessage = Loc["Status.Undone"];
    }

    [RelayCommand]
    private void RedoRack()
    {
        if (IsBusy)
        {
            return;
        }

        FlushPendingHistory();
        MasteringParams? restored = _history.Redo();
        if (restored is null)
        {
            return;
        }

        ApplyParamsToProperties(restored);
        OnAnyParamChanged(recordHistory: false);
        NotifyHistoryStateChanged();
        StatusMessage = Loc["Status.Redone"];
    }

    [RelayCommand]
    private void SwitchSnapshotSlot(string? slotArg)
    {
        if (IsBusy)
        {
            return;
        }

        // The slot arrives as command text and is parsed with the invariant culture. Anything that
        // is not an integer from 0 to 3 is ignored.
        if (!int.TryParse(slotArg, NumberStyles.Integer, CultureInfo.InvariantCulture, out int slot) || slot is < 0 or >= RackHistoryService.SlotCount)
        {
            return;
        }

        FlushPendingHistory();
        // The current rack is handed over together with the target slot, and whatever the history
        // returns is applied as the new rack state.
        MasteringParams restored = _history.SwitchSlot(slot, BuildParams());
        ApplyParamsToProperties(restored);
        OnAnyParamChanged(recordHistory: false);
        NotifyHistoryStateChanged();
        // Slots are zero-based inside the code but shown one-based, so the argument "2" reports
        // slot 3.
        StatusMessage = Loc.Format("Status.SlotSwitched", slot + 1);
    }

    [RelayCommand]
    private void LoopChorus()
    {
        if (!HasDetectedChorus || DurationSecs <= 0)
        {
            return;
        }

        // Chorus bounds are ratios of the track length. For a 200 s track with ratios 0.4 and 0.6,
        // the loop spans 80 s to 120 s and playback jumps to 80 s.
        SetLoopRange(ChorusStartRatio, ChorusEndRatio);
        SeekRatio(ChorusStartRatio);
        StatusMessage = Loc.Format("Status.ChorusLooped", FormatTime(ChorusStartRatio * DurationSecs), FormatTime(ChorusEndRatio * DurationSecs));
    }

    public void ImportOnnxStemPack(string filePath)
    {
        // Importing a custom model pack needs the Pro stem feature; when it is not allowed, the
        // call returns before touching the file.
        if (!TryCheckProFeature(ProFeature.NeuralStemPacks))
        {
            return;
        }

        try
        {
            InstalledStemModelState state = Stems.ImportCustomOnnxPack(filePath);
            OnnxPackStatusText = Loc.Format("Header.OnnxStatus", Stems.InstalledOnnxPackCount);
            // Shows only the first 12 hex characters of the computed hash, so the user can
            // spot-check the pack without seeing the full digest.
            StatusMessage = $"{state.Pack.DisplayName} (SHA-256: {state.ActualSha256Hex?[..12]}…)";
        }
        catch (Exception ex)
        {
            // Any import failure becomes the status text instead of propagating to the caller.
            StatusMessage = ex.Message;
        }
    }

    private void UpdateSplitVisualHighlights()
    {
        // Uses the same priority as SyncListenModeToEngine, so the highlighted pane always matches
        // what is actually playing. The active pane gets the accent border and higher opacity, and
        // the other pane drops to 0.72.
        if (IsListeningReference && HasReference)
        {
            ActiveListenBadge = Loc["Split.ListenActiveReference"];
            BeforePaneBorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#252E40"));
            AfterPaneBorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#E879F9"));
            BeforePaneOpacity = 0.72;
            AfterPaneOpacity = 0.85;
        }
        else if (IsBypassed)
        {
            ActiveListenBadge = Loc["Split.ListenActiveOriginal"];
            BeforePaneBorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#F59E0B"));
            AfterPaneBorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#252E40"));
            BeforePaneOpacity = 1.0;
            AfterPaneOpacity = 0.72;
        }
        else
        {
            ActiveListenBadge = Loc["Split.ListenActiveMaster"];
            BeforePaneBorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#252E40"));
            AfterPaneBorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#38BDF8"));
            BeforePaneOpacity = 0.72;
            AfterPaneOpacity = 1.0;
        }
    }

    [RelayCommand]
    private void ShowConsoleView()
    {
        IsSplitCompareMode = false;
        IsAlbumBatchMode = false;
        // IsConsoleMode is computed from the two mode flags, so it must be raised by hand after
        // they change.
        OnPropertyChanged(nameof(IsConsoleMode));
        OnPropertyChanged(nameof(IsSplitCompareMode));
        OnPropertyChanged(nameof(IsAlbumBatchMode));
    }

    [RelayCommand]
    private void ShowSplitCompareView()
    {
        IsAlbumBatchMode = false;
        IsSplitCompareMode = true;
        OnPropertyChanged(nameof(IsConsoleMode));
        OnPropertyChanged(nameof(IsSplitCompareMode));
        OnPropertyChanged(nameof(IsAlbumBatchMode));
    }

    [RelayCommand]
    private void ShowAlbumBatchView()
    {
        IsSplitCompareMode = false;
        IsAlbumBatchMode = true;
        OnPropertyChanged(nameof(IsConsoleMode));
        OnPropertyChanged(nameof(IsSplitCompareMode));
        OnPropertyChanged(nameof(IsAlbumBatchMode));
    }

    [RelayCommand]
    private void ToggleAbMode()
    {
        if (HasAudio)
        {
            // Reference listening is cleared first because it takes priority over bypass; without
            // this, toggling bypass would have no audible effect while a reference plays.
            IsListeningReference = false;
            IsBypassed = !IsBypassed;
        }
    }

    [RelayCommand]
    private void JumpToStart() => SeekRatio(0);
}
