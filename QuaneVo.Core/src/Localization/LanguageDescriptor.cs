/*
 * Describes one language the interface can be shown in: its code ("fr", "en", "es") and its name
 * written in that language, as listed in the language selector.
 */
namespace QuaneVo.Core.Localization;

/// <summary>
/// One selectable language. The localization service hands out one instance per code, so a
/// selector can compare the current descriptor with the listed ones by reference.
/// </summary>
public sealed class LanguageDescriptor
{
    public LanguageDescriptor(string code, string nativeName)
    {
        Code = code;
        NativeName = nativeName;
    }

    /// <summary>Two-letter language code, also the name of the locale file.</summary>
    public string Code { get; }

    /// <summary>Name of the language written in that language, e.g. "Français".</summary>
    public string NativeName { get; }

    /// <summary>English, the language missing texts fall back to.</summary>
    public static LanguageDescriptor English { get; } = new("en", "English");

    public override string ToString() => NativeName;
}
