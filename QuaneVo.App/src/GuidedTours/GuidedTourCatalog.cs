/*
 * The guided tours the app offers, with their texts in French, English and Spanish. Each step names
 * the main-window control it points at by its x:Name (TargetName), and may ask for the console or
 * split view (SplitMode) and a rack tab (RackTabIndex) before it is shown. "quickstart" is the tour
 * GuidedTourViewModel starts when no id is given, which is also the first-launch welcome tour.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaneVo.App.GuidedTours;

/// <summary>One step of a tour.</summary>
/// <param name="TargetName">x:Name of the main-window control to spotlight.</param>
/// <param name="SplitMode">true for the split view, false for the console, null to leave the view.</param>
/// <param name="RackTabIndex">Rack tab to select (0-4), or null to leave it.</param>
public sealed record GuidedTourStep(
    string TargetName,
    bool? SplitMode,
    int? RackTabIndex,
    string Title,
    string Description,
    string ProTip);

/// <summary>A tour: its id, localized title and ordered steps.</summary>
public sealed record GuidedTourDefinition(string Id, string Title, IReadOnlyList<GuidedTourStep> Steps);

/// <summary>Builds the tour list in one language.</summary>
public static class GuidedTourCatalog
{
    /// <summary>
    /// Every tour in <paramref name="lang"/> ("fr", "en" or "es"; any other code gets English).
    /// </summary>
    public static IReadOnlyList<GuidedTourDefinition> GetCatalog(string lang)
    {
        // A null code becomes empty, and surrounding spaces and letter case are dropped, so " FR "
        // selects French while null, "" or "de" fall to the English branch of T.
        var code = (lang ?? string.Empty).Trim().ToLowerInvariant();
        // Picks the text of the requested language.
        string T(string fr, string en, string es) => code switch
        {
            "fr" => fr,
            "es" => es,
            _ => en,
        };

        // The list is built anew on each call, with every text already resolved through T, so
        // GetById rebuilds it as well and a language switch only needs a fresh call. It holds one
        // tour, quickstart, with eight steps. Every step sets SplitMode to false, so the console
        // view is used throughout. Only the rack and spectrum steps select tab 0, and the others
        // leave the current tab as it is.
        return
        [
            new GuidedTourDefinition(
                "quickstart",
                T("Prise en main", "Quick start", "Primeros pasos"),
                [
                    new GuidedTourStep("OpenAudioButton", false, null,
                        T("Ouvrir un titre", "Open a track", "Abrir una pista"),
                        T("Chargez un fichier WAV, FLAC ou MP3, ou déposez-le sur la fenêtre.",
                          "Load a WAV, FLAC or MP3 file, or drop it onto the window.",
                          "Cargue un archivo WAV, FLAC o MP3, o suéltelo en la ventana."),
                        T("Les fichiers récents restent accessibles dans la carte Fichiers récents.",
                          "Recent files stay available in the Recent files card.",
                          "Los archivos recientes siguen disponibles en la tarjeta Archivos recientes.")),
                    new GuidedTourStep("WaveformView", false, null,
                        T("Forme d'onde", "Waveform", "Forma de onda"),
                        T("Cliquez pour vous déplacer. Ctrl+clic fixe le début de boucle, clic droit la fin. La bande colorée marque le refrain détecté.",
                          "Click to seek. Ctrl+click sets the loop start, right-click the loop end. The tinted band marks the detected chorus.",
                          "Haga clic para desplazarse. Ctrl+clic fija el inicio del bucle, clic derecho el final. La banda coloreada marca el estribillo detectado."),
                        T("Bouclez le refrain pour régler le master sur la partie la plus forte.",
                          "Loop the chorus to tune the master on the loudest part.",
                          "Repita el estribillo para ajustar el máster en la parte más fuerte.")),
                    new GuidedTourStep("TransportBar", false, null,
                        T("Transport et écoute", "Transport and listening", "Transporte y escucha"),
                        T("Lecture, pause, stop, et bascule A/B entre l'original et le master.",
                          "Play, pause, stop, and A/B switching between the original and the master.",
                          "Reproducir, pausa, parar y cambio A/B entre el original y el máster."),
                        T("Activez l'égalisation de loudness pour comparer à volume égal.",
                          "Turn on loudness match to compare at equal level.",
                          "Active la igualación de sonoridad para comparar al mismo nivel.")),
                    new GuidedTourStep("RackTabs", false, 0,
                        T("Le rack", "The rack", "El rack"),
                        T("Cinq onglets : entrée et EQ, dynamique, limiteur, rapport et multibande. Chaque réglage relance l'aperçu.",
                          "Five tabs: input and EQ, dynamics, limiter, report and multiband. Every change re-runs the preview.",
                          "Cinco pestañas: entrada y EQ, dinámica, limitador, informe y multibanda. Cada cambio vuelve a calcular la vista previa."),
                        T("Annuler, rétablir et les emplacements A-D gardent vos essais.",
                          "Undo, redo and the A-D slots keep your attempts.",
                          "Deshacer, rehacer y las ranuras A-D guardan sus pruebas.")),
                    new GuidedTourStep("SpectrumEqView", false, 0,
                        T("Spectre et égaliseur", "Spectrum and EQ", "Espectro y ecualizador"),
                        T("Faites glisser une poignée pour régler fréquence et gain, la molette change le Q, un double-clic ajoute une bande.",
                          "Drag a handle to set frequency and gain, the mouse wheel changes Q, a double-click adds a band.",
                          "Arrastre un punto para ajustar frecuencia y ganancia, la rueda cambia la Q, un doble clic añade una banda."),
                        T("Chargez une référence pour voir son spectre en superposition.",
                          "Load a reference to see its spectrum overlaid.",
                          "Cargue una referencia para ver su espectro superpuesto.")),
                    new GuidedTourStep("AutoMasterPanel", false, null,
                        T("Auto-Master", "Auto-Master", "Auto-Master"),
                        T("Choisissez une plateforme, un genre et un caractère, puis laissez l'Auto-Master régler le rack.",
                          "Pick a platform, a genre and a character, then let Auto-Master set up the rack.",
                          "Elija una plataforma, un género y un carácter, y deje que Auto-Master ajuste el rack."),
                        T("L'intensité dose l'écart avec votre mix d'origine.",
                          "Intensity sets how far the master moves from your mix.",
                          "La intensidad fija cuánto se aleja el máster de su mezcla.")),
                    new GuidedTourStep("ExportMasterButton", false, null,
                        T("Exporter le master", "Export the master", "Exportar el máster"),
                        T("Exportez en WAV ou FLAC avec métadonnées, fréquence, résolution et dither.",
                          "Export as WAV or FLAC with metadata, sample rate, bit depth and dither.",
                          "Exporte en WAV o FLAC con metadatos, frecuencia, resolución y dither."),
                        T("Le rapport QC indique si le master respecte chaque plateforme.",
                          "The QC report tells whether the master fits each platform.",
                          "El informe QC indica si el máster cumple con cada plataforma.")),
                    new GuidedTourStep("ProButton", false, null,
                        T("QuaneVo Pro", "QuaneVo Pro", "QuaneVo Pro"),
                        T("Activez une clé de licence pour le FLAC, l'album, le pack de distribution et les stems neuronaux.",
                          "Activate a licence key for FLAC, album batch, the distribution pack and neural stems.",
                          "Active una clave de licencia para FLAC, álbum, paquete de distribución y stems neuronales."),
                        T("Relancez ce guide à tout moment depuis le menu Guide.",
                          "Restart this tour at any time from the Guide menu.",
                          "Vuelva a iniciar esta guía cuando quiera desde el menú Guía.")),
                ]),
        ];
    }

    /// <summary>The tour with this id (case-insensitive) in <paramref name="lang"/>, or null.</summary>
    public static GuidedTourDefinition? GetById(string id, string lang) =>
        GetCatalog(lang).FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));
}
