/*
 * Chooses the rendering backend before the desktop app starts. Main sets a static flag from a
 * case-insensitive launch switch or, failing that, from the saved low-GPU preference.
 * BuildAvaloniaApp reads that flag while assembling the builder, so Main must set it before
 * building.
 */
using System;
using System.Linq;
using Avalonia;
using QuaneVo.Core.Projects;

namespace QuaneVo.App;

/// <summary>
/// Application entry point. Avalonia 11 lifecycle:
///
///   AppBuilder.Configure&lt;App&gt;()
///             .UsePlatformDetect()
///             .WithInterFont()
///             .LogToTrace()
///             .StartWithClassicDesktopLifetime(args);
///
/// Source: https://docs.avaloniaui.net/docs/concepts/app-builder
/// </summary>
internal static class Program
{
    /// <summary>
    /// When true, force Win32 software rendering (Skia CPU path) instead of the
    /// GPU path. Set by the persisted LowGpuMode preference (read at startup below)
    /// or by an explicit "--software-render" launch argument.
    /// </summary>
    private static bool _useSoftwareRender;

    [STAThread]
    public static void Main(string[] args)
    {
        // Accept either an explicit CLI flag OR the persisted LowGpuMode preference. The flag
        // is read BEFORE Avalonia boots, since the render mode can't be changed at runtime
        // once the backend has been chosen.
        bool fromArgs = args.Any(a => string.Equals(a, "--software-render", StringComparison.OrdinalIgnoreCase));
        bool fromPrefs = false;
        // The preference store is read only when the switch is absent, since the switch alone
        // already decides the result.
        if (!fromArgs)
        {
            // Any exception while loading preferences keeps the GPU path instead of stopping
            // startup.
            try { fromPrefs = new UserPreferencesStore(null).Load().LowGpuMode; }
            catch { fromPrefs = false; }
        }
        // For example, no switch with LowGpuMode true still gives software rendering.
        _useSoftwareRender = fromArgs || fromPrefs;

        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        var builder = AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();

        // With the flag false, the platform-detected defaults stand unchanged.
        if (_useSoftwareRender)
        {
            // AppBuilder.With(PlatformOptions) merges the options into the existing config.
            builder = builder.With(new Avalonia.Win32PlatformOptions
            {
                RenderingMode = new[] { Avalonia.Win32RenderingMode.Software },
            }).With(new Avalonia.X11PlatformOptions
            {
                // The same CPU path on Linux, where the Win32 options are not read.
                RenderingMode = new[] { Avalonia.X11RenderingMode.Software },
            });
        }

        return builder;
    }
}
