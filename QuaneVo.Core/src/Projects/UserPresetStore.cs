/*
 * Stores the user's mastering presets as one JSON array in user_presets.json. Every load, save and
 * delete reads the file again, so the file path is the only state and nothing is cached between
 * calls. Save and delete run a read, change and write cycle through TryLoadAll and Persist. They
 * write nothing when the read stayed locked.
 */
using System.Text.Json;
using QuaneVo.Core.Abstractions;
using QuaneVo.Core.Models;

namespace QuaneVo.Core.Projects;

public sealed class UserPresetStore : IUserPresetRepository
{
    private readonly string _filePath;

    /// <summary>
    /// A directory passed in is used as is, without the copy from the old folder that the default
    /// path triggers.
    /// </summary>
    public UserPresetStore(string? customDirectory = null)
    {
        var appData = customDirectory ?? GetDefaultAppDataDirectory();
        _filePath = Path.Combine(appData, "user_presets.json");
    }

    public static string GetDefaultAppDataDirectory()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (string.IsNullOrWhiteSpace(appData))
        {
            appData = AppContext.BaseDirectory;
        }

        var canonicalDir = Path.Combine(appData, "QuaneVo");
        MigrateLegacyStudioMasterFilesIfNeeded(appData, canonicalDir);
        return canonicalDir;
    }

    /// <summary>
    /// Copies each listed file, never moves it, and only when it exists in the old folder and is
    /// absent from the new one. Files already in the new folder always win, and repeat calls copy
    /// nothing more. Each file has its own try, so one failure neither stops the rest nor reaches
    /// the caller.
    /// </summary>
    private static void MigrateLegacyStudioMasterFilesIfNeeded(string appDataRoot, string canonicalDir)
    {
        var legacyDir = Path.Combine(appDataRoot, "StudioMaster");
        if (string.Equals(legacyDir, canonicalDir, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(legacyDir)) return;
        foreach (var file in new[] { "license.smlic", "revocations.smrev", "user_presets.json", "user_prefs.json", "user_preferences.json" })
        {
            try
            {
                var legacy = Path.Combine(legacyDir, file);
                var canonical = Path.Combine(canonicalDir, file);
                if (File.Exists(legacy) && !File.Exists(canonical))
                {
                    Directory.CreateDirectory(canonicalDir);
                    File.Copy(legacy, canonical, overwrite: false);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// A read that stayed locked becomes an empty list here, so callers cannot tell a locked file
    /// from having no presets.
    /// </summary>
    public List<UserRackPreset> LoadAll()
    {
        if (TryLoadAll(out var presets))
        {
            return presets;
        }

        return new List<UserRackPreset>();
    }

    private bool TryLoadAll(out List<UserRackPreset> presets)
    {
        if (!File.Exists(_filePath))
        {
            presets = new List<UserRackPreset>();
            return true;
        }

        // Makes up to four reads. The first three IOExceptions each wait 12 ms and retry, and the
        // fourth returns false.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            try
            {
                var loaded = JsonSerializer.Deserialize<List<UserRackPreset>>(
                    File.ReadAllText(_filePath),
                    QuaneVoJson.Options) ?? new List<UserRackPreset>();

                foreach (var preset in loaded)
                {
                    // A preset stored with null or missing Params gets default parameters, so
                    // callers can use Params without a null check.
                    preset.Params ??= new MasteringParams();
                }

                presets = loaded;
                return true;
            }
            catch (IOException) when (attempt < 3)
            {
                Thread.Sleep(12);
            }
            catch (IOException)
            {
                presets = new List<UserRackPreset>();
                return false;
            }
            catch
            {
                // Any other failure, such as JSON that does not parse, counts as an empty store. A
                // following save therefore writes a file holding only the new list.
                presets = new List<UserRackPreset>();
                return true;
            }
        }

        presets = new List<UserRackPreset>();
        return false;
    }

    public UserRackPreset SavePreset(string name, string presetId, string genreId, string characterId, MasteringParams parameters)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(parameters);

        // Saving from the empty list of a read that stayed locked would erase every stored preset,
        // so the method throws instead.
        if (!TryLoadAll(out var presets))
        {
            throw new IOException($"Unable to read existing presets file '{_filePath}' due to a file lock.");
        }

        var cleanName = name.Trim();
        // Saving under an existing name replaces it. " Club Loud " trims to "Club Loud" and
        // removes a stored "club loud".
        presets.RemoveAll(p => string.Equals(p.Name, cleanName, StringComparison.OrdinalIgnoreCase));

        // Resets the solo, metadata, codec and monitor settings on the returned clone to fixed
        // values, so a stored preset never carries them.
        var clonedParams = parameters.Clone();
        clonedParams.SoloEqBand = null;
        clonedParams.Metadata = null;
        clonedParams.CodecSimulation = CodecSimulationMode.Off;
        clonedParams.CodecDeltaOnly = false;
        clonedParams.MonitorMode = MonitorMode.Studio;
        if (clonedParams.Multiband?.Bands != null)
        {
            foreach (var band in clonedParams.Multiband.Bands)
            {
                band.Solo = false;
            }
        }

        var preset = new UserRackPreset
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = cleanName,
            CreatedUtc = DateTime.UtcNow,
            PresetId = presetId,
            GenreId = genreId,
            CharacterId = characterId,
            Params = clonedParams
        };
        // The list stays newest first, because the new preset goes in at index 0.
        presets.Insert(0, preset);
        Persist(presets);
        return preset;
    }

    public bool DeletePreset(string id)
    {
        if (!TryLoadAll(out var presets))
        {
            return false;
        }
        // Ids compare ignoring case, and the file is rewritten only when something was removed.
        // False means either that no id matched or that the read stayed locked.
        var removed = presets.RemoveAll(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase)) > 0;
        if (removed) Persist(presets);
        return removed;
    }

    private void Persist(List<UserRackPreset> presets)
    {
        var dir = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrWhiteSpace(dir))
        {
            Directory.CreateDirectory(dir);
        }
        var json = JsonSerializer.Serialize(presets, QuaneVoJson.Options);
        // The process id and a fresh Guid keep temporary file names distinct between concurrent
        // writers.
        var tempPath = $"{_filePath}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
        File.WriteAllText(tempPath, json, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        try
        {
            // Makes up to five moves. A fifth IOException, or any other exception, propagates to
            // the caller.
            for (var attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    File.Move(tempPath, _filePath, overwrite: true);
                    return;
                }
                catch (IOException) when (attempt < 4)
                {
                    Thread.Sleep(12);
                }
            }
        }
        finally
        {
            // After a successful move the temporary file is gone. After a failure it is deleted
            // here, and a failed delete is ignored so that it cannot replace the original error.
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch { }
        }
    }
}
