/*
 * Localization service backed by flat JSON tables (key -> text), one per language. The French,
 * English and Spanish tables ship inside this assembly as embedded resources; more tables can be
 * loaded from a folder of <code>.json files, which are merged over the built-in ones or add a new
 * language. A key missing in the current language falls back to English when allowed, else to the
 * key itself.
 */
using System.Globalization;
using System.Text.Json;

namespace QuaneVo.Core.Localization;

/// <summary>
/// JSON-backed <see cref="ILocalizationService"/>. An unknown language code given to the
/// constructor selects French, the application's default language.
/// </summary>
public sealed class JsonLocalizationService : ILocalizationService
{
    private const string DefaultLanguage = "fr";

    private readonly Dictionary<string, Dictionary<string, string>> _tables = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<LanguageDescriptor> _languages =
    [
        new("fr", "Français"),
        LanguageDescriptor.English,
        new("es", "Español")
    ];
    private readonly bool _allowFallbackToEnglish;

    public JsonLocalizationService(string languageCode, string? externalLocalesDirectory, bool allowFallbackToEnglish)
    {
        _allowFallbackToEnglish = allowFallbackToEnglish;
        foreach (var lang in _languages)
            _tables[lang.Code] = LoadEmbedded(lang.Code);

        if (!string.IsNullOrWhiteSpace(externalLocalesDirectory))
            LoadExternalLocales(externalLocalesDirectory);

        CurrentDescriptor = Find(languageCode) ?? Find(DefaultLanguage)!;
    }

    public string CurrentLanguage => CurrentDescriptor.Code;

    public LanguageDescriptor CurrentDescriptor { get; private set; }

    public IReadOnlyList<LanguageDescriptor> AvailableLanguages => _languages;

    public event EventHandler? LanguageChanged;

    /// <summary>
    /// Text of the key in the current language, then in English when fallback is allowed, else the
    /// key itself.
    /// </summary>
    public string GetString(string key)
    {
        if (_tables.TryGetValue(CurrentLanguage, out var table) && table.TryGetValue(key, out var text))
            return text;
        if (_allowFallbackToEnglish && _tables.TryGetValue("en", out var en) && en.TryGetValue(key, out text))
            return text;
        return key;
    }

    /// <summary>
    /// Fills the {n} placeholders of the text; a text that does not fit the arguments is returned
    /// unformatted rather than throwing.
    /// </summary>
    public string Format(string key, params object[] args)
    {
        var text = GetString(key);
        try
        {
            return string.Format(CultureInfo.CurrentCulture, text, args);
        }
        catch (FormatException)
        {
            return text;
        }
    }

    /// <summary>Switches to a known language and raises LanguageChanged; returns false for an unknown code.</summary>
    public bool SetLanguage(string languageCode)
    {
        var lang = Find(languageCode);
        if (lang is null) return false;
        CurrentDescriptor = lang;
        LanguageChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Reads every &lt;code&gt;.json in the folder and merges its texts over the table of that
    /// language, adding the language when new. Returns the number of files loaded; a missing folder
    /// gives 0 and an unreadable file is skipped.
    /// </summary>
    public int LoadExternalLocales(string directoryPath)
    {
        if (!Directory.Exists(directoryPath)) return 0;
        var loaded = 0;
        foreach (var file in Directory.EnumerateFiles(directoryPath, "*.json"))
        {
            Dictionary<string, string>? entries;
            try
            {
                entries = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file));
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                continue;
            }
            if (entries is null) continue;

            var code = Path.GetFileNameWithoutExtension(file);
            if (!_tables.TryGetValue(code, out var table))
            {
                _tables[code] = table = new Dictionary<string, string>(StringComparer.Ordinal);
                _languages.Add(new LanguageDescriptor(code, NativeNameOf(code)));
            }
            foreach (var (key, text) in entries)
                table[key] = text;
            loaded++;
        }
        return loaded;
    }

    /// <summary>Keys of one language's table; empty for an unknown language.</summary>
    public IReadOnlyCollection<string> GetKeys(string languageCode) =>
        _tables.TryGetValue(languageCode, out var table) ? table.Keys.ToList() : [];

    private LanguageDescriptor? Find(string? code) =>
        _languages.FirstOrDefault(l => string.Equals(l.Code, code?.Trim(), StringComparison.OrdinalIgnoreCase));

    private static Dictionary<string, string> LoadEmbedded(string code)
    {
        using var stream = typeof(JsonLocalizationService).Assembly.GetManifestResourceStream($"QuaneVo.Core.Locales.{code}.json");
        if (stream is null) return new Dictionary<string, string>(StringComparer.Ordinal);
        return new Dictionary<string, string>(
            JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [], StringComparer.Ordinal);
    }

    private static string NativeNameOf(string code)
    {
        try
        {
            return CultureInfo.GetCultureInfo(code).NativeName;
        }
        catch (CultureNotFoundException)
        {
            return code;
        }
    }
}
