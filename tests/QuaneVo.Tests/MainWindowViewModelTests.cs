/*
 * Jobs of the main window view model, driven through the model the composition root builds, on WAV
 * files the tests write: loading a file, the reference track, transport, listening and monitoring,
 * audio devices, live meters, EQ edits, auto-master and its variation slots, the AI genre, the mix
 * doctor, undo and redo, user presets, the language switch and what's new, the split view, the
 * saved toggles, export gating and loading a session project.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using QuaneVo.App.Composition;
using QuaneVo.App.ViewModels;
using QuaneVo.Core.Licensing;
using QuaneVo.Core.Models;
using QuaneVo.Core.Presets;
using QuaneVo.Core.Projects;
using QuaneVo.Core.ReleaseNotes;

namespace QuaneVo.Tests;

/// <summary>
/// Every test uses the view model from the composition root, which reads and writes the default
/// preference, preset and trial stores. The language tests therefore restore the starting language
/// in finally.
/// </summary>
public class MainWindowViewModelTests
{
    private static MainWindowViewModel NewVm() => AppCompositionRoot.CreateMainWindowViewModel();

    /// <summary>
    /// Writes a 3-second sine at the given amplitude into a fresh folder and loads it. The status
    /// message is the assert text, so a failed load shows why. The caller owns the model and
    /// disposes it.
    /// </summary>
    private static async Task<MainWindowViewModel> LoadedVmAsync(double amplitude = 0.5)
    {
        var vm = NewVm();
        var wav = TestEnvironment.WriteSineWav(Path.Combine(TestEnvironment.NewFolder(), "mix.wav"), seconds: 3, amplitude: amplitude);
        Assert.True(await vm.LoadAudioFileAsync(wav), vm.StatusMessage);
        return vm;
    }

    /// <summary>Lets the UI dispatcher (and its debounce timers) run until the condition holds.</summary>
    private static async Task WaitUntilAsync(Func<bool> done)
    {
        // Polls up to 750 times at 20 ms each, about 15 s. RunJobs runs the posted dispatcher work
        // each round, and the final assert fails the test on timeout.
        for (var i = 0; i < 750 && !done(); i++)
        {
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }

        Assert.True(done());
    }

    /// <summary>A few rack values and the EQ gains, enough to tell two racks apart.</summary>
    private static string Rack(MainWindowViewModel vm) =>
        $"{vm.CompThresholdDb}|{vm.CompRatio}|{vm.StereoWidth}|{vm.SaturationDriveDb}|{vm.LimiterStyle}|{vm.LimiterReleaseMs}|"
        + string.Join(",", vm.EqBands.Select(b => $"{b.FreqHz}:{b.GainDb}"));

    [AvaloniaFact]
    public async Task Loading_a_file_sets_audio_duration_and_before_metrics_and_runs_the_preview()
    {
        using var vm = await LoadedVmAsync();

        Assert.True(vm.HasAudio);
        Assert.Equal("mix.wav", vm.LoadedFileName);
        // The load alone fills the before report and waveform, and its preview fills the after
        // report and spectrum without further calls.
        Assert.Equal(3.0, vm.DurationSecs, 1);
        Assert.InRange(vm.Metrology.BeforeReport.IntegratedLufs, -15, -3);
        Assert.NotEmpty(vm.WaveformPeaks!);
        Assert.NotNull(vm.Metrology.AfterReport);
        Assert.NotEmpty(vm.AfterSpectrumDb!);
    }

    [AvaloniaFact]
    public async Task Reference_is_loaded_listened_matched_and_cleared()
    {
        // A quiet mix at 0.1 against a loud reference at 0.9 leaves a loudness gap that matching
        // must close by moving the target.
        using var vm = await LoadedVmAsync(amplitude: 0.1);
        var reference = TestEnvironment.WriteSineWav(Path.Combine(TestEnvironment.NewFolder(), "ref.wav"), amplitude: 0.9);
        await vm.LoadReferenceFileAsync(reference);
        Assert.True(vm.HasReference, vm.StatusMessage);
        vm.IsListeningReference = true;
        Assert.True(vm.IsListeningReference);
        var target = vm.LimiterTargetLufs;
        var after = vm.Metrology.AfterReport;

        // At full match amount the limiter target moves and the preview reruns, producing a new
        // AfterReport instance.
        vm.ReferenceMatchAmount = 1.0;
        await vm.RunReferenceMatchCommand.ExecuteAsync(null);
        Assert.NotEqual(target, vm.LimiterTargetLufs);
        Assert.NotSame(after, vm.Metrology.AfterReport);

        // Clearing the reference also turns off reference listening and drops its spectrum.
        vm.ClearReferenceCommand.Execute(null);
        Assert.False(vm.HasReference);
        Assert.False(vm.IsListeningReference);
        Assert.Null(vm.ReferenceSpectrumDb);
    }

    [AvaloniaFact]
    public async Task Transport_plays_seeks_loops_and_stops()
    {
        using var vm = await LoadedVmAsync();
        vm.TogglePlayPauseCommand.Execute(null);
        // Waits until playback passes 5% of the 3-second file, about 0.15 s.
        await WaitUntilAsync(() => vm.PositionRatio > 0.05);

        vm.SeekRatio(0.7);
        Assert.Equal(0.7, vm.PositionRatio);
        // A loop from 0.2 to 0.4 of 3 s covers 0.6 s to 1.2 s. Seeking to 0.38 leaves 0.06 s
        // before playback wraps.
        vm.SetLoopRange(0.2, 0.4);
        vm.SeekRatio(0.38);
        // Only a jump back to the loop's start brings the position below where it was sought to.
        await WaitUntilAsync(() => vm.PositionRatio < 0.38);
        Assert.InRange(vm.PositionRatio, 0.2, 0.4);
        Assert.True(vm.IsPlaying);

        // Loop chorus copies the detected chorus ratios into the loop range and enables looping.
        vm.LoopChorusCommand.Execute(null);
        Assert.True(vm.LoopEnabled);
        Assert.Equal((vm.ChorusStartRatio, vm.ChorusEndRatio), (vm.LoopStartRatio, vm.LoopEndRatio));

        // Stopping also rewinds the position to zero.
        vm.StopPlaybackCommand.Execute(null);
        Assert.False(vm.IsPlaying);
        Assert.Equal(0, vm.PositionRatio);
    }

    [AvaloniaFact]
    public async Task Listening_modes_loudness_match_monitor_and_codec_follow_the_buttons()
    {
        using var vm = await LoadedVmAsync(amplitude: 0.1);
        // Original sets bypass and Master clears it. The A/B toggle then flips it back to
        // bypassed.
        vm.ListenOriginalCommand.Execute(null);
        Assert.True(vm.IsBypassed);
        vm.ListenMasterCommand.Execute(null);
        Assert.False(vm.IsBypassed);
        vm.ToggleAbModeCommand.Execute(null);
        Assert.True(vm.IsBypassed);

        // With the target lock off, a 6 dB input trim changes the level gap, so the loudness-match
        // text must change once the rerun preview lands.
        vm.IsLoudnessMatched = true;
        vm.UseTargetLufsLock = false;
        await vm.RunPreviewAnalysisCommand.ExecuteAsync(null);
        var match = vm.Metrology.LoudnessMatchText;
        vm.InputTrimDb = 6;
        await WaitUntilAsync(() => vm.Metrology.LoudnessMatchText != match);

        // The mono toggle selects MonoSum. Setting a mode directly puts its enum name into the
        // status text.
        vm.ToggleMonoMonitorCommand.Execute(null);
        Assert.Equal(MonitorMode.MonoSum, vm.MonitorMode);
        vm.MonitorMode = MonitorMode.CarStereo;
        Assert.Equal(vm.Loc.Format("Status.MonitorChanged", "CarStereo"), vm.StatusMessage);

        // Delta listening is on only while a codec is simulated, and turning the codec off clears
        // it.
        vm.CodecSimulation = CodecSimulationMode.AppleAac256;
        vm.CodecDeltaOnly = true;
        Assert.True(vm.IsCodecActive);
        vm.CodecSimulation = CodecSimulationMode.Off;
        Assert.False(vm.CodecDeltaOnly);
        vm.StopPlaybackCommand.Execute(null);
    }

    [AvaloniaFact]
    public void Audio_devices_are_listed_and_one_is_picked()
    {
        using var vm = NewVm();
        // Refresh lists at least one device and reports how many in the status.
        vm.RefreshAudioDevicesCommand.Execute(null);
        Assert.NotEmpty(vm.AudioDevices);
        Assert.Equal(vm.Loc.Format("Status.AudioDevicesRefreshed", vm.AudioDevices.Count), vm.StatusMessage);

        // Clearing the selection first makes the last device a real change, so the changed message
        // is produced even if it was already selected.
        vm.SelectedAudioDevice = null;
        vm.SelectedAudioDevice = vm.AudioDevices[^1];
        Assert.Equal(vm.Loc.Format("Status.AudioDeviceChanged", vm.AudioDevices[^1].Name), vm.StatusMessage);
    }

    [AvaloniaFact]
    public async Task Live_meters_and_vectorscope_read_the_playing_file()
    {
        using var vm = await LoadedVmAsync();
        // Listening to the original means the meters read the unprocessed sine at 0.5 amplitude.
        vm.ListenOriginalCommand.Execute(null);
        await WaitUntilAsync(() => vm.Metrology.VectorscopePointCount > 0);

        // A 0.5 amplitude peaks at 20·log10(0.5), about -6.02 dB, inside -6.5 to -5.5. A
        // correlation of 0.99 or more means left and right move together.
        Assert.InRange(vm.Metrology.LivePeakLeftDb, -6.5, -5.5);
        Assert.InRange(vm.Metrology.LiveCorrelation, 0.99, 1.0);
        Assert.Contains(vm.Metrology.VectorscopeSamples!, v => Math.Abs(v) > 0.3f);
        vm.StopPlaybackCommand.Execute(null);
    }

    [AvaloniaFact]
    public async Task Eq_edit_updates_the_curve_and_reruns_the_preview()
    {
        using var vm = await LoadedVmAsync(amplitude: 0.1);
        // Lock and limiter are both off, and the test relies on that for the rise of more than 3
        // LU asserted at the end.
        vm.UseTargetLufsLock = false;
        vm.LimiterEnabled = false;
        await vm.RunPreviewAnalysisCommand.ExecuteAsync(null);
        // A preview still running with the load's louder rack may win over the one just asked for.
        await WaitUntilAsync(() => vm.Metrology.AfterReport.IntegratedLufs < vm.Metrology.BeforeReport.IntegratedLufs + 3);
        var curveBefore = vm.EqCurve!.StereoDb.ToArray();
        var afterBefore = vm.Metrology.AfterReport;

        // A 6 dB bell boost at 440 Hz changes the drawn curve at once. The after report changes
        // only when the preview reruns, hence the wait.
        var band = vm.EqBands.First(b => b.FilterType == EqFilterType.Bell);
        band.FreqHz = 440;
        band.GainDb = 6;

        Assert.NotEqual(curveBefore, vm.EqCurve!.StereoDb.ToArray());
        await WaitUntilAsync(() => vm.Metrology.AfterReport.IntegratedLufs > afterBefore.IntegratedLufs + 3);
    }

    [AvaloniaFact]
    public async Task Auto_master_fills_the_rack_and_the_variation_slots()
    {
        using var vm = await LoadedVmAsync();
        // Rack turns the settings into a text fingerprint, so two racks compare as strings.
        var manual = Rack(vm);

        await vm.RunAutoMasterCommand.ExecuteAsync(null);
        var mastered = Rack(vm);
        Assert.NotEqual(manual, mastered);

        // Slot 1 holds a different variation. Going back to slot 0 restores the mastered rack
        // exactly.
        vm.SwitchSnapshotSlotCommand.Execute("1");
        Assert.True(vm.IsSlot1Active);
        Assert.NotEqual(mastered, Rack(vm));
        vm.SwitchSnapshotSlotCommand.Execute("0");
        Assert.Equal(mastered, Rack(vm));
    }

    [AvaloniaFact]
    public async Task Applying_the_ai_genre_selects_it_and_masters_the_rack()
    {
        using var vm = await LoadedVmAsync();
        // A genre other than the detected one is picked, so applying must change the selection.
        // LastAiAnalysis is already set by the load.
        vm.SelectedGenre = vm.Genres.First(g => g.Id != vm.Ai.LastAiAnalysis!.DetectedGenreId);
        var manual = Rack(vm);

        await vm.ApplyAiDetectedGenreCommand.ExecuteAsync(null);

        Assert.Equal(vm.Ai.LastAiAnalysis!.DetectedGenreId, vm.SelectedGenre.Id);
        Assert.NotEqual(manual, Rack(vm));
    }

    [AvaloniaFact]
    public async Task Mix_doctor_lists_the_issues_and_its_fixes_survive_undo_and_redo()
    {
        using var vm = NewVm();
        // A 250 Hz sine at 1.6 amplitude, above 1.0, makes the mix doctor report MudBuildup among
        // fixable issues.
        var wav = TestEnvironment.WriteSineWav(Path.Combine(TestEnvironment.NewFolder(), "boomy.wav"), freqHz: 250, amplitude: 1.6);
        Assert.True(await vm.LoadAudioFileAsync(wav), vm.StatusMessage);
        Assert.True(vm.Ai.HasFixableIssues);
        Assert.Contains(vm.Ai.LastAiAnalysis!.Issues, i => i.Code == "MudBuildup");
        // The displayed list holds one row per issue in the analysis.
        Assert.Equal(vm.Ai.LastAiAnalysis.Issues.Count, vm.Ai.AiDiagnosticIssues.Count);

        // The fixes lower the input trim by at least 2 dB and make the second EQ band dynamic, at
        // a -18 threshold and a -3 range.
        await vm.ApplyMixDoctorFixesCommand.ExecuteAsync(null);
        var mud = vm.EqBands[1];
        Assert.True(vm.InputTrimDb <= -2);
        Assert.Equal((true, -18, -3), (mud.DynamicEnabled, mud.DynamicThresholdDb, mud.DynamicRangeDb));

        // Undo and redo change the same band object captured before them, so views bound to it see
        // both states.
        vm.UndoRackCommand.Execute(null);
        Assert.False(mud.DynamicEnabled);
        vm.RedoRackCommand.Execute(null);
        Assert.Equal((true, -18, -3), (mud.DynamicEnabled, mud.DynamicThresholdDb, mud.DynamicRangeDb));
    }

    [AvaloniaFact]
    public void Undo_and_redo_restore_the_rack()
    {
        using var vm = NewVm();
        var original = vm.CompThresholdDb;
        // A single property change is enough to make one undo step.
        vm.CompThresholdDb = original - 10;
        Assert.True(vm.CanUndo);

        vm.UndoRackCommand.Execute(null);
        Assert.Equal(original, vm.CompThresholdDb);
        Assert.True(vm.CanRedo);

        vm.RedoRackCommand.Execute(null);
        Assert.Equal(original - 10, vm.CompThresholdDb);
    }

    [AvaloniaFact]
    public void User_preset_is_saved_applied_and_deleted()
    {
        using var vm = NewVm();
        vm.CompRatio = 5.5;
        // Saving under a name selects the new preset.
        vm.Sessions.NewUserPresetName = "Test rack";
        vm.SaveUserPresetCommand.Execute(null);
        Assert.Equal("Test rack", vm.Sessions.SelectedUserPreset!.Name);

        vm.CompRatio = 2;
        vm.ApplySelectedUserPresetCommand.Execute(null);
        Assert.Equal(5.5, vm.CompRatio);

        vm.DeleteSelectedUserPresetCommand.Execute(null);
        Assert.DoesNotContain(vm.Sessions.UserPresets, p => p.Name == "Test rack");
        // Deletion reaches disk too: a fresh store no longer loads the preset.
        Assert.DoesNotContain(new UserPresetStore().LoadAll(), p => p.Name == "Test rack");
    }

    [AvaloniaFact]
    public void Switching_the_language_changes_the_status_texts()
    {
        using var vm = NewVm();
        var start = vm.SelectedLanguage.Code;
        try
        {
            vm.SetLanguageByCode("en");
            // With no file loaded, LoadedFileName shows the localized no-file text, which changes
            // with the language.
            var english = vm.LoadedFileName;

            vm.SetLanguageByCode("fr");
            Assert.Equal("fr", vm.SelectedLanguage.Code);
            Assert.NotEqual(english, vm.LoadedFileName);
            Assert.Equal(vm.Loc["Status.NoFile"], vm.LoadedFileName);
            Assert.Equal(vm.Loc.Format("Status.LanguageChanged", vm.SelectedLanguage.NativeName), vm.StatusMessage);
        }
        finally
        {
            // Restores the starting language for the tests that follow.
            vm.SetLanguageByCode(start);
        }
    }

    [AvaloniaFact]
    public void Whats_new_notes_follow_the_language()
    {
        using var vm = NewVm();
        var start = vm.SelectedLanguage.Code;
        try
        {
            vm.SetLanguageByCode("en");
            vm.WhatsNew.OpenCommand.Execute(null);
            Assert.True(vm.WhatsNew.IsOpen);
            var english = vm.WhatsNew.Releases[0].Highlights[0];

            vm.SetLanguageByCode("es");
            // The notes shown are reloaded from the catalogue for the new language.
            Assert.Equal(ReleaseNotesCatalog.GetForLanguage("es")[0].Highlights[0], vm.WhatsNew.Releases[0].Highlights[0]);
            Assert.NotEqual(english, vm.WhatsNew.Releases[0].Highlights[0]);
        }
        finally
        {
            vm.SetLanguageByCode(start);
        }
    }

    [AvaloniaFact]
    public async Task Split_view_badge_follows_the_listen_buttons()
    {
        using var vm = await LoadedVmAsync();
        // Split compare and console are exclusive modes.
        vm.ShowSplitCompareViewCommand.Execute(null);
        Assert.True(vm.IsSplitCompareMode);
        Assert.False(vm.IsConsoleMode);

        vm.ListenOriginalCommand.Execute(null);
        Assert.Equal(vm.Loc["Split.ListenActiveOriginal"], vm.ActiveListenBadge);
        vm.ListenMasterCommand.Execute(null);
        Assert.Equal(vm.Loc["Split.ListenActiveMaster"], vm.ActiveListenBadge);
        vm.StopPlaybackCommand.Execute(null);

        vm.ShowConsoleViewCommand.Execute(null);
        Assert.True(vm.IsConsoleMode);
    }

    [AvaloniaFact]
    public void Telemetry_and_low_gpu_toggles_are_saved_and_read_at_the_next_start()
    {
        using (var vm = NewVm())
        {
            // The toggle is saved as soon as it changes, not when the model is disposed.
            vm.IsTelemetryEnabled = true;
            Assert.False(new UserPreferencesStore().Load().TelemetryOptOut);
            vm.IsTelemetryEnabled = false;
            vm.IsLowGpuMode = true;
        }

        // The first model is disposed before this one is built, so the next start reads what was
        // saved.
        using var next = NewVm();
        Assert.True(new UserPreferencesStore().Load().TelemetryOptOut);
        Assert.False(next.IsTelemetryEnabled);
        Assert.True(next.IsLowGpuMode);
        // Sets low-GPU mode back off in the shared preferences.
        next.IsLowGpuMode = false;
    }

    [AvaloniaFact]
    public async Task Wav_export_uses_one_trial_export_while_pro_exports_open_the_pro_modal()
    {
        using var vm = await LoadedVmAsync();
        var dir = TestEnvironment.NewFolder();
        // Counts come from the default trial store, the same one the export spends from.
        var trialsBefore = new OfflineTrialStateService().Refresh();

        var wav = Path.Combine(dir, "master.wav");
        await vm.ExportSingleMasterAsync(wav);
        Assert.True(File.Exists(wav), vm.StatusMessage);
        // A WAV export in evaluation spends exactly one trial export and opens no modal.
        Assert.Equal(trialsBefore.ExportTrialsRemaining - 1, new OfflineTrialStateService().Refresh().ExportTrialsRemaining);
        Assert.False(vm.Licensing.IsProModalOpen);

        var trials = new OfflineTrialStateService().Refresh();
        // The FLAC refusal text is formatted with the counts left after the WAV export, the free
        // limit and the days remaining.
        var flacHint = vm.Loc.Format("ProGate.ExportFlacTrialHint", trials.ExportTrialsRemaining, trials.ExportTrialFreeLimit, trials.TrialDaysRemaining);
        var flac = Path.Combine(dir, "master.flac");
        await AssertProModalAsync(vm, () => vm.ExportSingleMasterAsync(flac), flacHint, flac);

        var session = Path.Combine(dir, "song.lfproj");
        await AssertProModalAsync(vm, () => vm.SaveSessionProjectAsync(session), vm.Loc["ProGate.SessionSave"], session);

        var pack = Path.Combine(dir, "pack");
        await AssertProModalAsync(vm, () => vm.ExportDistributionPackAsync(pack), vm.Loc["ProGate.ExportPack"], pack);

        // The exported master gives the album a track, so the queue is not empty when the album
        // export is asked for.
        vm.Album.AddAudioFiles([wav]);
        var album = Path.Combine(dir, "album");
        await AssertProModalAsync(vm, () => vm.Album.ExportAlbumAsync(album), vm.Loc["ProGate.AlbumBatch"], album);
    }

    /// <summary>
    /// Closes the modal first so that its opening can be seen. It then checks the reason text and
    /// that nothing was written at the output path, whether as a file or a folder.
    /// </summary>
    private static async Task AssertProModalAsync(MainWindowViewModel vm, Func<Task> action, string reason, string output)
    {
        vm.Licensing.IsProModalOpen = false;
        await action();
        Assert.True(vm.Licensing.IsProModalOpen);
        Assert.Equal(reason, vm.Licensing.ProModalReason);
        Assert.False(File.Exists(output) || Directory.Exists(output));
    }

    [AvaloniaFact]
    public async Task Session_file_saved_by_the_store_loads_back_into_the_rack()
    {
        var dir = TestEnvironment.NewFolder();
        var rack = PlatformPresets.GetLocalized("en")[0].CreateBaseParams();
        rack.CompRatio = 6.5;
        rack.LimiterTargetLufs = -11;
        rack.Metadata = new TrackMetadata { Title = "Session title" };
        var path = Path.Combine(dir, "song.lfproj");
        // The file is written by the store itself, so the test covers the format the app reads
        // back.
        SessionProjectStore.Save(path, new SessionProjectDocument
        {
            SessionName = "Song",
            AudioFilePath = TestEnvironment.WriteSineWav(Path.Combine(dir, "song.wav")),
            CharacterId = "punchy",
            Params = rack,
        });

        using var vm = NewVm();
        await vm.LoadSessionProjectAsync(path);

        Assert.True(vm.HasAudio, vm.StatusMessage);
        Assert.Equal("song.wav", vm.LoadedFileName);
        // The saved CharacterId selects the matching character.
        Assert.Equal("punchy", vm.SelectedCharacter.Id);
        Assert.Equal(6.5, vm.CompRatio);
        // After loading, the LUFS lock is on and the target is the saved -11.
        Assert.True(vm.UseTargetLufsLock);
        Assert.Equal(-11, vm.LimiterTargetLufs);
        Assert.Equal("Session title", vm.MetaTitle);
    }
}
