/*
 * Keeps the seventeen genre profiles in three parallel lists, French, English and Spanish. Their
 * entries share ids and order and differ only in display text. GetLocalized normalizes a language
 * code and picks one list. GetById searches either the French list or a localized one and never
 * returns null, falling back to the first entry of that list, rock_grunge. The id is the key that
 * stays the same across languages. ShortTag changes for some genres: classical is tagged
 * CLASSIQUE, CLASSICAL or CLÁSICA, and auto_neutral is tagged NEUTRE, NEUTRAL or NEUTRO.
 */
namespace QuaneVo.Core.Presets;

/// <summary>
/// Mastering genre profile.
/// </summary>
public sealed record GenreProfile(
	string Id,
	string Name,
	string ShortTag,
	string Description);

/// <summary>Hub Genres — 17 profils commerciaux pour mastering adaptatif.</summary>
public static class GenreProfiles
{
	/// <summary>
	/// French list, and also the list GetById uses when no language is given. Adding, removing or
	/// reordering a genre means doing the same in all three lists. An id missing from one language
	/// makes GetById quietly return that list's first entry instead. The descriptions quote the
	/// same figures in every language, such as 265 Hz for rock_grunge or -23.0 LUFS for broadcast,
	/// so a changed figure belongs in all three.
	/// </summary>
	public static IReadOnlyList<GenreProfile> All { get; } =
	[
		new("rock_grunge", "Rock / Grunge", "ROCK",
			"Assise basse/kick tendue, débouage guitares 265 Hz, mordant 1.2 à 2.8 kHz, saturation Tube 4x et Pré-Clipper pour une forte puissance sonore."),
		new("hard_rock_metal", "Hard Rock / Metal", "METAL",
			"Graves ultra-serrés, guitares palm-mute propres, Pré-Clipper ferme et limiteur rapide 8x pour impact maximal."),
		new("pop", "Pop / Modern Pop", "POP",
			"Voix en avant (Mid 1.2 kHz), Air brillant 12.5 kHz, compression Glue moderne et largeur stéréo polie."),
		new("hiphop_trap", "Hip-Hop / Rap / Trap", "HIP-HOP",
			"Sub 808 profond (52 Hz), voix dégagée, Pré-Clipper marqué pour kick/clap percutants."),
		new("techno", "Techno / Industrial", "TECHNO",
			"Mono Maker 140 Hz béton pour club, kick/sub massif, Glue ferme + Pré-Clipper 4x haute densité."),
		new("house", "House / Tech House", "HOUSE",
			"Groove basse/kick (62 Hz), Tape chaud 4x, ouverture stéréo progressive et release musical."),
		new("trance_edm", "Trance / Progressive / EDM", "TRANCE",
			"Supersaws nettoyés (280 Hz), Side Air euphorique 8.5 à 13 kHz, largeur stéréo étendue et punch maximal."),
		new("dnb_dubstep", "Drum & Bass / Dubstep", "DNB",
			"Sub 48 Hz massif, médiums neuro/snare puissants, Pré-Clipper 4x + Limiteur 8x ultra-rapide."),
		new("disco_funk", "Disco / Funk / Nu-Disco", "DISCO",
			"Basse slap chaleureuse, guitares/cuivres précis, Tape analogique et respiration rythmique."),
		new("rnb_soul", "R&B / Soul / Neo-Soul", "R&B",
			"Sub velouté, chaleur Tube, voix intime et dynamique douce préservée."),
		new("reggae_dub", "Reggae / Dub", "DUB",
			"Basse reine (62 Hz), Tape vintage, aigus doux sans agressivité."),
		new("jazz_acoustic", "Jazz / Acoustique", "JAZZ",
			"Interventions chirurgicales ultra-légères, dynamique LRA naturelle préservée, zéro clipping."),
		new("classical", "Classique / Orchestral", "CLASSIQUE",
			"Transparence maximale, compression désactivée, image stéréo naturelle intacte."),
		new("indie_lofi", "Indie / Lo-Fi / Folk", "INDIE",
			"Chaleur Tape organique, grain médium préservé et dynamique musicale."),
		new("podcast_voice", "Podcast / Voix Off", "PODCAST",
			"Clarté vocale ciblée (-16 LUFS), Sub-HPF 78 Hz anti-plosives, De-Harsh anti-sibilance et compression régulière."),
		new("broadcast_ebu_r128", "Broadcast / TV (EBU R128)", "BROADCAST",
			"Conformité stricte TV / Radio EBU R128 (-23.0 LUFS, -1.0 dBTP, 48 kHz) avec transparence maximale."),
		new("auto_neutral", "Auto / Neutre Équilibré", "NEUTRE",
			"Analyse spectrale et dynamique polyvalente adaptée à tout type de mix.")
	];

