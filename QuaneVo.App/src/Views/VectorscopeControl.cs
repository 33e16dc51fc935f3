/*
 * Draws the master bus vectorscope from Metrology's sample buffer: the buffer holds interleaved
 * left/right pairs, and each pair is plotted with mid (L+R) upward and side (L-R) across, inside
 * a square with its two diagonal guide lines. It redraws whenever the frame tick, the point count
 * or the buffer changes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace QuaneVo.App.Views;

/// <summary>
/// Lissajous vectorscope bound to MetrologyViewModel.VectorscopeSamples, VectorscopePointCount and
/// VectorscopeFrameTick.
/// </summary>
public sealed class VectorscopeControl : Control
{
    public static readonly StyledProperty<float[]?> SamplesProperty =
        AvaloniaProperty.Register<VectorscopeControl, float[]?>(nameof(Samples));

    public static readonly StyledProperty<int> PointCountProperty =
        AvaloniaProperty.Register<VectorscopeControl, int>(nameof(PointCount));

    public static readonly StyledProperty<int> FrameTickProperty =
        AvaloniaProperty.Register<VectorscopeControl, int>(nameof(FrameTick));

    private static readonly IBrush Background = new SolidColorBrush(Color.Parse("#0B1220"));
    private static readonly IPen GuidePen = new Pen(new SolidColorBrush(Color.Parse("#334155")), 1);
    private static readonly IBrush DotBrush = new SolidColorBrush(Color.Parse("#38BDF8"));

    static VectorscopeControl()
    {
        AffectsRender<VectorscopeControl>(SamplesProperty, PointCountProperty, FrameTickProperty);
    }

    /// <summary>Interleaved L,R samples; only the first <see cref="PointCount"/> pairs are read.</summary>
    public float[]? Samples
    {
        get => GetValue(SamplesProperty);
        set => SetValue(SamplesProperty, value);
    }

    public int PointCount
    {
        get => GetValue(PointCountProperty);
        set => SetValue(PointCountProperty, value);
    }

    /// <summary>Changes on every new frame, so a reused buffer still triggers a redraw.</summary>
    public int FrameTick
    {
        get => GetValue(FrameTickProperty);
        set => SetValue(FrameTickProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        double size = Math.Min(Bounds.Width, Bounds.Height);
        if (size <= 2)
        {
            return;
        }

        var square = new Rect((Bounds.Width - size) / 2, (Bounds.Height - size) / 2, size, size);
        context.FillRectangle(Background, square);
        context.DrawLine(GuidePen, square.TopLeft, square.BottomRight);
        context.DrawLine(GuidePen, square.TopRight, square.BottomLeft);
        context.DrawLine(GuidePen, new Point(square.Center.X, square.Top), new Point(square.Center.X, square.Bottom));

        var samples = Samples;
        if (samples is null)
        {
            return;
        }

        int points = Math.Min(PointCount, samples.Length / 2);
        double half = size / 2;
        for (int i = 0; i < points; i++)
        {
            double l = samples[2 * i];
            double r = samples[2 * i + 1];
            double x = Math.Clamp((r - l) * 0.7071, -1, 1);
            double y = Math.Clamp((l + r) * 0.7071, -1, 1);
            context.FillRectangle(DotBrush, new Rect(square.Center.X + x * half - 1, square.Center.Y - y * half - 1, 2, 2));
        }
    }
}
