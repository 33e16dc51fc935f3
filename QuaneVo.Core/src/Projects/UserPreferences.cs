/*
 * Holds user preferences that are persisted as JSON, and keeps a list of opened files with the
 * most recent first.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using QuaneVo.Core.Models;

namespace QuaneVo.Core.Projects;

public sealed class UserPreferences
{
    public string Language { get; set; } = "fr";
    public bool HasSeenWelcomeTour { get; set; } = false;
    public List<string> CompletedTours { get; set; } = new();
    public List<string> RecentFiles { get; set; } = new();
    public string? LastOpenedFolder { get; set; }
    public bool TelemetryOptOut { get; set; } = false;
    public string? AnonymousInstanceId { get; set; } = null;
    public bool HasTrackedFirstLaunch { get; set; } = false;
    public bool HasTrackedFirstTrack { get; set; } = false;
    public bool HasTrackedFirstProActivation { get; set; } = false;
    public bool LowGpuMode { get; set; } = false;
    public string PreferredStemEngineMode { get; set; } = "AnalyticRealtime";
    public string? PreferredNeuralPackId { get; set; } = null;

    /// <summary>
    /// Matches paths case-insensitively, moves the path to the front and trims the list to
    /// maxItems. With six entries a through f, adding C gives C,a,b,d,e,f, while adding a new g
    /// gives g,a,b,c,d,e.
    /// </summary>
    public void AddRecentFile(string filePath, int maxItems = 6)
    {
        if (string.IsNullOrWhiteSpace(filePath)) return;
        // Covers a list that deserialized as null.
        RecentFiles ??= new List<string>();

        RecentFiles.RemoveAll(p => string.Equals(p, filePath, StringComparison.OrdinalIgnoreCase));
        RecentFiles.Insert(0, filePath);

        if (RecentFiles.Count > maxItems)
        {
            RecentFiles.RemoveRange(maxItems, RecentFiles.Count - maxItems);
        }
    }
}
