/*
 * Checks the built-in locales and the JSON localization service: every key the App and Core code
 * look up exists in French, English and Spanish with the same placeholders, missing keys fall back
 * to English and then to the key, switching language notifies listeners, and external locale
 * files are merged in.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using QuaneVo.Core.Localization;
using Xunit;

namespace QuaneVo.Tests;

public class LocalizationTests
{
    /// <summary>
    /// These are the three built-in languages, and each must hold the same key set.
    /// </summary>
    private static readonly string[] Languages = ["fr", "en", "es"];

    /// <summary>Keys passed as literals to GetString/Format/T/Tf, an indexer, or a ProGate switch arm; also Loc[...] in views.</summary>
    private static IEnumerable<string> KeysUsedByCode([CallerFilePath] string thisFile = "")
    {
        // CallerFilePath supplies this source file's path at compile time, so the repository root
        // is found two folders up from it, whatever the working directory.
        var root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(thisFile)!, "..", ".."));
        // Group 1 catches a literal key such as "Status.Ready" after GetString, Format, an opening
        // bracket, T( or Tf(, allowing an extra parenthesis. The key must start with a capital
        // letter and contain a dot. Group 2 catches "ProGate.Name" after =>, as in a switch arm.
        var code = new Regex(@"(?:GetString|Format|\[|\bTf?\()\s*\(?\s*""([A-Z][A-Za-z0-9]*\.[A-Za-z0-9.]+)""|=>\s*""(ProGate\.\w+)""");
        var xaml = new Regex(@"Loc\[([A-Z][A-Za-z0-9]*\.[A-Za-z0-9.]+)\]");
        foreach (var dir in new[] { "QuaneVo.App/src", "QuaneVo.Core/src" })
        foreach (var file in Directory.EnumerateFiles(Path.Combine(root, dir), "*.*", SearchOption.AllDirectories))
        {
            // Only .cs and .axaml files are scanned, and any other file is skipped.
            var regex = file.EndsWith(".cs") ? code : file.EndsWith(".axaml") ? xaml : null;
            if (regex is null) continue;
            foreach (Match m in regex.Matches(File.ReadAllText(file)))
                yield return m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
        }
    }

    /// <summary>
    /// Collects placeholders such as {0} and {1:N1} in sorted order, keeping duplicates. A
    /// translation may move them around but must use the same set: "Done {1} of {0}" gives "{0}
    /// {1}".
    /// </summary>
    private static string Placeholders(string text) =>
        string.Join(" ", Regex.Matches(text, @"\{\d+[^}]*\}").Select(m => m.Value).Order());

    [Fact]
    public void BuiltInLocales_HoldEveryUsedKey_WithTheSamePlaceholdersInEachLanguage()
    {
        // No external folder and no English fallback, so every text must come from that language's
        // own built-in file.
        var services = Languages.ToDictionary(l => l, l => new JsonLocalizationService(l, null, false));
        var enKeys = services["en"].GetKeys("en").Order().ToList();
        // The floor of 100 keys stops an empty or unloaded catalogue from passing the equality
        // checks below.
        Assert.True(enKeys.Count > 100);
        foreach (var lang in Languages)
            Assert.Equal(enKeys, services[lang].GetKeys(lang).Order().ToList());

        // Any key the code or views ask for that is absent from English is listed in the failure
        // message.
        var missing = KeysUsedByCode().Distinct().Where(k => !enKeys.Contains(k)).ToList();
        Assert.True(missing.Count == 0, "Missing keys: " + string.Join(", ", missing));

        foreach (var key in enKeys)
        {
            var en = services["en"].GetString(key);
            Assert.False(string.IsNullOrWhiteSpace(en), key);
            foreach (var lang in new[] { "fr", "es" })
                Assert.True(Placeholders(en) == Placeholders(services[lang].GetString(key)), $"{lang}: {key}");
        }
    }

    [Fact]
    public void ExternalLocales_MergeOverBuiltIns_AndMissingKeysFallBackToEnglishThenToTheKey()
    {
        var dir = TestEnvironment.NewFolder();
        File.WriteAllText(Path.Combine(dir, "en.json"), "{\"Test.OnlyEnglish\": \"English text\"}");
        File.WriteAllText(Path.Combine(dir, "de.json"), "{\"Status.Ready\": \"Bereit.\"}");

        // With fallback on, the French service finds a key that exists only in the external
        // English file. de.json adds German as a language that can be selected.
        var withFallback = new JsonLocalizationService("fr", dir, allowFallbackToEnglish: true);
        Assert.Equal("English text", withFallback.GetString("Test.OnlyEnglish"));
        Assert.Contains(withFallback.AvailableLanguages, l => l.Code == "de");
        Assert.True(withFallback.SetLanguage("de"));
        Assert.Equal("Bereit.", withFallback.GetString("Status.Ready"));

        var noFallback = new JsonLocalizationService("fr", null, allowFallbackToEnglish: false);
        // Without fallback, a key that exists only in English comes back as the key itself.
        // LoadExternalLocales returns the number of files merged: 2 here, and 0 for a folder that
        // does not exist.
        Assert.Equal(2, noFallback.LoadExternalLocales(dir));
        Assert.Equal("Test.OnlyEnglish", noFallback.GetString("Test.OnlyEnglish"));
        Assert.Equal(0, noFallback.LoadExternalLocales(Path.Combine(dir, "absent")));
    }

    [Fact]
    public void SetLanguage_RaisesLanguageChanged_AndSwitchesTexts()
    {
        var loc = new JsonLocalizationService("fr", null, true);
        var french = loc.GetString("Status.NoFile");
        var raised = 0;
        loc.LanguageChanged += (_, _) => raised++;

        // An unknown code returns false and raises nothing, so the count is 1 after the single
        // switch to English.
        Assert.False(loc.SetLanguage("xx"));
        Assert.True(loc.SetLanguage("en"));
        Assert.Equal(1, raised);
        Assert.Equal("en", loc.CurrentDescriptor.Code);
        Assert.NotEqual(french, loc.GetString("Status.NoFile"));
        // A text whose placeholders do not fit the arguments is returned as is.
        Assert.Equal(loc.GetString("Status.FileReady"), loc.Format("Status.FileReady"));
    }
}
