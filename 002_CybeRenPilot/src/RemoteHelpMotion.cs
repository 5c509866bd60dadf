/*
 * Finds screen motion between two frames stored as rows of 4-byte pixels, where each row is width
 * × 4 bytes, and turns it into rectangle copies from the old frame. Find cuts the frame into tiles
 * and keeps the tiles that changed, using ChangedBounds. Score then picks an offset near the
 * caller's hint from sampled pixels. Find checks every changed tile against that offset, merges
 * the tiles that pass, and returns the largest as RemoteHelpCopy records. Apply replays those
 * records on a copy of the old frame. RemoteHelpMotionTests runs the encoder and decoder on a
 * moving synthetic window, checks byte savings, copy correctness and rejection of malformed copy
 * lists, and ends with a mutual-TLS transfer.
 */
using System.Buffers;
using System.Diagnostics;
using System.Drawing;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace CybeRen.Pilot;

public static class RemoteHelpMotion
{
    /// <summary>
    /// Compares only the first three bytes of each pixel, each within 3; the fourth byte is
    /// ignored. For example, 100 against 103 counts as equal, but 100 against 104 does not.
    /// </summary>
    static bool Equal(byte[] a, int ai, byte[] b, int bi) => Math.Abs(a[ai] - b[bi]) <= 3 && Math.Abs(a[ai + 1] - b[bi + 1]) <= 3 && Math.Abs(a[ai + 2] - b[bi + 2]) <= 3;
    /// <summary>
    /// Returns the smallest rectangle inside the tile that holds every pixel differing beyond
    /// Equal's tolerance, or Rectangle.Empty when there is none.
    /// </summary>
    public static Rectangle ChangedBounds(byte[] before, byte[] after, int width, Rectangle tile)
    {
        // The start values are the tile's far edges and -1, so the first differing pixel sets all
        // four bounds, and right stays -1 only when nothing differed.
        int left = tile.Right, top = tile.Bottom, right = -1, bottom = -1;
        for (int y = tile.Y; y < tile.Bottom; y++)
        {
            int row = (y * width + tile.X) * 4;
            // An exact byte match, fourth byte included, skips the whole row. A row that differs
            // only within tolerance still gets the per-pixel pass but adds no bounds.
            if (before.AsSpan(row, tile.Width * 4).SequenceEqual(after.AsSpan(row, tile.Width * 4))) continue;
            for (int x = tile.X; x < tile.Right; x++)
            {
                int pixel = (y * width + x) * 4;
                if (Equal(before, pixel, after, pixel)) continue;
                left = Math.Min(left, x); top = Math.Min(top, y); right = Math.Max(right, x); bottom = Math.Max(bottom, y);
            }
        }
        // FromLTRB takes an exclusive right and bottom, hence the +1. A single changed pixel at
        // (5,7) becomes a 1×1 rectangle at (5,7).
        return right >= 0 ? Rectangle.FromLTRB(left, top, right + 1, bottom + 1) : Rectangle.Empty;
    }
    /// <summary>
    /// The hint is the expected offset from old position to new position, and each copy's source is
    /// its destination minus the chosen offset. The result is empty unless enough tiles verifiably
    /// moved.
    /// </summary>
    public static RemoteHelpCopy[] Find(byte[] before, byte[] after, int width, int height, Point? hint)
    {
        // Rejects a missing hint, a zero offset, and any offset whose size reaches the frame's
        // width or height. The long cast keeps Math.Abs from throwing on int.MinValue.
        if (hint is not { } point || Math.Abs((long)point.X) >= width || Math.Abs((long)point.Y) >= height || point == Point.Empty) return Array.Empty<RemoteHelpCopy>();
        var dirty = new List<Rectangle>();
        for (int y = 0; y < height; y += RemoteHelpDeltaEncoder.TileSize) for (int x = 0; x < width; x += RemoteHelpDeltaEncoder.TileSize)
        {
            // Tiles on the right and bottom edges are clipped, so the last column is only width -
            // x pixels wide.
            var tile = new Rectangle(x, y, Math.Min(RemoteHelpDeltaEncoder.TileSize, width - x), Math.Min(RemoteHelpDeltaEncoder.TileSize, height - y));
            if (!ChangedBounds(before, after, width, tile).IsEmpty) dirty.Add(tile);
        }
        // With fewer than four changed tiles, no motion search is made.
        if (dirty.Count < 4) return Array.Empty<RemoteHelpCopy>();
        // A bounded search around the predicted offset accepts only stable dirty regions:
        // every emitted source rectangle must already match the new pixels within a small
        // per-channel tolerance.
        Point best = Score(before, after, width, height, dirty, point);
        if (best == Point.Empty) return Array.Empty<RemoteHelpCopy>();
        var candidate = new List<Rectangle>();
        foreach (var rect in dirty)
        {
            // A tile whose source rectangle would fall even partly outside the frame is skipped.
            int sourceX = rect.X - best.X, sourceY = rect.Y - best.Y;
            if (sourceX < 0 || sourceY < 0 || sourceX > width - rect.Width || sourceY > height - rect.Height) continue;
            bool stable = true;
            for (int row = 0; row < rect.Height && stable; row++)
            {
                int sourceRow = ((sourceY + row) * width + sourceX) * 4;
                int destination = ((rect.Y + row) * width + rect.X) * 4;
                // Rows are first compared exactly. Only when a row differs is it checked pixel by
                // pixel, and one pixel beyond tolerance rejects the whole tile.
                if (before.AsSpan(sourceRow, rect.Width * 4).SequenceEqual(after.AsSpan(destination, rect.Width * 4))) continue;
                for (int pixel = 0; pixel < rect.Width; pixel++) if (!Equal(before, sourceRow + pixel * 4, after, destination + pixel * 4)) { stable = false; break; }
            }
            if (stable) candidate.Add(rect);
        }
        if (candidate.Count < 4) return Array.Empty<RemoteHelpCopy>();
        // Coalesce horizontal neighbours and then vertical neighbours into the largest
        // motion-owned regions. This reduces a real scroll/drag to a controlled small
        // set of pixel copies instead of many independent stripe regions.
        var horizontal = new List<Rectangle>();
        // The horizontal merge relies on candidate keeping the row-major order of dirty, where y
        // is the outer loop. Only list neighbours with the same Y and Height that touch are
        // joined, so a missing tile breaks the run.
        foreach (var rect in candidate)
            if (horizontal.Count > 0 && horizontal[^1].Y == rect.Y && horizontal[^1].Height == rect.Height && horizontal[^1].Right == rect.X)
                horizontal[^1] = new Rectangle(horizontal[^1].X, horizontal[^1].Y, horizontal[^1].Width + rect.Width, horizontal[^1].Height);
            else horizontal.Add(rect);
        var merged = new List<Rectangle>();
        foreach (var rect in horizontal)
        {
            // A run joins any earlier region with the same X and Width whose Bottom equals the
            // run's Y. For example, a region at X 0, width 192, ending at Y 64 absorbs a run at X
            // 0, Y 64, width 192.
            int i = merged.FindIndex(x => x.X == rect.X && x.Width == rect.Width && x.Bottom == rect.Y);
            if (i >= 0) merged[i] = new Rectangle(merged[i].X, merged[i].Y, merged[i].Width, merged[i].Height + rect.Height);
            else merged.Add(rect);
        }
        // Regions are ranked by area and capped at MaxCopies. Each record holds source X, source
        // Y, destination X, destination Y, width and height, the same order Apply reads.
        return merged.OrderByDescending(x => x.Width * x.Height)
            .Take(RemoteHelpDeltaEncoder.MaxCopies)
            .Select(x => new RemoteHelpCopy(x.X - best.X, x.Y - best.Y, x.X, x.Y, x.Width, x.Height))
            .ToArray();
    }
    /// <summary>
    /// Samples every 8th pixel in both directions inside the changed tiles and keeps only samples
    /// that changed. It then tests the 25 offsets within ±2 of move, scoring each by how many
    /// samples match the old frame shifted by that offset.
    /// </summary>
    static Point Score(byte[] before, byte[] after, int width, int height, List<Rectangle> dirty, Point move)
    {
        const int Step = 8;
        // For tile i, segments[2i] and segments[2i+1] hold the start and end indices of its
        // samples. Rented arrays can be longer than asked for.
        var segments = ArrayPool<int>.Shared.Rent(dirty.Count * 2);
        int[]? samples = null;
        try
        {
            // dirty.Count × 64 slots allow at most 64 samples per tile, which holds while a tile
            // is at most 64×64 pixels at an 8-pixel step.
            samples = ArrayPool<int>.Shared.Rent(dirty.Count * 64);
            int count = 0;
            for (int index = 0; index < dirty.Count; index++)
            {
                var rect = dirty[index]; int start = count;
                for (int y = rect.Y; y < rect.Bottom; y += Step)
                    for (int x = rect.X; x < rect.Right; x += Step)
                    {
                        int pixel = (y * width + x) * 4;
                        if (!Equal(before, pixel, after, pixel)) samples[count++] = pixel;
                    }
                segments[index * 2] = start; segments[index * 2 + 1] = count;
            }
            // Fewer than 8 changed samples is too little evidence, so no offset is returned.
            if (count < 8) return Point.Empty;
            int bestScore = 0; Point found = Point.Empty;
            // The offset (0,0) comes first, so the hint itself is scored first. Because the test
            // below is a strict >, a tie keeps the earlier and closer offset.
            foreach (int dx in new[] { 0, -1, 1, -2, 2 }) foreach (int dy in new[] { 0, -1, 1, -2, 2 })
            {
                var candidate = new Point(move.X + dx, move.Y + dy);
                if (candidate == Point.Empty) continue;
                // delta is the offset as a flat byte distance. Subtracting it from a sample's
                // index gives the source pixel in before, and that stays inside the frame because
                // the source rectangle is bounds-checked below.
                int score = 0, delta = (candidate.Y * width + candidate.X) * 4;
                for (int index = 0; index < dirty.Count; index++)
                {
                    var rect = dirty[index]; int sourceX = rect.X - candidate.X, sourceY = rect.Y - candidate.Y;
                    if (sourceX < 0 || sourceY < 0 || sourceX > width - rect.Width || sourceY > height - rect.Height) continue;
                    for (int i = segments[index * 2]; i < segments[index * 2 + 1]; i++) if (Equal(before, samples[i] - delta, after, samples[i])) score++;
                }
                if (score > bestScore) { bestScore = score; found = candidate; }
                // Stops early once every sample matches. This cannot happen if any tile was
                // skipped for an out-of-frame source, since count still includes that tile's
                // samples.
                if (bestScore == count) return found;
            }
            // The best offset must match at least 8 samples to be accepted.
            return bestScore >= 8 ? found : Point.Empty;
        }
        finally
        {
            // Both rented arrays go back to the pool cleared.
            ArrayPool<int>.Shared.Return(segments, true);
            if (samples is not null) ArrayPool<int>.Shared.Return(samples, true);
        }
    }
    /// <summary>
    /// Every copy reads from the unmodified source and writes into the clone. Overlapping source
    /// and destination areas, as in a scroll, therefore never read pixels that were already moved.
    /// Apply makes no bounds checks of its own.
    /// </summary>
    public static byte[] Apply(byte[] source, int width, RemoteHelpCopy[] copies)
    {
        var output = (byte[])source.Clone();
        foreach (var copy in copies)
            for (int y = 0; y < copy.Height; y++)
                Array.Copy(source, ((copy.SourceY + y) * width + copy.SourceX) * 4, output, ((copy.Y + y) * width + copy.X) * 4, copy.Width * 4);
        return output;
    }
}

