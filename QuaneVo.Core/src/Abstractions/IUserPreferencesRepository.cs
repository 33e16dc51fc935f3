/*
 * Loads and saves user preferences; neither call takes a path, so the implementation decides where
 * they are stored.
 */
using QuaneVo.Core.Projects;

namespace QuaneVo.Core.Abstractions;

public interface IUserPreferencesRepository
{
    UserPreferences Load();

    void Save(UserPreferences prefs);
}
