/*
 * Serves a fixed set of release notes in three languages. They are held as three static read-only
 * lists of ReleaseNoteEntry, built once when the class is first used and never changed afterwards.
 * GetForLanguage turns a caller's language code into one of those lists with a lowercase prefix
 * test and hands back the shared instance itself, so every caller asking for the same language
 * gets the same object. The three lists hold the same versions, newest first, and LatestVersion
 * names the version at their head without its "v" prefix. Nothing changes after type
 * initialization, so calls need no particular order and concurrent calls only read.
 */
using System;
using System.Collections.Generic;

namespace QuaneVo.Core.ReleaseNotes;

/// <summary>Localized release notes shipped with the app (EN / FR / ES).</summary>
public static class ReleaseNotesCatalog
{
    /// <summary>
    /// Version number of the newest entry, written without the leading "v" that every entry's
    /// version string carries. Index 0 of each list holds "v2.4.4" while this holds "2.4.4", so an
    /// ordinal equality test between the two fails unless one side is adjusted. Being a const, its
    /// value is copied into every assembly that references it at build time, and a change here
    /// reaches those callers only after they are rebuilt. When a newer entry goes to the top of the
    /// lists, this value has to be updated by hand, because nothing in the code ties the two
    /// together.
    /// </summary>
    public const string LatestVersion = "2.4.4";

    /// <summary>
    /// Returns one of the three catalogue lists for a code such as "en", "fr-FR" or "es-419". After
    /// normalising, only the first two characters decide the result. Anything without a French or
    /// Spanish prefix yields English, including null, an empty string, whitespace, "de" or "pt-br".
    /// The method therefore never returns null and does not throw for any string input. The result
    /// is the static field itself, not a copy, and it holds the entries in the newest-first order
    /// declared below.
    /// </summary>
    public static IReadOnlyList<ReleaseNoteEntry> GetForLanguage(string? languageCode)
    {
        // Null becomes "en" before normalising, so the calls after it always work on a string.
        // Trim strips surrounding whitespace, so "  FR " still matches. ToLowerInvariant lowers
        // with culture-independent rules, so the outcome does not depend on the current thread
        // culture; for example "ES-mx" becomes "es-mx". An all-whitespace input ends up with no
        // characters here, matches neither prefix below and falls through to English.
        var code = (languageCode ?? "en").Trim().ToLowerInvariant();
        // The ordinal comparison matches raw characters, which is all a prefix test needs on an
        // already-lowered code; the single-argument StartsWith overload would compare by culture
        // instead. The test is a bare two-letter prefix, so "fr", "fr-ca" and "fr_be" all pick
        // French, and so does any longer code that merely begins with those letters, such as
        // "french". No string can start with both "fr" and "es", so the order of this check and
        // the next does not change which list is chosen.
        if (code.StartsWith("fr", StringComparison.Ordinal))
            return French;
        // The same prefix rule applies to Spanish: "es", "es-es" and "es-419" all land here after
        // the normalising step. A code that contains "es" only later on, such as "de-es", does
        // not, because only the start of the string is examined.
        if (code.StartsWith("es", StringComparison.Ordinal))
            return Spanish;
        // English is the fallback for every code that reaches this point, which covers null input,
        // unknown languages and malformed codes alike. Another language would need its own prefix
        // check above this return and its own list field, kept in the same newest-first version
        // order as the existing lists.
        return English;
    }

