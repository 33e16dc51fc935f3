/*
 * Holds the mix-check state shown to the user and turns it into localized text. Callers push in
 * the source analysis report, the mix analysis and the auto-master suggestion through the Set
 * methods. Each method stores its input in a private field and rebuilds only the observable
 * strings and collections that depend on it. RefreshLocalizedText reads the genre and platform
 * names again in the current language and rebuilds all three text groups from the stored inputs,
 * so a language switch needs no new analysis. DspTextLocalizer formats the warnings, issues and
 * notes, and it also receives the stored report.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using QuaneVo.Core.Localization;
using QuaneVo.Core.Models;
using QuaneVo.Core.Presets;

namespace QuaneVo.App.ViewModels;

/// <summary>Garde la synthèse Mix Doctor + Auto-Master.</summary>
public sealed partial class AiAssistantViewModel : ObservableObject
{
    private readonly ILocalizationService _localization;
    private AiMixAnalysis? _lastAiAnalysis;
    private AutoMasterSuggestion? _lastAutoMasterSuggestion;
    private AnalysisReport? _beforeReport;
    /// <summary>
    /// The genre and platform ids are kept next to their display names so RefreshLocalizedText can
    /// look the names up again in another language. An empty id means the name that was passed in
    /// is used as is.
    /// </summary>
    private string _lastGenreId = string.Empty;
    private string _lastGenreName = string.Empty;
    private string _lastCharacterName = string.Empty;
    private string _lastPlatformId = string.Empty;
    private string _lastPlatformName = string.Empty;
    private double _lastIntensity = 0.72;

    [ObservableProperty]
    private string _aiGenreSummary;

    [ObservableProperty]
    private bool _hasAiAnalysis;

    [ObservableProperty]
    private bool _hasFixableIssues;

    [ObservableProperty]
    private string _mixDoctorBannerText;

    public ObservableCollection<string> AiDiagnosticIssues { get; } = [];
    public ObservableCollection<string> AutoMasterNotes { get; } = [];
    public ObservableCollection<string> SourceWarnings { get; } = [];

    public AiAssistantViewModel(ILocalizationService localization)
    {
        _localization = localization;
        _aiGenreSummary = _localization.GetString("Ai.NoAnalysis");
        _mixDoctorBannerText = _localization.GetString("Ai.NoAnalysis");
    }

    public AiMixAnalysis? LastAiAnalysis => _lastAiAnalysis;

    public void SetBeforeReport(AnalysisReport report)
    {
        _beforeReport = report;
        RefreshSourceWarnings();
    }

    public void SetAiAnalysis(AiMixAnalysis analysis)
    {
        _lastAiAnalysis = analysis;
        HasAiAnalysis = analysis is not null;
        RefreshAiSummaryText();
    }

    public void SetAutoMasterSuggestion(
        AutoMasterSuggestion suggestion,
        string genreName,
        string characterName,
        string platformName,
        double intensity,
        string? genreId = null,
        string? platformId = null)
    {
        _lastAutoMasterSuggestion = suggestion;
        _lastGenreId = genreId ?? string.Empty;
        _lastGenreName = genreName;
        _lastCharacterName = characterName;
        _lastPlatformId = platformId ?? string.Empty;
        _lastPlatformName = platformName;
        _lastIntensity = intensity;
        RefreshAutoMasterNotes();
    }

    public void SetRawAutoMasterNotes(IEnumerable<string> notes)
    {
        // Clearing the suggestion makes RefreshAutoMasterNotes return early, so a later language
        // refresh leaves these raw notes in place instead of replacing them.
        _lastAutoMasterSuggestion = null;
        AutoMasterNotes.Clear();
        foreach (var note in notes)
        {
            AutoMasterNotes.Add(note);
        }
    }

    public void RefreshLocalizedText(string? updatedCharacterName = null)
    {
        if (!string.IsNullOrWhiteSpace(updatedCharacterName))
        {
            _lastCharacterName = updatedCharacterName;
        }

        // Without a stored id, the name keeps the text it was given, which may still be in the
        // previous language.
        if (!string.IsNullOrWhiteSpace(_lastGenreId))
        {
            _lastGenreName = GenreProfiles.GetById(_lastGenreId, _localization.CurrentLanguage).Name;
        }

        if (!string.IsNullOrWhiteSpace(_lastPlatformId))
        {
            _lastPlatformName = PlatformPresets.GetById(_lastPlatformId, _localization.CurrentLanguage).Name;
        }

        // Each rebuild reads _beforeReport when it runs. SetBeforeReport rebuilds only the
        // warnings, so issue texts and notes pick up a newer report only here or on the next Set
        // call.
        RefreshSourceWarnings();
        RefreshAiSummaryText();
        RefreshAutoMasterNotes();
    }

    private void RefreshSourceWarnings()
    {
        SourceWarnings.Clear();
        if (_beforeReport?.SourceInfo is { } info)
        {
            foreach (var warning in info.Warnings)
            {
                SourceWarnings.Add(DspTextLocalizer.FormatSourceWarning(warning, _localization));
            }
        }
    }

    private void RefreshAiSummaryText()
    {
        AiDiagnosticIssues.Clear();
        if (_lastAiAnalysis is null)
        {
            AiGenreSummary = _localization.GetString("Ai.NoAnalysis");
            HasFixableIssues = false;
            MixDoctorBannerText = _localization.GetString("Ai.NoAnalysis");
            return;
        }

        // A detected id is preferred so that the genre name follows the current language. The raw
        // detected name is the fallback, and it becomes empty when that is null too.
        var genreDisplay = !string.IsNullOrWhiteSpace(_lastAiAnalysis.DetectedGenreId)
            ? GenreProfiles.GetById(_lastAiAnalysis.DetectedGenreId!, _localization.CurrentLanguage).Name
            : (_lastAiAnalysis.DetectedGenreName ?? string.Empty);

        AiGenreSummary = _localization.Format(
            "Ai.DetectedSummary",
            genreDisplay,
            _lastAiAnalysis.Confidence,
            FormatTime(_lastAiAnalysis.ChorusStartSecs),
            FormatTime(_lastAiAnalysis.ChorusEndSecs),
            _lastAiAnalysis.ChorusLufs);

        // An issue coded HealthyMix, in any letter case, does not count as fixable. A list holding
        // only that entry leaves HasFixableIssues false but is still listed below.
        var fixable = _lastAiAnalysis.Issues.Where(i =>
            !string.Equals(i.Code, "HealthyMix", StringComparison.OrdinalIgnoreCase)).ToList();
        HasFixableIssues = fixable.Count > 0;

        if (_lastAiAnalysis.Issues.Count == 0)
        {
            var healthyText = _localization.GetString("Ai.CleanMix");
            AiDiagnosticIssues.Add(healthyText);
            // Confidence is a fraction, so 0.874 is shown as 87%.
            MixDoctorBannerText = $"{genreDisplay} ({_lastAiAnalysis.Confidence * 100:F0}%) · {healthyText}";
            return;
        }

        foreach (var issue in _lastAiAnalysis.Issues)
        {
            AiDiagnosticIssues.Add(DspTextLocalizer.FormatMixIssue(issue, _beforeReport, _localization));
        }

        // The banner shows only the first formatted issue, in the order the analysis listed the
        // issues.
        var firstIssue = AiDiagnosticIssues.FirstOrDefault() ?? string.Empty;
        MixDoctorBannerText = $"{genreDisplay} ({_lastAiAnalysis.Confidence * 100:F0}%) · {firstIssue}";
    }

    private void RefreshAutoMasterNotes()
    {
        // Without a suggestion the current notes, which may be raw ones, are kept rather than
        // cleared.
        if (_lastAutoMasterSuggestion is null)
        {
            return;
        }

        AutoMasterNotes.Clear();
        foreach (var note in DspTextLocalizer.FormatAutoMasterNotes(
                     _lastAutoMasterSuggestion,
                     _beforeReport,
                     _lastGenreName,
                     _lastCharacterName,
                     _lastPlatformName,
                     _lastIntensity,
                     _localization))
        {
            AutoMasterNotes.Add(note);
        }
    }

    private static string FormatTime(double secs)
    {
        // NaN, infinite or negative times are shown as 00:00.
        if (double.IsNaN(secs) || double.IsInfinity(secs) || secs < 0)
        {
            return "00:00";
        }

        var ts = TimeSpan.FromSeconds(secs);
        // Minutes do not wrap at an hour, so 3725 s gives 62:05. Seconds are truncated, so 75.4 s
        // gives 01:15.
        return string.Create(CultureInfo.InvariantCulture, $"{(int)ts.TotalMinutes:00}:{ts.Seconds:00}");
    }
}
