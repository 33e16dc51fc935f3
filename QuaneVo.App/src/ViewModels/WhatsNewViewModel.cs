/*
 * Fills an observable list of release notes for the language the localization service reports. It
 * does this once at construction and again each time the Open command runs, so a language switch
 * made while the dialog is closed shows up on the next open. Close only hides the dialog, and
 * IsOpen drives its visibility.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuaneVo.Core.Licensing;
using QuaneVo.Core.Localization;
using QuaneVo.Core.ReleaseNotes;

namespace QuaneVo.App.ViewModels;

/// <summary>
/// ViewModel for the "What's New" release-notes dialog. Reloads the release notes in the active
/// language each time the dialog is opened.
/// </summary>
public sealed partial class WhatsNewViewModel : ObservableObject
{
    private readonly ILocalizationService _localization;

    [ObservableProperty]
    private bool _isOpen;

    public WhatsNewViewModel(ILocalizationService localization)
    {
        _localization = localization;
        CurrentVersionBadge = "v" + BuildMetadata.AppVersion;
        Releases = new ObservableCollection<ReleaseNoteEntry>();
        RefreshLocalization(_localization.CurrentLanguage);
    }

    /// <summary>
    /// Version badge taken from <c>BuildMetadata.AppVersion</c>, never from a release-note entry.
    /// </summary>
    public string CurrentVersionBadge { get; }

    public ObservableCollection<ReleaseNoteEntry> Releases { get; }

    /// <summary>
    /// Clears and refills the release list with the entries for the given language.
    /// </summary>
    public void RefreshLocalization(string languageCode)
    {
        // Clearing and re-adding in place keeps the same collection instance, so bindings to
        // Releases stay attached across refreshes.
        Releases.Clear();
        foreach (var entry in ReleaseNotesCatalog.GetForLanguage(languageCode))
        {
            Releases.Add(entry);
        }
    }

    [RelayCommand]
    private void Open()
    {
        RefreshLocalization(_localization.CurrentLanguage);
        IsOpen = true;
    }

    [RelayCommand]
    private void Close()
    {
        IsOpen = false;
    }
}