    /// <summary>
    /// English catalogue, ordered from the newest version at index 0 down to the oldest at the end.
    /// GetForLanguage returns this exact instance for every code that does not start with "fr" or
    /// "es". Each entry passes, in order, a version string with a leading "v", a date string in
    /// yyyy-MM-dd form, an array of new-feature lines and an array of fix lines. Either array may
    /// hold one line or several. Inside these ordinary literals "\\" stands for a single backslash,
    /// so the storage-folder text shows one backslash when displayed. The collection expression
    /// builds the list once during type initialization, and the declared IReadOnlyList type offers
    /// no way to add or remove entries.
    /// </summary>
    private static readonly IReadOnlyList<ReleaseNoteEntry> English =
    [
        new(
            "v2.4.4",
            "2026-12-13",
            new[]
            {
                "3 free single-master WAV trial exports included during the 14-day evaluation in the Standalone app so you can audition your masters on headphones, car speakers, or phone before upgrading to Pro.",
                "Direct access to the signed Release History (Perpetual Fallback archive) from the Session menu and License modal to re-download any version covered by your perpetual key.",
                "Consistent QuaneVo-Setup-win-x64.exe installer filename across releases to preserve Windows SmartScreen reputation on every update.",
            },
            new[]
            {
                "Clear guidance when attempting a FLAC export during trial mode: QuaneVo lets you switch to WAV to use your 3 free trial exports or activate your Pro LF1- key.",
            }),
        new(
            "v2.4.3",
            "2026-12-13",
            new[]
            {
                "Direct Leave a review and Support links right inside the Guide menu, License modal, and What's New dialog (EN, FR, and ES) so sharing feedback takes one click.",
                "Offline Windows Authenticode integrity verification for shipped LanlaTia France binaries plus native Rust enforcement on 4-Stem Cut/Solo trials (zero SmartScreen false positives).",
                "Upgraded Zero-PII anonymous product metrics (with instant opt-out in Session) and scrubbed error tracking to catch and fix issues faster.",
            },
            new[]
            {
                "Hardened native DSP DLL trust boundary: if the native library is missing or unsigned on a commercial release, ES256 verification automatically falls back to strict verification without loading untrusted code.",
            }),
        new(
            "v2.4.2",
            "2026-12-13",
            new[]
            {
                "Ratio-scaled Kaiser-Sinc downsampling for 192 kHz / 96 kHz to 44.1 kHz / 48 kHz exports with deep stopband anti-aliasing rejection.",
                "Automatic disk license refresh on DAW project save even when the VST3 / CLAP plugin window is closed, plus full key-up forwarding so computer-keyboard MIDI notes never stick in FL Studio or Ableton.",
                "Collision-free Album / EP batch output naming and slot-aware Undo / Redo that preserves all 4 A/B/C/D comparison snapshots intact.",
            },
            new[]
            {
                "VST3 / CLAP plugin: fixed Gain Match dropping to -18 dB after DAW stop or seek, exact DAW PDC sync after disabling Saturation 4x / Pre-Clipper 4x, glitch-free EQ Amount and Ref Match drags without mid-drag host rescan spam, clean Reference Match drive normalization on hot mixes, and strict NaN/Inf rejection in parameter text parsing.",
                "DSP & Audio engine: eliminated double resampling on audio device switch/reconnect, cleared live meters on Pause and end-of-track, smoothed speaker monitor transitions, fixed immediate Codec Delta activation, prevented phantom HF cuts on 8-16 kHz audio, and hardened local revocation verification against OS clock rollback.",
                "Standalone & QC: stopped QC evaluation from resetting English/Spanish numeric culture to French, rejected non-finite metrics in QC checks, closed external session/preset Stem Cut trial and Neural Pro mode bypasses, and hardened user preferences and presets against transient file locks.",
            }),
        new(
            "v2.4.1",
            "2026-12-13",
            new[]
            {
                "Direct drag-and-drop support for .lfproj and legacy .smproj session files onto the Standalone window for instant project recall.",
                "Exact latency-aligned Pre/Post FFT and Gain Match metering under Linear-Phase FIR and Lossy Codec Stress inside the VST3 / CLAP plugin, plus full Reference Match blend persistence across DAW project saves.",
                "Seamless DAW keyboard shortcut forwarding (Space Play/Stop, Ctrl+S Save) and wheel scrolling pass-through from the VST3 / CLAP console to FL Studio, Ableton Live, Cubase, Studio One, and Reaper.",
            },
            new[]
            {
                "Unified Standalone + VST3/CLAP license activation: eliminated UTF-8 BOM emission when writing license and revocation files so activated keys verify immediately across both the native export engine and DAW plugins.",
                "DSP precision and audio reliability: fixed near-Nyquist matched Bell EQ accuracy, true Dual-Mono Limiter behavior at 0% Stereo Link, accurate full-track LUFS calibration on long songs, clean tail resets on Stop/end-of-track, and end-to-end NaN sample protection.",
                "Console and plugin UX reliability: preserved Snapshot Slot 4 during 3-variation Auto-Master, prevented concurrent clicks during exports or analyses, preserved active 10th Stem Cut/Solo trials across Undo/Snapshots, and hardened pointer capture on hardware knobs and faders.",
            }),
        new(
            "v2.4.0",
            "2026-12-13",
            new[]
            {
                "Native .lfproj session format with direct double-click opening from Windows Explorer and full backward compatibility for existing .smproj sessions.",
                "Unified QuaneVo.exe desktop executable and native quanevo_dsp.dll audio engine with complete Authenticode signing and automatic cleanup of legacy files on upgrade.",
                "100% preserved recall for existing DAW projects (FL Studio, Ableton, Cubase, Studio One, Reaper, Bitwig) and all previously issued LF1 offline license keys.",
            },
            new[]
            {
                "Hardened GDI+ lifecycle synchronization in the VST3 / CLAP plugin to prevent race conditions when opening or closing multiple plugin instances concurrently in a DAW.",
            }),
        new(
            "v2.3.1",
            "2026-12-13",
            new[]
            {
                "Real-time Ref Match amount blending (0-100%) inside the VST3 / CLAP plugin with clean pre-match EQ restore on Clear, plus full persistence of the magenta reference curve inside DAW project saves.",
                "Full Broadcast EBU R128 (-23.0 LUFS) reach across Target LUFS, Album LUFS, and Limiter Drive (-24 dB) knobs even on hot mixes, plus automatic multi-monitor High-DPI frame resizing in FL Studio, Ableton, Cubase, and Reaper.",
                "Multilingual Windows installer (EN/FR/ES) supporting non-admin per-user installation, automatic cleanup of legacy StudioMaster plugins, and complete Authenticode signing of every shipped binary.",
            },
            new[]
            {
                "VST3 / CLAP plugin: eliminated clicks when disabling Gain Match or bypassing hot floating-point mixes above 0 dBFS, preserved inactive A-D snapshot EQ and PDC sync on DAW project reload, hardened the Reference file picker, and localized the License dialog across EN/FR/ES.",
                "Audio engine & Standalone: automatic WASAPI/CoreAudio reconnect now restores track, settings, and active loop without silence, promo 320 kbps MP3 export never hangs, Podcast HPF stays >= 78 Hz on rumble, User Presets and Snapshots no longer overwrite track metadata/ISRC, FLAC save dialog defaults to .flac on Windows, Ctrl+Z works immediately after edits, and all dropdowns refresh live on language switch.",
            }),
        new(
            "v2.3.0",
            "2026-12-12",
            new[]
            {
                "In-Plugin Reference Track Matching inside VST3 & CLAP: drag-and-drop any local WAV, FLAC, or MP3 onto the plugin window (or click Load Ref), overlay its magenta target curve on the live FFT, and align EQ, stereo width, and loudness in 1 click.",
                "Real-time Psychoacoustic Clarity (Unmask & De-Harsh / Calm) in both Standalone and DAW plugin (38 automatable parameters): clears 140-320 Hz mud, recovers buried air, and tames 2.6-4.9 kHz harshness with exact bit-transparency at 0%.",
                "New Podcast / Voiceover (-16 LUFS) and Broadcast TV / Radio EBU R128 (-23.0 LUFS strict, 48 kHz) genre and platform targets.",
                "Machine Hardware Advisor & Hybrid 4-Stem Engine in Session: automatic CPU AVX2 / RAM / GPU DirectML detection recommending the optimal tier between Realtime Studio DSP (0 ms) and optional MIT AI packs (SCNet, HTDemucs v4, Mel-Band RoFormer) with exact differential recomposition.",
            },
            new[]
            {
                "Reference track state and match amount are persisted cleanly inside DAW project saves, with 100% lock-free audio decoding and spectral matching outside the audio thread.",
            }),
        new(
            "v2.2.8",
            "2026-12-12",
            new[]
            {
                "Multilingual VST3 / CLAP plugin (EN / FR / ES) automatically synced with Standalone preferences, including an in-plugin language toggle and 37 localized tooltips.",
                "Full DAW automation for all 8 real-time 4-Stem Solo / Mute toggles and Dynamic EQ (35 automatable parameters), plus live Gain Reduction bars in Detail Rack and PDC latency shown in both samples and milliseconds.",
                "Low-GPU / CPU Saver mode (15 FPS + Skia software rendering for laptops without dedicated GPUs) in Standalone, plus persistent GDI+ back-buffer and idle throttling in VST3 / CLAP.",
                "Polished workflow for both pros and beginners: 1-click Mix Doctor Fix button right on the Console, clean studio labels in every dropdown (24 dB/oct, WAV Lossless, 24-bit PCM), M hotkey for Mono Sum, Year metadata field, hot-plug audio interface refresh, and welcoming Album / EP empty state.",
            },
            new[]
            {
                "DAW transport shortcuts preserved in FL Studio, Ableton, and Reaper: VST3 / CLAP no longer swallows Space (Play/Stop) or Ctrl+S, and Space reliably toggles Play/Pause in Standalone even after clicking buttons.",
                "14-day clean trial stays dip-free even while the VST3 / CLAP window is closed, plus full CLAP High-DPI scaling and DAW automation in Reaper and Bitwig.",
                "VST3 / CLAP tactile precision: 4 FFT EQ nodes aligned directly onto the EQ curve, smooth incremental Shift fine-drag with zero jumps, right-click AI Learn to clear Drop memory, complete Undo/Redo (EQ Amount, genre, and mouse wheel), and Ceiling-aware True Peak alerts.",
                "Standalone License modal now displays key validation feedback directly inside the dialog without corrupting an active Pro status, auto-syncs with VST3 activations, and matches decimal formatting to the chosen language.",
            }),
        new(
            "v2.2.7",
            "2026-12-12",
            new[]
            {
                "Real-time 4-Stem Cut & Isolate (Solo S / Mute M) in both Standalone and VST3 / CLAP: mute vocals (instant instrumental), drums, bass, or other in 1 click (10 free trials included, unlimited with QuaneVo Pro).",
                "14-day clean trial with zero audio dips in the VST3 / CLAP plugin, followed by unlimited Evaluation mode with a clear on-screen banner explaining each periodic -18 dB dip.",
                "3-variation AI Learn in VST3 / CLAP: one click automatically fills Snapshots A (Balanced), B (Punchy Club), and C (Warm Analog) for instant A/B/C comparison.",
                "Upgraded VST3 / CLAP visuals & workflow: live Pre/Post spectrum overlay, 4 draggable EQ nodes right on the FFT graph, Integrated LUFS (click to reset) with tricolor loudness target bar, 1-click Mix Doctor APPLY FIX, and INIT reset.",
            },
            new[]
            {
                "Fixed Bypass vs Active perception in VST3 / CLAP: Gain Match now defaults to OFF so Bypass reveals the true loudness and punch jump, and cleanly attenuates output when enabled (zero dry-signal clipping).",
                "AI Learn automatically exits Bypass so you hear your new master immediately, and center-vocal / drum-transient separation is significantly sharper.",
            }),
        new(
            "v2.2.6",
            "2026-12-12",
            new[]
            {
                "Clear license holder and authorized seat count display (1 seat Pro Founders, 2 seats Pro Lifetime, 3 seats Studio) in both the Standalone app and the VST3 / CLAP License window.",
            },
            new[]
            {
                "Unified QuaneVo offline license branding (LF1- keys and LF-REV1 revocation lists, 100% backward compatible with all existing keys).",
            }),
        new(
            "v2.2.5",
            "2026-12-12",
            new[]
            {
                "In-app Review & Support shortcuts added to the Session menu to share a rating or open a tracked support request in 1 click.",
                "Built-in privacy toggle in the Session menu for optional zero-PII anonymous usage metrics.",
            },
            new[]
            {
                "Enhanced DSP precision: fixed wide-Q high-frequency Bell EQ cuts, phase-aligned 4-Stem Rebalance crossfading, and corrected live 64-band FFT gain calibration.",
                "VST3 & CLAP reliability: zero dropped DAW automation events during playback, idle DAW silence no longer overwrites the AI Learn Drop buffer, and toggling Dynamic EQ OFF disables all bands cleanly.",
                "Standalone export & licensing: output format automatically matches .flac / .wav file extensions, saved preferences are preserved after Guided Tours, and an active license stays intact if an invalid key is pasted.",
            }),
        new(
            "v2.2.4",
            "2026-12-12",
            new[]
            {
                "Balanced VST3 / CLAP Evaluation mode: 100% of knobs, 4-Stems, Speaker Monitors, and Lossy Codecs remain freely tweakable for real-world auditioning, with a smooth click-free -18 dB volume dip for 1.5s every 45s (zero harsh noise, cleared immediately upon activating an LF1- key).",
                "Direct 1-click GET PRO KEY button added inside the DAW plugin License overlay.",
            },
            new[]
            {
                "Wait-free atomic sync between license activation on disk and the real-time VST3 / CLAP audio engine.",
            }),
        new(
            "v2.2.3",
            "2026-12-12",
            new[]
            {
                "100% Real-Time Evaluation Audition in VST3 / CLAP: all Detail Rack knobs, 4-Stem Rebalance sliders, Speaker Monitors, and Lossy Codecs are now freely tweakable in Evaluation mode (only DAW Project State Save requires a Pro license).",
                "Persistent Drop Memory for AI Learn (30s buffer + session peak cache): clicking AI Learn a second time during a quiet breakdown keeps calibrating on the loudest Drop of the song (double-click AI Learn to reset when switching tracks).",
                "Anti-Saturation Limiter Governor for bass-heavy genres (Drum & Bass, Techno, Trap, Metal, EDM): caps auto-calibrated limiter gain reduction to 6 dB and refines Pre-Clipper / Saturation staging for loud, clean impact.",
            },
            new[]
            {
                "VST3 / CLAP control wiring fixes: Glue Comp and Pre-Clipper knobs always engage audibly after any preset, adjusting an EQ band wakes up EQ Amount from 0%, and resetting 4-Stems crossfades smoothly with zero clicks.",
                "Standalone console wiring fixes: Listen Master cleanly exits Reference (C) audition, Split Curtain dragging stays synchronized, Escape closes What's New without leaking background shortcuts, and header menus auto-close when opening modals.",
            }),
        new(
            "v2.2.2",
            "2026-12-12",
            new[]
            {
                "Drop/Chorus-aware AI Learn (VST3 & CLAP): scans the last 24 seconds of playback and automatically locks onto the loudest Drop or Chorus section.",
                "Quiet-intro anti-saturation guard: clicking AI Learn during a quiet breakdown safely caps auto-drive and alerts you so an incoming drop never distorts.",
                "In-app What's New panel to browse clear functional updates and major bug fixes by SemVer release.",
                "Canonical %AppData%\\QuaneVo storage folder (license, presets, preferences) with automatic migration from legacy folders.",
            },
            new[]
            {
                "Major FL Studio fix: eliminated UI freeze when clicking Lossy Codec Stress buttons (YT 128K, MP3 128, Spotify) or toggling Linear-Phase FIR EQ.",
                "Allocation-free real-time DAW automation and automatic sanitization of invalid upstream audio samples (NaN protection).",
            }),
        new(
            "v2.2.1",
            "2026-12-11",
            new[]
            {
                "Official LF1- offline license keys (100% compatible with legacy SM1- keys), automatically shared across Standalone and VST3/CLAP plugins.",
                "Single code-signed Windows x64 installer by LanlaTia France deploying Standalone + QuaneVo.vst3 + QuaneVo.clap.",
            },
            new[]
            {
                "Consistent SemVer version stamping across the Windows installer and application metadata.",
            }),
        new(
            "v2.2.0",
            "2026-12-10",
            new[]
            {
                "Native VST3 & CLAP 1.2 DAW plugin (FL Studio 2026, Ableton, Cubase, Studio One, Reaper) with 3-tab High-DPI console, A/B/C/D Snapshots, and Gain-Matched Bypass.",
                "Real-time 4-Stem Master Rebalance (Vocals, Drums, Bass, Other) with exact unity sum and 1025-tap Linear-Phase FIR EQ.",
                "6 Speaker Translation Monitors, 5 Lossy Streaming Codecs (+ Delta audition), and Album / EP Batch mastering with ISRC / BWF tags.",
            },
            new[]
            {
                "Wait-free audio/GUI decoupling eliminating crackles while dragging controls during live DAW playback.",
            }),
    ];

