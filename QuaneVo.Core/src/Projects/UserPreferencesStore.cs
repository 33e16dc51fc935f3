/*
 * Reads and writes preferences in user_prefs.json, retrying with 12 ms pauses when the file is
 * briefly locked. The last preferences loaded or saved are cached in _lastLoaded and returned when
 * the file stays locked, so a failed read keeps settings this instance already knows. Save writes
 * a temporary file and moves it over the target. I/O and access errors are swallowed, so callers
 * never see a failed save.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using QuaneVo.Core.Models;

namespace QuaneVo.Core.Projects;

public sealed class UserPreferencesStore : QuaneVo.Core.Abstractions.IUserPreferencesRepository
{
    private readonly string _filePath;
    /// <summary>
    /// Fallback for locked reads; set by every successful Load and by Save.
    /// </summary>
    private UserPreferences? _lastLoaded;

    public UserPreferencesStore(string? customDirectory = null)
    {
        var dir = customDirectory ?? UserPresetStore.GetDefaultAppDataDirectory();
        _filePath = Path.Combine(dir, "user_prefs.json");
    }

    public UserPreferences Load()
    {
        if (!File.Exists(_filePath))
        {
            var defaults = new UserPreferences();
            _lastLoaded = defaults;
            return defaults;
        }

        // Up to four reads: the first three IOExceptions sleep and retry, and the fourth returns
        // the cached or default preferences. Any other error, such as malformed JSON, returns
        // fresh defaults without touching the cache.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            try
            {
                var json = File.ReadAllText(_filePath);
                var prefs = JsonSerializer.Deserialize<UserPreferences>(json, QuaneVoJson.Options);
                // A null result returns defaults without caching them.
                if (prefs == null) return new UserPreferences();

                prefs.CompletedTours ??= new List<string>();
                prefs.RecentFiles ??= new List<string>();
                _lastLoaded = prefs;
                return prefs;
            }
            catch (IOException) when (attempt < 3)
            {
                Thread.Sleep(12);
            }
            catch (IOException)
            {
                return _lastLoaded ?? new UserPreferences();
            }
            catch
            {
                return new UserPreferences();
            }
        }

        return _lastLoaded ?? new UserPreferences();
    }

    public void Save(UserPreferences prefs)
    {
        ArgumentNullException.ThrowIfNull(prefs);
        // Cached before writing, so a later Load that falls back during a lock still sees these
        // values even if this write fails.
        _lastLoaded = prefs;

        try
        {
            var dir = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);

            var json = JsonSerializer.Serialize(prefs, QuaneVoJson.Options);
            var tmp = $"{_filePath}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
            File.WriteAllText(tmp, json, new System.Text.UTF8Encoding(false));
            try
            {
                // Five move attempts. The fifth IOException escapes to the outer catch, and the
                // save is silently dropped.
                for (var attempt = 0; attempt < 5; attempt++)
                {
                    try
                    {
                        File.Move(tmp, _filePath, overwrite: true);
                        break;
                    }
                    catch (IOException) when (attempt < 4)
                    {
                        Thread.Sleep(12);
                    }
                }
            }
            finally
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); }
                catch { }
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
