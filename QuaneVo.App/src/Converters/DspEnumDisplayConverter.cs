/*
 * Turns engine option values such as filter slopes, EQ types, channel modes and codec, monitor,
 * export, dither and stem-engine choices into display labels for bindings. One switch maps each
 * known value to a fixed string, and a few labels switch between French, Spanish and English based
 * on the current UI culture. Integers become multiplier labels like "4x", and anything else falls
 * back to its own string form. The multi-value entry point only forwards its first value to the
 * single-value one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;
using QuaneVo.Core.Ai;
using QuaneVo.Core.Models;

namespace QuaneVo.App.Converters;

/// <summary>
/// Converts DSP/engine enum values into human-readable display titles.
/// </summary>
public sealed class DspEnumDisplayConverter : IValueConverter, IMultiValueConverter
{
    /// <summary>
    /// The converter holds no state, so one shared instance can serve every binding.
    /// </summary>
    public static readonly DspEnumDisplayConverter Instance = new DspEnumDisplayConverter();

    /// <summary>
    /// Only the first bound value is used. A null or empty list gives an empty label, and extra
    /// values are ignored.
    /// </summary>
    public object? Convert(IList<object?> values, Type? targetType, object? parameter, CultureInfo culture)
    {
        if (values == null || values.Count == 0) return string.Empty;
        return Convert(values[0], targetType, parameter, culture);
    }

    /// <summary>
    /// The culture argument, targetType and parameter are all unused; the language comes from
    /// CultureInfo.CurrentUICulture instead.
    /// </summary>
    public object? Convert(object? value, Type? targetType, object? parameter, CultureInfo culture)
    {
        // Reduced to the two-letter language code, so for example "fr-CA" and "fr-FR" both become
        // "fr". Only "fr" and "es" get translated labels; every other language falls through to
        // English.
        var lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();

        // Arms match by type and value. A boxed enum never matches the uint or int patterns, so
        // those only catch real integers, for example 4 giving "4x". Enum members without an arm,
        // such as values added later, show their member name, and null becomes an empty string.
        // LimiterStyle.Transparent is translated only for Spanish, and French shows the English
        // word.
        return value switch
        {
            // Filter Slopes
            FilterSlope.Db12 => "12 dB/oct",
            FilterSlope.Db24 => "24 dB/oct",
            FilterSlope.Db36 => "36 dB/oct",
            FilterSlope.Db48 => "48 dB/oct",

            // EQ Types
            EqFilterType.LowShelf => "Low Shelf",
            EqFilterType.Bell => "Bell (Peak)",
            EqFilterType.HighShelf => "High Shelf",
            EqFilterType.HighPass => "High-Pass (Cut)",
            EqFilterType.LowPass => "Low-Pass (Cut)",
            EqFilterType.TiltShelf => "Tilt Shelf",
            EqFilterType.Notch => "Notch",

            // Channel Modes
            ChannelMode.Stereo => lang == "fr" ? "Stéréo" : (lang == "es" ? "Estéreo" : "Stereo"),
            ChannelMode.Mid => "Mid (Center)",
            ChannelMode.Side => "Side (Stereo)",
            ChannelMode.Left => lang == "fr" ? "Gauche (L)" : (lang == "es" ? "Izquierda (L)" : "Left (L)"),
            ChannelMode.Right => lang == "fr" ? "Droite (R)" : (lang == "es" ? "Derecha (R)" : "Right (R)"),

            // Saturation Styles
            SaturationMode.Tape => "Tape (Analog)",
            SaturationMode.Tube => "Tube (Warm)",
            SaturationMode.SoftClip => "Soft Clip",

            // Limiter Styles
            LimiterStyle.Transparent => lang == "es" ? "Transparente" : "Transparent",
            LimiterStyle.Punchy => "Punchy",
            LimiterStyle.Dynamic => lang == "fr" ? "Dynamique" : (lang == "es" ? "Dinámico" : "Dynamic"),
            LimiterStyle.ModernLoud => "Modern Loud",

            // Codec Simulation
            CodecSimulationMode.Off => "Off",
            CodecSimulationMode.SpotifyOgg160 => "Spotify 160k (Ogg)",
            CodecSimulationMode.SpotifyOgg320 => "Spotify 320k (Ogg)",
            CodecSimulationMode.AppleAac256 => "Apple AAC 256k",
            CodecSimulationMode.YouTubeOpus128 => "YouTube 128k (Opus)",
            CodecSimulationMode.Mp3_128 => "MP3 128 kbps",

            // Monitor Modes
            MonitorMode.Studio => "Studio",
            MonitorMode.MonoSum => "Mono Sum",
            MonitorMode.Smartphone => "Smartphone",
            MonitorMode.CarStereo => lang == "fr" ? "Voiture" : (lang == "es" ? "Coche" : "Car Stereo"),
            MonitorMode.ClubPa => "Club PA",
            MonitorMode.Ns10Studio => "NS-10 Studio",

            // Export Formats
            ExportFormat.Wav => "WAV (Lossless)",
            ExportFormat.Flac => "FLAC (Lossless)",

            // Bit Depths
            BitDepth.Pcm16 => "16-bit PCM (CD)",
            BitDepth.Pcm24 => "24-bit PCM (Studio)",
            BitDepth.Float32 => "32-bit Float",

            // Dither Modes
            DitherMode.None => lang == "fr" ? "Aucun" : (lang == "es" ? "Ninguno" : "None"),
            DitherMode.Tpdf => "TPDF (Triangular)",
            DitherMode.TpdfNoiseShaped => "TPDF Noise-Shaped",

            // Stem Separation Engine Modes
            StemEngineMode.AnalyticRealtime => lang == "fr" ? "Temps Réel Studio (DSP 0 ms)" : (lang == "es" ? "Tiempo Real Studio (DSP 0 ms)" : "Realtime Studio (0 ms DSP)"),
            StemEngineMode.NeuralFast => lang == "fr" ? "IA Rapide (SCNet / HTDemucs MIT)" : (lang == "es" ? "IA Rápida (SCNet / HTDemucs MIT)" : "Fast AI (SCNet / HTDemucs MIT)"),
            StemEngineMode.NeuralStudioHd => lang == "fr" ? "IA Studio HD (RoFormer MIT)" : (lang == "es" ? "IA Studio HD (RoFormer MIT)" : "Studio HD AI (RoFormer MIT)"),

            // Numeric multipliers
            uint uintFactor => $"{uintFactor}x",
            int intFactor => $"{intFactor}x",

            // Fallback
            _ => value?.ToString() ?? string.Empty
        };
    }

    /// <summary>
    /// The value is returned unchanged, and labels are never mapped back to enum values.
    /// </summary>
    public object? ConvertBack(object? value, Type? targetType, object? parameter, CultureInfo culture)
    {
        return value;
    }
}
