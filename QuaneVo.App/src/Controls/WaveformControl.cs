/*
 * Draws a track as a card of min/max peak bars over a grid, with an optional chorus band, a loop
 * region and a playhead, all placed by ratios from 0 to 1 of the control's width. Every styled
 * property is registered to trigger a re-render, so a host only sets values and Render redraws
 * everything from scratch. Pointer presses are turned into ratios and reported through
 * SeekRequested and LoopRangeChanged. The control never writes its own loop or position
 * properties, so the host must feed the new values back for the markers to move.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using System.Collections.Generic;
using System.Globalization;

namespace QuaneVo.App.Controls;

public sealed class WaveformControl : Control
{
    /// <summary>
    /// Each entry is one horizontal bin: index 0 is read as the minimum sample and index 1 as the
    /// maximum, and entries shorter than two are skipped when drawing.
    /// </summary>
    public static readonly StyledProperty<IReadOnlyList<float[]>?> PeaksProperty =
        AvaloniaProperty.Register<WaveformControl, IReadOnlyList<float[]>?>(nameof(Peaks));

    public static readonly StyledProperty<double> PositionRatioProperty =
        AvaloniaProperty.Register<WaveformControl, double>(nameof(PositionRatio));

    public static readonly StyledProperty<bool> LoopEnabledProperty =
        AvaloniaProperty.Register<WaveformControl, bool>(nameof(LoopEnabled));

    public static readonly StyledProperty<double> LoopStartRatioProperty =
        AvaloniaProperty.Register<WaveformControl, double>(nameof(LoopStartRatio));

    /// <summary>
    /// Defaults to 1 so that, with the start at 0, an enabled loop spans the whole width until it
    /// is edited.
    /// </summary>
    public static readonly StyledProperty<double> LoopEndRatioProperty =
        AvaloniaProperty.Register<WaveformControl, double>(nameof(LoopEndRatio), 1d);

    public static readonly StyledProperty<string> AccentColorHexProperty =
        AvaloniaProperty.Register<WaveformControl, string>(nameof(AccentColorHex), "#38BDF8");

    public static readonly StyledProperty<double> ChorusStartRatioProperty =
        AvaloniaProperty.Register<WaveformControl, double>(nameof(ChorusStartRatio));

    /// <summary>
    /// Both chorus ratios default to 0, which keeps the band hidden, because Render only draws it
    /// when the end exceeds the start by more than 0.005.
    /// </summary>
    public static readonly StyledProperty<double> ChorusEndRatioProperty =
        AvaloniaProperty.Register<WaveformControl, double>(nameof(ChorusEndRatio));

    public static readonly StyledProperty<string> ChorusLabelProperty =
        AvaloniaProperty.Register<WaveformControl, string>(nameof(ChorusLabel), "CHORUS");

    public event EventHandler<double>? SeekRequested;
    /// <summary>
    /// Carries the proposed (start, end) pair; the loop properties stay unchanged until a handler
    /// writes them back.
    /// </summary>
    public event EventHandler<(double start, double end)>? LoopRangeChanged;

    static WaveformControl()
    {
        // Any change to these properties invalidates the visual so Render runs again; a property
        // left out of this list would change without a redraw.
        AffectsRender<WaveformControl>(PeaksProperty, PositionRatioProperty,
            LoopEnabledProperty, LoopStartRatioProperty, LoopEndRatioProperty,
            AccentColorHexProperty, ChorusStartRatioProperty, ChorusEndRatioProperty,
            ChorusLabelProperty);
    }

    public double ChorusStartRatio
    {
        get => GetValue(ChorusStartRatioProperty);
        set => SetValue(ChorusStartRatioProperty, value);
    }

    public double ChorusEndRatio
    {
        get => GetValue(ChorusEndRatioProperty);
        set => SetValue(ChorusEndRatioProperty, value);
    }

    public string ChorusLabel
    {
        get => GetValue(ChorusLabelProperty);
        set => SetValue(ChorusLabelProperty, value);
    }

    public string AccentColorHex
    {
        get => GetValue(AccentColorHexProperty);
        set => SetValue(AccentColorHexProperty, value);
    }

    public IReadOnlyList<float[]>? Peaks
    {
        get => GetValue(PeaksProperty);
        set => SetValue(PeaksProperty, value);
    }

    public double PositionRatio
    {
        get => GetValue(PositionRatioProperty);
        set => SetValue(PositionRatioProperty, value);
    }

    public bool LoopEnabled
    {
        get => GetValue(LoopEnabledProperty);
        set => SetValue(LoopEnabledProperty, value);
    }

    public double LoopStartRatio
    {
        get => GetValue(LoopStartRatioProperty);
        set => SetValue(LoopStartRatioProperty, value);
    }

    public double LoopEndRatio
    {
        get => GetValue(LoopEndRatioProperty);
        set => SetValue(LoopEndRatioProperty, value);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // A width of one pixel or less gives no usable ratio, so presses are ignored, which also
        // avoids dividing by zero.
        if (Bounds.Width <= 1)
            return;

        var position = e.GetPosition(this);
        // Example: a press at x = 100 on a 400-pixel-wide control gives ratio 0.25; presses
        // outside the bounds clamp to 0 or 1.
        var ratio = Math.Clamp(position.X / Bounds.Width, 0, 1);
        var props = e.GetCurrentPoint(this).Properties;

        // The right button is tested first, so a right-click with Ctrl held still edits the end,
        // and a press with neither left nor right button falls through every branch and does
        // nothing.
        if (props.IsRightButtonPressed)
        {
            // Right-click: constrain loop end
            var newEnd = Math.Max(ratio, LoopStartRatio + 0.02);
            // The end stays at least 0.02 past the start. Example: start 0.30 and a click at 0.25
            // give max(0.25, 0.32) = 0.32, then clamped to [0.02, 1].
            LoopRangeChanged?.Invoke(this, (LoopStartRatio, Math.Clamp(newEnd, 0.02, 1)));
            return;
        }

        if (props.IsLeftButtonPressed && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            // Ctrl+Left-click: constrain loop start
            var newStart = Math.Min(ratio, LoopEndRatio - 0.02);
            // The start stays 0.02 before the end and within [0, 0.98]. Example: end 0.50 and a
            // click at 0.90 give start 0.48.
            LoopRangeChanged?.Invoke(this, (Math.Clamp(newStart, 0, 0.98), LoopEndRatio));
            return;
        }

        if (props.IsLeftButtonPressed)
            SeekRequested?.Invoke(this, ratio);
    }

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(0, 0, Bounds.Width, Bounds.Height);
        if (bounds.Width < 2 || bounds.Height < 2) return;

        // Background card
        var cardBg = new SolidColorBrush(Color.Parse("#0B0F17"));
        var cardBorder = new Pen(new SolidColorBrush(Color.Parse("#232C3D"), 1.0), 1.0);
        // Layers are painted in order (card, grid, chorus band, loop region, bars, then playhead),
        // so each later layer covers the earlier ones.
        context.DrawRectangle(cardBg, cardBorder, bounds, 6, 6);

        // Center line + grid ticks
        var mid = bounds.Height * 0.5;
        var gridPen = new Pen(new SolidColorBrush(Color.Parse("#1A2233"), 1.0), 1.0);
        context.DrawLine(gridPen, new Point(0, mid), new Point(bounds.Width, mid));
        context.DrawLine(gridPen, new Point(0, bounds.Height * 0.25), new Point(bounds.Width, bounds.Height * 0.25));
        context.DrawLine(gridPen, new Point(0, bounds.Height * 0.75), new Point(bounds.Width, bounds.Height * 0.75));

        // Chorus highlight band
        if (ChorusEndRatio > ChorusStartRatio + 0.005)
        {
            var cx = Math.Clamp(ChorusStartRatio, 0, 1) * bounds.Width;
            var cex = Math.Clamp(ChorusEndRatio, 0, 1) * bounds.Width;
            // Both the ratio gap and a two-pixel minimum must pass. Example: on 800 pixels, chorus
            // 0.25 to 0.30 gives cx 200 and cex 240, a 40-pixel band drawn without its label,
            // which needs 44 pixels.
            if (cex > cx + 2)
            {
                context.DrawRectangle(
                    new SolidColorBrush(Color.FromArgb(30, 0xA7, 0x8B, 0xFA), 1.0),
                    null,
                    new Rect(cx, 1, cex - cx, bounds.Height - 2));
                context.DrawRectangle(
                    new SolidColorBrush(Color.Parse("#A78BFA"), 1.0),
                    null,
                    new Rect(cx, 1, cex - cx, 2.5));
                if (cex - cx >= 44 && !string.IsNullOrWhiteSpace(ChorusLabel))
                {
                    var chorusText = new FormattedText(
                        ChorusLabel,
                        CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight,
                        new Typeface("Inter, Segoe UI, sans-serif", FontStyle.Normal, FontWeight.Bold, FontStretch.Normal),
                        8.5,
                        new SolidColorBrush(Color.Parse("#DDD6FE"), 1.0));
                    context.DrawText(chorusText, new Point(cx + 4, 4));
                }
            }
        }

        // Loop markers
        if (LoopEnabled)
        {
            var lx = Math.Clamp(LoopStartRatio, 0, 1) * bounds.Width;
            var lex = Math.Clamp(LoopEndRatio, 0, 1) * bounds.Width;
            // Ratios are clamped before the comparison, so an end at or before the start draws
            // nothing even with the loop enabled.
            if (lex > lx)
            {
                var loopFill = new SolidColorBrush(Color.FromArgb(40, 0xF5, 0x9E, 0x0B), 1.0);
                var region = new Rect(lx, 1, lex - lx, bounds.Height - 2);
                context.DrawRectangle(loopFill, null, region);
                var loopMarkerPen = new Pen(new SolidColorBrush(Color.Parse("#F59E0B"), 1.0), 1.5);
                context.DrawLine(loopMarkerPen, new Point(lx, 0), new Point(lx, bounds.Height));
                context.DrawLine(loopMarkerPen, new Point(lex, 0), new Point(lex, bounds.Height));
            }
        }

        // Waveform bars with color gradient
        var peaks = Peaks;
        if (peaks is { Count: > 0 })
        {
            var bins = peaks.Count;
            var barWidth = bounds.Width / bins;
            // A full-scale bar stops 5 pixels short of the top and bottom edges. Example: height
            // 110 gives mid 55 and amplitude 50.
            var amplitude = (bounds.Height - 10) * 0.5;

            Color accentColor;
            // An unparsable hex string falls back to the same colour as the property default
            // rather than throwing.
            if (!Color.TryParse(AccentColorHex, out accentColor))
                accentColor = Color.Parse("#38BDF8");

            var brushOpaque = new SolidColorBrush(accentColor, 1.0);
            var brushFaded = new SolidColorBrush(Color.FromArgb(185, accentColor.R, accentColor.G, accentColor.B), 1.0);
            var brushClip = new SolidColorBrush(Color.Parse("#F43F5E"), 1.0); // clip accent

            // A non-finite position is treated as 0, so the played/unplayed split still has a
            // valid boundary.
            var posX = (double.IsFinite(PositionRatio) ? Math.Clamp(PositionRatio, 0, 1) : 0) * bounds.Width;

            for (var i = 0; i < bins; i++)
            {
                var p = peaks[i];
                if (p.Length < 2) continue;
                // Non-finite samples become 0 and the others are clamped to ±1, which keeps every
                // bar inside the card.
                var min = float.IsFinite(p[0]) ? Math.Clamp(p[0], -1f, 1f) : 0f;
                var max = float.IsFinite(p[1]) ? Math.Clamp(p[1], -1f, 1f) : 0f;
                var x = i * barWidth;
                var yMax = mid - max * amplitude;
                var yMin = mid - min * amplitude;
                // Example with mid 55 and amplitude 50: min -0.5 and max 0.8 give yMax 15 and yMin
                // 80, a 65-pixel bar. A silent bin still draws 1.5 pixels.
                var height = Math.Max(1.5, yMin - yMax);

                IBrush brush;
                // Near-full-scale bins take the clip brush whatever the playback position.
                // Otherwise, bars whose left edge is at or before the playhead use the faded
                // accent at alpha 185.
                if (Math.Abs(min) >= 0.995f || Math.Abs(max) >= 0.995f)
                    brush = brushClip;
                else if (x <= posX)
                    brush = brushFaded;  // played: faded
                else
                    brush = brushOpaque; // not played: opaque accent

                // Half a pixel is trimmed from each bar to leave a gap, but never below 1 pixel
                // wide, so dense bins overlap rather than vanish.
                context.DrawRectangle(brush, null, new Rect(x, yMax, Math.Max(1, barWidth - 0.5), height));
            }
        }

        // Playhead
        var playheadX = (double.IsFinite(PositionRatio) ? Math.Clamp(PositionRatio, 0, 1) : 0) * bounds.Width;
        var playheadPen = new Pen(new SolidColorBrush(Color.Parse("#F8FAFC"), 1.0), 2.0);
        context.DrawLine(playheadPen, new Point(playheadX, 0), new Point(playheadX, bounds.Height));
    }
}
