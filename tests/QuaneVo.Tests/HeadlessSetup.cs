/*
 * Starts Avalonia's headless platform for the [AvaloniaFact] tests on the real App (Fluent theme,
 * Skia rendering), so view models that use the UI dispatcher, its timers and brushes, and the main
 * window with its templates, run inside the test process without a display.
 */
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(QuaneVo.Tests.HeadlessSetup))]

namespace QuaneVo.Tests;

/// <summary>Gives the headless test session its application builder.</summary>
public static class HeadlessSetup
{
    /// <summary>Called by Avalonia.Headless.XUnit once per test run.</summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<QuaneVo.App.App>()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .UseSkia();
}
