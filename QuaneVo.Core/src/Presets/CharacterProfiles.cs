/*
 * Holds three fixed lists of the five character profiles, one list per language. The lists share
 * the same ids in the same order. GetLocalized picks a list by language code. GetById always
 * resolves against the French list, so a caller wanting translated text should look the id up in
 * the list that GetLocalized returns.
 */
namespace QuaneVo.Core.Presets;

/// <summary>Character selector (5 options) — states the mastering color/EQ/compression personality.</summary>
public sealed record CharacterProfile(
	string Id,
	string Name,
	string ShortTag,
	string Description);

/// <summary>5 Character options, localized in French, English and Spanish.</summary>
public static class CharacterProfiles
{
	/// <summary>
	/// French list. GetById searches only this one, so its first entry, balanced, is the fallback
	/// for any unknown id.
	/// </summary>
	public static IReadOnlyList<CharacterProfile> All { get; } =
	[
		new("balanced", "Équilibré (Genre)", "AUTO", "Respecte fidèlement la signature du genre musical sélectionné sans coloration additionnelle."),
		new("transparent", "Transparent / Studio", "PURE", "Dynamique et transitoires préservés, saturation minimale, idéal pour un master naturel audiophile."),
		new("punchy", "Punchy / Moderne", "PUNCH", "Compression Glue plus ferme, Pré-Clipper 4× renforcé et présence affirmée pour un impact commercial maximal."),
		new("analog", "Chaleureux / Analogique", "WARM", "Couleur Tube/Tape accentuée, assise grave veloutée et aigus soyeux sans agressivité numérique."),
		new("vocal", "Clair / Vocal", "VOCAL", "Médiums voix centrés (Mid 1–3 kHz), bas-médiums nettoyés et air stéréo maîtrisé.")
	];

	/// <summary>
	/// English list, returned for every code other than "fr" and "es".
	/// </summary>
	public static IReadOnlyList<CharacterProfile> AllEnglish { get; } =
	[
		new("balanced", "Balanced (Genre)", "AUTO", "Follows the selected genre signature faithfully with zero extra coloration."),
		new("transparent", "Transparent / Studio", "PURE", "Preserves natural transients and dynamics with minimal saturation."),
		new("punchy", "Punchy / Modern", "PUNCH", "Firmer Glue bus compression, 4× Pre-Clipper density and forward presence."),
		new("analog", "Warm / Analog", "WARM", "Richer Tube/Tape harmonic warmth, velvety lows and silky highs."),
		new("vocal", "Clear / Vocal", "VOCAL", "Mid-focused vocal clarity (1–3 kHz), clean low-mids and controlled stereo air.")
	];

	public static IReadOnlyList<CharacterProfile> AllSpanish { get; } =
	[
		new("balanced", "Equilibrado (Género)", "AUTO", "Respeta la firma tonal del género musical seleccionado sin coloración extra."),
		new("transparent", "Transparente / Estudio", "PURE", "Preserva transitorios y dinámica natural con saturación mínima."),
		new("punchy", "Punchy / Moderno", "PUNCH", "Compresión Glue más firme, Pre-Clipper 4× y presencia comercial."),
		new("analog", "Cálido / Analógico", "WARM", "Color Tube/Tape acentuado, graves sedosos y agudos suaves."),
		new("vocal", "Claro / Vocal", "VOCAL", "Enfoque Mid 1–3 kHz para la voz, medios-graves limpios y aire estéreo controlado.")
	];

	/// <summary>
	/// Lower-cases the code without trimming it and needs a non-null code. "FR" gives French, but "
	/// fr" or "de" falls through to English.
	/// </summary>
	public static IReadOnlyList<CharacterProfile> GetLocalized(string languageCode) =>
		languageCode.ToLowerInvariant() switch
		{
			"fr" => All,
			"es" => AllSpanish,
			_ => AllEnglish
		};

	/// <summary>
	/// Matches ids ignoring case, so "PUNCHY" finds punchy. A null or unknown id returns balanced
	/// instead of failing.
	/// </summary>
	public static CharacterProfile GetById(string id) =>
		All.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase)) ?? All[0];
}
