/*
 * Routes the main screen's property changes to their side effects: saving preferences, the audio
 * engine, live processing updates and status text. Each [ObservableProperty] field generates a
 * notifying public property and a partial On...Changed hook that runs after a change. A shared
 * _suppressLiveUpdates flag lets the language handler rebuild the preset, genre and character
 * lists without triggering the work those hooks would otherwise do. Bypass and reference listening
 * exclude each other, and both push the listen mode to the engine. The split-compare and
 * album-batch flags together drive the derived IsConsoleMode.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuaneVo.App.Services;
using QuaneVo.Core.Ai;
using QuaneVo.Core.Localization;
using QuaneVo.Core.Models;
using QuaneVo.Core.Presets;
using QuaneVo.Core.Projects;

namespace QuaneVo.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    [ObservableProperty] private LimiterStyle _limiterStyle = LimiterStyle.Transparent;

    [ObservableProperty]
    private AudioOutputDevice? _selectedAudioDevice;

    /// <summary>
    /// Has no backing field, so the split-compare and album-batch hooks below raise its change
    /// notification themselves.
    /// </summary>
    public bool IsConsoleMode => !IsSplitCompareMode && !IsAlbumBatchMode;

    partial void OnSelectedLanguageChanged(LanguageDescriptor value)
    {
        // Nothing changes unless SetLanguage returns true, so a rejected code leaves the saved
        // preference and lists as they were.
        if (value is null) return;
        if (_localization.SetLanguage(value.Code))
        {
            // Loading, modifying and saving the whole preferences object keeps the other stored
            // settings intact.
            var prefs = _prefsRepo.Load();
            prefs.Language = value.Code;
            _prefsRepo.Save(prefs);

            if (!HasAudio)
                LoadedFileName = Loc["Status.NoFile"];
            if (!HasReference)
                ReferenceFileName = Loc["Status.NoRef"];

            // Selections are remembered by Id because the localized lists hold new objects; the
            // fallback Ids cover an empty selection.
            var curPresetId = SelectedPreset?.Id ?? "spotify_standard";
            var curGenreId = SelectedGenre?.Id ?? "rock_grunge";
            var curCharId = SelectedCharacter?.Id ?? "balanced";

            // While this is set, reselecting in the rebuilt lists neither reapplies preset targets
            // nor overwrites the status. The finally block clears it even if a rebuild throws. If
            // an old Id is missing, the first entry is chosen, so each localized list must be
            // non-empty.
            _suppressLiveUpdates = true;
            try
            {
                Presets.Clear();
                foreach (var p in PlatformPresets.GetLocalized(value.Code)) Presets.Add(p);
                SelectedPreset = Presets.FirstOrDefault(p => p.Id == curPresetId) ?? Presets[0];

                Genres.Clear();
                foreach (var g in GenreProfiles.GetLocalized(value.Code)) Genres.Add(g);
                SelectedGenre = Genres.FirstOrDefault(g => g.Id == curGenreId) ?? Genres[0];

                Characters.Clear();
                foreach (var c in CharacterProfiles.GetLocalized(value.Code)) Characters.Add(c);
                SelectedCharacter = Characters.FirstOrDefault(c => c.Id == curCharId) ?? Characters[0];
            }
            finally
            {
                _suppressLiveUpdates = false;
            }

            // With the lists rebuilt, texts held by other view models are refreshed in the new
            // language.
            UpdateSplitVisualHighlights();
            Metrology.RefreshFormattedMetrics();
            foreach (var band in EqBands) band.RefreshDisplayFormatting();
            UpdateQcFromAfterReport();
            Licensing.RefreshLocalization();
            Stems.RefreshHardwareLocalization(value.Code);
            // Receives the name of the character that was just reselected from the localized list.
            Ai.RefreshLocalizedText(SelectedCharacter.Name);
            WhatsNew.RefreshLocalization(value.Code);
            OnnxPackStatusText = Loc.Format("Header.OnnxStatus", Stems.InstalledOnnxPackCount);
            Tour.RefreshCatalog();
            // Raised without a value change so that bindings re-read these two properties.
            OnPropertyChanged(nameof(IsPlaying));
            OnPropertyChanged(nameof(IsBypassed));
            StatusMessage = Loc.Format("Status.LanguageChanged", value.NativeName);
        }
    }

    partial void OnSelectedAudioDeviceChanged(AudioOutputDevice? value)
    {
        // Device switches made while updates are suppressed are not sent to the engine.
        if (_engine is null || value is null) return;
        if (_suppressLiveUpdates) return;
        try
        {
            var active = _engine.SetAudioDevice(value.Name);
            // Shows the device name that SetAudioDevice returns; a failure becomes the status text
            // instead of propagating.
            StatusMessage = Loc.Format("Status.AudioDeviceChanged", active);
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    partial void OnIsSplitCompareModeChanged(bool value)
    {
        OnPropertyChanged(nameof(IsConsoleMode));
    }

    partial void OnIsAlbumBatchModeChanged(bool value)
    {
        OnPropertyChanged(nameof(IsConsoleMode));
    }

    partial void OnSelectedPresetChanged(PlatformPreset value)
    {
        // Targets apply only when the user picks a preset, so a language reload keeps any targets
        // edited after the pick.
        if (_suppressLiveUpdates)
            return;
        ApplyPresetTargets(value);
    }

    partial void OnSelectedGenreChanged(GenreProfile value)
    {
        if (_suppressLiveUpdates)
            return;
        StatusMessage = Loc.Format("Status.GenreSelected", value.Name, value.Description);
    }

    partial void OnSelectedCharacterChanged(CharacterProfile value)
    {
        if (_suppressLiveUpdates)
            return;
        StatusMessage = Loc.Format("Status.CharacterSelected", value.Name, value.Description);
    }

    partial void OnSelectedEqBandChanged(EqBandViewModel? value)
    {
        if (value is null) return;
        // A new selection changes the output only when the selected band is soloed.
        if (SoloSelectedBand)
            OnAnyParamChanged();
    }

    partial void OnIsBypassedChanged(bool value)
    {
        // Turning bypass on switches reference listening off; that hook then runs with false and
        // does not toggle bypass back.
        if (value && IsListeningReference)
            IsListeningReference = false;

        SyncListenModeToEngine();
        UpdateSplitVisualHighlights();
    }

    partial void OnIsListeningReferenceChanged(bool value)
    {
        // Without a loaded reference the toggle reverts, and the re-entrant call with false
        // performs the engine sync and highlight update.
        if (value && !HasReference)
        {
            IsListeningReference = false;
            return;
        }

        if (value && IsBypassed)
            IsBypassed = false;

        SyncListenModeToEngine();
        UpdateSplitVisualHighlights();
    }

    partial void OnIsLoudnessMatchedChanged(bool value)
    {
        SyncListenModeToEngine();
    }

    partial void OnLoopEnabledChanged(bool value)
    {
        SyncLoopToEngine();
    }

    /// <summary>
    /// Every processing parameter below sends its change through OnAnyParamChanged.
    /// </summary>
    partial void OnInputTrimDbChanged(double value) => OnAnyParamChanged();
    partial void OnDcOffsetRemovalChanged(bool value) => OnAnyParamChanged();
    partial void OnHpfEnabledChanged(bool value) => OnAnyParamChanged();
    partial void OnHpfFreqHzChanged(double value) => OnAnyParamChanged();
    partial void OnHpfSlopeChanged(FilterSlope value) => OnAnyParamChanged();
    partial void OnEqEnabledChanged(bool value) => OnAnyParamChanged();
}
