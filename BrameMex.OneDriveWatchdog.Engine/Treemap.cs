using System;
using System.Collections.Generic;
using System.Linq;

namespace BrameMex.OneDriveWatchdog.Engine;

/// <summary>A squarified-treemap layout: rectangle area proportional to each value, rectangles kept
/// as close to square as the geometry allows. Pure and UI-free, so it is testable without a window.</summary>
public static class Treemap
{
    /// <summary>One rectangle per value, in the same order as the inputs, which are expected largest
    /// first. Leftover space is clamped at zero rather than going negative.</summary>
    public static Box[] Layout(IReadOnlyList<double> sizes, Box area)
    {
        var outBoxes = new Box[sizes.Count];
        double total = sizes.Sum();
        // Empty, all-zero or degenerate input returns default boxes with zero size.
        if (total <= 0 || area.W <= 0 || area.H <= 0) return outBoxes;
        // Scale turns values into areas; with a 100×50 area and total 10, each unit is 500 square
        // units.
        double scale = area.W * area.H / total;
        int i = 0;
        while (i < sizes.Count)
        {
            double shorter = Math.Min(area.W, area.H);
            int n = 1;
            double sum = sizes[i] * scale;
            // The row grows while adding the next item does not worsen its worst aspect ratio.
            // Passing sizes[i] as max and the newest item as min holds only for largest-first
            // input.
            double worst = Worst(sum, sizes[i] * scale, sizes[i] * scale, shorter);
            for (; i + n < sizes.Count; n++)
            {
                double s = sum + sizes[i + n] * scale;
                double w = Worst(s, sizes[i] * scale, sizes[i + n] * scale, shorter);
                if (w > worst) break;
                worst = w; sum = s;
            }
            // Lay out the n items of the row along the shorter side of the free area, then take
            // that row off the remaining rectangle and repeat with what is left over.
            bool horizontal = area.W >= area.H;
            // The row's thickness is its area over the shorter side; a row of area 2,000 on a side
            // of 50 is 40 thick.
            double thickness = shorter > 0 ? sum / shorter : 0;
            double cursor = horizontal ? area.Y : area.X;
            for (int k = i; k < i + n; k++)
            {
                double length = thickness > 0 ? sizes[k] * scale / thickness : 0;
                outBoxes[k] = horizontal
                    ? new Box(area.X, cursor, thickness, length)
                    : new Box(cursor, area.Y, length, thickness);
                cursor += length;
            }
            // The row is cut from the free area, so later rows fill what is left.
            area = horizontal
                ? new Box(area.X + thickness, area.Y, Math.Max(0, area.W - thickness), area.H)
                : new Box(area.X, area.Y + thickness, area.W, Math.Max(0, area.H - thickness));
            i += n;
        }
        return outBoxes;
    }

    // The worst (largest) aspect ratio of a row that would occupy the given side, from the row's area sum
    // and its largest and smallest member. A row with no area, or one whose smallest member is zero,
    // is treated as the worst possible rather than dividing by zero over it.
    private static double Worst(double sum, double max, double min, double side)
    {
        if (min <= 0 || sum <= 0) return double.MaxValue;
        // The ratio is the larger of row-long-side over short-side either way round; 1 means
        // square.
        return Math.Max((side * side * max) / (sum * sum), (sum * sum) / (side * side * min));
    }

    public readonly record struct Box(double X, double Y, double W, double H);
}