	/// <summary>
	/// English list, returned for "en" and for every code other than "fr" and "es". Keeping
	/// rock_grunge first here, as in the other lists, makes the fallback the same genre whatever
	/// the language.
	/// </summary>
	public static IReadOnlyList<GenreProfile> AllEnglish { get; } =
	[
		new("rock_grunge", "Rock / Grunge", "ROCK",
			"Tight bass/kick foundation, 265 Hz guitar mud cleanup, 1.2 to 2.8 kHz bite, 4x Tube saturation and Pre-Clipper density."),
		new("hard_rock_metal", "Hard Rock / Metal", "METAL",
			"Ultra-tight lows, clean palm-mute guitars, firm Pre-Clipper and fast 8x limiter for maximum impact."),
		new("pop", "Pop / Modern Pop", "POP",
			"Forward vocals (Mid 1.2 kHz), crisp 12.5 kHz air, modern Glue bus compression and polished stereo width."),
		new("hiphop_trap", "Hip-Hop / Rap / Trap", "HIP-HOP",
			"Deep 808 sub (52 Hz), clear vocal pocket, assertive Pre-Clipper for hard-hitting kicks and claps."),
		new("techno", "Techno / Industrial", "TECHNO",
			"Rock-solid 140 Hz Mono Maker for club systems, heavy kick/sub, firm Glue and 4x Pre-Clipper density."),
		new("house", "House / Tech House", "HOUSE",
			"Warm bass/kick groove (62 Hz), 4x Tape color, progressive stereo spread and musical release."),
		new("trance_edm", "Trance / Progressive / EDM", "TRANCE",
			"Cleaned supersaws (280 Hz), euphoric Side Air (8.5 to 13 kHz), wide stereo field and peak punch."),
		new("dnb_dubstep", "Drum & Bass / Dubstep", "DNB",
			"Massive 48 Hz sub, authoritative snare/neuro mids, 4x Pre-Clipper and ultra-fast 8x limiter."),
		new("disco_funk", "Disco / Funk / Nu-Disco", "DISCO",
			"Warm slap bass, articulate guitars/horns, analog Tape sheen and rhythmic breathing."),
		new("rnb_soul", "R&B / Soul / Neo-Soul", "R&B",
			"Velvety sub-bass, Tube warmth, intimate vocal clarity and preserved smooth dynamics."),
		new("reggae_dub", "Reggae / Dub", "DUB",
			"Deep foundational bass (62 Hz), vintage Tape warmth and smooth non-fatiguing highs."),
		new("jazz_acoustic", "Jazz / Acoustic", "JAZZ",
			"Ultra-gentle surgical touch preserving natural LRA dynamics with zero clipping."),
		new("classical", "Classical / Orchestral", "CLASSICAL",
			"Maximum transparency, bus compression bypassed, natural concert stereo image preserved."),
		new("indie_lofi", "Indie / Lo-Fi / Folk", "INDIE",
			"Organic Tape warmth, authentic midrange character and musical dynamics."),
		new("podcast_voice", "Podcast / Voiceover", "PODCAST",
			"Focused vocal intelligibility (-16 LUFS), 78 Hz plosive Sub-HPF, De-Harsh sibilance control and smooth leveling."),
		new("broadcast_ebu_r128", "Broadcast / TV (EBU R128)", "BROADCAST",
			"Strict EBU R128 TV & Radio compliance (-23.0 LUFS, -1.0 dBTP, 48 kHz) with transparent dynamics."),
		new("auto_neutral", "Auto / Balanced Neutral", "NEUTRAL",
			"Versatile spectral and dynamic analysis adapted to any music mix.")
	];

