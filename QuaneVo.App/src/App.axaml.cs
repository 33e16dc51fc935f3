/*
 * The Avalonia application. Once the framework is up it builds the main window view model through
 * the composition root, shows MainWindow on it and disposes the view model when the desktop
 * lifetime exits. With --ui-audit it runs UiAuditRunner on the shown window into
 * <app data>/QuaneVo/ui-audit and then shuts down; otherwise, on first launch, it starts the
 * welcome tour. Under any other lifetime (headless tests) it opens no window.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using QuaneVo.App.Composition;
using QuaneVo.App.Diagnostics;
using QuaneVo.App.Views;
using QuaneVo.Core.Projects;

namespace QuaneVo.App;

public partial class App : Application
{
    /// <summary>Folder the --ui-audit run writes its PNGs and ui_audit.txt into.</summary>
    public static string UiAuditDirectory => Path.Combine(UserPresetStore.GetDefaultAppDataDirectory(), "ui-audit");

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var vm = AppCompositionRoot.CreateMainWindowViewModel();
            var window = new MainWindow { DataContext = vm };
            desktop.MainWindow = window;
            desktop.Exit += (_, _) => vm.Dispose();

            bool uiAudit = (desktop.Args ?? []).Any(a => string.Equals(a, "--ui-audit", StringComparison.OrdinalIgnoreCase));
            if (uiAudit)
            {
                window.Opened += async (_, _) =>
                {
                    int exitCode = 0;
                    try
                    {
                        await UiAuditRunner.RunAsync(window, vm, UiAuditDirectory);
                        Console.WriteLine(UiAuditDirectory);
                    }
                    catch (Exception ex)
                    {
                        vm.ReportUiException(ex, "ui_audit");
                        Console.Error.WriteLine(ex);
                        exitCode = 1;
                    }

                    desktop.Shutdown(exitCode);
                };
            }
            else if (vm.Tour.ShouldShowWelcomeTour)
            {
                window.Opened += (_, _) => vm.Tour.Start(null);
            }
        }

        base.OnFrameworkInitializationCompleted();
    }
}
