/*
 * Holds a fixed catalogue of nine delivery presets in three parallel lists, one per display
 * language, and resolves a preset by language code and id. GetLocalized maps a language code to
 * one of the lists. GetById searches the chosen list, or the French-text list All when no language
 * is passed, and falls back to the first entry. Each list is built once and the same instance is
 * handed to every caller. The records are immutable, so no caller can alter a preset that another
 * caller holds. Only the Name and Description text differ between languages, so a lookup by id
 * gives the same settings whatever language is chosen.
 */
using QuaneVo.Core.Models;

namespace QuaneVo.Core.Presets;

/// <summary>
/// The three lists must keep the same order, ids and numeric values, because callers may switch
/// language and look up the same id again. Changing a target or ceiling in one list without the
/// others would make the mastering settings depend on the display language.
/// </summary>
public static class PlatformPresets
{
    /// <summary>
    /// Returns a whole list rather than one preset. Matching is exact after trimming and
    /// lower-casing, so regional tags fall through: "es-ES" and "fr-CA" both get the English list,
    /// while " ES " gets Spanish.
    /// </summary>
    public static IReadOnlyList<PlatformPreset> GetLocalized(string languageCode)
    {
        // A null code is treated as "en". Any code other than "es" or "fr", including an empty
        // string, lands on AllEnglish. The French-text catalogue is the one exposed as All, not a
        // separately named list.
        return (languageCode ?? "en").Trim().ToLowerInvariant() switch
        {
            "es" => AllSpanish,
            "fr" => All,
            _ => AllEnglish
        };
    }

