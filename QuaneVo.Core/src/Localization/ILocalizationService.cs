/*
 * Serves localized strings for the current language and lets the caller switch languages, raising
 * LanguageChanged for listeners. It can also load extra locales from a directory, which returns an
 * int, and list the keys known for a language.
 */
namespace QuaneVo.Core.Localization;

public interface ILocalizationService
    {
        string CurrentLanguage { get; }

        LanguageDescriptor CurrentDescriptor { get; }

        IReadOnlyList<LanguageDescriptor> AvailableLanguages { get; }

        event EventHandler LanguageChanged;

        string GetString(string key);

        string Format(string key, params object[] args);

        bool SetLanguage(string languageCode);

        int LoadExternalLocales(string directoryPath);

        IReadOnlyCollection<string> GetKeys(string languageCode);
    }
