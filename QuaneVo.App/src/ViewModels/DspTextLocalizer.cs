/*
 * Turns what the DSP engine reports (source warnings, mix-diagnostic issues, auto-master notes) into
 * text in the current UI language. A warning or issue code with a text under "SourceWarning.<code>"
 * or "MixIssue.<code>" is shown localized; anything else (such as a warning sentence) is shown as
 * the engine sent it. Auto-master notes start with a localized summary of the choices and the
 * source loudness, followed by the engine's own notes as given.
 */
using System.Collections.Generic;
using QuaneVo.Core.Localization;
using QuaneVo.Core.Models;

namespace QuaneVo.App.ViewModels;

/// <summary>Localizes engine-side texts for the AI assistant panel.</summary>
public static class DspTextLocalizer
{
    /// <summary>
    /// The text of "SourceWarning.<paramref name="warning"/>", or the warning itself when no such
    /// key exists (the localization service returns the key for an unknown one).
    /// </summary>
    public static string FormatSourceWarning(string warning, ILocalizationService localization)
    {
        var key = "SourceWarning." + warning;
        var text = localization.GetString(key);
        return text == key ? warning : text;
    }

    /// <summary>
    /// The text of "MixIssue.<c>Code</c>", formatted with {0} the issue frequency in Hz, {1} its
    /// level in dB, {2} the source's stereo correlation, {3} its crest factor in dB and {4} its
    /// clipped-sample count. Without such a key, the engine's Detail (or the code) is shown.
    /// </summary>
    public static string FormatMixIssue(MixDiagnosticIssue issue, AnalysisReport? before, ILocalizationService localization)
    {
        var key = "MixIssue." + issue.Code;
        if (localization.GetString(key) == key)
        {
            return string.IsNullOrWhiteSpace(issue.Detail) ? issue.Code : issue.Detail;
        }

        return localization.Format(
            key,
            issue.FreqHz ?? 0d,
            issue.ValueDb ?? 0d,
            before?.StereoCorrelation ?? 1d,
            before?.CrestFactorDb ?? 0d,
            before?.ClippedSamples ?? 0ul);
    }

    /// <summary>
    /// A summary line (platform, genre, character, intensity), the source loudness when a report
    /// exists, the applied limiter drive and ceiling, then the suggestion's own notes.
    /// </summary>
    public static IEnumerable<string> FormatAutoMasterNotes(
        AutoMasterSuggestion suggestion,
        AnalysisReport? before,
        string genreName,
        string characterName,
        string platformName,
        double intensity,
        ILocalizationService localization)
    {
        yield return localization.Format("AutoMaster.NoteSummary", platformName, genreName, characterName, intensity);
        if (before is not null)
        {
            yield return localization.Format("AutoMaster.NoteSource", before.IntegratedLufs, before.TruePeakDbtp);
        }

        yield return localization.Format("AutoMaster.NoteDrive", suggestion.AppliedDriveDb, suggestion.Params.LimiterCeilingDbtp);
        foreach (var note in suggestion.Notes)
        {
            if (!string.IsNullOrWhiteSpace(note))
            {
                yield return note;
            }
        }
    }
}
