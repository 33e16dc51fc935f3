/*
 * Results of genre detection and mix diagnostics. They hold a best genre with its confidence,
 * ranked alternatives in TopGenres, the chorus span and loudness, and a list of issues.
 */
namespace QuaneVo.Core.Models;

public sealed class GenrePrediction
{
    public string GenreId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public double Confidence { get; set; }
}

public sealed class MixDiagnosticIssue
{
    public string Code { get; set; } = string.Empty;
    /// <summary>
    /// Issues default to "info" severity. FreqHz and ValueDb stay null when an issue has no
    /// frequency or level.
    /// </summary>
    public string Severity { get; set; } = "info";
    public string Detail { get; set; } = string.Empty;
    public double? FreqHz { get; set; }
    public double? ValueDb { get; set; }
}

public sealed class AiMixAnalysis
{
    public string DetectedGenreId { get; set; } = "auto";
    public string DetectedGenreName { get; set; } = string.Empty;
    public double Confidence { get; set; }
    public double ChorusStartSecs { get; set; }
    public double ChorusEndSecs { get; set; }
    public double ChorusLufs { get; set; }
    public List<GenrePrediction> TopGenres { get; set; } = new();
    public List<MixDiagnosticIssue> Issues { get; set; } = new();
}