    /// <summary>
    /// French catalogue, holding the same sixteen versions in the same order as the English list,
    /// each with its own translated feature and fix lines. It is returned whenever the normalised
    /// code begins with "fr". Nothing compares the three lists. A version added only to the English
    /// list is therefore simply absent for a French code rather than filled in from English,
    /// because the fallback works per whole list, not per entry. The number of lines per entry
    /// currently matches the English list, but the code does not require that.
    /// </summary>
    private static readonly IReadOnlyList<ReleaseNoteEntry> French =
    [
        new(
            "v2.4.4",
            "2026-12-13",
            new[]
            {
                "3 exports WAV d'essai gratuits inclus pendant les 14 jours d'évaluation dans l'application Standalone pour écouter vos masters sur vos enceintes, votre voiture ou votre smartphone avant de passer en Pro.",
                "Accès direct à l'historique des versions signées (Perpetual Fallback) depuis le menu Session et la fenêtre Licence pour retélécharger facilement toute version couverte par votre clé.",
                "Installeur Windows au nom fixe QuaneVo-Setup-win-x64.exe afin de préserver la réputation Windows SmartScreen à chaque mise à jour.",
            },
            new[]
            {
                "Guidage clair lors d'une tentative d'export FLAC pendant l'essai : l'application propose de basculer en WAV pour utiliser vos 3 exports d'essai gratuits ou d'activer votre clé Pro LF1-.",
            }),
        new(
            "v2.4.3",
            "2026-12-13",
            new[]
            {
                "Acces direct Donner un avis et Support depuis le menu Guide, la fenetre Licence et l'ecran Nouveautes (en FR, EN et ES) pour partager facilement votre retour d'experience.",
                "Verification hors-ligne de l'integrite Authenticode des binaires LanlaTia France et protection native Rust etendue sur les coupures/isolations 4-Stems (zero faux positif SmartScreen).",
                "Telemetrie produit anonyme Zero-PII enrichie (avec opt-out immediat dans Session) et remontee d'erreurs entierement anonymisee pour detecter et corriger plus vite tout incident.",
            },
            new[]
            {
                "Protection anti-substitution sur la bibliotheque native DSP : si la DLL native etait alteree ou manquante, la verification ES256 bascule automatiquement en mode strict sans jamais faire confiance a un fichier non signe.",
            }),
        new(
            "v2.4.2",
            "2026-12-13",
            new[]
            {
                "Reechantillonnage Kaiser-Sinc haute precision adapte au facteur de reduction (192 kHz / 96 kHz vers 44.1 kHz / 48 kHz) garantissant une rejection anti-aliasing profonde sur les exports haute definition.",
                "Sauvegarde DAW fiable meme lorsqu'une licence Pro est activee pendant que la fenetre du plugin VST3 / CLAP est fermee, et transmission complete des touches relachees (notes clavier MIDI jamais bloquees dans FL Studio / Ableton).",
                "Export Album / EP garanti sans ecrasement de fichiers en cas de titres identiques, et historique Undo / Redo preservant integralement vos 4 emplacements de comparaison A/B/C/D.",
            },
            new[]
            {
                "Plugin VST3 / CLAP : correction de Gain Match qui chutait a -18 dB apres un arret ou un seek DAW, synchronisation PDC exacte a la desactivation de Saturation 4x / Pre-Clipper 4x, fluidite des glissements EQ Amount et Ref Match sans micro-coupures, normalisation propre du Drive Reference Match sur les mixes forts et rejet des saisies NaN/Inf.",
                "Moteur DSP & Audio : suppression du double reechantillonnage au changement de sortie audio, remise a zero propre des vumetres en pause et fin de piste, transitions sans clic entre simulateurs d'enceintes, mode Delta Codec actif instantanement, filtrage propre des fichiers 8-16 kHz et durcissement de la verification hors-ligne des revocations.",
                "Standalone & QC : preservation de la langue anglaise ou espagnole lors du controle qualite QC, rejet strict des mesures NaN dans le QC, fermeture complete des essais Stem Cut/Solo et modes IA Pro lors de l'import de sessions externes, et protection des preferences et presets utilisateur contre les verrous disque transitoires.",
            }),
        new(
            "v2.4.1",
            "2026-12-13",
            new[]
            {
                "Glisser-deposer direct de vos fichiers de session .lfproj et .smproj sur la fenetre Standalone pour rouvrir instantanement un projet complet.",
                "Alignement temporel exact des spectres Avant/Apres et du Gain Match en mode Linear-Phase FIR et Codec Stress dans le plugin VST3 / CLAP, avec sauvegarde complete du mixage Reference Match dans vos projets DAW.",
                "Transmission fluide des raccourcis clavier DAW (Espace, Ctrl+S) et de la molette de defilement depuis le plugin VST3 / CLAP vers FL Studio, Ableton Live, Cubase, Studio One et Reaper.",
            },
            new[]
            {
                "Activation de licence unifiee Standalone + VST3/CLAP : suppression definitive du marqueur BOM UTF-8 lors de l'enregistrement de la cle de licence et des revocations pour garantir une reconnaissance immediate dans le moteur natif et le plugin DAW.",
                "Precision DSP et stabilite audio : correction des filtres EQ Bell proches de Nyquist, vrai mode Limiteur Dual-Mono a 0 % de Stereo Link, calibration LUFS fidele sur les morceaux longs, nettoyage des queues audio a l'arret et protection integrale contre les echantillons NaN.",
                "Confort et fiabilite interface : preservation de l'emplacement Snapshot 4 lors d'Auto-Master, protection contre les clics concurrents pendant un export ou une analyse, conservation du 10e essai Stem Cut/Solo lors d'un Undo/Snapshot et fiabilite de la capture souris sur les potards.",
            }),
        new(
            "v2.4.0",
            "2026-12-13",
            new[]
            {
                "Format de session natif .lfproj avec ouverture directe par double-clic depuis l'Explorateur Windows et retrocompatibilite complete avec vos anciens projets .smproj.",
                "Application Windows unifiee QuaneVo.exe et bibliotheque DSP native quanevo_dsp.dll entierement signees Authenticode, avec nettoyage automatique des anciens fichiers lors de la mise a jour.",
                "Compatibilite totale preservee pour vos projets DAW existants (FL Studio, Ableton, Cubase, Studio One, Reaper, Bitwig) ainsi que pour toutes vos cles de licence hors-ligne LF1 deja activees.",
            },
            new[]
            {
                "Securisation du cycle de vie GDI+ du plugin VST3 / CLAP contre toute course memoire lors de l'ouverture ou fermeture simultanee de plusieurs instances dans un DAW.",
            }),
        new(
            "v2.3.1",
            "2026-12-13",
            new[]
            {
                "Dosage temps reel du curseur Ref Match (0-100 %) dans le plugin VST3 / CLAP avec restauration propre de l'EQ avant alignement sur Effacer, et sauvegarde complete de la courbe de reference magenta dans les projets DAW.",
                "Plage Broadcast EBU R128 (-23.0 LUFS) pleinement atteignable sur les boutons Target LUFS, Album LUFS et Limiter Drive (-24 dB) meme sur des mixes tres forts, et redimensionnement High-DPI multi-ecran automatique dans FL Studio, Ableton, Cubase et Reaper.",
                "Installeur Windows multilingue (FR/EN/ES) compatible installation utilisateur sans droits administrateur, nettoyage automatique des anciens plugins StudioMaster et signature Authenticode integrale de tous les binaires.",
            },
            new[]
            {
                "Plugin VST3 / CLAP : elimination des micro-clics sur le debrayage Gain Match et sur le Bypass de mixes chauds au-dessus de 0 dBFS, sauvegarde/rechargement DAW preservant l'EQ des snapshots A-D et la notification PDC, fenetre de selection Reference securisee et modale Licence traduite en FR/EN/ES.",
                "Moteur audio & Standalone : reconnexion automatique WASAPI/CoreAudio conservant la piste, les reglages et la boucle active, export MP3 320 kbps promo garanti sans blocage, passe-haut Podcast preserve a >= 78 Hz, presets/snapshots n'ecrasant plus vos metadonnees/ISRC, filtre FLAC natif sous Windows, Ctrl+Z fiable des les premieres millisecondes et changement de langue a chaud sur tous les menus.",
            }),
        new(
            "v2.3.0",
            "2026-12-12",
            new[]
            {
                "Reference Track Matching directement intégré dans le plugin DAW VST3 & CLAP : glissez-déposez un WAV, FLAC ou MP3 sur la fenêtre du plugin (ou cliquez sur Charger Ref), visualisez la courbe cible magenta sur le spectre FFT et alignez EQ, largeur stéréo et loudness en 1 clic.",
                "Clarté Psychoacoustique temps réel (Unmask & De-Harsh / Calm) disponible dans le Standalone et le plugin DAW (38 paramètres automatisables) : nettoie la boue 140-320 Hz, récupère l'air et calme les duretés 2.6-4.9 kHz avec transparence totale à 0 %.",
                "Profils Podcast / Voix Off (-16 LUFS) et Broadcast TV / Radio EBU R128 (-23.0 LUFS strict, 48 kHz) ajoutés aux genres et aux cibles de plateforme.",
                "Diagnostic Machine & Moteur 4-Stems Hybride dans Session : détection automatique CPU AVX2 / RAM / GPU DirectML recommandant le meilleur mode entre Temps Réel Studio (0 ms) et les packs IA MIT optionnels (SCNet, HTDemucs v4, Mel-Band RoFormer) avec recomposition différentielle exacte.",
            },
            new[]
            {
                "Conservation de la piste de référence et du dosage Ref Match dans les projets DAW (.flp, .als, .rpp) avec traitement de chargement et d'alignement 100 % hors thread audio (zéro craquement).",
            }),
        new(
            "v2.2.8",
            "2026-12-12",
            new[]
            {
                "Plugin VST3 / CLAP multilingue (FR / EN / ES) synchronisé automatiquement avec la langue du Standalone, avec sélecteur direct dans la fenêtre Licence et 37 infobulles traduites.",
                "Automation DAW complète sur les 8 coupures/isolations 4-Stems (Solo / Mute) et Dynamic EQ (35 paramètres automatisables), plus barres de Gain Reduction en direct dans l'onglet Rack Détail et affichage PDC en samples et millisecondes.",
                "Mode Économie GPU / CPU (15 FPS + rendu logiciel Skia sans carte graphique dédiée) dans le Standalone, et back-buffer GDI+ persistant avec cadence adaptative dans le VST3 / CLAP.",
                "Confort d'utilisation renforcé : bouton Corriger Mix (1 clic) visible dès la Console, libellés clairs dans tous les menus déroulants (24 dB/oct, WAV Lossless, 24-bit PCM), raccourci clavier M (Mono Sum), champ Année en export, rafraîchissement des cartes audio USB à chaud et état d'accueil Glisser-Déposer dans Album / EP.",
            },
            new[]
            {
                "Raccourcis DAW préservés dans FL Studio, Ableton et Reaper : le plugin VST3 / CLAP ne bloque plus Espace (Play/Stop) ni Ctrl+S, et la touche Espace lance toujours Play/Pause dans le Standalone même après avoir cliqué un bouton.",
                "Essai 14 jours sans coupure garanti même lorsque la fenêtre VST3 / CLAP reste fermée, et compatibilité complète CLAP High-DPI + automation dans Reaper et Bitwig.",
                "Précision VST3 / CLAP : alignement exact des 4 nœuds EQ sur la courbe du spectre, glisser fin avec Shift sans saut, clic droit sur IA Auto pour vider la mémoire Drop, Undo/Redo complet (EQ Amount, genre et molette), et alertes True Peak adaptées au plafond choisi.",
                "Modale Licence Standalone : affichage immédiat des messages d'erreur de clé à l'intérieur de la modale sans jamais altérer une licence Pro active, synchronisation automatique avec le VST3, et format décimal adapté à la langue (point en EN, virgule en FR/ES).",
            }),
        new(
            "v2.2.7",
            "2026-12-12",
            new[]
            {
                "Coupure et isolation 4-Stems en temps réel (Solo S / Mute M) dans le Standalone et le plugin VST3 / CLAP : coupez la voix (mode instrumental), la batterie, la basse ou les instruments en 1 clic (10 essais gratuits inclus, illimité avec QuaneVo Pro).",
                "Essai Pro 14 jours sans aucune coupure sonore dans le plugin VST3 / CLAP, puis mode évaluation illimité avec bandeau visuel explicite lors de l'atténuation périodique de -18 dB.",
                "AI Learn 3 variations automatiques dans le VST3 / CLAP : un clic remplit instantanément les emplacements A (Équilibré), B (Punchy Club) et C (Analogique Chaud).",
                "Plugin VST3 / CLAP enrichi : spectre Avant / Après superposé, 4 points EQ déplaçables directement à la souris sur le spectre, Integrated LUFS (clic pour réinitialiser) + barre cible tricolore, bouton Mix Doctor 1 clic (APPLY FIX) et bouton INIT.",
            },
            new[]
            {
                "Comparaison Bypass / Actif corrigée dans le VST3 / CLAP : Gain Match est désormais désactivé par défaut pour entendre immédiatement le vrai gain de volume et de punch, et atténue proprement la sortie lorsqu'il est activé (zéro saturation sur le signal original).",
                "AI Learn réactive automatiquement l'écoute Master si le plugin était en Bypass, et la séparation des voix centrées / transitoires batterie a été nettement renforcée.",
            }),
        new(
            "v2.2.6",
            "2026-12-12",
            new[]
            {
                "Affichage clair du titulaire et du nombre de postes autorisés (1 poste Pro Founders, 2 postes Pro À Vie, 3 postes Studio) dans l'application Standalone et dans la fenêtre Licence du plugin VST3 / CLAP.",
            },
            new[]
            {
                "Harmonisation complète des licences hors-ligne QuaneVo (format LF1- et liste de révocation LF-REV1, 100 % rétrocompatible avec toutes les clés existantes).",
            }),
        new(
            "v2.2.5",
            "2026-12-12",
            new[]
            {
                "Raccourcis Avis et Support intégrés dans le menu Session : laissez une note et un avis ou suivez une demande d'assistance en 1 clic.",
                "Contrôle de confidentialité intégré dans le menu Session (statistiques anonymes désactivables en 1 clic, zéro donnée personnelle).",
            },
            new[]
            {
                "Précision DSP renforcée : correction des coupes EQ aiguës larges (anti-cramping), fondu 4-Stems aligné en phase et calibrage exact de l'analyseur FFT temps réel.",
                "Fiabilité DAW VST3 / CLAP : aucune automation perdue en lecture, le silence du DAW n'écrase plus la mémoire du Drop AI Learn, et la désactivation de l'EQ Dynamique coupe bien toutes les bandes.",
                "Export Standalone et licences : format FLAC/WAV synchronisé automatiquement selon l'extension choisie, préférences préservées après un Guided Tour et protection de la licence active contre un copier-coller erroné.",
            }),
        new(
            "v2.2.4",
            "2026-12-12",
            new[]
            {
                "Mode Évaluation VST3 / CLAP équilibré : 100 % des potentiomètres, 4-Stems, Moniteurs et Codecs restent librement accessibles pour tester le son en conditions réelles, avec une douce atténuation lissée de -18 dB pendant 1,5 s toutes les 45 s (zéro bruit agressif, levée instantanément dès l'activation d'une clé LF1-).",
                "Accès direct 1 clic vers la page d'achat Pro (bouton GET PRO KEY) intégré dans la fenêtre Licence du plugin DAW.",
            },
            new[]
            {
                "Synchronisation temps réel lock-free entre l'activation de licence sur disque et le moteur audio VST3 / CLAP.",
            }),
        new(
            "v2.2.3",
            "2026-12-12",
            new[]
            {
                "Mode Évaluation VST3 / CLAP 100 % débloqué en temps réel : tous les potentiomètres (Detail Rack), sliders 4-Stems, Moniteurs et Codecs Lossy sont désormais librement manipulables pour tester le plugin en conditions réelles (seule la sauvegarde dans le projet DAW reste réservée à la licence Pro).",
                "Mémoire persistante du Drop sur AI Learn (30 secondes + cache de session) : cliquer une 2e fois sur AI Learn pendant un passage calme conserve automatiquement le Drop le plus fort du morceau (double-clic sur AI Learn pour réinitialiser lors d'un changement de titre).",
                "Gouverneur anti-saturation sur les genres riches en basses (Drum & Bass, Techno, Trap, Metal, EDM) : limite la réduction de gain automatique du limiteur à 6 dB et adoucit l'empilement Pré-Clipper / Saturation pour un master fort et propre.",
            },
            new[]
            {
                "Câblage VST3 / CLAP renforcé : le potentiomètre Glue Comp et le Pré-Clipper restent toujours audibles quel que soit le preset précédent, le réglage d'une bande EQ réactive automatiquement EQ Amount si celui-ci était à 0 %, et le reset 4-Stems s'effectue sans clic audio.",
                "Câblage Console Standalone fiabilisé : le bouton Écouter Master désactive bien la piste de Référence, le rideau Split Avant/Après synchronise correctement son glissement, le raccourci Échap ferme la fenêtre Nouveautés et les menus se replient automatiquement à l'ouverture d'une modale.",
            }),
        new(
            "v2.2.2",
            "2026-12-12",
            new[]
            {
                "AI Learn intelligent sur le Drop / Refrain (VST3 & CLAP) : analyse les 24 dernières secondes de lecture pour calibrer automatiquement sur le passage le plus énergique.",
                "Protection anti-saturation sur les intros calmes : si AI Learn est lancé pendant un breakdown faible, le gain automatique est bridé avec un avertissement clair avant l'arrivée du drop.",
                "Nouvel écran Nouveautés (What's New) intégré pour suivre les évolutions fonctionnelles et correctifs par version SemVer.",
                "Dossier de stockage unifié %AppData%\\QuaneVo (licence, presets, préférences) avec migration automatique transparente depuis l'ancien dossier.",
            },
            new[]
            {
                "Correctif majeur FL Studio : suppression complète du freeze lors du clic sur les codecs Lossy (YT 128K, MP3 128, Spotify) ou sur l'EQ Phase Linéaire FIR.",
                "Automation DAW temps réel 100 % sans allocation mémoire et protection contre les échantillons audio invalides (NaN).",
            }),
        new(
            "v2.2.1",
            "2026-12-11",
            new[]
            {
                "Clés de licence hors-ligne au format LF1- (compatibles avec les anciennes clés SM1-), partagées automatiquement entre Standalone et plugin DAW.",
                "Installeur Windows x64 unique signé numériquement par LanlaTia France (Standalone + QuaneVo.vst3 + QuaneVo.clap).",
            },
            new[]
            {
                "Alignement exact du numéro de version SemVer dans l'installeur Windows et les métadonnées applicatives.",
            }),
        new(
            "v2.2.0",
            "2026-12-10",
            new[]
            {
                "Plugin DAW natif VST3 & CLAP 1.2 (FL Studio 2026, Ableton, Cubase, Studio One, Reaper) avec console High-DPI 3 onglets, 4 Snapshots A/B/C/D et Gain-Matched Bypass.",
                "4-Stem Master Rebalance temps réel (Voix, Batterie, Basse, Autres) à somme unitaire exacte et EQ Phase Linéaire FIR 1025 taps.",
                "Simulateur de 6 moniteurs d'enceintes, 5 codecs streaming lossy (+ mode Delta) et mastering Album / EP par lot avec tags ISRC / BWF.",
            },
            new[]
            {
                "Découplage complet audio / interface (zéro craquement lors des mouvements de potentiomètres pendant la lecture DAW)."
            }),
    ];

