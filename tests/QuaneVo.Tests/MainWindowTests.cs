/*
 * Opens the real main window headless on the view model the composition root builds: loading a WAV
 * must show its waveform and the five rack tabs must follow SelectedRackTabIndex both ways; and
 * the --ui-audit walk (UiAuditRunner) must save its eight PNGs and ui_audit.txt.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using QuaneVo.App.Composition;
using QuaneVo.App.Controls;
using QuaneVo.App.Diagnostics;
using QuaneVo.App.Views;

namespace QuaneVo.Tests;

public class MainWindowTests
{
    [AvaloniaFact]
    public async Task OpeningAWav_ShowsItsWaveformAndTheConsoleTabs()
    {
        using var vm = AppCompositionRoot.CreateMainWindowViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        var wav = TestEnvironment.WriteSineWav(Path.Combine(TestEnvironment.NewFolder(), "sine.wav"));

        Assert.True(await vm.LoadAudioFileAsync(wav));
        Dispatcher.UIThread.RunJobs();

        var waveform = window.FindControl<WaveformControl>("WaveformView")!;
        Assert.True(waveform.IsEffectivelyVisible);
        Assert.True(waveform.Bounds.Width > 100);
        Assert.NotEmpty(waveform.Peaks!);

        var tabs = window.FindControl<TabControl>("RackTabs")!;
        Assert.True(tabs.IsEffectivelyVisible);
        Assert.Equal(5, tabs.ItemCount);
        vm.SelectedRackTabIndex = 3;
        Assert.Equal(3, tabs.SelectedIndex);
        tabs.SelectedIndex = 4;
        Assert.Equal(4, vm.SelectedRackTabIndex);
        // Texts come from the locale files, not the bare keys.
        Assert.DoesNotContain("Ui.", window.Title);
        window.Close();
    }

    [AvaloniaFact]
    public async Task UiAudit_SavesItsScreenshotsAndReport()
    {
        using var vm = AppCompositionRoot.CreateMainWindowViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        var dir = TestEnvironment.NewFolder();

        await UiAuditRunner.RunAsync(window, vm, dir);

        Assert.Equal(8, Directory.GetFiles(dir, "*.png").Length);
        Assert.Contains("Guided Tour Tooltip Card", File.ReadAllText(Path.Combine(dir, "ui_audit.txt")));
        window.Close();
    }
}
