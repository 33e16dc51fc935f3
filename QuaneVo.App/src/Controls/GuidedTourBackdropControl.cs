/*
 * Dims the whole control with a translucent dark fill. When TargetRect is large enough, it leaves
 * a padded, rounded hole over that area and outlines the hole with a wide soft glow and a sharp
 * inner border. TargetRect is in the control's own coordinates, and setting it triggers a repaint.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using System;

namespace QuaneVo.App.Controls;

public sealed class GuidedTourBackdropControl : Control
{
    public static readonly StyledProperty<Rect> TargetRectProperty =
        AvaloniaProperty.Register<GuidedTourBackdropControl, Rect>(nameof(TargetRect));

    static GuidedTourBackdropControl()
    {
        AffectsRender<GuidedTourBackdropControl>(TargetRectProperty);
    }

    public Rect TargetRect
    {
        get => GetValue(TargetRectProperty);
        set => SetValue(TargetRectProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(0, 0, Bounds.Width, Bounds.Height);
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        var dimBrush = new SolidColorBrush(Color.FromArgb(182, 4, 7, 14));

        var target = TargetRect;
        // A target of 4 or less in either dimension, including the default empty Rect, dims the
        // whole area with no hole.
        if (target.Width > 4 && target.Height > 4)
        {
            const double pad = 6;
            // The hole is padded by 6 on each side and kept 4 inside the bounds. Right and bottom
            // are clamped to at least x and y, so the size never goes negative. For example,
            // bounds of 800x600 and a target of (0,10,100,50) give x 4, y 4, right 106 and bottom
            // 66.
            var x = Math.Clamp(target.X - pad, 4, Math.Max(4, bounds.Width - 4));
            var y = Math.Clamp(target.Y - pad, 4, Math.Max(4, bounds.Height - 4));
            var right = Math.Clamp(target.Right + pad, x, Math.Max(x, bounds.Width - 4));
            var bottom = Math.Clamp(target.Bottom + pad, y, Math.Max(y, bounds.Height - 4));

            var holeRect = new Rect(x, y, Math.Max(0, right - x), Math.Max(0, bottom - y));
            var outer = new RectangleGeometry(bounds);
            var inner = new RectangleGeometry(holeRect, 10, 10);
            // Exclude removes the rounded hole from the full rectangle, so the dim fill leaves the
            // target clear.
            var dim = new CombinedGeometry(GeometryCombineMode.Exclude, outer, inner);

            context.DrawGeometry(dimBrush, null, dim);

            // The glow pen is 6 wide, drawn on the hole inflated by 2 with radius 12 so it sits
            // just outside the cut-out. The border that follows uses the hole's own radius of 10.
            context.DrawRectangle(
                null,
                new Pen(new SolidColorBrush(Color.FromArgb(75, 56, 189, 248)), 6),
                holeRect.Inflate(2),
                12,
                12);
            context.DrawRectangle(
                null,
                new Pen(new SolidColorBrush(Color.Parse("#38BDF8")), 2),
                holeRect,
                10,
                10);
        }
        else
        {
            context.DrawRectangle(dimBrush, null, bounds);
        }
    }
}