    /// <summary>
    /// Spanish catalogue, chosen when the normalised code begins with "es", with the same sixteen
    /// versions in the same newest-first order as the other two lists. Some fix arrays, such as
    /// those of the first and last entries, hold a single string without a trailing comma, which in
    /// C# is equivalent to the trailing-comma form used elsewhere. Index 0 of this list holds the
    /// version that LatestVersion names only while the list keeps the newest entry first.
    /// Reordering or skipping a version here would change what a Spanish code sees at that
    /// position.
    /// </summary>
    private static readonly IReadOnlyList<ReleaseNoteEntry> Spanish =
    [
        new(
            "v2.4.4",
            "2026-12-13",
            new[]
            {
                "3 exportaciones WAV de prueba gratuitas incluidas durante los 14 días de evaluación en la aplicación Standalone para escuchar tus masters en móvil, coche o estudio antes de pasar a Pro.",
                "Acceso directo al historial de versiones firmadas (Perpetual Fallback) desde el menú Sesión y la ventana de Licencia para volver a descargar cualquier versión cubierta por tu clave.",
                "Nombre fijo del instalador QuaneVo-Setup-win-x64.exe en cada actualización para mantener la reputación de Windows SmartScreen.",
            },
            new[]
            {
                "Aviso claro al intentar exportar en FLAC durante la prueba: la app te indica cambiar a WAV para usar tus 3 exportaciones gratuitas o activar tu clave Pro LF1-."
            }),
        new(
            "v2.4.3",
            "2026-12-13",
            new[]
            {
                "Accesos directos Dejar una opinion y Soporte desde el menu Guia, la ventana de Licencia y Novedades (ES, FR y EN) para compartir tu experiencia en un clic.",
                "Verificacion offline de integridad Authenticode de los binarios de LanlaTia France y proteccion nativa Rust ampliada en Stem Cut/Solo (cero falsos positivos de SmartScreen).",
                "Metricas anonimas Zero-PII mejoradas (con desactivacion inmediata en Sesion) y seguimiento de errores anonimizado para resolver incidencias mas rapido.",
            },
            new[]
            {
                "Proteccion reforzada contra sustitucion de la biblioteca DSP nativa: si faltara o no estuviera firmada en una version comercial, la verificacion ES256 cambia al modo estricto sin cargar codigo no confiable.",
            }),
        new(
            "v2.4.2",
            "2026-12-13",
            new[]
            {
                "Remuestreo Kaiser-Sinc de alta precision escalado al factor de reduccion (192 kHz / 96 kHz a 44.1 kHz / 48 kHz) con rechazo profundo de aliasing.",
                "Guardado de proyectos DAW fiable incluso al activar una licencia Pro con la ventana del plugin VST3 / CLAP cerrada, junto con reenvio completo de teclas soltadas para evitar notas MIDI atascadas.",
                "Exportacion Album / EP sin sobrescritura accidental de nombres duplicados y deshacer/rehacer que conserva intactos los 4 slots de comparacion A/B/C/D.",
            },
            new[]
            {
                "Plugin VST3 / CLAP: corregido Gain Match a -18 dB tras detener o buscar en el DAW, sincronizacion PDC exacta al desactivar Saturation 4x / Pre-Clipper 4x, arrastre fluido en EQ Amount y Ref Match sin bloqueos, normalizacion limpia del Drive en Reference Match y rechazo estricto de valores NaN/Inf.",
                "Motor DSP y Audio: eliminado el doble remuestreo al cambiar de dispositivo de salida, reinicio limpio de medidores en pausa y fin de pista, transiciones sin clics entre monitores, activacion inmediata de Codec Delta, analisis limpio en archivos de 8-16 kHz y proteccion offline de revocaciones frente a cambios de reloj.",
                "Standalone y QC: preservacion del formato numerico en ingles y espanol durante el control de calidad QC, rechazo de metricas no finitas en QC, cierre de omisiones de prueba en Stem Cut/Solo y proteccion atomica de preferencias y presets.",
            }),
        new(
            "v2.4.1",
            "2026-12-13",
            new[]
            {
                "Soporte directo de arrastrar y soltar archivos de sesion .lfproj y .smproj en la ventana Standalone para abrir proyectos al instante.",
                "Alineacion temporal exacta del espectro Antes/Despues y de Gain Match con Linear-Phase FIR y Codec Stress en el plugin VST3 / CLAP, con persistencia completa de Reference Match al guardar proyectos DAW.",
                "Reenvio fluido de atajos de teclado del DAW (Espacio, Ctrl+S) y rueda de desplazamiento desde el plugin VST3 / CLAP hacia FL Studio, Ableton Live, Cubase, Studio One y Reaper.",
            },
            new[]
            {
                "Activacion de licencia unificada Standalone + VST3/CLAP: eliminacion del marcador BOM UTF-8 al guardar licencias y revocaciones para garantizar una verificacion inmediata en el motor nativo y el plugin DAW.",
                "Precision DSP y estabilidad de audio: correccion de filtros EQ Bell cerca de Nyquist, modo verdadero Dual-Mono del limitador al 0 % de Stereo Link, calibracion LUFS exacta en temas largos, limpieza de colas al detener y proteccion total frente a muestras NaN.",
                "Fiabilidad de interfaz y flujo: conservacion del Snapshot 4 al ejecutar Auto-Master, proteccion contra clics simultaneos durante exportaciones o analisis, conservacion del decimo ensayo Stem Cut/Solo al deshacer y captura de raton reforzada en controles.",
            }),
        new(
            "v2.4.0",
            "2026-12-13",
            new[]
            {
                "Formato de sesion nativo .lfproj con apertura directa mediante doble clic desde el Explorador de Windows y compatibilidad total con proyectos .smproj anteriores.",
                "Ejecutable unificado QuaneVo.exe y motor DSP nativo quanevo_dsp.dll firmados con Authenticode, con limpieza automatica de archivos antiguos al actualizar.",
                "Compatibilidad preservada al 100 % para proyectos DAW existentes (FL Studio, Ableton, Cubase, Studio One, Reaper, Bitwig) y todas las licencias offline LF1 ya emitidas.",
            },
            new[]
            {
                "Ciclo de vida GDI+ reforzado en el plugin VST3 / CLAP para evitar condiciones de carrera al abrir o cerrar varias instancias a la vez en el DAW.",
            }),
        new(
            "v2.3.1",
            "2026-12-13",
            new[]
            {
                "Mezcla en tiempo real del control Ref Match (0-100 %) en el plugin VST3 / CLAP con restauracion limpia del EQ al pulsar Borrar, y guardado completo de la curva de referencia magenta en proyectos DAW.",
                "Rango Broadcast EBU R128 (-23.0 LUFS) accesible en todos los controles Target LUFS, Album LUFS y Drive (-24 dB) incluso en mezclas muy fuertes, junto con ajuste automatico High-DPI multimonitor en FL Studio, Ableton, Cubase y Reaper.",
                "Instalador Windows multilingue (ES/FR/EN) compatible con instalacion por usuario sin permisos de administrador, limpieza automatica de plugins antiguos StudioMaster y firma Authenticode integral.",
            },
            new[]
            {
                "Plugin VST3 / CLAP: eliminados los clics al desactivar Gain Match y el recorte en Bypass sobre mezclas flotantes por encima de 0 dBFS, conservacion del EQ de los snapshots A-D y latencia PDC al recargar proyectos DAW, selector de archivo de referencia seguro y modal de Licencia traducida.",
                "Motor de audio y Standalone: reconexion automatica WASAPI/CoreAudio sin perdida de audio ni bucle, exportacion MP3 320 kbps promo sin bloqueos, HPF Podcast estable >= 78 Hz, presets y snapshots sin sobrescribir metadatos/ISRC, filtro FLAC por defecto en Windows, Ctrl+Z inmediato y menus actualizados al cambiar de idioma.",
            }),
        new(
            "v2.3.0",
            "2026-12-12",
            new[]
            {
                "Reference Track Matching integrado directamente en el plugin DAW VST3 y CLAP: arrastra cualquier WAV, FLAC o MP3 a la ventana del plugin (o pulsa Cargar Ref), visualiza la curva objetivo magenta en el FFT y alinea EQ, estéreo y loudness en 1 clic.",
                "Claridad Psicoacústica en tiempo real (Unmask y De-Harsh / Calm) en Standalone y plugin DAW (38 parámetros automatizables): limpia el barro 140-320 Hz, recupera aire y suaviza durezas 2.6-4.9 kHz con transparencia exacta al 0 %.",
                "Nuevos perfiles Podcast / Voz en Off (-16 LUFS) y Broadcast TV / Radio EBU R128 (-23.0 LUFS estricto, 48 kHz).",
                "Diagnóstico de Equipo y Motor 4-Stems Híbrido en Sesión: detección automática de CPU AVX2 / RAM / GPU DirectML recomendando la mejor opción entre Tiempo Real Studio (0 ms) y los packs IA MIT opcionales (SCNet, HTDemucs v4, Mel-Band RoFormer).",
            },
            new[]
            {
                "Persistencia del estado de referencia y nivel de ajuste en proyectos DAW con decodificación y alineación 100 % fuera del hilo de audio.",
            }),
        new(
            "v2.2.8",
            "2026-12-12",
            new[]
            {
                "Plugin VST3 / CLAP multilingüe (ES / FR / EN) sincronizado automáticamente con el Standalone, con selector directo en la ventana de Licencia y 37 consejos traducidos.",
                "Automatización DAW completa para los 8 botones 4-Stems (Solo / Mute) y EQ Dinámico (35 parámetros automatizables), medidores GR en directo en Rack Detalle y latencia PDC en muestras y milisegundos.",
                "Modo Ahorro GPU / CPU (15 FPS y renderizado software Skia sin GPU dedicada) en Standalone, además de back-buffer GDI+ persistente con cadencia adaptativa en VST3 / CLAP.",
                "Flujo mejorado para profesionales y principiantes: botón Corregir Mix (1 clic) visible en la Consola, etiquetas claras en todos los desplegables, atajo M (Mono Sum), campo Año, recarga de interfaces USB y bienvenida de arrastrar y soltar en Álbum / EP.",
            },
            new[]
            {
                "Atajos del DAW preservados en FL Studio, Ableton y Reaper: el plugin VST3 / CLAP ya no bloquea Espacio ni Ctrl+S, y Espacio controla siempre Play/Pause en Standalone.",
                "Prueba limpia de 14 días sin cortes incluso con la ventana del plugin cerrada, además de escalado CLAP High-DPI y automatización completa en Reaper y Bitwig.",
                "Precisión táctil VST3 / CLAP: 4 nodos EQ alineados exactamente sobre la curva FFT, arrastre fino con Shift sin saltos, clic derecho en IA Auto para limpiar memoria Drop y Undo/Redo completo.",
                "Modal de Licencia Standalone con errores visibles dentro del diálogo sin alterar una licencia Pro activa, sincronización en vivo con el VST3 y formato decimal coherente con el idioma.",
            }),
        new(
            "v2.2.7",
            "2026-12-12",
            new[]
            {
                "Corte y aislamiento 4-Stems en tiempo real (Solo S / Mute M) en Standalone y VST3 / CLAP: silencia la voz (modo instrumental), la batería, el bajo o los instrumentos en 1 clic (10 pruebas gratuitas incluidas, ilimitado con QuaneVo Pro).",
                "Prueba limpia de 14 días sin cortes de audio en el plugin VST3 / CLAP, seguida de evaluación ilimitada con aviso visual explícito durante cada atenuación periódica de -18 dB.",
                "AI Learn con 3 variaciones automáticas en VST3 / CLAP: un clic rellena al instante A (Equilibrado), B (Punchy Club) y C (Analógico Cálido).",
                "Consola VST3 / CLAP mejorada: espectro Antes / Después superpuesto, 4 nodos EQ arrastrables en el FFT, Integrated LUFS con barra objetivo tricolor, Mix Doctor APPLY FIX en 1 clic y botón INIT.",
            },
            new[]
            {
                "Comparación Bypass / Activo corregida en VST3 / CLAP: Gain Match ahora empieza desactivado para oír el salto real de volumen y pegada, y atenúa limpiamente la salida al activarse (cero recorte de la señal original).",
                "AI Learn desactiva Bypass automáticamente para escuchar el nuevo master al instante y mejora la separación vocal y percusiva.",
            }),
        new(
            "v2.2.6",
            "2026-12-12",
            new[]
            {
                "Visualización clara del titular y del número de equipos autorizados (1 equipo Pro Founders, 2 equipos Pro Lifetime, 3 equipos Studio) tanto en la app Standalone como en la ventana de Licencia VST3 / CLAP.",
            },
            new[]
            {
                "Unificación completa del formato de licencias sin conexión de QuaneVo (claves LF1- y listas LF-REV1, 100 % retrocompatible con todas las claves existentes).",
            }),
        new(
            "v2.2.5",
            "2026-12-12",
            new[]
            {
                "Accesos directos de Opinión y Soporte añadidos al menú Sesión para compartir una valoración o abrir un ticket con seguimiento en 1 clic.",
                "Control de privacidad integrado en el menú Sesión para desactivar en 1 clic las estadísticas anónimas (cero datos personales).",
            },
            new[]
            {
                "Mayor precisión DSP: corrección de los recortes EQ agudos anchos, fundido 4-Stems alineado en fase y calibración exacta del analizador FFT en tiempo real.",
                "Fiabilidad VST3 / CLAP: cero automatizaciones perdidas en reproducción, el silencio del DAW ya no sobrescribe la memoria Drop de AI Learn y desactivar Dynamic EQ apaga todas las bandas.",
                "Exportación y licencias: el formato FLAC/WAV coincide automáticamente con la extensión elegida, las preferencias se conservan tras los Guided Tours y una licencia activa no se pierde al pegar una clave inválida.",
            }),
        new(
            "v2.2.4",
            "2026-12-12",
            new[]
            {
                "Modo Evaluación VST3 / CLAP equilibrado: 100 % de las perillas, 4-Stems, Monitores y Códecs siguen abiertos para probar el sonido real, con una atenuación suave sin clics de -18 dB durante 1,5 s cada 45 s (eliminada al instante al activar una clave LF1-).",
                "Botón directo GET PRO KEY en 1 clic añadido en la ventana de Licencia del plugin DAW.",
            },
            new[]
            {
                "Sincronización atómica sin bloqueos entre la activación de la licencia en disco y el motor audio VST3 / CLAP.",
            }),
        new(
            "v2.2.3",
            "2026-12-12",
            new[]
            {
                "Modo Evaluación VST3 / CLAP 100 % desbloqueado en tiempo real: todos los controles de Detail Rack, deslizadores 4-Stems, Monitores y Códecs Lossy se pueden ajustar libremente (solo guardar el estado en el proyecto DAW requiere licencia Pro).",
                "Memoria persistente del Drop en AI Learn (30 s + caché de sesión): pulsar AI Learn una segunda vez en un pasaje suave sigue calibrando sobre el Drop más fuerte del tema (doble clic en AI Learn para reiniciar al cambiar de canción).",
                "Limitador antisaturación para géneros con graves potentes (Drum & Bass, Techno, Trap, Metal, EDM): limita la reducción automática a 6 dB y suaviza el apilado Pre-Clipper / Saturación.",
            },
            new[]
            {
                "Cableado VST3 / CLAP reforzado: Glue Comp y Pre-Clipper siempre actúan tras cualquier preset, ajustar una banda EQ reactiva EQ Amount desde 0 % y el reinicio de 4-Stems se realiza sin chasquidos.",
                "Cableado Standalone corregido: Escuchar Master sale correctamente de Referencia (C), la cortina Split mantiene su sincronización, Escape cierra Novedades y los menús se cierran automáticamente al abrir ventanas modales.",
            }),
        new(
            "v2.2.2",
            "2026-12-12",
            new[]
            {
                "AI Learn inteligente sobre Drop / Estribillo (VST3 y CLAP): analiza los últimos 24 segundos de reproducción para calibrar sobre el pasaje más enérgico.",
                "Protección antisaturación en intros suaves: si activas AI Learn en un pasaje bajo, limita la ganancia automática con un aviso claro antes del drop.",
                "Panel integrado de Novedades (What's New) para consultar mejoras funcionales y correcciones principales por versión SemVer.",
                "Carpeta oficial %AppData%\\QuaneVo (licencia, presets y preferencias) con migración automática desde la carpeta anterior.",
            },
            new[]
            {
                "Corrección principal en FL Studio: eliminado el bloqueo al pulsar los códecs Lossy (YT 128K, MP3 128, Spotify) o el EQ de Fase Lineal FIR.",
                "Automatización DAW en tiempo real sin asignaciones de memoria y protección contra muestras inválidas (NaN).",
            }),
        new(
            "v2.2.1",
            "2026-12-11",
            new[]
            {
                "Claves de licencia sin conexión LF1- (compatibles con claves SM1-), compartidas automáticamente entre Standalone y plugins VST3/CLAP.",
                "Instalador único Windows x64 firmado digitalmente por LanlaTia France (Standalone + QuaneVo.vst3 + QuaneVo.clap).",
            },
            new[]
            {
                "Número de versión SemVer unificado en el instalador de Windows y los metadatos de la aplicación.",
            }),
        new(
            "v2.2.0",
            "2026-12-10",
            new[]
            {
                "Plugin DAW nativo VST3 y CLAP 1.2 (FL Studio 2026, Ableton, Cubase, Studio One, Reaper) con consola High-DPI, 4 Snapshots A/B/C/D y Bypass igualado en volumen.",
                "4-Stem Master Rebalance en tiempo real (Voces, Batería, Bajo, Otros) y EQ de Fase Lineal FIR de 1025 taps.",
                "6 monitores de altavoces, 5 códecs de streaming lossy (+ modo Delta) y mastering por lotes de Álbum / EP con etiquetas ISRC / BWF.",
            },
            new[]
            {
                "Desacoplamiento completo audio/interfaz sin chasquidos al mover controles durante la reproducción en el DAW."
            }),
    ];
}
