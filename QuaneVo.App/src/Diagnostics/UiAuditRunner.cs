/*
 * Steps the main window through each main view, waits for it to render, saves a PNG of it and adds
 * an audit of overlapping or horizontally off-window text to a report. RunAsync changes the view
 * model's view, rack tab and tour in a fixed order and calls WaitForRenderAsync, CaptureWindow and
 * AppendOverlapAudit for each state. All sections build up in one StringBuilder, and ui_audit.txt
 * is written only after every view is visited, so nothing is written if an earlier step throws.
 * The window ends on the console view with the tour closed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using QuaneVo.App.ViewModels;
using QuaneVo.App.Views;

namespace QuaneVo.App.Diagnostics;

public static class UiAuditRunner
{
    /// <summary>
    /// Minimum width and height, in device-independent units, that two text rectangles must share
    /// before counting as an overlap.
    /// </summary>
    private const double TextOverlapTolerance = 2.5;
    /// <summary>
    /// Slack allowed past either horizontal window edge before text is reported as out of bounds.
    /// </summary>
    private const double OutOfBoundsTolerance = 2.0;

    public static async Task RunAsync(MainWindow window, MainWindowViewModel vm, string outDir)
    {
        Directory.CreateDirectory(outDir);
        var report = new StringBuilder();

        // 1. Ensure Auto-Master preview data exists to show detailed console properties
        if (vm.HasAudio)
        {
            // Awaited so the mastering run finishes before any capture; without loaded audio the
            // views are captured in their empty state.
            await vm.RunAutoMasterCommand.ExecuteAsync(null);
        }
        await WaitForRenderAsync();

        // 2. Audit and capture Console tabs
        vm.ShowConsoleViewCommand.Execute(null);
        // Reset to the first tab so the first capture does not depend on the tab left selected
        // before the run.
        vm.SelectedRackTabIndex = 0;
        await WaitForRenderAsync();
        CaptureWindow(window, Path.Combine(outDir, "01_console_tab1.png"));
        AppendOverlapAudit(window, "Console Tab 1 (Entrée & EQ)", report);

        // Indices 1 to 4 cover the remaining rack tabs, five in all with index 0.
        for (int tabIdx = 1; tabIdx < 5; tabIdx++)
        {
            vm.SelectedRackTabIndex = tabIdx;
            await WaitForRenderAsync();
            // The literal "0" prefix yields 02 to 05 here and 06 onward further down, so the
            // screenshots sort in visiting order.
            CaptureWindow(window, Path.Combine(outDir, $"0{tabIdx + 1}_console_tab{tabIdx + 1}.png"));
            AppendOverlapAudit(window, $"Console Tab {tabIdx + 1}", report);
        }

        // 3. Audit and capture Split Compare view
        vm.SelectedRackTabIndex = 0;
        vm.ShowSplitCompareViewCommand.Execute(null);
        await WaitForRenderAsync();
        CaptureWindow(window, Path.Combine(outDir, "06_split_compare.png"));
        AppendOverlapAudit(window, "Split Avant / Après", report);

        // 4. Audit and capture Album/EP Batch overlay
        vm.ShowAlbumBatchViewCommand.Execute(null);
        await WaitForRenderAsync();
        CaptureWindow(window, Path.Combine(outDir, "07_album_batch.png"));
        AppendOverlapAudit(window, "Album / EP Batch Mastering", report);

        // 5. Audit and capture Guided Tour overlay
        vm.ShowConsoleViewCommand.Execute(null);
        // Start followed by NextStep leaves the tour past its first step, and UpdateTourSpotlight
        // is called directly so the card is placed before rendering is awaited.
        vm.Tour.Start("quickstart");
        vm.Tour.NextStep();
        window.UpdateTourSpotlight();
        await WaitForRenderAsync();
        CaptureWindow(window, Path.Combine(outDir, "08_guided_tour.png"));
        // If no control with this name exists, the screenshot is still saved but the report gets
        // no tour section.
        var tourCard = window.FindControl<Control>("TourTooltipCard");
        if (tourCard != null)
        {
            // Scoped to the card so only its own text is checked, while bounds are still measured
            // against the whole window.
            AppendOverlapAudit(window, "Guided Tour Tooltip Card", report, tourCard);
        }
        vm.Tour.Close();

        await File.WriteAllTextAsync(Path.Combine(outDir, "ui_audit.txt"), report.ToString());
    }

    /// <summary>
    /// The first delay lets layout and bindings settle. Awaiting an empty callback at Render
    /// priority lets higher-priority queued dispatcher work run first, and the last delay gives the
    /// frame time to finish.
    /// </summary>
    private static async Task WaitForRenderAsync()
    {
        await Task.Delay(240);
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);
        await Task.Delay(110);
    }

    private static void CaptureWindow(Window window, string filePath)
    {
        // Sizes are rounded and at least 1 pixel, since a zero-sized bitmap is invalid. 96 DPI
        // maps one pixel to one logical unit, so the image matches window.Bounds regardless of
        // screen scaling.
        using var bitmap = new RenderTargetBitmap(
            new PixelSize(Math.Max(1, (int)Math.Round(window.Bounds.Width)), Math.Max(1, (int)Math.Round(window.Bounds.Height))),
            new Vector(96, 96));
        bitmap.Render(window);
        bitmap.Save(filePath);
    }

    private static void AppendOverlapAudit(Window window, string viewName, StringBuilder sb, Control? scopeRoot = null)
    {
        var rootRect = new Rect(0, 0, window.Bounds.Width, window.Bounds.Height);

        // Only visible TextBlocks with non-blank text and a size above 1x1 are kept, each paired
        // with its rectangle in window coordinates.
        var textBlocks = (scopeRoot ?? window).GetVisualDescendants()
            .OfType<TextBlock>()
            .Where(tb => tb.IsEffectivelyVisible && !string.IsNullOrWhiteSpace(tb.Text) && tb.Bounds.Width > 1 && tb.Bounds.Height > 1)
            .Select(tb =>
            {
                var pos = tb.TranslatePoint(new Point(0, 0), window);
                // A control that cannot be mapped to the window gets an empty rectangle, which the
                // size filter below then drops.
                if (!pos.HasValue) return (Tb: tb, Rect: default(Rect));
                var absRect = new Rect(pos.Value, tb.Bounds.Size);

                // Clip absRect by all ClipToBounds ancestors up to window
                foreach (var ancestor in tb.GetVisualAncestors())
                {
                    // Clipping stops below the window itself, so text spilling past the window
                    // edge keeps its full extent and can be reported as out of bounds.
                    if (ancestor == window) break;
                    if (ancestor.ClipToBounds && ancestor.Bounds.Width > 0 && ancestor.Bounds.Height > 0)
                    {
                        var ancPos = ancestor.TranslatePoint(new Point(0, 0), window);
                        if (ancPos.HasValue)
                        {
                            var ancRect = new Rect(ancPos.Value, ancestor.Bounds.Size);
                            // Text scrolled or clipped fully out of a clipping ancestor intersects
                            // to an empty rectangle and is excluded from both checks.
                            absRect = absRect.Intersect(ancRect);
                        }
                    }
                }

                return (Tb: tb, Rect: absRect);
            })
            .Where(x => x.Rect.Width > 1 && x.Rect.Height > 1)
            .ToList();

        var overlaps = new List<string>();

        // 1. Text-to-Text Overlaps
        for (int i = 0; i < textBlocks.Count; i++)
        {
            // Starting at i+1 checks each unordered pair exactly once; the cost grows with the
            // square of the text count.
            for (int j = i + 1; j < textBlocks.Count; j++)
            {
                var tb1 = textBlocks[i];
                var tb2 = textBlocks[j];
                var inter = tb1.Rect.Intersect(tb2.Rect);
                // Example: rectangles sharing a 3x10 area are reported, while a 2x20 strip is not,
                // because its width is under the tolerance.
                if (inter.Width > TextOverlapTolerance && inter.Height > TextOverlapTolerance)
                {
                    overlaps.Add($"  OVERLAP: '{tb1.Tb.Text}' ({tb1.Rect.X:0},{tb1.Rect.Y:0} {tb1.Rect.Width:0}x{tb1.Rect.Height:0}) <-> '{tb2.Tb.Text}' ({tb2.Rect.X:0},{tb2.Rect.Y:0} {tb2.Rect.Width:0}x{tb2.Rect.Height:0})");
                }
            }
        }

        // 2. Horizontal Out-of-Bounds
        var outOfBounds = textBlocks
            .Where(x => x.Rect.Right > rootRect.Right + OutOfBoundsTolerance || x.Rect.Left < -OutOfBoundsTolerance)
            .Select(x => $"  OUT_OF_BOUNDS: '{x.Tb.Text}' right={x.Rect.Right:0} (window={rootRect.Right:0})")
            .ToList();

        // The section header always prints, even with zero findings, so every visited view appears
        // in the report.
        sb.AppendLine(CultureInfo.InvariantCulture, $"=== {viewName} (window {rootRect.Width:0}x{rootRect.Height:0}, visible texts={textBlocks.Count}) ===");
        sb.AppendLine(CultureInfo.InvariantCulture, $"  Text Overlaps: {overlaps.Count}");
        foreach (var o in overlaps) sb.AppendLine(o);
        sb.AppendLine(CultureInfo.InvariantCulture, $"  Horizontal Out-of-Bounds: {outOfBounds.Count}");
        foreach (var oob in outOfBounds) sb.AppendLine(oob);
        sb.AppendLine();
    }
}
