/*
 * Draws analyser spectra and an equalizer response on a log-frequency plot, and turns pointer
 * input into band edit requests. Data arrives through styled properties, each of which triggers a
 * repaint. Render and the hit test map values into the padded plot rectangle through the same
 * FreqToNorm, SpectrumDbToNorm and EqDbToNorm functions, so handles are clicked where they are
 * drawn. The pointer handlers share the drag and hover indices and raise events instead of
 * changing bands. The owner must apply those changes and push updated EqBands and EqCurve back
 * before the display follows. Handles and all pointer input work only while Interactive is true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using QuaneVo.App.ViewModels;
using QuaneVo.Core.Models;

namespace QuaneVo.App.Controls;

public sealed class SpectrumEqControl : Control
{
    /// <summary>
    /// Shared x values for the before, after and reference spectra; each of those is drawn only up
    /// to the shorter of this list and itself. The EQ curve carries its own frequency list.
    /// </summary>
    public static readonly StyledProperty<IReadOnlyList<float>?> FreqsHzProperty =
        AvaloniaProperty.Register<SpectrumEqControl, IReadOnlyList<float>?>(nameof(FreqsHz));

    public static readonly StyledProperty<IReadOnlyList<float>?> BeforeSpectrumDbProperty =
        AvaloniaProperty.Register<SpectrumEqControl, IReadOnlyList<float>?>(nameof(BeforeSpectrumDb));

    public static readonly StyledProperty<IReadOnlyList<float>?> AfterSpectrumDbProperty =
        AvaloniaProperty.Register<SpectrumEqControl, IReadOnlyList<float>?>(nameof(AfterSpectrumDb));

    public static readonly StyledProperty<IReadOnlyList<float>?> ReferenceSpectrumDbProperty =
        AvaloniaProperty.Register<SpectrumEqControl, IReadOnlyList<float>?>(nameof(ReferenceSpectrumDb));

    public static readonly StyledProperty<EqCurveResponse?> EqCurveProperty =
        AvaloniaProperty.Register<SpectrumEqControl, EqCurveResponse?>(nameof(EqCurve));

    public static readonly StyledProperty<IReadOnlyList<EqBandViewModel>?> EqBandsProperty =
        AvaloniaProperty.Register<SpectrumEqControl, IReadOnlyList<EqBandViewModel>?>(nameof(EqBands));

    /// <summary>
    /// Compared by reference against EqBands entries to draw the selection halo. The control never
    /// sets it; a press on a handle raises BandSelected instead.
    /// </summary>
    public static readonly StyledProperty<EqBandViewModel?> SelectedBandProperty =
        AvaloniaProperty.Register<SpectrumEqControl, EqBandViewModel?>(nameof(SelectedBand));

    public static readonly StyledProperty<bool> InteractiveProperty =
        AvaloniaProperty.Register<SpectrumEqControl, bool>(nameof(Interactive));

    /// <summary>
    /// Pixel margins around the plot: the left and right margins hold the two dB scales, and the
    /// bottom margin holds the frequency labels. PadT doubles as the minimum plot size in
    /// GetPlotRect and Render.
    /// </summary>
    private const double PadL = 34, PadR = 34, PadT = 10, PadB = 20;
    /// <summary>
    /// These bound the x axis: a frequency's x is where its natural log falls between MinLog and
    /// MaxLog.
    /// </summary>
    private const double MinLog = 2.995732273553991; // ln(20)
    private const double MaxLog = 9.903487552536127; // ln(20000)

    /// <summary>
    /// Index into EqBands of the band being dragged, or -1. It is set by a press on a handle and
    /// cleared on release or lost capture; while it is set, move and wheel events target this band.
    /// </summary>
    private int _dragBandIndex = -1;

    /// <summary>
    /// Handle under the pointer, or -1; it is updated only while no drag is active and is drawn
    /// enlarged.
    /// </summary>
    private int _hoverBandIndex = -1;

    static SpectrumEqControl()
    {
        // Repaint on any influential change.
        AffectsRender<SpectrumEqControl>(
            FreqsHzProperty,
            BeforeSpectrumDbProperty,
            AfterSpectrumDbProperty,
            ReferenceSpectrumDbProperty,
            EqCurveProperty,
            EqBandsProperty,
            SelectedBandProperty,
            InteractiveProperty);
    }

    public IReadOnlyList<float>? FreqsHz
    {
        get => GetValue(FreqsHzProperty);
        set => SetValue(FreqsHzProperty, value);
    }

    public IReadOnlyList<float>? BeforeSpectrumDb
    {
        get => GetValue(BeforeSpectrumDbProperty);
        set => SetValue(BeforeSpectrumDbProperty, value);
    }

    public IReadOnlyList<float>? AfterSpectrumDb
    {
        get => GetValue(AfterSpectrumDbProperty);
        set => SetValue(AfterSpectrumDbProperty, value);
    }

    public IReadOnlyList<float>? ReferenceSpectrumDb
    {
        get => GetValue(ReferenceSpectrumDbProperty);
        set => SetValue(ReferenceSpectrumDbProperty, value);
    }

    public EqCurveResponse? EqCurve
    {
        get => GetValue(EqCurveProperty);
        set => SetValue(EqCurveProperty, value);
    }

    public IReadOnlyList<EqBandViewModel>? EqBands
    {
        get => GetValue(EqBandsProperty);
        set => SetValue(EqBandsProperty, value);
    }

    public EqBandViewModel? SelectedBand
    {
        get => GetValue(SelectedBandProperty);
        set => SetValue(SelectedBandProperty, value);
    }

    public bool Interactive
    {
        get => GetValue(InteractiveProperty);
        set => SetValue(InteractiveProperty, value);
    }

    public event EventHandler<int>? BandSelected;

    /// <summary>
    /// Frequency is in whole Hz; gain is clamped to ±12 dB and rounded to 0.1 dB.
    /// </summary>
    public event EventHandler<(int index, double freq, double gainDb)>? BandMoved;

    /// <summary>
    /// deltaQ is always +0.25 or -0.25 per wheel event, whatever the wheel magnitude.
    /// </summary>
    public event EventHandler<(int index, double deltaQ)>? BandQAdjusted;

    /// <summary>
    /// Raised on a double-click inside the plot, with the gain already clamped to ±12 dB.
    /// </summary>
    public event EventHandler<(double freq, double gainDb)>? BandAddRequested;

    /// <summary>
    /// Time of the last press on empty space. MinValue means no first click is pending, because any
    /// real time minus MinValue is far over the 360 ms window.
    /// </summary>
    private DateTime _lastEmptyClickUtc = DateTime.MinValue;

    /// <summary>
    /// 20000 is the axis maximum, so its line and label sit on the right plot edge.
    /// </summary>
    private static readonly double[] GridFreqs = { 30, 50, 100, 200, 500, 1000, 2000, 5000, 10000, 20000 };

    /// <summary>
    /// The EQ axis spans ±15 dB, so the ±12 rows leave a margin above and below.
    /// </summary>
    private static readonly double[] EqGridDb = { 12,  6, 0, -6, -12 };

    private Rect GetPlotRect()
    {
        // Width and height are floored at PadT so small bounds never give a negative size; for
        // example, a width of 300 gives 300 - 68 = 232.
        return new Rect(
            PadL,
            PadT,
            Math.Max(PadT, Bounds.Width - PadL - PadR),
            Math.Max(PadT, Bounds.Height - PadT - PadB));
    }

    /// <summary>Index of the nearest visible EQ handle within hit range, or -1.</summary>
    private int HitTestBand(Point pt)
    {
        var bands = EqBands;
        if (!Interactive || bands is null || bands.Count == 0)
            return -1;

        var plot = GetPlotRect();
        var best = -1;
        // The 16 px hit radius is kept squared so distances can be compared without a square root.
        var bestD = 16.0 * 16.0;
        for (var i = 0; i < bands.Count; i++)
        {
            var band = bands[i];
            var cx = plot.X + FreqToNorm(band.FreqHz) * plot.Width;
            // Handle sits at the band gain, except shelves sit on the 0 dB row.
            var cy = plot.Y + EqDbToNorm(BandDisplayGain(band)) * plot.Height;
            var dx = pt.X - cx;
            var dy = pt.Y - cy;
            var d = dx * dx + dy * dy;
            // With <=, a tie goes to the later band, which is also the one drawn on top.
            if (d <= bestD)
            {
                bestD = d;
                best = i;
            }
        }
        return best;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Only left-button presses start a drag or count toward a double-click.
        if (!Interactive || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;

        var pt = e.GetPosition(this);
        var hit = HitTestBand(pt);
        // A handle hit takes priority and leaves the double-click timer untouched.
        if (hit >= 0)
        {
            _dragBandIndex = hit;
            BandSelected?.Invoke(this, hit);
            // Capture keeps move events arriving after the pointer leaves the control, so a drag
            // can be pinned at the plot edges.
            e.Pointer.Capture(this);
            InvalidateVisual();
            return;
        }

        // Double-click (two presses within 360 ms on empty space) adds a band.
        var now = DateTime.UtcNow;
        if ((now - _lastEmptyClickUtc).TotalMilliseconds <= 360)
        {
            // The timer is reset so a third quick press starts a new pair instead of adding a
            // second band.
            _lastEmptyClickUtc = DateTime.MinValue;
            var plot = GetPlotRect();
            // A second press in the margins still consumes the pair but adds nothing.
            if (plot.Contains(pt))
            {
                // A press at the horizontal centre gives norm 0.5, so exp((MinLog + MaxLog) / 2) ≈
                // 632 Hz. A press a quarter of the way down gives 0.75 × 30 - 15 = 7.5 dB.
                var freq = NormToFreq((pt.X - plot.X) / plot.Width);
                var gain = NormToEqDb((pt.Y - plot.Y) / plot.Height);
                BandAddRequested?.Invoke(this, (freq, Math.Clamp(gain, -12, 12)));
            }
        }
        else
        {
            _lastEmptyClickUtc = now;
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (!Interactive)
            return;

        var pt = e.GetPosition(this);
        if (_dragBandIndex >= 0)
        {
            // Convert pixel position to normalized plot coordinates.
            var plot = GetPlotRect();
            // Clamping pins a pointer dragged past the plot to 20 Hz–20 kHz and to the vertical
            // edges.
            var normX = Math.Clamp((pt.X - plot.X) / plot.Width, 0.0, 1.0);
            var normY = Math.Clamp((pt.Y - plot.Y) / plot.Height, 0.0, 1.0);
            var freq = NormToFreq(normX);
            // The plot reaches ±15 dB but drags stop at ±12. For example, normY 0.05 maps to 13.5
            // dB and is clamped to 12.
            var gain = Math.Clamp(NormToEqDb(normY), -12.0, 12.0);
            // The event fires on every move. The handle moves only after the owner updates
            // EqBands, which in turn triggers a repaint.
            BandMoved?.Invoke(this, (_dragBandIndex, freq, Math.Round(gain, 1)));
            InvalidateVisual();
        }
        else
        {
            // Track hovered handle so it can be drawn enlarged.
            var hit = HitTestBand(pt);
            // Repaint only when the hovered handle changes, not on every move.
            if (hit != _hoverBandIndex)
            {
                _hoverBandIndex = hit;
                InvalidateVisual();
            }
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // The hover index is not recomputed here; the next move event updates it.
        if (_dragBandIndex >= 0)
        {
            _dragBandIndex = -1;
            e.Pointer.Capture(null);
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Ends a drag that stops without a release event, so later moves are not read as drag steps.
    /// </summary>
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        if (_dragBandIndex >= 0)
        {
            _dragBandIndex = -1;
            InvalidateVisual();
        }
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        if (_hoverBandIndex >= 0)
        {
            _hoverBandIndex = -1;
            InvalidateVisual();
        }
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        // Horizontal-only scrolling has no Y delta and is ignored.
        if (!Interactive || Math.Abs(e.Delta.Y) < 1e-6)
            return;

        // Scroll over a handle adjusts its Q; drag-in-progress also targets
        // the dragged band so the wheel works while holding the mouse down.
        var target = _dragBandIndex >= 0 ? _dragBandIndex : HitTestBand(e.GetPosition(this));
        if (target < 0)
            return;

        BandQAdjusted?.Invoke(this, (target, e.Delta.Y > 0 ? 0.25 : -0.25));
        // The event is marked handled only when a band was targeted, so wheel input over empty
        // space still reaches parent controls.
        e.Handled = true;
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        var width = Bounds.Width;
        var height = Bounds.Height;
        // Below 40 px nothing is drawn, not even the background.
        if (width < 40 || height < 40)
            return;

        var plot = GetPlotRect();
        var plotW = plot.Width;
        var plotH = plot.Height;
        // The plot size can bottom out at the PadT floor set by GetPlotRect; at that size the plot
        // is skipped.
        if (plotW <= PadT || plotH <= PadT)
            return;

        // Background.
        context.DrawRectangle(
            new SolidColorBrush(Color.Parse("#0B0F17")),
            new Pen(new SolidColorBrush(Color.Parse("#232C3D")), 1),
            new Rect(0, 0, width, height),
            6,
            6);

        // Grid lines (frequency).
        var gridPen = new Pen(new SolidColorBrush(Color.Parse("#1A2233")), 1);
        var axisPen = new Pen(new SolidColorBrush(Color.Parse("#334155")), 1);
        var gridBrush = new SolidColorBrush(Color.Parse("#64748B"));
        var typeface = new Typeface("Inter");
        // Layers are drawn back to front: background, grid, spectra, reference, EQ curves, then
        // handles.
        foreach (var freq in GridFreqs)
        {
            var x = PadL + FreqToNorm(freq) * plotW;
            context.DrawLine(gridPen, new Point(x, PadT), new Point(x, PadT + plotH));
            // Values of 1000 and above get a k suffix, so 10000 shows as "10k" and 30 as "30".
            var label = freq >= 1000 ? $"{freq / 1000:0}k" : $"{freq:0}";
            var ft = new FormattedText(label, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 9.5, gridBrush);
            context.DrawText(ft, new Point(x - ft.Width * 0.5, PadT + plotH + 3));
        }

        // Grid lines (EQ dB).
        foreach (var db in EqGridDb)
        {
            var y = PadT + EqDbToNorm(db) * plotH;
            // The 0 dB row uses the brighter axis pen.
            context.DrawLine(Math.Abs(db) < 0.01 ? axisPen : gridPen, new Point(PadL, y), new Point(PadL + plotW, y));
            var label = db > 0 ? $"+{db:0}" : $"{db:0}";
            var ft = new FormattedText(label, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 9.5, gridBrush);
            context.DrawText(ft, new Point(PadL - ft.Width - 5, y - ft.Height * 0.5));
        }

        // Right-side spectrum dB references.
        var specDbBrush = new SolidColorBrush(Color.Parse("#475569"));
        // These labels use the spectrum scale, which covers 0 to -78 dB over the same height as
        // the ±15 dB EQ scale; -24 dB, for example, lands 24/78 ≈ 0.31 of the way down.
        foreach (var specDb in new double[]{ 0, -24, -48, -72 })
        {
            var y = PadT + SpectrumDbToNorm(specDb) * plotH;
            var ft = new FormattedText($"{specDb:0}", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 9, specDbBrush);
            context.DrawText(ft, new Point(PadL + plotW + 5, y - ft.Height * 0.5));
        }

        // Before spectrum fill.
        DrawSpectrumArea(
            context,
            FreqsHz,
            BeforeSpectrumDb,
            PadL,
            PadT,
            plotW,
            plotH,
            Color.FromArgb(50, 148, 163, 184),
            Color.FromArgb(120, 148, 163, 184));

        // After spectrum fill (brighter).
        DrawSpectrumArea(
            context,
            FreqsHz,
            AfterSpectrumDb,
            PadL,
            PadT,
            plotW,
            plotH,
            Color.FromArgb(62, 56, 189, 248),
            Color.FromArgb(175, 56, 189, 248));

        // Reference match curve (dashed path).
        var refDb = ReferenceSpectrumDb;
        // At least two points are required. The reference is drawn as an open dashed line with no
        // fill.
        if (FreqsHz is not null && refDb is not null && FreqsHz.Count > 1 && refDb.Count > 1)
        {
            var pts = Math.Min(FreqsHz.Count, refDb.Count);
            var g = new StreamGeometry();
            using (var ctxR = g.Open())
            {
                ctxR.BeginFigure(new Point(PadL + FreqToNorm(FreqsHz[0]) * plotW, PadT + SpectrumDbToNorm(refDb[0]) * plotH), false);
                for (var i = 1; i < pts; i++)
                {
                    var nx = PadL + FreqToNorm(FreqsHz[i]) * plotW;
                    var ny = PadT + SpectrumDbToNorm(refDb[i]) * plotH;
                    ctxR.LineTo(new Point(nx, ny), true);
                }
                ctxR.EndFigure(false);
            }

            var refPen = new Pen(
                new SolidColorBrush(Color.Parse("#E879F9")),
                1.6,
                new DashStyle(new[] { 5.0, 3.0 }, 0));
            context.DrawGeometry(null, refPen, g);
        }

        // EQ curves: side and mid outlines first, combined curve drawn last.
        var curve = EqCurve;
        // Side and mid are drawn before stereo so the stereo curve lands on top.
        if (curve is not null && curve.FreqsHz.Count > 1)
        {
            // Light outlines so the combined curve remains identifiable.
            DrawEqPolyline(
                context,
                curve.FreqsHz,
                curve.SideDb,
                PadL,
                PadT,
                plotW,
                plotH,
                new Pen(new SolidColorBrush(Color.FromArgb(170, 245, 158, 11)), 1.3));
            DrawEqPolyline(
                context,
                curve.FreqsHz,
                curve.MidDb,
                PadL,
                PadT,
                plotW,
                plotH,
                new Pen(new SolidColorBrush(Color.FromArgb(180, 167, 139, 250)), 1.5));

            // Prominent combined gain curve.
            DrawEqPolyline(
                context,
                curve.FreqsHz,
                curve.StereoDb,
                PadL,
                PadT,
                plotW,
                plotH,
                new Pen(new SolidColorBrush(Color.Parse("#38BDF8")), 2.2));
        }

        // EQ band handles + dyn glyphs.
        var bandsLocal = EqBands;
        // Handles are hidden when the control is not interactive, which matches HitTestBand
        // returning -1.
        if (Interactive && bandsLocal is not null)
        {
            var boldLabel = new Typeface("Inter", FontStyle.Normal, FontWeight.Bold);
            for (var i = 0; i < bandsLocal.Count; i++)
            {
                var band = bandsLocal[i];
                var cx = PadL + FreqToNorm(band.FreqHz) * plotW;
                var cy = PadT + EqDbToNorm(BandDisplayGain(band)) * plotH;
                var pcenter = new Point(cx, cy);
                var dotColor = GetChannelColor(band.ChannelMode);
                // A band counts as active while selected or while being dragged.
                var isActive = ReferenceEquals(band, SelectedBand) || i == _dragBandIndex;
                var isHov = i == _hoverBandIndex;

                // Dynamic EQ indicator: vertical line from the handle to the
                // gain reached at the band's full dynamic range.
                if (band.Enabled && band.DynamicEnabled && Math.Abs(band.DynamicRangeDb) > 0.05)
                {
                    // The line runs from the displayed gain, which is 0 dB for shelves, by the
                    // dynamic range and is clamped to the ±15 dB axis. For example, a peak at +3
                    // dB with a range of -6 reaches -3 dB.
                    var limitDb = Math.Clamp(BandDisplayGain(band) + band.DynamicRangeDb, -15, 15);
                    var cyLimit = PadT + EqDbToNorm(limitDb) * plotH;
                    var dynPen = new Pen(
                        new SolidColorBrush(Color.FromArgb(200, 16, 185, 129)),
                        2.2);
                    context.DrawLine(dynPen, pcenter, new Point(cx, cyLimit));
                    context.DrawEllipse(null, new Pen(new SolidColorBrush(Color.Parse("#10B981")), 1.3), pcenter, 11, 11);
                }

                if (isActive)
                {
                    // Selection halo.
                    context.DrawEllipse(
                        new SolidColorBrush(Color.FromArgb(55, dotColor.R, dotColor.G, dotColor.B)),
                        new Pen(new SolidColorBrush(dotColor), 1.4),
                        pcenter,
                        13,
                        13);
                }

                var radius = isActive || isHov ? 8.5 : 7.0;
                var fill = band.Enabled ? new SolidColorBrush(dotColor) : new SolidColorBrush(Color.FromArgb(90, 30, 41, 59));
                var stroke = new Pen(new SolidColorBrush(isActive ? Color.Parse("#FFFFFF") : dotColor), isActive ? 1.8 : 1.2);
                context.DrawEllipse(fill, stroke, pcenter, radius, radius);
                // Handles are labelled from 1 but events carry 0-based indices.
                var idx = i + 1;
                var idxFt = new FormattedText(
                    idx.ToString(CultureInfo.InvariantCulture),
                    CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    boldLabel,
                    9,
                    new SolidColorBrush(band.Enabled ? Color.Parse("#071019") : Color.Parse("#94A3B8")));
                context.DrawText(idxFt, new Point(cx - idxFt.Width * 0.5, cy - idxFt.Height * 0.5));
            }
        }
    }

    /// <summary>The position a band's handle is drawn at: shelves sit on the
    /// 0 dB line.</summary>
    private static double BandDisplayGain(EqBandViewModel b)
    {
        // For shelves the handle row ignores GainDb. A vertical drag on a shelf still reports a
        // gain from the pointer, but the handle stays on the 0 dB row.
        return b.FilterType
            is EqFilterType.LowShelf or EqFilterType.HighShelf or EqFilterType.TiltShelf
            ? 0.0
            : b.GainDb;
    }

    /// <summary>
    /// Any mode not listed, including stereo, falls back to the colour of the combined curve.
    /// </summary>
    private static Color GetChannelColor(ChannelMode mode) => mode switch
    {
        ChannelMode.Left    => Color.Parse("#A78BFA"),
        ChannelMode.Right   => Color.Parse("#F59E0B"),
        ChannelMode.Mid     => Color.Parse("#10B981"),
        ChannelMode.Side    => Color.Parse("#F43F5E"),
        _                   => Color.Parse("#38BDF8"),
    };

    /// <summary>Fills the gap between the spectrum curve and the bottom axis so
    /// the analyzer reads as a filled area rather than disconnected lines,
    /// with a solid outline on top.</summary>
    private static void DrawSpectrumArea(DrawingContext ctx, IReadOnlyList<float>? freqs, IReadOnlyList<float>? dbValues, double padL, double padT, double plotW, double plotH, Color fillColor, Color strokeColor)
    {
        // Both lists need at least two points; only the shorter length is drawn.
        if (freqs is null || dbValues is null || freqs.Count < 2 || dbValues.Count < 2)
            return;

        var pts = Math.Min(freqs.Count, dbValues.Count);
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            // The figure starts on the plot's bottom edge below the first point, climbs to the
            // curve, follows it, drops back to the bottom, and closes so the fill sits under the
            // curve.
            var axisY = padT + plotH;
            var startX = padL + FreqToNorm(freqs[0]) * plotW;
            var startY = padT + SpectrumDbToNorm(dbValues[0]) * plotH;
            c.BeginFigure(new Point(startX, axisY), isFilled: true);
            c.LineTo(new Point(startX, startY), isStroked: true);

            for (var i = 1; i < pts; i++)
            {
                var nx = padL + FreqToNorm(freqs[i]) * plotW;
                var ny = padT + SpectrumDbToNorm(dbValues[i]) * plotH;
                c.LineTo(new Point(nx, ny), true);
            }

            var lastX = padL + FreqToNorm(freqs[pts - 1]) * plotW;
            c.LineTo(new Point(lastX, axisY), isStroked: true);
            c.EndFigure(isClosed: true);
        }

        ctx.DrawGeometry(
            new SolidColorBrush(fillColor),
            new Pen(new SolidColorBrush(strokeColor), 1),
            g);
    }

    private static void DrawEqPolyline(DrawingContext ctx, IReadOnlyList<float> freqs, IReadOnlyList<float> dbValues, double padL, double padT, double plotW, double plotH, Pen pen)
    {
        // Unlike DrawSpectrumArea, this does not check for null; Render passes the curve's lists
        // after checking only the curve itself.
        var pts = Math.Min(freqs.Count, dbValues.Count);
        if (pts < 2)
            return;

        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            var gx = padL + FreqToNorm(freqs[0]) * plotW;
            var gy = padT + EqDbToNorm(dbValues[0]) * plotH;
            c.BeginFigure(new Point(gx, gy), false);
            for (var i = 1; i < pts; i++)
            {
                var nx = padL + FreqToNorm(freqs[i]) * plotW;
                var ny = padT + EqDbToNorm(dbValues[i]) * plotH;
                c.LineTo(new Point(nx, ny), true);
            }
            c.EndFigure(false);
        }

        ctx.DrawGeometry(null, pen, g);
    }

    private static double FreqToNorm(double hz)
    {
        // Non-finite input is drawn at 1000 Hz and out-of-range values are pinned to the axis
        // ends. For example, 1000 Hz gives (ln 1000 - ln 20) / (ln 20000 - ln 20) ≈ 0.566.
        var safe = double.IsFinite(hz) ? Math.Clamp(hz, 20.0, 20000.0) : 1000.0;
        return (Math.Log(safe) - MinLog) / (MaxLog - MinLog);
    }

    private static double NormToFreq(double norm)
    {
        var clamped = double.IsFinite(norm) ? Math.Clamp(norm, 0.0, 1.0) : 0.5;
        // The result is rounded to whole Hz, so every frequency from a drag or double-click is an
        // integer.
        return Math.Round(Math.Exp(MinLog + clamped * (MaxLog - MinLog)));
    }

    private static double SpectrumDbToNorm(double db)
    {
        // Non-finite levels, such as negative infinity, are drawn on the bottom edge.
        if (!double.IsFinite(db))
            return 1.0;
        var hi = 0.0;
        var lo = -78.0;
        // 0 dB maps to the top and -78 dB to the bottom, with anything outside pinned; -39 dB
        // gives 0.5.
        var clamped = Math.Clamp((db - lo) / (hi - lo), 0.0, 1.0);
        return 1.0 - clamped;
    }

    private static double EqDbToNorm(double db)
    {
        if (!double.IsFinite(db))
            return 0.5;
        // +15 dB is the top (0) and -15 dB the bottom (1); for example, +6 dB gives 1 - 21/30 =
        // 0.3.
        var clamped = Math.Clamp((db + 15.0) / 30.0, 0.0, 1.0);
        return 1.0 - clamped;
    }

    private static double NormToEqDb(double norm)
    {
        var clamped = double.IsFinite(norm) ? Math.Clamp(norm, 0.0, 1.0) : 0.5;
        // This is the inverse of EqDbToNorm: norm 0.3 gives 0.7 × 30 - 15 = +6 dB.
        return (1.0 - clamped) * 30.0 - 15.0;
    }
}
