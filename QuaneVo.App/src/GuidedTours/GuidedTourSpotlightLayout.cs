/*
 * Computes the top-left point for a guided-tour help card placed around a highlighted control's
 * rectangle inside the shell. It tries the space below, above, left and right of the target in
 * that order, then a top-right fallback, and finally clamps the result so the card stays at least
 * the margin away from every shell edge.
 */
using System;
using Avalonia;

namespace QuaneVo.App.GuidedTours;

public static class GuidedTourSpotlightLayout
{
    public static Point ComputeCardPosition(
        Rect targetRect,
        double shellWidth,
        double shellHeight,
        double cardWidth,
        double cardHeight,
        double margin = 16,
        double gap = 14)
    {
        double x;
        double y;

        // Width alone decides "no target", so a rectangle two units wide or less is centered even
        // if its height is large.
        if (targetRect.Width <= 2)
        {
            // Center fallback if no target
            x = (shellWidth - cardWidth) / 2.0;
            y = (shellHeight - cardHeight) / 2.0;
        }
        else
        {
            // Priority 1: Bottom
            if (targetRect.Bottom + gap + cardHeight <= shellHeight - margin)
            {
                // Example: target (100,100) sized 200x40, shell 800x600, card 300x150, defaults:
                // 140+14+150=304 ≤ 584, so x=200−150=50 and y=154; clamping keeps x within
                // 16..484.
                x = targetRect.Center.X - cardWidth / 2.0;
                y = targetRect.Bottom + gap;
            }
            // Priority 2: Top
            else if (targetRect.Top - gap - cardHeight >= margin)
            {
                x = targetRect.Center.X - cardWidth / 2.0;
                y = targetRect.Top - gap - cardHeight;
            }
            // Priority 3: Left
            else if (targetRect.Left - gap - cardWidth >= margin)
            {
                x = targetRect.Left - gap - cardWidth;
                y = targetRect.Center.Y - cardHeight / 2.0;
            }
            // Priority 4: Right
            else if (targetRect.Right + gap + cardWidth <= shellWidth - margin)
            {
                x = targetRect.Right + gap;
                y = targetRect.Center.Y - cardHeight / 2.0;
            }
            // Fallback: Top right corner
            else
            {
                x = shellWidth - cardWidth - margin;
                // The card's top sits 48 below the margin, 64 with the default margin.
                y = margin + 48;
            }
        }

        // Final clamping bounds
        x = Math.Clamp(x, margin, Math.Max(margin, shellWidth - cardWidth - margin));
        // Math.Max keeps the upper bound at or above the margin, because Math.Clamp throws when
        // min exceeds max; a card larger than the shell is pinned at the margin.
        y = Math.Clamp(y, margin, Math.Max(margin, shellHeight - cardHeight - margin));

        return new Point(x, y);
    }
}
