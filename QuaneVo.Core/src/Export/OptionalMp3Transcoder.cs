/*
 * Optional MP3 output through an ffmpeg executable found on PATH. Nothing is bundled: without
 * ffmpeg, IsFfmpegAvailable is false and no MP3 is made.
 */
using System.Diagnostics;

namespace QuaneVo.Core.Export;

public static class OptionalMp3Transcoder
{
    private static string ExecutableName => OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";

    /// <summary>True when an ffmpeg executable is present in one of the PATH folders.</summary>
    public static bool IsFfmpegAvailable() => FindFfmpeg() is not null;

    /// <summary>
    /// Encodes <paramref name="inputPath"/> to an MP3 at <paramref name="bitrateKbps"/> with ffmpeg's
    /// LAME encoder, overwriting <paramref name="outputPath"/>. Returns false when ffmpeg is missing
    /// or fails.
    /// </summary>
    public static async Task<bool> TranscodeToMp3Async(string inputPath, string outputPath, int bitrateKbps = 320, CancellationToken cancellationToken = default)
    {
        var ffmpeg = FindFfmpeg();
        if (ffmpeg is null || !File.Exists(inputPath)) return false;

        var psi = new ProcessStartInfo(ffmpeg)
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
        };
        foreach (var arg in new[] { "-nostdin", "-y", "-hide_banner", "-loglevel", "error", "-i", inputPath, "-vn", "-codec:a", "libmp3lame", "-b:a", $"{bitrateKbps}k", outputPath })
            psi.ArgumentList.Add(arg);

        try
        {
            using var process = Process.Start(psi);
            if (process is null) return false;
            // Both streams are drained so a chatty ffmpeg never blocks on a full pipe.
            var stdout = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var stderr = process.StandardError.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            await Task.WhenAll(stdout, stderr).ConfigureAwait(false);
            return process.ExitCode == 0 && File.Exists(outputPath);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            return false;
        }
    }

    private static string? FindFfmpeg()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(path)) return null;
        foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(dir.Trim(), ExecutableName);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }
}
