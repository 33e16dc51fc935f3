/*
 * Keeps the user's rack presets. Saving takes a name, a preset id, optional genre and character
 * ids and the parameters, and returns the stored preset. Deleting by id returns a bool.
 */
using QuaneVo.Core.Models;
using QuaneVo.Core.Projects;

namespace QuaneVo.Core.Abstractions;

public interface IUserPresetRepository
{
    List<UserRackPreset> LoadAll();

    UserRackPreset SavePreset(string name, string presetId, string? genreId, string? characterId, MasteringParams parameters);

    bool DeletePreset(string id);
}
