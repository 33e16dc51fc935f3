/*
 * Defines the saved mastering session and reads and writes it as JSON. Save writes a uniquely
 * named temporary file next to the target, then moves it over the target, so the target is
 * replaced by a complete file instead of being written in place. Load fills in parameters and
 * notes that the JSON set to null.
 */
using System.Text.Json.Serialization;
using QuaneVo.Core.Models;

namespace QuaneVo.Core.Projects;

public sealed class SessionProjectDocument
{
    public int SchemaVersion { get; set; } = 1;
    public string AppVersion { get; set; } = "2.4.3";
    public DateTime SavedUtc { get; set; } = DateTime.UtcNow;
    public string SessionName { get; set; } = "Untitled Master";
    public string? AudioFilePath { get; set; }
    public string PresetId { get; set; } = "spotify_standard";
    public string GenreId { get; set; } = "rock_grunge";
    public string CharacterId { get; set; } = "balanced";
    public double AutoMasterIntensity { get; set; } = 0.65;
    public List<string> AutoMasterNotes { get; set; } = [];
    public MasteringParams Params { get; set; } = new();
}

public static class SessionProjectStore
{
    public static void Save(string filePath, SessionProjectDocument document)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentNullException.ThrowIfNull(document);

        var dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
        // Changes the caller's document, so its timestamp matches the moment of saving.
        document.SavedUtc = DateTime.UtcNow;

        var json = System.Text.Json.JsonSerializer.Serialize(document, QuaneVoJson.Options);
        // The process id plus a GUID keeps concurrent saves, even from other processes, from
        // sharing a temporary file.
        var tmp = $"{filePath}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
        // UTF-8 without a byte order mark.
        File.WriteAllText(tmp, json, new System.Text.UTF8Encoding(false));
        try
        {
            File.Move(tmp, filePath, overwrite: true);
        }
        finally
        {
            // A file still exists here only when the move failed. Cleanup errors are swallowed so
            // that any exception from the move is the one that propagates.
            try { if (File.Exists(tmp)) File.Delete(tmp); }
            catch { }
        }
    }

    public static SessionProjectDocument Load(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        var json = File.ReadAllText(filePath);
        // A JSON literal null deserializes to null and is rejected. Properties absent from the
        // JSON keep their initializer defaults.
        var document = System.Text.Json.JsonSerializer.Deserialize<SessionProjectDocument>(json, QuaneVoJson.Options)
            ?? throw new InvalidDataException("Invalid QuaneVo session file (.lfproj / .smproj).");

        // An explicit null in the file would otherwise leave these null for callers.
        document.Params ??= new MasteringParams();
        document.AutoMasterNotes ??= [];
        return document;
    }
}
