/*
 * Drives the main mastering window: it loads the track and an optional reference on background
 * tasks, keeps the EQ band rack and mastering parameters in step with the engine, and runs
 * auto-master, reference matching, playback and session or preset load and save. Nearly every edit
 * ends in OnAnyParamChanged, which pushes BuildParams() to the engine for a fresh EqCurve and
 * restarts the history and analysis debounce timers. The shared _suppressLiveUpdates flag lets a
 * method set several properties while each triggered update returns early, then run one update at
 * the end. IsBusy blocks overlapping long operations. RunPreviewAnalysisAsync uses a version
 * counter and a gate so that only the newest preview result is applied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuaneVo.App;
using QuaneVo.Core.Models;
using QuaneVo.Core.Presets;
using QuaneVo.Core.Licensing;
using QuaneVo.Core.Projects;
using QuaneVo.Core.Telemetry;

namespace QuaneVo.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    public async Task LoadReferenceFileAsync(string path)
    {
        // A busy view model, a missing engine or a blank path returns silently with no status
        // change.
        if (_engine is null || IsBusy || string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        IsBusy = true;
        StatusMessage = Loc.Format("Status.RefAnalyzing", Path.GetFileName(path));
        
        try
        {
            // Analysis runs off the UI thread, and the properties below are set only after it
            // succeeds.
            var report = await Task.Run(() => _engine.LoadReference(path));
            
            HasReference = true;
            ReferenceFileName = Path.GetFileName(path);
            // Formats to one decimal place, e.g. -9.34 LUFS and -0.27 dBTP give "-9.3 LUFS • -0.3
            // dBTP".
            ReferenceBadgeText = $"{report.IntegratedLufs:F1} LUFS • {report.TruePeakDbtp:F1} dBTP";
            
            // The reference supplies the frequency axis only when no track has set one, so an
            // existing track axis is never replaced.
            if (SpectrumFreqs is null || SpectrumFreqs.Count == 0)
            {
                SpectrumFreqs = report.SpectrumFreqsHz;
            }
            
            ReferenceSpectrumDb = report.SpectrumDb;
            
            StatusMessage = Loc.Format("Status.RefLoaded", ReferenceFileName, ReferenceBadgeText);
        }
        catch (Exception ex)
        {
            // On failure HasReference and the badge keep their earlier values; only the status
            // reports the error.
            StatusMessage = Loc.Format("Status.RefLoadError", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void ClearReference()
    {
        // Listening to the reference is switched off before the engine clears it, and every
        // reference field goes back to its no-reference state.
        if (IsBusy) return;
        IsListeningReference = false;
        _engine?.ClearReference();
        HasReference = false;
        ReferenceFileName = Loc["Status.NoRef"];
        ReferenceBadgeText = "-";
        ReferenceSpectrumDb = null;
        StatusMessage = Loc["Status.NoRef"];
    }

    [RelayCommand]
    private async Task RunReferenceMatchAsync()
    {
        // Needs both a loaded track and a reference, and does nothing while another operation is
        // running.
        if (_engine is null || !HasAudio || !HasReference || IsBusy) return;
        FlushPendingHistory();
        IsBusy = true;
        StatusMessage = Loc.Format("Status.RefMatching", ReferenceFileName, ReferenceMatchAmount);
        try
        {
            // The amount is copied before Task.Run, so the background match uses the value from
            // when the command started even if the slider moves.
            var amt = ReferenceMatchAmount;
            var suggestion = await Task.Run(() => _engine.MatchReference(amt));
            // Parameters are applied without history, and then a single RecordState stores the
            // result, so the whole match becomes one undo step and not one step per property.
            ApplyParamsToProperties(suggestion.Params);
            if (_history.RecordState(BuildParams()))
            {
                NotifyHistoryStateChanged();
            }

            Ai.SetRawAutoMasterNotes(suggestion.Notes);
            
            // The engine is updated directly and the preview is awaited here, not left to the
            // debounce timers, so meters reflect the match before the status is set.
            EqCurve = _engine.UpdateParams(BuildParams());
            await RunPreviewAnalysisAsync();

            _telemetry.TrackEvent("reference_matched", new Dictionary<string, object>
            {
                ["via"] = "standalone"
            });

            StatusMessage = Loc.Format("Status.RefMatched", amt, ReferenceFileName, suggestion.ReferenceLufs);
        }
        catch (Exception ex)
        {
            StatusMessage = Loc.Format("Status.RefMatchError", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void ListenOriginal()
    {
        // Turning bypass on runs OnIsBypassedChanged, which switches reference listening off and
        // syncs the listen mode to the engine, also while playing; playback starts only when stopped.
        if (_engine is null || !HasAudio || IsBusy) return;
        IsBypassed = true;
        if (!IsPlaying) TogglePlayPause();
    }

    [RelayCommand]
    private void ListenMaster()
    {
        if (_engine is null || !HasAudio || IsBusy) return;
        // Reference listening and bypass are both cleared and synced at once, so the switch takes
        // effect even when playback is already running.
        IsListeningReference = false;
        IsBypassed = false;
        SyncListenModeToEngine();
        if (!IsPlaying) TogglePlayPause();
    }

    [RelayCommand]
    private void TogglePlayPause()
    {
        if (_engine is null || !HasAudio || IsBusy) return;
        try
        {
            // Pausing keeps the position. Starting pushes the current listen mode and loop range
            // to the engine first, so playback begins with the state the UI shows.
            if (IsPlaying)
            {
                _engine.Pause();
                IsPlaying = false;
            }
            else
            {
                SyncListenModeToEngine();
                SyncLoopToEngine();
                _engine.Play();
                IsPlaying = true;
                UpdateMeterTimerCadence();
            }
        }
        catch (Exception ex)
        {
            StatusMessage = Loc.Format("Status.AudioPlayError", ex.Message);
            // A failed Play or Pause resets IsPlaying to false so the transport does not show a
            // stalled playing state.
            IsPlaying = false;
        }
    }

    [RelayCommand]
    private void StopPlayback()
    {
        // Unlike the other transport commands this has no busy or audio guard, so it resets
        // position and time display even without a loaded track.
        _engine?.Stop();
        IsPlaying = false;
        PositionRatio = 0;
        TimeDisplay = "00:00 / " + FormatTime(DurationSecs);
    }

    [RelayCommand]
    private void ResetRack()
    {
        SoloSelectedBand = false;
        // Restores the base parameters of the selected platform preset. The following
        // OnAnyParamChanged records history, so the reset is undoable as a single step.
        ApplyParamsToProperties(SelectedPreset.CreateBaseParams());
        Ai.SetRawAutoMasterNotes(Array.Empty<string>());
        OnAnyParamChanged();
        StatusMessage = Loc["Status.RackReset"];
    }

    [RelayCommand]
    private void AddEqBand()
    {
        AddEqBandAt(1000, 0);
    }

    [RelayCommand]
    private void RemoveSelectedEqBand()
    {
        // At least one band always remains. The selection moves to the previous band, or to the
        // new first band when the first one is removed (Clamp(-1, 0, n-1) gives 0).
        if (EqBands.Count <= 1 || SelectedEqBand is null) return;
        var idx = EqBands.IndexOf(SelectedEqBand);
        if (idx < 0) return;
        SoloSelectedBand = false;
        EqBands.RemoveAt(idx);
        // Labels and indices are rebuilt so they stay 1-based and contiguous after the removal.
        ReindexEqBands();
        SelectedEqBand = EqBands[Math.Clamp(idx - 1, 0, EqBands.Count - 1)];
        OnAnyParamChanged();
    }

    public void SelectEqBandByIndex(int index)
    {
        if (index >= 0 && index < EqBands.Count)
            SelectedEqBand = EqBands[index];
    }

    public void MoveEqBand(int index, double freqHz, double gainDb)
    {
        // Out-of-range indices are ignored. Frequency is clamped to 20–20000 Hz, e.g. 25000
        // becomes 20000.
        if (index < 0 || index >= EqBands.Count) return;
        var band = EqBands[index];
        // Suppression makes any change callback reached while setting frequency and gain return
        // early, so the engine gets a single update after both values are in place.
        _suppressLiveUpdates = true;
        try
        {
            SelectedEqBand = band;
            band.FreqHz = Math.Clamp(freqHz, 20, 20000);
            
            // Respect filter modes (GainDb is 0 for High/Low-Pass formats)
            var type = band.FilterType;
            bool isPassFilter = type == EqFilterType.LowPass || 
                             type == EqFilterType.HighPass;
            
            // Filter types with no gain keep their GainDb; other types clamp to ±12 dB, e.g. 15
            // becomes 12.
            if (!isPassFilter)
            {
                band.GainDb = Math.Clamp(gainDb, -12, 12);
            }
        }
        finally
        {
            _suppressLiveUpdates = false;
        }

        OnAnyParamChanged();
    }

    public void AdjustEqBandQ(int index, double deltaQ)
    {
        if (index < 0 || index >= EqBands.Count) return;
        var band = EqBands[index];
        SelectedEqBand = band;
        // Clamped to 0.25–24 and rounded to two decimals, e.g. Q 1.4 with delta 0.333 gives 1.73.
        band.Q = Math.Round(Math.Clamp(band.Q + deltaQ, 0.25, 24), 2);
    }

    public void AddEqBandAt(double freqHz, double gainDb)
    {
        // The rack is capped at 12 bands, and further adds are ignored.
        if (EqBands.Count >= 12)
        {
            return;
        }

        var config = new EqBandConfig
        {
            Enabled = true,
            FilterType = EqFilterType.Bell,
            ChannelMode = ChannelMode.Stereo,
            Slope = FilterSlope.Db12,
            FreqHz = Math.Clamp(Math.Round(freqHz), 20, 20000),
            GainDb = Math.Clamp(Math.Round(gainDb, 1), -12, 12),
            Q = 1.4
        };

        // Indices are 1-based, so with five bands the new one is index 6, labelled "B6 Custom".
        var newIndex = EqBands.Count + 1;
        var vm = new EqBandViewModel(newIndex, $"B{newIndex} Custom", config, OnAnyParamChanged);
        EqBands.Add(vm);
        SelectedEqBand = vm;
        OnAnyParamChanged();
    }

    private void ReindexEqBands()
    {
        for (int i = 0; i < EqBands.Count; i++)
        {
            EqBands[i].Index = i + 1;
            // Bands covered by DefaultBandNames take the default name by position; later bands get
            // a generic label such as "B9 Custom".
            EqBands[i].Label = i < DefaultBandNames.Length ? DefaultBandNames[i] : $"B{i + 1} Custom";
        }
    }

    private void SyncEqBandsCollection(List<EqBandConfig> configs)
    {
        // IndexOf returns -1 when the selected band is not in the collection; the clamp below
        // turns that into 0.
        var selectedIdx = SelectedEqBand is null ? 0 : EqBands.IndexOf(SelectedEqBand);
        // When the count matches, the existing band view models are reloaded in place, so the
        // selection and bindings stay the same.
        if (EqBands.Count == configs.Count)
        {
            for (int i = 0; i < configs.Count; i++) EqBands[i].LoadFrom(configs[i]);
        }
        else
        {
            EqBands.Clear();
            for (int i = 0; i < configs.Count; i++)
            {
                var name = i < DefaultBandNames.Length ? DefaultBandNames[i] : $"B{i + 1} Custom";
                EqBands.Add(new EqBandViewModel(i + 1, name, configs[i], OnAnyParamChanged));
            }
            // A rebuild keeps the selection by position, e.g. an old selection at index 5 with
            // three new bands selects index 2.
            if (EqBands.Count > 0) SelectedEqBand = EqBands[Math.Clamp(selectedIdx, 0, EqBands.Count - 1)];
        }
    }

    private void OnAnyParamChanged()
    {
        OnAnyParamChanged(recordHistory: true);
    }

    private void OnAnyParamChanged(bool recordHistory)
    {
        // Returns early while a caller batches property writes or before the engine exists, so no
        // partial parameter set reaches the engine.
        if (_suppressLiveUpdates || _engine is null)
        {
            return;
        }

        try
        {
            EqCurve = _engine.UpdateParams(BuildParams());
            
            if (recordHistory)
            {
                // Restarting the timer on every change moves its tick past the latest change, so a
                // drag produces one history entry and not one per step. The same applies to the
                // analysis timer below.
                _historyDebounceTimer.Stop();
                _historyDebounceTimer.Start();
                OnPropertyChanged(nameof(CanUndo));
            }

            // Preview analysis is scheduled only when a track is loaded; without one, only the EQ
            // curve is refreshed.
            if (HasAudio)
            {
                _analysisDebounceTimer.Stop();
                _analysisDebounceTimer.Start();
            }
        }
        catch (Exception ex)
        {
            StatusMessage = Loc.Format("Status.DspError", ex.Message);
        }
    }

    private void RefreshEqCurveOnly()
    {
        if (_engine is null)
        {
            return;
        }

        // Recomputes the displayed curve without scheduling history or preview analysis.
        EqCurve = _engine.UpdateParams(BuildParams());
    }

    private void ApplyPresetTargets(PlatformPreset preset)
    {
        // All target fields are written under suppression, so the engine gets one combined update
        // from the OnAnyParamChanged at the end.
        _suppressLiveUpdates = true;
        try
        {
            UseTargetLufsLock = true;
            LimiterTargetLufs = preset.TargetLufs;
            LimiterCeilingDbtp = preset.MaxTruePeakDbtp;
            
            // A recommended rate such as 48000 becomes "48000 Hz"; no recommendation selects
            // "Native".
            SelectedSampleRateOption = preset.RecommendedSampleRate.HasValue ? $"{preset.RecommendedSampleRate.Value} Hz" : "Native";
            ExportBitDepth = preset.RecommendedBitDepth;
            DitherMode = preset.RecommendedDither;
            ExportFormat = preset.RecommendedFormat;
            
            // Louder targets get a shorter release, e.g. -9 LUFS gives 55 ms and -14 LUFS gives 85
            // ms.
            LimiterReleaseMs = preset.TargetLufs >= -11 ? 55 : 85;
        }
        finally
        {
            _suppressLiveUpdates = false;
        }
        
        StatusMessage = Loc.Format("Status.PresetAppliedDetail", preset.Name, preset.TargetLufs, preset.MaxTruePeakDbtp);
        OnAnyParamChanged();
    }

    public void SelectGenreById(string genreId)
    {
        // Matches the id case-insensitively and falls back to the first genre when the id is
        // unknown.
        SelectedGenre = Genres.FirstOrDefault(g =>
            string.Equals(g.Id, genreId, StringComparison.OrdinalIgnoreCase))
            ?? Genres[0];
    }

    public async Task<bool> LoadAudioFileAsync(string path)
    {
        // Returns false without touching state when busy, so callers such as session load can tell
        // that no track was loaded.
        if (_engine is null || IsBusy || string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        IsBusy = true;
        StatusMessage = Loc.Format("Status.LoadingFile", Path.GetFileName(path));
        
        try
        {
            var report = await Task.Run(() => _engine.LoadFile(path));
            _loadedFilePath = path;
            HasAudio = true;
            LoadedFileName = Path.GetFileName(path);
            Sessions.RecordRecentFile(path);

            var baseName = Path.GetFileNameWithoutExtension(path);
            // The title is replaced only when it is empty or still equals the last auto-filled
            // name. A title typed by the user survives later loads, while an untouched auto-filled
            // one follows the new file.
            if (string.IsNullOrWhiteSpace(MetaTitle) || string.Equals(MetaTitle, _autoPopulatedMetaTitle, StringComparison.Ordinal))
            {
                MetaTitle = baseName;
                _autoPopulatedMetaTitle = baseName;
            }

            var info = report.SourceInfo;
            // Missing source info gives a zero duration and a generic "STEREO" badge. A lossy
            // source has no bit depth and shows "Lossy".
            DurationSecs = info?.DurationSecs ?? 0;
            SourceSpecBadge = info is not null 
                ? $"{info.Format} • {info.SampleRate} Hz • {(info.BitDepth.HasValue ? $"{info.BitDepth}-bit" : "Lossy")} • {info.Channels}ch"
                : "STEREO";

            Ai.SetBeforeReport(report);
            WaveformPeaks = report.WaveformPeaks;
            SpectrumFreqs = report.SpectrumFreqsHz;
            BeforeSpectrumDb = report.SpectrumDb;
            
            // Transport and loop state are reset and pushed to the engine, so the new track never
            // starts with the previous track's loop or listen mode.
            IsPlaying = false;
            LoopEnabled = false;
            LoopStartRatio = 0;
            LoopEndRatio = 1;
            SyncLoopToEngine();
            SyncListenModeToEngine();
            PositionRatio = 0;
            
            _lastTimePosSec = 0;
            // Whole seconds are kept, e.g. 183.7 s becomes 183.
            _lastTimeDurSec = (int)Math.Floor(DurationSecs);
            TimeDisplay = "00:00 / " + FormatTime(DurationSecs);

            // A chorus counts as detected only on tracks over one second with a span over half a
            // second. For a 200 s track with a chorus from 60 to 90 s, the ratios are 0.30 and
            // 0.45; the end is kept at least 0.02 past the start.
            if (DurationSecs > 1.0 && report.ChorusEndSecs > (report.ChorusStartSecs + 0.5))
            {
                ChorusStartRatio = Math.Clamp(report.ChorusStartSecs / DurationSecs, 0.0, 0.98);
                ChorusEndRatio = Math.Clamp(report.ChorusEndSecs / DurationSecs, ChorusStartRatio + 0.02, 1.0);
                HasDetectedChorus = true;
            }
            else
            {
                ChorusStartRatio = 0;
                ChorusEndRatio = 0;
                HasDetectedChorus = false;
            }

            Metrology.UpdateBeforeMetrics(report);
            // The mix analysis and preview are awaited while IsBusy is still true, so other
            // commands stay blocked until the track is fully analysed.
            await RefreshAiMixAnalysisAsync();
            await RunPreviewAnalysisAsync();

            // Telemétria first-track (egyszer, per-user).
            var isFirstTrack = false;
            // The flag is saved before the event is sent, so is_first is true only on the first
            // load recorded in the saved preferences.
            var prefsFirst = _prefsRepo.Load();
            if (!prefsFirst.HasTrackedFirstTrack)
            {
                prefsFirst.HasTrackedFirstTrack = true;
                _prefsRepo.Save(prefsFirst);
                isFirstTrack = true;
            }
            _telemetry.TrackEvent("track_loaded", new Dictionary<string, object>
            {
                ["format"] = Core.Telemetry.TelemetrySanitizer.BucketAudioFormat(info?.Format ?? Path.GetExtension(path)),
                ["is_first"] = isFirstTrack
            });

            StatusMessage = Loc.Format("Status.FileReady", LoadedFileName, report.IntegratedLufs, report.TruePeakDbtp, SelectedGenre.Name);
            return true;
        }
        catch (Exception ex)
        {
            StatusMessage = Loc.Format("Status.LoadFailed", ex.Message);
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RefreshAiMixAnalysisAsync()
    {
        if (_engine is null || !HasAudio)
        {
            return;
        }

        try
        {
            // Any failure is swallowed and null is passed on, which ApplyAiDetectedGenreAsync
            // treats as nothing to apply.
            var analysis = await Task.Run(() => _engine.AnalyzeAiMix());
            Ai.SetAiAnalysis(analysis);
        }
        catch
        {
            Ai.SetAiAnalysis(null);
        }
    }

    [RelayCommand]
    private async Task ApplyAiDetectedGenreAsync()
    {
        if (_engine is null || !HasAudio || IsBusy)
        {
            return;
        }

        // The missing analysis is fetched under IsBusy, and the flag is cleared again before
        // RunAutoMasterCoreAsync, whose own busy guard would otherwise refuse to run.
        if (Ai.LastAiAnalysis is null)
        {
            IsBusy = true;
            try { await RefreshAiMixAnalysisAsync(); } finally { IsBusy = false; }
        }

        if (Ai.LastAiAnalysis is null)
        {
            return;
        }

        // An unknown detected id falls back to the first genre, as in SelectGenreById.
        var matched = Genres.FirstOrDefault(g =>
            string.Equals(g.Id, Ai.LastAiAnalysis.DetectedGenreId, StringComparison.OrdinalIgnoreCase))
            ?? Genres[0];

        // The genre is set under suppression so that selecting it pushes nothing to the engine
        // before the auto-master replaces the parameters.
        _suppressLiveUpdates = true;
        try { SelectedGenre = matched; }
        finally { _suppressLiveUpdates = false; }

        // The status names the detected genre only when auto-master succeeded; otherwise the error
        // status from the core run stays.
        if (await RunAutoMasterCoreAsync("ai_auto"))
        {
            StatusMessage = Loc.Format("Status.AiApplied", matched.Name, Ai.LastAiAnalysis.Confidence);
        }
    }

    [RelayCommand]
    private async Task RunAutoMasterAsync()
    {
        await RunAutoMasterCoreAsync("manual");
    }

    private async Task<bool> RunAutoMasterCoreAsync(string via = "manual")
    {
        if (_engine is null || !HasAudio || IsBusy)
        {
            return false;
        }

        FlushPendingHistory();

        IsBusy = true;
        StatusMessage = Loc.Format("Status.AutoMasterRunning", SelectedGenre.Name, SelectedCharacter.Name, SelectedPreset.Name);
        
        try
        {
            var presetId = SelectedPreset.Id;
            var genreId = SelectedGenre.Id;
            var characterId = SelectedCharacter.Id;
            var intensity = AutoMasterIntensity;

            // Preset, genre, character and intensity are copied before Task.Run, so every engine
            // call below uses the same inputs even if the selection changes while awaiting.
            var suggestion = await Task.Run(() => _engine.AutoMaster(presetId, genreId, characterId, intensity));
            ApplyParamsToProperties(suggestion.Params);

            Ai.SetAutoMasterSuggestion(suggestion, SelectedGenre.Name, SelectedCharacter.Name,
                SelectedPreset.Name, intensity, genreId, presetId);

            // 3-way A/B: 2 extra AutoMaster hívás a többi engine-csel, hogy Alt 1/2 slot
            // tényleges variációkkal töltődjön.
            var currentP = BuildParams();
            // Takes the first two variation characters that differ from the current one, e.g. with
            // ids a, b, c and current b the alternatives are a and c. The check is
            // case-insensitive.
            var altIds = VariationCharacterIds
                .Where(id => !string.Equals(id, characterId, StringComparison.OrdinalIgnoreCase))
                .Take(2)
                .ToArray();
            MasteringParams? alt1 = null, alt2 = null;
            try
            {
                if (altIds.Length > 0)
                {
                    alt1 = (await Task.Run(() => _engine.AutoMaster(presetId, genreId, altIds[0], intensity))).Params;
                }
                if (altIds.Length > 1)
                {
                    alt2 = (await Task.Run(() => _engine.AutoMaster(presetId, genreId, altIds[1], intensity))).Params;
                }
            }
            catch
            {
                // a változatok csak opcionálisak — ha valamelyik bukik, maradjon a Clean/placeholder
            }
            // A null alternative is passed on as it is, so a slot whose AutoMaster failed or had
            // no character is left to ApplyVariationsToSlots.
            _history.ApplyVariationsToSlots(currentP, alt1, alt2);
            NotifyHistoryStateChanged();
            
            // The engine is set back to the main suggestion's parameters before the preview,
            // because the alternative runs above used the same engine.
            EqCurve = _engine.UpdateParams(currentP);
            await RunPreviewAnalysisAsync();

            _telemetry.TrackEvent("auto_master_applied", new Dictionary<string, object>
            {
                ["genre"] = Core.Telemetry.TelemetrySanitizer.SanitizeClosedToken(genreId),
                ["preset"] = Core.Telemetry.TelemetrySanitizer.SanitizeClosedToken(presetId),
                ["via"] = via == "ai_auto" ? "ai_auto" : "manual"
            });

            StatusMessage = Loc.Format("Status.AutoMaster3Applied", SelectedGenre.Name + " • " + SelectedCharacter.ShortTag, suggestion.AppliedDriveDb);
            return true;
        }
        catch (Exception ex)
        {
            StatusMessage = Loc.Format("Status.AutoMasterError", ex.Message);
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RunPreviewAnalysisAsync()
    {
        if (_engine is null || !HasAudio)
        {
            return;
        }

        // A sorszámot a gate előtt foglaljuk le, így a gate mögött csak a legfrissebb
        // kérés fut le, a régebbiek kimaradnak.
        var myVersion = Interlocked.Increment(ref _previewVersion);

        await _previewGate.WaitAsync();
        try
        {
            // Checked both before and after the engine call. If request 1 holds the gate when
            // request 2 arrives, request 1 drops its stale result after PreviewAnalyze, and then
            // request 2 runs. A dispose during the wait also stops the update.
            if (myVersion != Volatile.Read(ref _previewVersion) || _disposed)
            {
                return;
            }

            var p = BuildParams();
            var result = await Task.Run(() => _engine.PreviewAnalyze(p));

            if (myVersion != Volatile.Read(ref _previewVersion) || _disposed)
            {
                return;
            }

            AfterSpectrumDb = result.After.SpectrumDb;
            AfterWaveformPeaks = result.After.WaveformPeaks;

            // With the target lock on, the engine computes the limiter drive, which is written
            // back rounded to 0.1 dB. Suppression makes any OnAnyParamChanged reached from this
            // write return early, so it does not schedule another preview and loop.
            if (UseTargetLufsLock)
            {
                _suppressLiveUpdates = true;
                try { LimiterDriveDb = Math.Round(result.AppliedLimiterDriveDb, 1); }
                finally { _suppressLiveUpdates = false; }
            }

            Metrology.UpdateAfterMetrics(result.After, result.LoudnessMatchDeltaDb);
            UpdateQcFromAfterReport();
        }
        catch (Exception ex)
        {
            StatusMessage = Loc.Format("Status.PreviewError", ex.Message);
        }
        finally
        {
            // Released on every path, including early returns and errors, so later previews are
            // never blocked.
            _previewGate.Release();
        }
    }

    public bool TryCheckProFeature(ProFeature feature)
    {
        return Licensing.TryCheckProFeature(feature);
    }

    public bool TryCheckSingleMasterExport(ExportFormat format, out bool isTrialWavExport, out int trialExportsRemaining)
    {
        return Licensing.TryCheckSingleMasterExport(format, out isTrialWavExport, out trialExportsRemaining);
    }

    public Task SaveSessionProjectAsync(string filePath)
    {
        // Without the pro feature it returns without saving and sets no status here. The work is
        // synchronous and always ends in a completed task.
        if (!TryCheckProFeature(ProFeature.UnlimitedSessionSave))
        {
            return Task.CompletedTask;
        }

        try
        {
            var p = BuildParams();
            // The solo band is cleared in the saved copy, so a session never reopens in solo
            // monitoring.
            p.SoloEqBand = null;
            
            var doc = new SessionProjectDocument
            {
                SessionName = Path.GetFileNameWithoutExtension(filePath),
                AudioFilePath = _loadedFilePath,
                PresetId = SelectedPreset.Id,
                GenreId = SelectedGenre.Id,
                CharacterId = SelectedCharacter.Id,
                AutoMasterIntensity = AutoMasterIntensity,
                AutoMasterNotes = Ai.AutoMasterNotes.ToList(),
                Params = p
            };

            Sessions.SaveSessionDocument(filePath, doc);
            StatusMessage = Loc.Format("Status.SessionSaved", Path.GetFileName(filePath));
        }
        catch (Exception ex)
        {
            StatusMessage = Loc.Format("Status.SessionSaveFailed", ex.Message);
        }

        return Task.CompletedTask;
    }

    private CharacterProfile ResolveLocalizedCharacter(string? characterId)
    {
        if (!string.IsNullOrWhiteSpace(characterId))
        {
            // Prefers the matching instance from Characters, so the selection is the same object
            // the list holds. An unknown id falls back to the first entry, and
            // CharacterProfiles.GetById is reached only when the list is empty.
            var existing = Characters.FirstOrDefault(c =>
                string.Equals(c.Id, characterId, StringComparison.OrdinalIgnoreCase));
            if (existing is not null) return existing;
        }

        return Characters.Count > 0 ? Characters[0] : CharacterProfiles.GetById(characterId);
    }

    public async Task LoadSessionProjectAsync(string filePath)
    {
        if (IsBusy)
        {
            return;
        }

        // Pending history is flushed before anything is replaced, so the session load is not
        // merged with an unfinished edit.
        FlushPendingHistory();

        try
        {
            var doc = Sessions.LoadSessionDocument(filePath);
            // The preset, genre, character and intensity are restored under suppression; intensity
            // is clamped to 0–1 whatever the file holds.
            _suppressLiveUpdates = true;
            try
            {
                SelectedPreset = Presets.FirstOrDefault(p =>
                    string.Equals(p.Id, doc.PresetId, StringComparison.OrdinalIgnoreCase)) ?? Presets[0];
                SelectedGenre = Genres.FirstOrDefault(g =>
                    string.Equals(g.Id, doc.GenreId, StringComparison.OrdinalIgnoreCase)) ?? Genres[0];
                SelectedCharacter = ResolveLocalizedCharacter(doc.CharacterId);
                AutoMasterIntensity = Math.Clamp(doc.AutoMasterIntensity, 0.0, 1.0);
            }
            finally
            {
                _suppressLiveUpdates = false;
            }

            // Restores the saved rack and release metadata; each branch below then sends it to the
            // engine and records it in history.
            ApplyParamsToProperties(doc.Params, applyMetadata: true);
            Ai.SetRawAutoMasterNotes(doc.AutoMasterNotes);

            if (!string.IsNullOrWhiteSpace(doc.AudioFilePath) && File.Exists(doc.AudioFilePath))
            {
                // If this load fails, LoadAudioFileAsync has already set the failure status and
                // the saved parameters remain applied.
                var loaded = await LoadAudioFileAsync(doc.AudioFilePath);
                if (loaded)
                {
                    // Csak EQ-görbét kell újraszámolni — NE AutoMasterözzünk (az átírná a mentett Drive/Volume értékeket és lerontaná a tájolt kereskedelmi/hangoskönyv célokat).
                    RefreshEqCurveOnly();
                    // The combined state is recorded after the track load has finished, since
                    // IsBusy was true during the load.
                    if (_history.RecordState(BuildParams()))
                    {
                        NotifyHistoryStateChanged();
                    }
                    StatusMessage = Loc.Format("Status.SessionLoaded", doc.SessionName, SelectedGenre.Name, SelectedCharacter.ShortTag);
                }
            }
            else if (!string.IsNullOrWhiteSpace(doc.AudioFilePath))
            {
                // A stored path to a missing file still applies the parameters to the engine and
                // then reports the missing file by name.
                OnAnyParamChanged();
                StatusMessage = Loc.Format("Status.LoadFailed", Path.GetFileName(doc.AudioFilePath));
            }
            else
            {
                OnAnyParamChanged();
                StatusMessage = Loc.Format("Status.SessionLoaded", doc.SessionName, SelectedGenre.Name, SelectedCharacter.ShortTag);
            }
        }
        catch (Exception ex)
        {
            StatusMessage = Loc.Format("Status.SessionLoadFailed", ex.Message);
        }
    }

    [RelayCommand]
    private void SaveUserPreset()
    {
        // The preset name joins the genre and character short tags with a bullet; the parameters
        // are saved as they stand, including any solo band.
        var name = SelectedGenre.ShortTag + " • " + SelectedCharacter.ShortTag;
        var p = BuildParams();

        var rec = Sessions.SavePreset(name, SelectedPreset.Id, SelectedGenre.Id, SelectedCharacter.Id, p);
        StatusMessage = Loc.Format("Status.PresetSaved", rec.Name);
    }

    [RelayCommand]
    private void ApplySelectedUserPreset()
    {
        var selected = Sessions.SelectedUserPreset;
        if (selected is null)
        {
            return;
        }

        // The platform, genre and character are chosen under suppression. The parameters are then
        // applied without history, and a single OnAnyParamChanged sends one engine update and
        // records one undo step.
        _suppressLiveUpdates = true;
        try
        {
            SelectedPreset = Presets.FirstOrDefault(p =>
                string.Equals(p.Id, selected.PresetId, StringComparison.OrdinalIgnoreCase)) ?? Presets[0];
            SelectedGenre = Genres.FirstOrDefault(g =>
                string.Equals(g.Id, selected.GenreId, StringComparison.OrdinalIgnoreCase)) ?? Genres[0];
            SelectedCharacter = ResolveLocalizedCharacter(selected.CharacterId);
        }
        finally
        {
            _suppressLiveUpdates = false;
        }

        ApplyParamsToProperties(selected.Params);
        OnAnyParamChanged();
        StatusMessage = Loc.Format("Status.PresetApplied", selected.Name);
    }

    [RelayCommand]
    private void DeleteSelectedUserPreset()
    {
        var removedName = Sessions.DeleteSelectedPreset();
        // A null name means nothing was deleted, and the status is left unchanged.
        if (removedName is not null)
        {
            StatusMessage = Loc.Format("Status.PresetDeleted", removedName);
        }
    }
}