public static class RemoteHelpMotionTests
{
    public static int Run(string root) => RunAsync(root).GetAwaiter().GetResult();
    /// <summary>
    /// Draws a fixed 560×360 page with a navy header and 17 text rows onto a 960×540 background at
    /// (x,y). Changing x and y simulates dragging a window.
    /// </summary>
    static Bitmap Scene(int x, int y)
    {
        var output = new Bitmap(960, 540);
        using (var graphics = Graphics.FromImage(output))
        {
            graphics.Clear(Color.FromArgb(35, 60, 85));
            using var page = new Bitmap(560, 360); using (var graphics2 = Graphics.FromImage(page))
            using (var font = new Font("Segoe UI", 11))
            {
                graphics2.Clear(Color.White); graphics2.FillRectangle(Brushes.Navy, 0, 0, 560, 24);
                for (int row = 0; row < 17; row++) graphics2.DrawString($"Scharfer Fensterinhalt  Rechnung 123456   Artikel  Umsatz {row}", font, Brushes.Black, 8, 28 + row * 18);
            }
            graphics.DrawImageUnscaled(page, x, y);
        }
        return output;
    }
    static async Task<int> RunAsync(string root)
    {
        Directory.CreateDirectory(root); int checks = 0;
        // Both encoders get the same frames, but only motionEncoder gets motion hints, so their
        // output sizes can be compared.
        string session = Guid.NewGuid().ToString("N"); var motionEncoder = new RemoteHelpDeltaEncoder(false); var fullEncoder = new RemoteHelpDeltaEncoder(false);
        var frames = new List<string>(); long bytes = 0, oldBytes = 0; int copies = 0;
        double worstEncodeMs = 0; using var decoder = new RemoteHelpDeltaDecoder();
        for (int frame = 0; frame < 24; frame++)
        {
            // The page moves by (7,3) every frame, which matches the hint passed from the second
            // frame on.
            using var image = Scene(40 + frame * 7, 50 + frame * 3);
            var timer = Stopwatch.StartNew(); string packet = motionEncoder.Encode(session, frame + 1, image, frame * 125, frame == 0 ? null : new Point(7, 3)); timer.Stop();
            worstEncodeMs = Math.Max(worstEncodeMs, timer.Elapsed.TotalMilliseconds);
            string full = fullEncoder.Encode(session, frame + 1, image, frame * 125, null);
            var update = Wire.Parse<RemoteHelpScreenUpdate>(packet); copies += update.Copies?.Length ?? 0;
            // From the second frame on, every packet must carry at least one copy.
            Require(update.Width == 960 && update.Height == 540 && packet.Length <= 300_000, ref checks); if (frame > 0) Require(update.Copies is { Length: > 0 }, ref checks);
            using (var decoded = decoder.Apply(packet, session)) Require(decoded.Size == image.Size, ref checks);
            frames.Add(packet);
            // Each packet is counted at its serialized UTF-8 size plus 4 bytes, the same for both
            // encoders.
            bytes += Encoding.UTF8.GetByteCount(Wire.Serialize(new RemoteHelpPacket("screen-v5", session, null, null, packet))) + 4;
            oldBytes += Encoding.UTF8.GetByteCount(Wire.Serialize(new RemoteHelpPacket("screen-v5", session, null, null, full))) + 4;
        }
        // Motion packets must total less than half the bytes of the packets built without hints.
        Require(bytes < oldBytes / 2, ref checks);
        // After frame 23 the page is at (201,119), so moving it to (270,140) is a real offset of
        // (69,21). The hint (-47,51) is wrong, and the frame must still decode at full size.
        using (var image = Scene(270, 140)) { string move = motionEncoder.Encode(session, 25, image, 3100, new Point(-47, 51)); using var decoded = decoder.Apply(move, session); Require(decoded.Size == image.Size, ref checks); }
        var moved = Wire.Parse<RemoteHelpScreenUpdate>(frames[1]);
        Require(moved.Copies is { Length: > 0 }, ref checks);
        var static0 = Wire.Parse<RemoteHelpScreenUpdate>(frames[0]);
        using (var moveDecoder = new RemoteHelpDeltaDecoder()) {
            using var firstMove = moveDecoder.Apply(frames[0], session); using var secondMove = moveDecoder.Apply(frames[1], session);
            // For each copy, the centre pixel of its source in frame 0 must equal the centre pixel
            // of its destination in frame 1.
            foreach (var copy in moved.Copies!) { int px = copy.Width / 2, py = copy.Height / 2; Require(firstMove.GetPixel(copy.SourceX + px, copy.SourceY + py) == secondMove.GetPixel(copy.X + px, copy.Y + py), ref checks); }
        }
        // The bad copies cover a negative source, a negative destination, zero width, an
        // overflowing width, a source that runs past X 960, and a source that runs past Y 540.
        foreach (var bad in new[] { new RemoteHelpCopy(-1, 0, 0, 0, 64, 64), new RemoteHelpCopy(0, 0, -1, 0, 64, 64), new RemoteHelpCopy(0, 0, 0, 0, 0, 64), new RemoteHelpCopy(0, 0, 0, 0, int.MaxValue, 64), new RemoteHelpCopy(950, 0, 0, 0, 64, 64), new RemoteHelpCopy(0, 530, 0, 0, 64, 64) }) RejectedCopyPacket(moved with { Copies = new[] { bad } }, frames, session, ref checks);
        // Also rejected: duplicate copies, a null entry, one copy more than MaxCopies, copies
        // attached to a rewritten first frame, and a changed Version.
        RejectedCopyPacket(moved with { Copies = new[] { moved.Copies![0], moved.Copies[0] } }, frames, session, ref checks);
        RejectedCopyPacket(moved with { Copies = new RemoteHelpCopy[1] }, frames, session, ref checks);
        RejectedCopyPacket(moved with { Copies = Enumerable.Repeat(moved.Copies[0], RemoteHelpDeltaEncoder.MaxCopies + 1).ToArray() }, frames, session, ref checks);
        RejectedCopyPacket(static0 with { Sequence = 2, Copies = moved.Copies }, frames, session, ref checks);
        RejectedCopyPacket(moved with { Version = 2 }, frames, session, ref checks);
        // The first byte of each pixel holds its x value, so a copied pixel shows which column it
        // came from.
        var source = new byte[128 * 64 * 4]; for (int y = 0; y < 64; y++) for (int x = 0; x < 128; x++) source[(y * 128 + x) * 4] = (byte)x;
        var resultCopy = RemoteHelpMotion.Apply(source, 128, new[] { new RemoteHelpCopy(0, 0, 10, 0, 100, 64) });
        // The copy moves columns 0 to 99 to columns 10 to 109, so column 50 now holds 40. The
        // source still holds 50, which shows Apply wrote to a clone.
        Require(resultCopy[(30 * 128 + 50) * 4] == 40 && source[(30 * 128 + 50) * 4] == 50, ref checks);
        // Identical frames have no changed tiles, so Find returns no copies.
        Require(RemoteHelpMotion.Find(source, source, 128, 64, new Point(10, 0)).Length == 0, ref checks);
        await TlsRoundTrip(session, frames);
        // The pre-increment counts the finished TLS transfer as one more check.
        File.WriteAllText(Path.Combine(root, "motion-tests.json"), Wire.Serialize(new { Passed = true, Checks = ++checks, Frames = frames.Count, CopyRectangles = copies, MotionApplicationBytes = bytes, SameEncoderWithoutMotionBytes = oldBytes, SavedPercent = Math.Round((1 - (double)bytes / oldBytes) * 100, 2), WorstEncodeMs = worstEncodeMs, FullResolution = true, SameImageBudget = 32768, MutualTlsRoundTrip = true, InvalidCopiesAtomicRejected = true, MeasuredRealAvdLatency = false }));
        Console.WriteLine($"PASS {checks} checked motion/copy/decoder/TLS cases; application bytes {bytes} vs {oldBytes}");
        return 0;
    }
    /// <summary>
    /// Creates host and viewer certificates and reloads each through a password-protected PFX. Each
    /// side names the other's raw certificate, and all frames are then sent from listener to
    /// client, compared as text and decoded.
    /// </summary>
    internal static async Task TlsRoundTrip(string session, List<string> frames)
    {
        using var server = RemoteHelpNetworkTests.Certificate("MotionHost"); using var viewer = RemoteHelpNetworkTests.Certificate("MotionViewer");
        string password = Guid.NewGuid().ToString("N"); using var serverIdentity = RemoteHelpNetworkTests.Load(Convert.ToBase64String(server.Export(X509ContentType.Pfx, password)), password); using var viewerIdentity = RemoteHelpNetworkTests.Load(Convert.ToBase64String(viewer.Export(X509ContentType.Pfx, password)), password);
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        // Port 0 lets the operating system pick a free loopback port.
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        var sender = Task.Run(async () => { using var accepted = await listener.AcceptTcpClientAsync(stop.Token); using var tls = await UsbTransport.TlsCertificate(accepted.GetStream(), serverIdentity, Convert.ToBase64String(viewerIdentity.RawData), true, stop.Token); foreach (var frame in frames) await Frames.Write(tls, frame, stop.Token); });
        try {
            using var client = new TcpClient(); await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port, stop.Token);
            using var tls = await UsbTransport.TlsCertificate(client.GetStream(), viewerIdentity, Convert.ToBase64String(serverIdentity.RawData), false, stop.Token);
            using var decoder = new RemoteHelpDeltaDecoder();
            foreach (var expected in frames) { string actual = await Frames.Read(tls, stop.Token); if (actual != expected) throw new IOException("Motion transport mismatch"); using var decoded = decoder.Apply(actual, session); }
            await sender;
        } finally {
            // Cancels and stops the listener, then waits for the sender and ignores its failure,
            // so the task is always observed before returning.
            stop.Cancel(); listener.Stop(); try { await sender; } catch { }
        }
    }
    /// <summary>
    /// Throws with the number of checks passed so far, so a failure shows which check broke.
    /// </summary>
    static void Require(bool ok, ref int checks) { if (!ok) throw new IOException("Motion test failed at " + checks); checks++; }
    /// <summary>
    /// Uses a fresh decoder primed with frame 0. The invalid packet must raise IOException, and
    /// frame 1 must then still decode at width 960.
    /// </summary>
    static void RejectedCopyPacket(RemoteHelpScreenUpdate invalid, List<string> frames, string session, ref int checks)
    {
        using var decoder = new RemoteHelpDeltaDecoder();
        using (decoder.Apply(frames[0], session))
        {
            try { using var bad = decoder.Apply(Wire.Serialize(invalid), session); throw new Exception("Malformed copy accepted"); }
            catch (IOException) { checks++; }
            using var valid = decoder.Apply(frames[1], session); Require(valid.Width == 960, ref checks);
        }
    }
}
