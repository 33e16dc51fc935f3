/*
 * Jobs of the main window's side panels, driven through the view model the composition root
 * builds: the album queue, the stems engine-mode gate, the guided tour and the Pro modal's key
 * activation.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using QuaneVo.App.Composition;
using QuaneVo.App.Views;
using QuaneVo.Core.Ai;
using QuaneVo.Core.Projects;

namespace QuaneVo.Tests;

/// <summary>
/// Each test builds its own view model from the composition root and disposes it through using. The
/// stems and tour tests read back the default preferences store, which is the one the view model
/// writes to.
/// </summary>
public sealed class AppPanelsTests
{
    [AvaloniaFact]
    public void Album_rows_move_get_isrcs_and_clear()
    {
        using var vm = AppCompositionRoot.CreateMainWindowViewModel();
        // Shown in the window, so the queue's list view takes part in the selection as for a user.
        var window = new MainWindow { DataContext = vm };
        window.Show();
        vm.ShowAlbumBatchViewCommand.Execute(null);
        // Three 0.2-second sine WAVs in a fresh folder give the queue three distinct paths in a
        // known order: a, b, c.
        var dir = TestEnvironment.NewFolder();
        var files = new[] { "a.wav", "b.wav", "c.wav" }
            .Select(n => TestEnvironment.WriteSineWav(Path.Combine(dir, n), seconds: 0.2))
            .ToArray();

        vm.Album.AddAudioFiles(files);
        // RunJobs runs any dispatcher work the add queued, so the rows are in Tracks before they
        // are counted.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(3, vm.Album.Tracks.Count);

        vm.Album.SelectedTrack = vm.Album.Tracks[2];
        // Moving the third row up once swaps it with the second, giving a, c, b. The TrackNumbers
        // 1, 2, 3 asserted next show that numbers follow position, not the file.
        vm.Album.MoveSelectedUpCommand.Execute(null);
        Assert.Equal(files[2], vm.Album.Tracks[1].FilePath);
        Assert.Equal(new[] { 1, 2, 3 }, vm.Album.Tracks.Select(t => t.TrackNumber));
        // The moved row stays selected, so a second press brings c to the top.
        vm.Album.MoveSelectedUpCommand.Execute(null);
        Assert.Equal(files[2], vm.Album.Tracks[0].FilePath);

        // Every generated ISRC must be 12 characters long, and the three must differ from each
        // other.
        vm.Album.AutoAssignIsrcCommand.Execute(null);
        var isrcs = vm.Album.Tracks.Select(t => t.Isrc).ToList();
        Assert.All(isrcs, i => Assert.Equal(12, i.Length));
        Assert.Equal(3, isrcs.Distinct().Count());

        // Clearing the queue also turns off the export flag, since there is nothing left to
        // export.
        vm.Album.ClearQueueCommand.Execute(null);
        Assert.Empty(vm.Album.Tracks);
        Assert.False(vm.Album.CanExportAlbum);
        window.Close();
    }

    [AvaloniaFact]
    public void Stems_panel_refuses_a_neural_engine_mode_without_pro()
    {
        using var vm = AppCompositionRoot.CreateMainWindowViewModel();

        // In evaluation, asking for a neural mode is reverted to AnalyticRealtime and opens the
        // Pro modal. RunJobs lets any posted work run before the checks, and the saved preference
        // must not take the refused mode.
        vm.Stems.SelectedEngineMode = StemEngineMode.NeuralFast;
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(StemEngineMode.AnalyticRealtime, vm.Stems.SelectedEngineMode);
        Assert.True(vm.Licensing.IsProModalOpen);
        Assert.NotEqual("NeuralFast", new UserPreferencesStore().Load().PreferredStemEngineMode);
    }

    [AvaloniaFact]
    public void Guided_tour_steps_and_is_remembered_as_finished()
    {
        using var vm = AppCompositionRoot.CreateMainWindowViewModel();
        var tour = vm.Tour;

        // The tour id is passed as the command parameter.
        tour.StartCommand.Execute("quickstart");
        Assert.True(tour.IsActive);
        Assert.False(tour.CanGoPrevious);
        var firstTarget = tour.TargetName;

        tour.NextStepCommand.Execute(null);
        Assert.True(tour.CanGoPrevious);
        Assert.NotEqual(firstTarget, tour.TargetName);

        tour.PreviousStepCommand.Execute(null);
        Assert.Equal(firstTarget, tour.TargetName);

        // The cap of 50 steps keeps the loop finite. The assert after the loop fails if the tour
        // is still active.
        for (var i = 0; i < 50 && tour.IsActive; i++)
            tour.NextStepCommand.Execute(null);

        Assert.False(tour.IsActive);
        // Finishing a tour records its id in the saved preferences and marks its menu item
        // completed.
        Assert.Contains("quickstart", new UserPreferencesStore().Load().CompletedTours);
        Assert.True(tour.MenuItems.Single(m => m.Id == "quickstart").IsCompleted);
    }

    [AvaloniaFact]
    public void Pro_modal_refuses_an_invalid_key()
    {
        using var vm = AppCompositionRoot.CreateMainWindowViewModel();
        var licensing = vm.Licensing;

        licensing.OpenProModalCommand.Execute(null);
        licensing.LicenseKeyInput = "QV-NOT-A-REAL-KEY";
        // A key that does not verify keeps Pro locked. The modal stays open and shows error
        // feedback inside it.
        licensing.ActivateLicenseCommand.Execute(null);

        Assert.False(licensing.IsProUnlocked);
        Assert.True(licensing.IsProModalOpen);
        Assert.True(licensing.IsModalFeedbackError);
        Assert.True(licensing.HasModalFeedback);
    }
}
