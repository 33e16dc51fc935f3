/*
 * Test process set-up: points HOME and XDG_CONFIG_HOME/XDG_CACHE_HOME at a temporary folder before
 * any test runs, so no real user file is read or written, and opts telemetry out in that folder's
 * user_prefs.json. Also writes the small WAV files the tests load.
 */
using System.Runtime.CompilerServices;

namespace QuaneVo.Tests;

internal static class TestEnvironment
{
    /// <summary>The temporary home of this test run.</summary>
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "quanevo-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>The app-data folder the program resolves under the temporary home.</summary>
    public static string AppData => Path.Combine(Root, ".config", "QuaneVo");

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(AppData);
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, ".config"));
        Environment.SetEnvironmentVariable("XDG_CACHE_HOME", Path.Combine(Root, ".cache"));
        File.WriteAllText(Path.Combine(AppData, "user_prefs.json"), "{\"telemetry_opt_out\": true, \"has_seen_welcome_tour\": true}");
    }

    /// <summary>A fresh empty folder under the temporary home.</summary>
    public static string NewFolder()
    {
        var dir = Path.Combine(Root, "work-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Writes a 16-bit PCM stereo WAV of a sine at <paramref name="freqHz"/> and linear
    /// <paramref name="amplitude"/> (values above 1 are clipped, as a clipped source would be).
    /// </summary>
    public static string WriteSineWav(string path, double seconds = 2.0, double freqHz = 440, double amplitude = 0.5, int sampleRate = 44100)
    {
        int frames = (int)(seconds * sampleRate);
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF"u8); w.Write(36 + frames * 4); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)2);
        w.Write(sampleRate); w.Write(sampleRate * 4); w.Write((short)4); w.Write((short)16);
        w.Write("data"u8); w.Write(frames * 4);
        for (int i = 0; i < frames; i++)
        {
            double v = Math.Clamp(amplitude * Math.Sin(2 * Math.PI * freqHz * i / sampleRate), -1.0, 1.0);
            short s = (short)Math.Round(v * 32767);
            w.Write(s); w.Write(s);
        }
        return path;
    }
}
