using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace CybeRen.Pilot;

/// <summary>
/// Unites dirty regions first into row spans (same Y and height, abutting in X), then stacks
/// adjacent rows that share the same X and width. Full-screen motion often becomes one vertical rectangle.
/// </summary>
public static class RemoteHelpPatchMerge
{
    public static List<Rectangle> Merge(List<Rectangle> dirty)
    {
        var mergedX = new List<Rectangle>();
        // Ordering by Y, height, then X makes same-row pieces consecutive from left to right, so
        // only the last entry needs checking.
        foreach (var r in dirty.OrderBy(static r => r.Y).ThenBy(static r => r.Height).ThenBy(static r => r.X))
        {
            if (mergedX.Count > 0)
            {
                var last = mergedX[^1];
                // Only exact abutment joins; overlapping or gapped pieces stay separate. For
                // example, (0,0,10,5) and (10,0,4,5) become (0,0,14,5).
                if (last.Y == r.Y && last.Height == r.Height && last.Right == r.X)
                {
                    mergedX[^1] = new Rectangle(last.X, last.Y, last.Width + r.Width, last.Height);
                    continue;
                }
            }

            mergedX.Add(r);
        }

        var mergedY = new List<Rectangle>();
        // X, width, then Y keeps stackable rows consecutive from top to bottom.
        foreach (var r in mergedX.OrderBy(static r => r.X).ThenBy(static r => r.Width).ThenBy(static r => r.Y))
        {
            if (mergedY.Count > 0)
            {
                var last = mergedY[^1];
                if (last.X == r.X && last.Width == r.Width && last.Bottom == r.Y)
                {
                    mergedY[^1] = new Rectangle(last.X, last.Y, last.Width, last.Height + r.Height);
                    continue;
                }
            }

            mergedY.Add(r);
        }

        return mergedY;
    }
}
