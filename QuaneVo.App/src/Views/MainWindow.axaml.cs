/*
 * Code-behind of the main window. It routes what bindings cannot: the file dialogs (through
 * StudioFileDialogService, starting in the last opened folder and remembering the chosen one),
 * drag and drop of audio and session files, clicks on recent files and tour menu entries, the
 * events of the waveform and spectrum controls, the split-compare curtain, and the guided-tour
 * spotlight, which is re-placed whenever the tour's target changes. Every action runs inside a
 * try/catch that hands failures to MainWindowViewModel.ReportUiException.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Layout;
using QuaneVo.App.GuidedTours;
using QuaneVo.App.Services;
using QuaneVo.App.ViewModels;
using QuaneVo.Core.Models;

namespace QuaneVo.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Code of the UI language; the enum labels of DspEnumDisplayConverter, which reads
    /// CultureInfo.CurrentUICulture, are re-converted when it changes.
    /// </summary>
    public static readonly StyledProperty<string> UiLanguageProperty =
        AvaloniaProperty.Register<MainWindow, string>(nameof(UiLanguage), string.Empty);

    private MainWindowViewModel? _vm;
    private StudioFileDialogService? _dialogs;

    public MainWindow()
    {
        InitializeComponent();

        WaveformView.SeekRequested += OnWaveformSeekRequested;
        WaveformView.LoopRangeChanged += OnWaveformLoopRangeChanged;
        SplitBeforeWaveform.SeekRequested += OnWaveformSeekRequested;
        SplitBeforeWaveform.LoopRangeChanged += OnWaveformLoopRangeChanged;
        SplitAfterWaveform.SeekRequested += OnWaveformSeekRequested;
        SplitAfterWaveform.LoopRangeChanged += OnWaveformLoopRangeChanged;

        SpectrumEqView.BandSelected += (_, index) => RunUi(vm => vm.SelectEqBandByIndex(index), "eq_band_selected");
        SpectrumEqView.BandMoved += (_, e) => RunUi(vm => vm.MoveEqBand(e.index, e.freq, e.gainDb), "eq_band_moved");
        SpectrumEqView.BandQAdjusted += (_, e) => RunUi(vm => vm.AdjustEqBandQ(e.index, e.deltaQ), "eq_band_q");
        SpectrumEqView.BandAddRequested += (_, e) => RunUi(vm => vm.AddEqBandAt(e.freq, e.gainDb), "eq_band_add");

        AddHandler(DragDrop.DragOverEvent, OnDragOver);
        AddHandler(DragDrop.DropEvent, OnDrop);
        TourOverlay.SizeChanged += (_, _) => OnTourTargetChanged(this, EventArgs.Empty);
    }

    public string UiLanguage
    {
        get => GetValue(UiLanguageProperty);
        set => SetValue(UiLanguageProperty, value);
    }

    private StudioFileDialogService Dialogs => _dialogs ??= new StudioFileDialogService(StorageProvider);

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_vm is not null)
        {
            _vm.Tour.TargetChanged -= OnTourTargetChanged;
            _vm.PropertyChanged -= OnViewModelPropertyChanged;
        }

        _vm = DataContext as MainWindowViewModel;
        if (_vm is not null)
        {
            _vm.Tour.TargetChanged += OnTourTargetChanged;
            _vm.PropertyChanged += OnViewModelPropertyChanged;
            ApplyCurtain();
            ApplyUiCulture();
        }
    }

    /// <summary>
    /// Cuts the spotlight around the control whose x:Name is the tour step's TargetName and places
    /// TourTooltipCard beside it. With no such visible control the card is centred.
    /// </summary>
    public void UpdateTourSpotlight()
    {
        if (_vm is null || !_vm.Tour.IsActive)
        {
            return;
        }

        UpdateLayout();
        double shellW = TourOverlay.Bounds.Width;
        double shellH = TourOverlay.Bounds.Height;
        Rect target = default;
        var control = string.IsNullOrEmpty(_vm.Tour.TargetName) ? null : this.FindControl<Control>(_vm.Tour.TargetName);
        if (control is not null && control.IsEffectivelyVisible && control.TranslatePoint(default, TourOverlay) is { } topLeft)
        {
            target = new Rect(topLeft, control.Bounds.Size);
        }

        TourBackdrop.TargetRect = target;
        var cardSize = TourTooltipCard.DesiredSize;
        var pos = GuidedTourSpotlightLayout.ComputeCardPosition(target, shellW, shellH, TourTooltipCard.Width, cardSize.Height);
        Canvas.SetLeft(TourTooltipCard, pos.X);
        Canvas.SetTop(TourTooltipCard, pos.Y);
    }

    private void OnTourTargetChanged(object? sender, EventArgs e) =>
        // The step has just switched view or tab; the spotlight is placed once that layout is done.
        Dispatcher.UIThread.Post(() => RunUi(_ => UpdateTourSpotlight(), "tour_spotlight"), DispatcherPriority.Background);

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainWindowViewModel.SplitCurtainRatio))
        {
            ApplyCurtain();
        }
        else if (e.PropertyName == nameof(MainWindowViewModel.SelectedLanguage))
        {
            ApplyUiCulture();
        }
    }

    /// <summary>
    /// Makes the UI thread's culture follow the app language, so the enum labels (which read
    /// CultureInfo.CurrentUICulture) are shown in it too.
    /// </summary>
    private void ApplyUiCulture()
    {
        var code = _vm?.SelectedLanguage?.Code;
        if (string.IsNullOrEmpty(code))
        {
            return;
        }

        try
        {
            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(code);
        }
        catch (CultureNotFoundException)
        {
            // Without that culture the labels stay in the default language.
        }

        UiLanguage = code;
        // The headers of the unselected rack tabs keep their old width when only their text
        // changes, so each header is measured anew in the new language.
        Dispatcher.UIThread.Post(() =>
        {
            foreach (var tab in RackTabs.GetVisualDescendants().OfType<Layoutable>())
            {
                tab.InvalidateMeasure();
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>The curtain splits the before/after panes at SplitCurtainRatio of the width.</summary>
    private void ApplyCurtain()
    {
        if (_vm is null)
        {
            return;
        }

        double r = Math.Clamp(_vm.SplitCurtainRatio, 0.05, 0.95);
        SplitPanes.ColumnDefinitions[0].Width = new GridLength(r, GridUnitType.Star);
        SplitPanes.ColumnDefinitions[1].Width = new GridLength(1 - r, GridUnitType.Star);
    }

    private void OnWaveformSeekRequested(object? sender, double ratio) =>
        RunUi(vm => vm.SeekRatio(ratio), "waveform_seek");

    private void OnWaveformLoopRangeChanged(object? sender, (double start, double end) range) =>
        RunUi(vm => vm.SetLoopRange(range.start, range.end), "waveform_loop");

    private string Text(string key) => _vm?.Loc[key] ?? key;

    private async void OnOpenAudioClick(object? sender, RoutedEventArgs e) => await RunUiAsync(async vm =>
    {
        var path = await Dialogs.OpenAudioFileAsync(Text("Ui.Dialog.OpenAudio"), vm.LastOpenedFolder);
        if (path is null) return;
        vm.RememberFolder(path);
        await vm.LoadAudioFileAsync(path);
    }, "open_audio");

    private async void OnOpenReferenceClick(object? sender, RoutedEventArgs e) => await RunUiAsync(async vm =>
    {
        var path = await Dialogs.OpenAudioFileAsync(Text("Ui.Dialog.OpenReference"), vm.LastOpenedFolder);
        if (path is null) return;
        vm.RememberFolder(path);
        await vm.LoadReferenceFileAsync(path);
    }, "open_reference");

    private async void OnOpenSessionClick(object? sender, RoutedEventArgs e) => await RunUiAsync(async vm =>
    {
        var path = await Dialogs.OpenSessionFileAsync(Text("Ui.Dialog.OpenSession"), vm.LastOpenedFolder);
        if (path is null) return;
        vm.RememberFolder(path);
        await vm.LoadSessionProjectAsync(path);
    }, "open_session");

    private async void OnSaveSessionClick(object? sender, RoutedEventArgs e) => await RunUiAsync(async vm =>
    {
        var path = await Dialogs.SaveSessionFileAsync(Text("Ui.Dialog.SaveSession"), SuggestedBaseName(vm) + ".lfproj", vm.LastOpenedFolder);
        if (path is null) return;
        vm.RememberFolder(path);
        await vm.SaveSessionProjectAsync(path);
    }, "save_session");

    private async void OnExportMasterClick(object? sender, RoutedEventArgs e) => await RunUiAsync(async vm =>
    {
        var ext = vm.ExportFormat == ExportFormat.Flac ? ".flac" : ".wav";
        var path = await Dialogs.SaveMasterFileAsync(Text("Ui.Dialog.ExportMaster"), SuggestedBaseName(vm) + "_master" + ext, vm.ExportFormat, vm.LastOpenedFolder);
        if (path is null) return;
        vm.RememberFolder(path);
        await vm.ExportSingleMasterAsync(path);
    }, "export_master");

    private async void OnExportPackClick(object? sender, RoutedEventArgs e) => await RunUiAsync(async vm =>
    {
        var folder = await Dialogs.PickFolderAsync(Text("Ui.Dialog.ExportPack"), vm.LastOpenedFolder);
        if (folder is null) return;
        vm.RememberFolder(folder);
        await vm.ExportDistributionPackAsync(folder);
    }, "export_pack");

    private async void OnImportOnnxClick(object? sender, RoutedEventArgs e) => await RunUiAsync(async vm =>
    {
        var path = await Dialogs.OpenOnnxModelFileAsync(Text("Ui.Dialog.ImportOnnx"), vm.LastOpenedFolder);
        if (path is null) return;
        vm.RememberFolder(path);
        vm.ImportOnnxStemPack(path);
    }, "import_onnx");

    private async void OnAlbumAddFilesClick(object? sender, RoutedEventArgs e) => await RunUiAsync(async vm =>
    {
        var paths = await Dialogs.OpenMultipleAudioFilesAsync(Text("Ui.Dialog.AlbumAdd"), vm.LastOpenedFolder);
        if (paths.Count == 0) return;
        vm.RememberFolder(paths[0]);
        vm.Album.AddAudioFiles(paths);
    }, "album_add");

    private async void OnAlbumExportClick(object? sender, RoutedEventArgs e) => await RunUiAsync(async vm =>
    {
        var folder = await Dialogs.PickFolderAsync(Text("Ui.Dialog.AlbumExport"), vm.LastOpenedFolder);
        if (folder is null) return;
        vm.RememberFolder(folder);

        // The export may stop at the Pro gate or a busy check without running; only a run that
        // actually started counts as an album export.
        bool started = false;
        void Watch(object? s, PropertyChangedEventArgs a)
        {
            if (a.PropertyName == nameof(AlbumBatchViewModel.IsExporting) && vm.Album.IsExporting) started = true;
        }

        vm.Album.PropertyChanged += Watch;
        try
        {
            await vm.Album.ExportAlbumAsync(folder);
        }
        finally
        {
            vm.Album.PropertyChanged -= Watch;
        }

        if (started)
        {
            vm.TrackAlbumBatchExported();
        }
    }, "album_export");

    private async void OnRecentFileClick(object? sender, RoutedEventArgs e) => await RunUiAsync(async vm =>
    {
        if ((sender as Control)?.DataContext is not RecentFileItem item) return;
        if (StudioFileDialogService.IsSupportedSessionFile(item.FullPath))
            await vm.LoadSessionProjectAsync(item.FullPath);
        else
            await vm.LoadAudioFileAsync(item.FullPath);
    }, "recent_file");

    private void OnTourMenuItemClick(object? sender, RoutedEventArgs e) => RunUi(vm =>
    {
        if ((sender as Control)?.DataContext is not TourMenuItemViewModel item) return;
        ToursButton.Flyout?.Hide();
        vm.Tour.Start(item.Id);
    }, "tour_menu");

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        e.DragEffects = e.Data.Contains(DataFormats.Files) ? DragDropEffects.Copy : DragDropEffects.None;
    }

    /// <summary>
    /// In album view dropped audio files join the queue; elsewhere a session file opens the
    /// session, else the first audio file is loaded.
    /// </summary>
    private async void OnDrop(object? sender, DragEventArgs e) => await RunUiAsync(async vm =>
    {
        var paths = (e.Data.GetFiles() ?? []).Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
        var audio = paths.Where(StudioFileDialogService.IsSupportedAudioFile).ToList();
        if (vm.IsAlbumBatchMode)
        {
            if (audio.Count > 0) vm.Album.AddAudioFiles(audio);
            return;
        }

        var session = paths.FirstOrDefault(StudioFileDialogService.IsSupportedSessionFile);
        if (session is not null)
        {
            vm.RememberFolder(session);
            await vm.LoadSessionProjectAsync(session);
        }
        else if (audio.Count > 0)
        {
            vm.RememberFolder(audio[0]);
            await vm.LoadAudioFileAsync(audio[0]);
        }
    }, "drag_drop");

    private static string SuggestedBaseName(MainWindowViewModel vm) =>
        vm.HasAudio && !string.IsNullOrWhiteSpace(vm.LoadedFileName)
            ? Path.GetFileNameWithoutExtension(vm.LoadedFileName)
            : "quanevo";

    private void RunUi(Action<MainWindowViewModel> action, string boundary)
    {
        if (_vm is null) return;
        try
        {
            action(_vm);
        }
        catch (Exception ex)
        {
            _vm.ReportUiException(ex, boundary);
        }
    }

    private async Task RunUiAsync(Func<MainWindowViewModel, Task> action, string boundary)
    {
        if (_vm is null) return;
        var vm = _vm;
        try
        {
            await action(vm);
        }
        catch (Exception ex)
        {
            vm.ReportUiException(ex, boundary);
        }
    }
}
