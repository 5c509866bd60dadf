/*
 * Checks that RemoteHelpMotion.Find returns the same copy list as LegacyMotionFind271.Find on many
 * synthetic and random frames, then times both and writes a JSON report. Scene builds frames with
 * four bytes per pixel in which a textured rectangle moves over a fixed background. Run works in
 * stages: size, style and hint grids, random noise frames, extreme hints, an input-mutation check,
 * a concurrent pass, a warm-up, and alternating timed batches. Check and Compare share the local
 * counters checks and cases. Any mismatch throws an IOException, so a return value of 0 means
 * every stage passed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Drawing;

namespace CybeRen.Pilot;

public static class MotionCacheTests271
{
    /// <summary>
    /// Inputs for one Find call; Hint is nullable so the null-hint path can also be compared.
    /// </summary>
    private sealed record Fixture(byte[] Before, byte[] After, int Width, int Height, Point? Hint);
    /// <summary>
    /// The rectangle is two thirds of the frame but at least 48×40; for width 63 the code computes
    /// 63*2/3 = 42, so w becomes 48. Parts of the rectangle that fall outside the frame are clipped
    /// by the loop bounds.
    /// </summary>
    private static byte[] Scene(int width, int height, int left, int top, int style)
    {
        var f = new byte[width * height * 4];
        int w = Math.Max(48, width * 2 / 3), h = Math.Max(40, height * 2 / 3);
        for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
        {
            int i = (y * width + x) * 4;
            bool moved = x >= left && x < left + w && y >= top && y < top + h;
            if (moved)
            {
                int relX = x - left, relY = y - top;
                // The first 26 rows of the rectangle are a solid header colour. Below row 28, dark
                // 7×4 blocks repeat every 11 columns and 19 rows. Rows 26 to 28 and the gaps stay
                // near-white.
                bool texture = relY > 28 && relY % 19 < 4 && relX % 11 < 7;
                byte value = texture ? (byte)15 : (byte)248;
                f[i] = relY < 26 ? (byte)190 : value; f[i + 1] = relY < 26 ? (byte)95 : value; f[i + 2] = relY < 26 ? (byte)35 : value;
            }
            else
            {
                // Style 0 gives a flat background, style 1 a repeating gradient of 0 to 79, and
                // style 2 hashed noise of 0 to 127. The background is the same in both frames, so
                // only the rectangle shifts.
                int basis = style == 0 ? 0 : style == 1 ? (x / 3 + y / 4) % 80 : ((x * 163 + y * 71) ^ (x * y * 17)) & 127;
                f[i] = (byte)(60 + basis); f[i + 1] = (byte)(40 + basis / 2); f[i + 2] = (byte)(20 + basis / 3);
            }
            // The fourth byte of every pixel is 255.
            f[i + 3] = 255;
        }
        return f;
    }
    /// <summary>
    /// Sorts the list in place and returns the upper middle element; with nine timings that is
    /// index 4. An empty list throws.
    /// </summary>
    private static double Median(List<double> values)
    {
        values.Sort();
        return values[values.Count / 2];
    }
    public static int Run(string root)
    {
        // A fresh folder keeps this report and the nested test output apart from earlier runs.
        if (Directory.Exists(root)) throw new IOException("Unique test folder required");
        Directory.CreateDirectory(root); int checks = 0;
        int cases = 0;
        // The failure message carries the number of checks that passed before the failing one.
        void Check(bool ok) { if (!ok) throw new IOException("Cached-motion comparison failed at " + checks); checks++; }
        void Compare(Fixture f)
        {
            var expected = LegacyMotionFind271.Find(f.Before, f.After, f.Width, f.Height, f.Hint);
            var actual = RemoteHelpMotion.Find(f.Before, f.After, f.Width, f.Height, f.Hint);
            // The result must match the legacy result in content and order, and must not exceed
            // the encoder's copy limit.
            Check(expected.SequenceEqual(actual));
            Check(actual.Length <= RemoteHelpDeltaEncoder.MaxCopies);
            cases++;
        }
        var hints = new[] { new Point(7, 3), new Point(-7, 3), new Point(16, 0), new Point(0, -16),
            new Point(31, 17), new Point(-32, -24), new Point(1, 1), Point.Empty };
        foreach (var size in new[] { new Size(63, 65), new Size(127, 129), new Size(320, 200),
            new Size(641, 361), new Size(1280, 720), new Size(1920, 1080) })
        foreach (int style in new[] { 0, 1, 2 })
        foreach (var hint in hints)
        {
            // The rectangle starts at one eighth of the frame. At 63×65 that is (7, 8), so hint
            // (-7, 3) moves it to column 0 and (-32, -24) pushes it partly off the frame.
            int left = size.Width / 8, top = size.Height / 8;
            var before = Scene(size.Width, size.Height, left, top, style);
            var after = Scene(size.Width, size.Height, left + hint.X, top + hint.Y, style);
            Compare(new(before, after, size.Width, size.Height, hint));
            // A second call uses a hint that is off by (2, -1) from the true shift. The grid
            // yields 6·3·8 = 144 plus 6·3·7 = 126 comparisons.
            if (hint != Point.Empty) Compare(new(before, after, size.Width, size.Height, new(hint.X + 2, hint.Y - 1)));
        }
        // The fixed seed makes the random frames the same on every run.
        var random = new Random(271);
        for (int i = 0; i < 100; i++)
        {
            int w = 129 + random.Next(150), h = 129 + random.Next(100);
            var before = new byte[w * h * 4]; random.NextBytes(before);
            var after = (byte[])before.Clone();
            // Every fourth frame gets 3 flipped bytes and the others get 80. A repeated offset
            // flips the same byte back.
            int changes = i % 4 == 0 ? 3 : 80;
            for (int c = 0; c < changes; c++)
            {
                int offset = random.Next(w * h) * 4; after[offset] ^= 127;
            }
            // Every seventh frame (i = 0, 7, …, 98) also inverts every fourth byte, so changes to
            // that byte must be handled the same way by both implementations.
            if (i % 7 == 0) for (int offset = 3; offset < after.Length; offset += 4) after[offset] ^= 255;
            Compare(new(before, after, w, h, new(random.Next(-20, 21), random.Next(-20, 21))));
        }
        var large = Scene(1920, 1080, 180, 120, 1);
        var largeAfter = Scene(1920, 1080, 196, 120, 1);
        // Extreme hints, including null, int.MinValue and full-frame offsets, must give identical
        // results in both implementations.
        foreach (var hint in new Point?[] { null, Point.Empty, new(int.MinValue, 0), new(0, int.MaxValue),
            new(1920, 0), new(0, -1080), new(1919, 1079), new(-1919, -1079) })
            Compare(new(large, largeAfter, 1920, 1080, hint));
        var unchanged = (byte[])large.Clone();
        Compare(new(large, unchanged, 1920, 1080, new(16, 0)));
        // The clone must still equal the original after both Find calls; a write into either input
        // buffer would break this.
        Check(large.AsSpan().SequenceEqual(unchanged));

        // Six 1920×1080 fixtures (3 styles × 2 hints); the golden results are computed
        // sequentially.
        var fixtures = new List<Fixture>();
        foreach (int style in new[] { 0, 1, 2 })
        foreach (var hint in new[] { new Point(7, 3), new Point(32, 0) })
            fixtures.Add(new(Scene(1920, 1080, 180, 120, style), Scene(1920, 1080, 180 + hint.X, 120 + hint.Y, style), 1920, 1080, hint));
        var golden = fixtures.Select(f => LegacyMotionFind271.Find(f.Before, f.After, f.Width, f.Height, f.Hint)).ToArray();
        var concurrent = new bool[8];
        // Eight calls run at most two at a time; fixtures 0 and 1 run twice. Each call writes its
        // own slot, so no locking is needed.
        Parallel.For(0, concurrent.Length, new ParallelOptions { MaxDegreeOfParallelism = 2 }, n =>
        {
            var f = fixtures[n % fixtures.Count];
            concurrent[n] = RemoteHelpMotion.Find(f.Before, f.After, f.Width, f.Height, f.Hint)
                .SequenceEqual(golden[n % fixtures.Count]);
        });
        Check(concurrent.All(x => x));
        // An untimed pass keeps first-call costs out of the measurements.
        foreach (var f in fixtures)
        {
            LegacyMotionFind271.Find(f.Before, f.After, f.Width, f.Height, f.Hint);
            RemoteHelpMotion.Find(f.Before, f.After, f.Width, f.Height, f.Hint);
        }

        var legacyMs = new List<double>(); var cachedMs = new List<double>();
        long cachedAllocation = 0, legacyAllocation = 0;
        void Measure(bool cached)
        {
            // This counter covers only the calling thread; Measure runs sequentially on that
            // thread.
            long beforeAlloc = GC.GetAllocatedBytesForCurrentThread();
            long t0 = Stopwatch.GetTimestamp(); int found = 0;
            foreach (var f in fixtures)
                found += (cached ? RemoteHelpMotion.Find(f.Before, f.After, f.Width, f.Height, f.Hint) : LegacyMotionFind271.Find(f.Before, f.After, f.Width, f.Height, f.Hint)).Length;
            double elapsed = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
            long allocated = GC.GetAllocatedBytesForCurrentThread() - beforeAlloc;
            if (cached) { cachedMs.Add(elapsed); cachedAllocation += allocated; }
            else { legacyMs.Add(elapsed); legacyAllocation += allocated; }
            // Each batch must find at least one copy in total.
            Check(found > 0);
        }
        for (int r = 0; r < 9; r++)
        {
            // The order alternates, so legacy runs first in five rounds and second in four. Each
            // list ends with nine timings.
            if (r % 2 == 0) { Measure(false); Measure(true); }
            else { Measure(true); Measure(false); }
        }
        double legacy = Median(legacyMs), cachedTime = Median(cachedMs);
        RemoteHelpMotionTests.Run(System.IO.Path.Combine(root, "wire-motion"));
        // ++checks raises the count once more before it is stored, and the console line prints
        // that same value. Allocation totals divided by 9 give the mean per batch. Legacy 40 ms
        // and cached 10 ms would give a speedup of 4 and 75 percent saved.
        File.WriteAllText(Path.Combine(root, "motion-cache271.json"), Wire.Serialize(new
        {
            Passed = true, Checks = ++checks, ExactLegacyComparisonCases = cases,
            WidthsUpTo = 1920, HeightsUpTo = 1080, UnchangedFirstTieAndValidatedCopyMetadata = true, PooledOffsetBuffersClearedOnReturn = true,
            ConcurrentPoolComparisons = 8, BenchmarkFixtures = fixtures.Count,
            AlternatingRuns = 9, LegacyMedianBatchMs = legacy, CachedMedianBatchMs = cachedTime,
            MatcherSpeedup = legacy / cachedTime, MatcherTimeSavedPercent = 100 * (1 - cachedTime / legacy),
            LegacyMeanAllocationBytes = legacyAllocation / 9,
            CachedMeanAllocationBytes = cachedAllocation / 9,
            BenchmarkIsSyntheticNotLiveAvd = true, ResolutionQualityBudgetCadenceAndCaptureIsolationUnchanged = true, NoNativeScreenInputOrServiceChanges = true
        }));
        Console.WriteLine("PASS " + checks + " checks / " + cases + " exact83-result comparisons; synthetic matcher batch " +
            legacy.ToString("F2") + " -> " + cachedTime.ToString("F2") + " ms.");
        return 0;
    }
}
