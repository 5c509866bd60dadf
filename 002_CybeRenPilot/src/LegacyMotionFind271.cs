/*
 * Finds screen content that moved between two frames and describes it as copy rectangles. Frames
 * are width*height pixels of four bytes each, and only the first three bytes are compared. Find
 * splits the frame into 64-pixel tiles and keeps the changed ones. Score then picks an offset near
 * the hint. Find keeps only the tiles whose pixels match their source at that offset and merges
 * neighbouring tiles into larger rectangles.
 */
using System.Drawing;

namespace CybeRen.Pilot;

/// <summary>
/// The motion matcher as it was before the sample cache: every candidate offset samples the
/// dirty tiles again and allocates its own lists. MotionCacheTests271 compares the cached matcher
/// against it result for result.
/// </summary>
public static class LegacyMotionFind271
{
    /// <summary>
    /// Two pixels count as equal when each of the first three bytes differs by at most 3. For
    /// example (10,20,30) equals (13,17,30) but not (14,20,30).
    /// </summary>
    static bool Equal(byte[] a, int ai, byte[] b, int bi) => Math.Abs(a[ai] - b[bi]) <= 3 && Math.Abs(a[ai + 1] - b[bi + 1]) <= 3 && Math.Abs(a[ai + 2] - b[bi + 2]) <= 3;
    public static RemoteHelpCopy[] Find(byte[] before, byte[] after, int width, int height, Point? hint)
    {
        // The long casts keep Math.Abs from overflowing on int.MinValue. A zero hint, or one whose
        // size reaches the frame width or height, yields no copies.
        if (hint is not { } point || Math.Abs((long)point.X) >= width || Math.Abs((long)point.Y) >= height || point == Point.Empty) return Array.Empty<RemoteHelpCopy>();
        var dirty = new List<Rectangle>();
        for (int y = 0; y < height; y += 64) for (int x = 0; x < width; x += 64)
        {
            var tile = new Rectangle(x, y, Math.Min(64, width - x), Math.Min(64, height - y));
            if (!RemoteHelpMotion.ChangedBounds(before, after, width, tile).IsEmpty) dirty.Add(tile);
        }
        // Fewer than four changed tiles returns no copies.
        if (dirty.Count < 4) return Array.Empty<RemoteHelpCopy>();
        var best = Score(before, after, width, height, dirty, point);
        if (best == Point.Empty) return Array.Empty<RemoteHelpCopy>();
        var candidate = new List<Rectangle>();
        foreach (var rect in dirty)
        {
            int sourceX = rect.X - best.X, sourceY = rect.Y - best.Y;
            // Skips a tile whose source rectangle, which is the tile shifted back by the offset,
            // would leave the frame.
            if (sourceX < 0 || sourceY < 0 || sourceX > width - rect.Width || sourceY > height - rect.Height) continue;
            bool stable = true;
            for (int row = 0; row < rect.Height && stable; row++)
                for (int pixel = 0; pixel < rect.Width; pixel++)
                    if (!Equal(before, ((sourceY + row) * width + sourceX + pixel) * 4, after, ((rect.Y + row) * width + rect.X + pixel) * 4)) { stable = false; break; }
            // A tile is kept only when every pixel matches its source within the tolerance of
            // Equal; sampling is not enough here.
            if (stable) candidate.Add(rect);
        }
        if (candidate.Count < 4) return Array.Empty<RemoteHelpCopy>();
        var horizontal = new List<Rectangle>();
        // Tiles arrive row by row from left to right, so touching tiles of one row and the same
        // height join into a strip. For example, two 64-wide tiles at x=0 and x=64 become one
        // 128-wide rectangle.
        foreach (var rect in candidate)
            if (horizontal.Count > 0 && horizontal[^1].Y == rect.Y && horizontal[^1].Height == rect.Height && horizontal[^1].Right == rect.X)
                horizontal[^1] = new Rectangle(horizontal[^1].X, horizontal[^1].Y, horizontal[^1].Width + rect.Width, horizontal[^1].Height);
            else horizontal.Add(rect);
        var merged = new List<Rectangle>();
        foreach (var rect in horizontal)
        {
            // Strips stack onto an earlier merged rectangle that has the same X and width and ends
            // exactly at this strip's top.
            int i = merged.FindIndex(x => x.X == rect.X && x.Width == rect.Width && x.Bottom == rect.Y);
            if (i >= 0) merged[i] = new Rectangle(merged[i].X, merged[i].Y, merged[i].Width, merged[i].Height + rect.Height);
            else merged.Add(rect);
        }
        // Largest areas come first, capped at RemoteHelpDeltaEncoder.MaxCopies. Each copy holds
        // its source, which is the destination minus the offset, and then its destination.
        return merged.OrderByDescending(x => x.Width * x.Height).Take(RemoteHelpDeltaEncoder.MaxCopies)
            .Select(x => new RemoteHelpCopy(x.X - best.X, x.Y - best.Y, x.X, x.Y, x.Width, x.Height)).ToArray();
    }
    static Point Score(byte[] before, byte[] after, int width, int height, List<Rectangle> dirty, Point move)
    {
        int count = 0;
        foreach (var rect in dirty)
            for (int y = rect.Y; y < rect.Bottom; y += 8) for (int x = rect.X; x < rect.Right; x += 8)
                if (!Equal(before, (y * width + x) * 4, after, (y * width + x) * 4)) count++;
        // Counts changed pixels on an 8-pixel grid inside the dirty tiles. With fewer than 8, no
        // offset is returned.
        if (count < 8) return Point.Empty;
        int bestScore = 0; var found = Point.Empty;
        // Tries the 25 offsets within two pixels of the hint on each axis, starting with the hint
        // itself.
        foreach (int dx in new[] { 0, -1, 1, -2, 2 }) foreach (int dy in new[] { 0, -1, 1, -2, 2 })
        {
            var candidate = new Point(move.X + dx, move.Y + dy);
            if (candidate == Point.Empty) continue;
            int score = 0;
            foreach (var rect in dirty)
            {
                int sourceX = rect.X - candidate.X, sourceY = rect.Y - candidate.Y;
                if (sourceX < 0 || sourceY < 0 || sourceX > width - rect.Width || sourceY > height - rect.Height) continue;
                for (int y = rect.Y; y < rect.Bottom; y += 8) for (int x = rect.X; x < rect.Right; x += 8)
                {
                    int pixel = (y * width + x) * 4;
                    // A sample scores when it changed and the before frame, read at the sample
                    // minus the candidate offset, matches the after frame at the sample.
                    if (!Equal(before, pixel, after, pixel) && Equal(before, ((y - candidate.Y) * width + x - candidate.X) * 4, after, pixel)) score++;
                }
            }
            if (score > bestScore) { bestScore = score; found = candidate; }
            // Stops as soon as one candidate explains every changed sample.
            if (bestScore == count) return found;
        }
        // Needs at least 8 matching samples. On a tie the earlier candidate wins, because only a
        // strictly higher score replaces it.
        return bestScore >= 8 ? found : Point.Empty;
    }
}