	/// <summary>
	/// Spanish list, chosen only when the code is "es" after trimming and lower-casing.
	/// </summary>
	public static IReadOnlyList<GenreProfile> AllSpanish { get; } =
	[
		new("rock_grunge", "Rock / Grunge", "ROCK",
			"Base grave/bombo firme, limpieza de barro en guitarras (265 Hz), mordida 1.2 a 2.8 kHz y saturación Tube 4x."),
		new("hard_rock_metal", "Hard Rock / Metal", "METAL",
			"Graves ultracontrolados, guitarras palm-mute limpias, Pre-Clipper firme y limitador rápido 8x."),
		new("pop", "Pop / Modern Pop", "POP",
			"Voz al frente (Mid 1.2 kHz), aire brillante 12.5 kHz, compresión Glue moderna y amplitud estéreo pulida."),
		new("hiphop_trap", "Hip-Hop / Rap / Trap", "HIP-HOP",
			"Sub 808 profundo (52 Hz), voz clara, Pre-Clipper firme para bombos y palmas potentes."),
		new("techno", "Techno / Industrial", "TECHNO",
			"Mono Maker 140 Hz sólido para club, bombo/sub masivo, Glue firme y Pre-Clipper 4x de alta densidad."),
		new("house", "House / Tech House", "HOUSE",
			"Groove bajo/bombo (62 Hz), cinta Tape cálida 4x, apertura estéreo progresiva y release musical."),
		new("trance_edm", "Trance / Progressive / EDM", "TRANCE",
			"Supersaws limpios (280 Hz), Side Air eufórico (8.5 a 13 kHz), imagen amplia y pegada máxima."),
		new("dnb_dubstep", "Drum & Bass / Dubstep", "DNB",
			"Sub 48 Hz masivo, medios potentes, Pre-Clipper 4x y limitador 8x ultrarrápido."),
		new("disco_funk", "Disco / Funk / Nu-Disco", "DISCO",
			"Bajo cálido, guitarras/metales precisos, cinta analógica Tape y respiración rítmica."),
		new("rnb_soul", "R&B / Soul / Neo-Soul", "R&B",
			"Sub aterciopelado, calidez Tube, voz íntima y dinámica suave preservada."),
		new("reggae_dub", "Reggae / Dub", "DUB",
			"Bajo profundo protagonista (62 Hz), cinta Tape vintage y agudos suaves sin fatiga."),
		new("jazz_acoustic", "Jazz / Acústico", "JAZZ",
			"Intervención quirúrgica muy sutil preservando dinámica natural LRA y cero clipping."),
		new("classical", "Clásica / Orquestal", "CLÁSICA",
			"Máxima transparencia, compresión desactivada e imagen estéreo natural intacta."),
		new("indie_lofi", "Indie / Lo-Fi / Folk", "INDIE",
			"Calidez orgánica Tape, carácter de medios preservado y dinámica musical."),
		new("podcast_voice", "Podcast / Voz en Off", "PODCAST",
			"Claridad vocal optimizada (-16 LUFS), Sub-HPF 78 Hz anti-plosivos, De-Harsh y nivelación suave."),
		new("broadcast_ebu_r128", "Broadcast / TV (EBU R128)", "BROADCAST",
			"Cumplimiento estricto TV y Radio EBU R128 (-23.0 LUFS, -1.0 dBTP, 48 kHz) con máxima transparencia."),
		new("auto_neutral", "Auto / Neutro Equilibrado", "NEUTRO",
			"Análisis espectral y dinámico versátil adaptado a cualquier tipo de mezcla.")
	];

	/// <summary>
	/// Accepts any casing, surrounding spaces or null, and answers an unknown code with English
	/// instead of an error.
	/// </summary>
	public static IReadOnlyList<GenreProfile> GetLocalized(string languageCode)
	{
		// A null code becomes "en", then spaces are trimmed and case is folded. So " ES " becomes
		// "es" and selects Spanish, while "es-MX" matches nothing and gives English.
		var code = (languageCode ?? "en").Trim().ToLowerInvariant();
		return code switch
		{
			"fr" => All,
			"es" => AllSpanish,
			_ => AllEnglish
		};
	}

	/// <summary>
	/// Returns a profile for any input. A null or unknown id yields the first entry of the chosen
	/// list, never null.
	/// </summary>
	public static GenreProfile GetById(string id, string? languageCode = null)
	{
		// A null language uses the French list directly and skips GetLocalized's English default.
		// An empty string does go through GetLocalized and so gives English.
		var list = languageCode is null ? All : GetLocalized(languageCode);
		// Compares ids with ordinal rules, ignoring case, so "TECHNO" finds techno. The scan is
		// linear and the first match wins.
		return list.FirstOrDefault(g => string.Equals(g.Id, id, StringComparison.OrdinalIgnoreCase)) ?? list[0];
	}
}