    /// <summary>
    /// Never returns null. An unknown, misspelt or null id yields the first preset of the chosen
    /// list, which is spotify_standard in all three, so the caller gets the -14 LUFS, 44.1 kHz
    /// streaming settings rather than an error. Ids are compared ordinally with case ignored, so
    /// "Club_Commercial" finds club_commercial.
    /// </summary>
    public static PlatformPreset GetById(string id, string? languageCode = null)
    {
        // Leaving languageCode null selects All, whose descriptions are in French. Passing any
        // string, even an unrecognised one, goes through GetLocalized and ends on English. So
        // GetById("podcast_stereo") and GetById("podcast_stereo", "xx") return records with the
        // same numbers but different text.
        var presets = languageCode == null ? All : GetLocalized(languageCode);
        // FirstOrDefault stops at the first match, so if two entries ever shared an id, only the
        // earlier one could be returned. The presets[0] fallback depends on every list being
        // non-empty.
        return presets.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase))
               ?? presets[0];
    }

    /// <summary>
    /// Descriptions in this list are in French, while several Names stay in English. These values
    /// must stay in step with the other two lists. The targets, in order, are -14, -10.5, -16, -14,
    /// -9, -12, -14, -16 and -23 LUFS. The ceiling is -1.0 dBTP everywhere except spotify_loud,
    /// which uses -2.0. Only cd_distributor uses 16-bit with TpdfNoiseShaped dither, and only
    /// archive_flac uses FLAC. archive_flac passes a null sample rate, which its description calls
    /// the native rate. Through CreateBaseParams, only spotify_loud and club_commercial get the 55
    /// ms limiter release.
    /// </summary>
    public static IReadOnlyList<PlatformPreset> All { get; } =
    [
        new PlatformPreset(
            Id: "spotify_standard",
            Name: "Spotify & Streaming Standard",
            PlatformBadge: "SPOTIFY",
            Description: "Standard streaming équilibré (-14 LUFS, -1.0 dBTP, WAV 24-bit / 44.1 kHz). Idéal pour préserver la dynamique sur Spotify, Deezer et Amazon Music.",
            TargetLufs: -14.0,
            MaxTruePeakDbtp: -1.0,
            RecommendedSampleRate: 44100,
            RecommendedBitDepth: BitDepth.Pcm24,
            RecommendedDither: DitherMode.Tpdf,
            RecommendedFormat: ExportFormat.Wav),

        new PlatformPreset(
            Id: "spotify_loud",
            Name: "Spotify Loud Commercial",
            PlatformBadge: "SPOTIFY LOUD",
            Description: "Master commercial plus dense (-10.5 LUFS) avec plafond -2.0 dBTP conforme aux recommandations Spotify pour éviter toute distorsion AAC/Ogg.",
            TargetLufs: -10.5,
            MaxTruePeakDbtp: -2.0,
            RecommendedSampleRate: 44100,
            RecommendedBitDepth: BitDepth.Pcm24,
            RecommendedDither: DitherMode.Tpdf,
            RecommendedFormat: ExportFormat.Wav),

        new PlatformPreset(
            Id: "apple_digital_masters",
            Name: "Apple Digital Masters (Apple Music)",
            PlatformBadge: "APPLE MUSIC",
            Description: "Optimisé pour Apple Music / Sound Check (-16 LUFS, -1.0 dBTP, WAV 24-bit / 48 kHz) avec grande réserve dynamique.",
            TargetLufs: -16.0,
            MaxTruePeakDbtp: -1.0,
            RecommendedSampleRate: 48000,
            RecommendedBitDepth: BitDepth.Pcm24,
            RecommendedDither: DitherMode.Tpdf,
            RecommendedFormat: ExportFormat.Wav),

        new PlatformPreset(
            Id: "youtube_tidal",
            Name: "YouTube / Tidal / Amazon",
            PlatformBadge: "YT / TIDAL",
            Description: "Cible universelle vidéo et Hi-Res streaming (-14 LUFS, -1.0 dBTP, WAV 24-bit / 48 kHz).",
            TargetLufs: -14.0,
            MaxTruePeakDbtp: -1.0,
            RecommendedSampleRate: 48000,
            RecommendedBitDepth: BitDepth.Pcm24,
            RecommendedDither: DitherMode.Tpdf,
            RecommendedFormat: ExportFormat.Wav),

        new PlatformPreset(
            Id: "club_commercial",
            Name: "Club / EDM / Master Fort",
            PlatformBadge: "CLUB / EDM",
            Description: "Impact maximal pour DJ sets, clubs et sorties pop/électro modernes (-9.0 LUFS, -1.0 dBTP).",
            TargetLufs: -9.0,
            MaxTruePeakDbtp: -1.0,
            RecommendedSampleRate: 44100,
            RecommendedBitDepth: BitDepth.Pcm24,
            RecommendedDither: DitherMode.Tpdf,
            RecommendedFormat: ExportFormat.Wav),

        new PlatformPreset(
            Id: "cd_distributor",
            Name: "CD / Distributeurs 16-bit (DistroKid, TuneCore)",
            PlatformBadge: "CD 16-BIT",
            Description: "Compatibilité universelle 44.1 kHz / 16-bit PCM avec Dithering TPDF Noise Shaped (-12 LUFS, -1.0 dBTP).",
            TargetLufs: -12.0,
            MaxTruePeakDbtp: -1.0,
            RecommendedSampleRate: 44100,
            RecommendedBitDepth: BitDepth.Pcm16,
            RecommendedDither: DitherMode.TpdfNoiseShaped,
            RecommendedFormat: ExportFormat.Wav),

        new PlatformPreset(
            Id: "archive_flac",
            Name: "Archive Master Lossless (FLAC 24-bit)",
            PlatformBadge: "FLAC 24-BIT",
            Description: "Archivage sans perte haute résolution (-14 LUFS, -1.0 dBTP, fréquence native, FLAC 24-bit).",
            TargetLufs: -14.0,
            MaxTruePeakDbtp: -1.0,
            RecommendedSampleRate: null,
            RecommendedBitDepth: BitDepth.Pcm24,
            RecommendedDither: DitherMode.Tpdf,
            RecommendedFormat: ExportFormat.Flac),

        new PlatformPreset(
            Id: "podcast_stereo",
            Name: "Podcast / Voix Off Stéréo (-16 LUFS)",
            PlatformBadge: "PODCAST",
            Description: "Norme Apple Podcasts / Spotify Spoken Word (-16 LUFS, -1.0 dBTP, WAV 24-bit / 48 kHz) avec De-Harsh vocal.",
            TargetLufs: -16.0,
            MaxTruePeakDbtp: -1.0,
            RecommendedSampleRate: 48000,
            RecommendedBitDepth: BitDepth.Pcm24,
            RecommendedDither: DitherMode.Tpdf,
            RecommendedFormat: ExportFormat.Wav),

        new PlatformPreset(
            Id: "broadcast_ebu_r128",
            Name: "Broadcast TV / Radio EBU R128 (-23 LUFS)",
            PlatformBadge: "EBU R128",
            Description: "Norme diffusion européenne EBU R128 (-23.0 LUFS strict, -1.0 dBTP, WAV 24-bit / 48 kHz).",
            TargetLufs: -23.0,
            MaxTruePeakDbtp: -1.0,
            RecommendedSampleRate: 48000,
            RecommendedBitDepth: BitDepth.Pcm24,
            RecommendedDither: DitherMode.Tpdf,
            RecommendedFormat: ExportFormat.Wav)
    ];

    /// <summary>
    /// English text for the same nine presets, in the same order and with the same numeric settings
    /// as All. GetLocalized returns this list for "en", for null and for every code it does not
    /// recognise. It is therefore the default for any lookup that passes a language other than
    /// Spanish or French.
    /// </summary>
    public static IReadOnlyList<PlatformPreset> AllEnglish { get; } =
    [
        new PlatformPreset(
            Id: "spotify_standard",
            Name: "Spotify & Standard Streaming",
            PlatformBadge: "SPOTIFY",
            Description: "Balanced streaming standard (-14 LUFS, -1.0 dBTP, WAV 24-bit / 44.1 kHz). Preserves dynamics on Spotify, Deezer and Amazon Music.",
            TargetLufs: -14.0,
            MaxTruePeakDbtp: -1.0,
            RecommendedSampleRate: 44100,
            RecommendedBitDepth: BitDepth.Pcm24,
            RecommendedDither: DitherMode.Tpdf,
            RecommendedFormat: ExportFormat.Wav),

        new PlatformPreset(
            Id: "spotify_loud",
            Name: "Spotify Loud Commercial",
            PlatformBadge: "SPOTIFY LOUD",
            Description: "Denser commercial master (-10.5 LUFS) with -2.0 dBTP ceiling matching Spotify loud recommendations to prevent AAC/Ogg clipping.",
            TargetLufs: -10.5,
            MaxTruePeakDbtp: -2.0,
            RecommendedSampleRate: 44100,
            RecommendedBitDepth: BitDepth.Pcm24,
            RecommendedDither: DitherMode.Tpdf,
            RecommendedFormat: ExportFormat.Wav),

        new PlatformPreset(
            Id: "apple_digital_masters",
            Name: "Apple Digital Masters (Apple Music)",
            PlatformBadge: "APPLE MUSIC",
            Description: "Optimized for Apple Music / Sound Check (-16 LUFS, -1.0 dBTP, WAV 24-bit / 48 kHz) with generous dynamic headroom.",
            TargetLufs: -16.0,
            MaxTruePeakDbtp: -1.0,
            RecommendedSampleRate: 48000,
            RecommendedBitDepth: BitDepth.Pcm24,
            RecommendedDither: DitherMode.Tpdf,
            RecommendedFormat: ExportFormat.Wav),

        new PlatformPreset(
            Id: "youtube_tidal",
            Name: "YouTube / Tidal / Amazon",
            PlatformBadge: "YT / TIDAL",
            Description: "Universal video and Hi-Res streaming target (-14 LUFS, -1.0 dBTP, WAV 24-bit / 48 kHz).",
            TargetLufs: -14.0,
            MaxTruePeakDbtp: -1.0,
            RecommendedSampleRate: 48000,
            RecommendedBitDepth: BitDepth.Pcm24,
            RecommendedDither: DitherMode.Tpdf,
            RecommendedFormat: ExportFormat.Wav),

        new PlatformPreset(
            Id: "club_commercial",
            Name: "Club / EDM / Loud Master",
            PlatformBadge: "CLUB / EDM",
            Description: "Maximum impact for DJ sets, clubs and modern electronic/pop releases (-9.0 LUFS, -1.0 dBTP).",
            TargetLufs: -9.0,
            MaxTruePeakDbtp: -1.0,
            RecommendedSampleRate: 44100,
            RecommendedBitDepth: BitDepth.Pcm24,
            RecommendedDither: DitherMode.Tpdf,
            RecommendedFormat: ExportFormat.Wav),

        new PlatformPreset(
            Id: "cd_distributor",
            Name: "CD / 16-bit Distributors (DistroKid, TuneCore)",
            PlatformBadge: "CD 16-BIT",
            Description: "Universal 44.1 kHz / 16-bit PCM compatibility with TPDF Noise-Shaped dithering (-12 LUFS, -1.0 dBTP).",
            TargetLufs: -12.0,
            MaxTruePeakDbtp: -1.0,
            RecommendedSampleRate: 44100,
            RecommendedBitDepth: BitDepth.Pcm16,
            RecommendedDither: DitherMode.TpdfNoiseShaped,
            RecommendedFormat: ExportFormat.Wav),

        new PlatformPreset(
            Id: "archive_flac",
            Name: "Lossless Master Archive (FLAC 24-bit)",
            PlatformBadge: "FLAC 24-BIT",
            Description: "High-resolution lossless archival (-14 LUFS, -1.0 dBTP, native sample rate, 24-bit FLAC).",
            TargetLufs: -14.0,
            MaxTruePeakDbtp: -1.0,
            RecommendedSampleRate: null,
            RecommendedBitDepth: BitDepth.Pcm24,
            RecommendedDither: DitherMode.Tpdf,
            RecommendedFormat: ExportFormat.Flac),

        new PlatformPreset(
            Id: "podcast_stereo",
            Name: "Podcast / Spoken Word (-16 LUFS)",
            PlatformBadge: "PODCAST",
            Description: "Apple Podcasts and Spotify Spoken Word standard (-16 LUFS, -1.0 dBTP, WAV 24-bit / 48 kHz) with vocal De-Harsh.",
            TargetLufs: -16.0,
            MaxTruePeakDbtp: -1.0,
            RecommendedSampleRate: 48000,
            RecommendedBitDepth: BitDepth.Pcm24,
            RecommendedDither: DitherMode.Tpdf,
            RecommendedFormat: ExportFormat.Wav),

        new PlatformPreset(
            Id: "broadcast_ebu_r128",
            Name: "Broadcast TV / Radio EBU R128 (-23 LUFS)",
            PlatformBadge: "EBU R128",
            Description: "Strict European broadcast standard EBU R128 (-23.0 LUFS, -1.0 dBTP, WAV 24-bit / 48 kHz).",
            TargetLufs: -23.0,
            MaxTruePeakDbtp: -1.0,
            RecommendedSampleRate: 48000,
            RecommendedBitDepth: BitDepth.Pcm24,
            RecommendedDither: DitherMode.Tpdf,
            RecommendedFormat: ExportFormat.Wav)
    ];

    /// <summary>
    /// Spanish text for the same nine presets, returned only when the trimmed, lower-cased code is
    /// exactly "es". Ids, order and every numeric field match All and AllEnglish. Switching to
    /// Spanish changes only the displayed Name and Description, never the settings CreateBaseParams
    /// produces.
    /// </summary>
    public static IReadOnlyList<PlatformPreset> AllSpanish { get; } =
    [
        new PlatformPreset(
            Id: "spotify_standard",
            Name: "Spotify y Streaming Estándar",
            PlatformBadge: "SPOTIFY",
            Description: "Estándar de streaming equilibrado (-14 LUFS, -1.0 dBTP, WAV 24-bit / 44.1 kHz). Preserva la dinámica en Spotify, Deezer y Amazon.",
            TargetLufs: -14.0,
            MaxTruePeakDbtp: -1.0,
            RecommendedSampleRate: 44100,
            RecommendedBitDepth: BitDepth.Pcm24,
            RecommendedDither: DitherMode.Tpdf,
            RecommendedFormat: ExportFormat.Wav),

        new PlatformPreset(
            Id: "spotify_loud",
            Name: "Spotify Loud Comercial",
            PlatformBadge: "SPOTIFY LOUD",
            Description: "Máster comercial más denso (-10.5 LUFS) con techo -2.0 dBTP para evitar distorsión AAC/Ogg en modo alto.",
            TargetLufs: -10.5,
            MaxTruePeakDbtp: -2.0,
            RecommendedSampleRate: 44100,
            RecommendedBitDepth: BitDepth.Pcm24,
            RecommendedDither: DitherMode.Tpdf,
            RecommendedFormat: ExportFormat.Wav),

        new PlatformPreset(
            Id: "apple_digital_masters",
            Name: "Apple Digital Masters (Apple Music)",
            PlatformBadge: "APPLE MUSIC",
            Description: "Optimizado para Apple Music / Sound Check (-16 LUFS, -1.0 dBTP, WAV 24-bit / 48 kHz) con amplio margen dinámico.",
            TargetLufs: -16.0,
            MaxTruePeakDbtp: -1.0,
            RecommendedSampleRate: 48000,
            RecommendedBitDepth: BitDepth.Pcm24,
            RecommendedDither: DitherMode.Tpdf,
            RecommendedFormat: ExportFormat.Wav),

        new PlatformPreset(
            Id: "youtube_tidal",
            Name: "YouTube / Tidal / Amazon",
            PlatformBadge: "YT / TIDAL",
            Description: "Objetivo universal de vídeo y streaming Hi-Res (-14 LUFS, -1.0 dBTP, WAV 24-bit / 48 kHz).",
            TargetLufs: -14.0,
            MaxTruePeakDbtp: -1.0,
            RecommendedSampleRate: 48000,
            RecommendedBitDepth: BitDepth.Pcm24,
            RecommendedDither: DitherMode.Tpdf,
            RecommendedFormat: ExportFormat.Wav),

        new PlatformPreset(
            Id: "club_commercial",
            Name: "Club / EDM / Máster Potente",
            PlatformBadge: "CLUB / EDM",
            Description: "Impacto máximo para sesiones DJ, clubs y lanzamientos modernos (-9.0 LUFS, -1.0 dBTP).",
            TargetLufs: -9.0,
            MaxTruePeakDbtp: -1.0,
            RecommendedSampleRate: 44100,
            RecommendedBitDepth: BitDepth.Pcm24,
            RecommendedDither: DitherMode.Tpdf,
            RecommendedFormat: ExportFormat.Wav),

        new PlatformPreset(
            Id: "cd_distributor",
            Name: "CD / Distribuidores 16-bit (DistroKid, TuneCore)",
            PlatformBadge: "CD 16-BIT",
            Description: "Compatibilidad universal 44.1 kHz / 16-bit PCM con dithering TPDF Noise-Shaped (-12 LUFS, -1.0 dBTP).",
            TargetLufs: -12.0,
            MaxTruePeakDbtp: -1.0,
            RecommendedSampleRate: 44100,
            RecommendedBitDepth: BitDepth.Pcm16,
            RecommendedDither: DitherMode.TpdfNoiseShaped,
            RecommendedFormat: ExportFormat.Wav),

        new PlatformPreset(
            Id: "archive_flac",
            Name: "Archivo Máster Lossless (FLAC 24-bit)",
            PlatformBadge: "FLAC 24-BIT",
            Description: "Archivado sin pérdida en alta resolución (-14 LUFS, -1.0 dBTP, frecuencia nativa, FLAC 24-bit).",
            TargetLufs: -14.0,
            MaxTruePeakDbtp: -1.0,
            RecommendedSampleRate: null,
            RecommendedBitDepth: BitDepth.Pcm24,
            RecommendedDither: DitherMode.Tpdf,
            RecommendedFormat: ExportFormat.Flac),

        new PlatformPreset(
            Id: "podcast_stereo",
            Name: "Podcast / Voz Estéreo (-16 LUFS)",
            PlatformBadge: "PODCAST",
            Description: "Estándar Apple Podcasts y Spotify Spoken Word (-16 LUFS, -1.0 dBTP, WAV 24-bit / 48 kHz) con De-Harsh vocal.",
            TargetLufs: -16.0,
            MaxTruePeakDbtp: -1.0,
            RecommendedSampleRate: 48000,
            RecommendedBitDepth: BitDepth.Pcm24,
            RecommendedDither: DitherMode.Tpdf,
            RecommendedFormat: ExportFormat.Wav),

        new PlatformPreset(
            Id: "broadcast_ebu_r128",
            Name: "Broadcast TV / Radio EBU R128 (-23 LUFS)",
            PlatformBadge: "EBU R128",
            Description: "Norma estricta de radiodifusión europea EBU R128 (-23.0 LUFS, -1.0 dBTP, WAV 24-bit / 48 kHz).",
            TargetLufs: -23.0,
            MaxTruePeakDbtp: -1.0,
            RecommendedSampleRate: 48000,
            RecommendedBitDepth: BitDepth.Pcm24,
            RecommendedDither: DitherMode.Tpdf,
            RecommendedFormat: ExportFormat.Wav)
    ];
}
