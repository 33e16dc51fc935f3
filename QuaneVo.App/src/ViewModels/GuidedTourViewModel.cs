/*
 * Runs a step-by-step walkthrough of the interface, driven by tour definitions from
 * GuidedTourCatalog in the current UI language. Start picks a tour and resets the step index.
 * NextStep and PreviousStep move through its steps. ApplyCurrentStep pushes each step into the
 * bound properties, switches the view through the navigation callback and raises TargetChanged.
 * Finishing the last step records the tour as completed before closing. Preference writes reload
 * the stored preferences and change only the relevant field before saving, while _prefs stays the
 * in-memory copy used for reads.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuaneVo.App.GuidedTours;
using QuaneVo.Core.Abstractions;
using QuaneVo.Core.Projects;

namespace QuaneVo.App.ViewModels;

/// <summary>View-model of the guided tour (interactive walkthrough of the UI).</summary>
public sealed partial class GuidedTourViewModel : ObservableObject
{
    private readonly IUserPreferencesRepository _prefsRepo;
    /// <summary>
    /// Loaded once in the constructor, so reads here do not see changes saved elsewhere afterwards.
    /// </summary>
    private readonly UserPreferences _prefs;
    private readonly Action<bool?, int?> _navigateView;
    private readonly Action<string> _setStatus;
    /// <summary>
    /// Receives the tour id and the 1-based number of the step just shown.
    /// </summary>
    private readonly Action<string, int>? _onStepViewed;
    private GuidedTourDefinition? _activeTour;
    /// <summary>
    /// Zero-based index into _activeTour.Steps, meaningful only while _activeTour is non-null.
    /// </summary>
    private int _stepIndex;

    [ObservableProperty] private bool _isActive;

    public ObservableCollection<TourMenuItemViewModel> MenuItems { get; } = new();

    [ObservableProperty] private string _tourTitle = string.Empty;
    [ObservableProperty] private string _stepTitle = string.Empty;
    [ObservableProperty] private string _stepDescription = string.Empty;
    [ObservableProperty] private string _stepProTip = string.Empty;
    [ObservableProperty] private string _stepBadge = string.Empty;

    /// <summary>
    /// Close does not clear this, so it keeps the last step's target after the tour ends.
    /// </summary>
    [ObservableProperty] private string _targetName = string.Empty;

    [ObservableProperty] private bool _canGoPrevious;
    [ObservableProperty] private string _nextButtonText = "Suivant →";

    /// <summary>Raised when the tour target changes (see TargetName).</summary>
    public event EventHandler? TargetChanged;

    public GuidedTourViewModel(
        IUserPreferencesRepository prefsRepo,
        Action<bool?, int?> navigateView,
        Action<string> setStatus,
        Action<string, int>? onStepViewed = null)
    {
        _prefsRepo = prefsRepo;
        _navigateView = navigateView;
        _setStatus = setStatus;
        _onStepViewed = onStepViewed;
        _prefs = _prefsRepo.Load();
        RefreshCatalog();
    }

    public void RefreshCatalog()
    {
        // Falls back to "fr" when no localization proxy is available.
        var lang = QuaneVo.App.Localization.LocalizationProxy.Current?.Service.CurrentLanguage ?? "fr";
        MenuItems.Clear();
        var catalog = GuidedTourCatalog.GetCatalog(lang);
        foreach (var tour in catalog)
        {
            var done = _prefs.CompletedTours.Contains(tour.Id, StringComparer.OrdinalIgnoreCase);
            MenuItems.Add(new TourMenuItemViewModel(tour, done));
        }

        // Re-fetches the open tour in the new language but keeps _stepIndex, and keeps the old
        // definition if the id is no longer found.
        if (IsActive && _activeTour is not null)
        {
            _activeTour = GuidedTourCatalog.GetById(_activeTour.Id, lang) ?? _activeTour;
            ApplyCurrentStep();
        }
    }

    public bool ShouldShowWelcomeTour => !_prefs.HasSeenWelcomeTour;

    [RelayCommand]
    public void Start(string? tourId)
    {
        var lang = QuaneVo.App.Localization.LocalizationProxy.Current?.Service.CurrentLanguage ?? "fr";
        var catalog = GuidedTourCatalog.GetCatalog(lang);
        // A null id selects "quickstart" and an unknown id selects the first catalog entry, so the
        // catalog must hold at least one tour.
        _activeTour = GuidedTourCatalog.GetById(tourId ?? "quickstart", lang) ?? catalog[0];
        _stepIndex = 0;
        // Starting any tour counts as having seen the welcome tour, so ShouldShowWelcomeTour turns
        // false.
        if (!_prefs.HasSeenWelcomeTour)
        {
            _prefs.HasSeenWelcomeTour = true;
            var fresh = _prefsRepo.Load();
            fresh.HasSeenWelcomeTour = true;
            _prefsRepo.Save(fresh);
        }

        IsActive = true;
        ApplyCurrentStep();
    }

    [RelayCommand]
    public void NextStep()
    {
        if (_activeTour is null) return;
        // With 3 steps at index 2, 2 + 1 is not below 3, so the tour completes instead of
        // advancing.
        if (_stepIndex + 1 < _activeTour.Steps.Count)
        {
            _stepIndex++;
            ApplyCurrentStep();
        }
        else
        {
            MarkCompleted(_activeTour.Id);
            Close();
        }
    }

    [RelayCommand]
    public void PreviousStep()
    {
        if (_activeTour is null) return;
        if (_stepIndex > 0)
        {
            _stepIndex--;
            ApplyCurrentStep();
        }
    }

    [RelayCommand]
    public void Close()
    {
        IsActive = false;
        _activeTour = null;
        // Dismissing the tour also marks the welcome tour as seen.
        if (!_prefs.HasSeenWelcomeTour)
        {
            _prefs.HasSeenWelcomeTour = true;
            var fresh = _prefsRepo.Load();
            fresh.HasSeenWelcomeTour = true;
            _prefsRepo.Save(fresh);
        }

        // Lets listeners drop the highlight now that no tour is active.
        TargetChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ApplyCurrentStep()
    {
        if (_activeTour is null || _stepIndex < 0 || _stepIndex >= _activeTour.Steps.Count)
            return;

        var step = _activeTour.Steps[_stepIndex];
        // The view is switched before the text and target change, so the target control is shown
        // when TargetChanged fires.
        _navigateView(step.SplitMode, step.RackTabIndex);

        TourTitle = _activeTour.Title;
        StepTitle = step.Title;
        StepDescription = step.Description;
        StepProTip = step.ProTip;
        // Shows a 1-based counter, so index 0 of a 4-step tour reads as step 1 of 4.
        StepBadge = QuaneVo.App.Localization.LocalizationProxy.Current?.Format("Tour.StepFormat", _stepIndex + 1, _activeTour.Steps.Count) ?? $"ÉTAPE {_stepIndex + 1} / {_activeTour.Steps.Count}";
        TargetName = step.TargetName;
        CanGoPrevious = _stepIndex > 0;
        NextButtonText = _stepIndex + 1 == _activeTour.Steps.Count
            ? QuaneVo.App.Localization.LocalizationProxy.Current?["Tour.Finish"] ?? "Terminer ✓"
            : QuaneVo.App.Localization.LocalizationProxy.Current?["Tour.Next"] ?? "Suivant →";

        _onStepViewed?.Invoke(_activeTour.Id, _stepIndex + 1);
        TargetChanged?.Invoke(this, EventArgs.Empty);
    }

    private void MarkCompleted(string tourId)
    {
        // Skips the save when the id is already recorded, compared case-insensitively.
        if (!_prefs.CompletedTours.Contains(tourId, StringComparer.OrdinalIgnoreCase))
        {
            _prefs.CompletedTours.Add(tourId);
            var fresh = _prefsRepo.Load();
            if (!fresh.CompletedTours.Contains(tourId, StringComparer.OrdinalIgnoreCase))
                fresh.CompletedTours.Add(tourId);
            _prefsRepo.Save(fresh);
        }

        var item = MenuItems.FirstOrDefault(t => string.Equals(t.Id, tourId, StringComparison.OrdinalIgnoreCase));
        if (item is not null) item.IsCompleted = true;
        // NextStep calls this before Close clears _activeTour, so the tour title is still
        // available here.
        var tourTitle = _activeTour?.Title ?? tourId;
        var msg = QuaneVo.App.Localization.LocalizationProxy.Current?.Format("Status.TourFinished", tourTitle) ?? "Guide terminé : " + tourTitle;
        _setStatus(msg);
    }
}
