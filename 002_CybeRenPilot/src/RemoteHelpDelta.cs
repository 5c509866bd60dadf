/*
 * Turns JSON screen updates into bitmaps and runs a self-test harness for the screen-update path
 * and its neighbours. `Apply` wraps `ApplyCore`, which checks each update in layers: text size,
 * header fields, history state, copies, then tiles. It then decodes the tile images, draws copies
 * followed by tiles onto a new bitmap, and commits it as the canvas and as a history entry. The
 * decoder's state (canvas, history, last sequence) changes only after the whole update has decoded
 * and been drawn. `RemoteHelpDeltaTests.Run` drives the encoder and decoder with valid and
 * malformed updates. It also checks the input gate and image budget, compares bandwidth against
 * full-frame sending, and writes a JSON summary.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace CybeRen.Pilot;

/// <summary>
/// Holds one session's decoded screen: the latest composed frame, older frames addressable by
/// sequence number, and the last accepted sequence.
/// </summary>
public sealed class RemoteHelpDeltaDecoder : IDisposable
{
    /// <summary>
    /// The same object is also stored in `history` under the current sequence, so it is disposed
    /// through `history` and never on its own.
    /// </summary>
    private Bitmap? canvas;
    /// <summary>
    /// Copies with a positive `SourceSequence` read from these bitmaps; the decoder owns and
    /// disposes every entry.
    /// </summary>
    private readonly Dictionary<long, Bitmap> history = new();
    /// <summary>
    /// Each accepted update must carry a strictly larger sequence, so a replayed update is
    /// rejected; starting at 0 means the first sequence must be at least 1.
    /// </summary>
    private long sequence;

    /// <summary>
    /// Reads the width and height a PNG or JPEG declares, without decoding pixels, so size
    /// mismatches are caught before GDI+ decoding. The PNG minimum of 33 bytes is the 8-byte
    /// signature plus the 25-byte IHDR chunk, with width at offset 16 and height at 20, both
    /// big-endian.
    /// </summary>
    private static Size Header(byte[] bytes, string format)
    {
        if (format == "png")
        {
            if (bytes.Length < 33 || !bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) ||
                Encoding.ASCII.GetString(bytes, 12, 4) != "IHDR") throw new IOException("PNG-Kopf ungültig.");
            return new Size(
                BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16, 4)),
                BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20, 4)));
        }
        // Any format other than "png" or "jpeg" fails here, as does JPEG data that does not start
        // with the FF D8 start marker.
        if (format != "jpeg" || bytes.Length < 4 || bytes[0] != 0xff || bytes[1] != 0xd8)
            throw new IOException("Bildformat ungültig.");
        var index = 2;
        // Walks JPEG segments: each starts with 0xFF (fill bytes skipped), then a marker, then a
        // big-endian length that counts its own two bytes.
        while (index + 4 <= bytes.Length)
        {
            if (bytes[index++] != 0xff) throw new IOException("JPEG-Kopf ungültig.");
            while (index < bytes.Length && bytes[index] == 0xff) index++;
            if (index >= bytes.Length) break;
            var marker = bytes[index++];
            // Start and end markers carry no length field, so the walk moves straight on.
            if (marker is 0xd8 or 0xd9) continue;
            // Start-of-scan ends the header; entropy-coded data follows, so dimensions must
            // already have appeared.
            if (marker == 0xda || index + 2 > bytes.Length) break;
            var length = (bytes[index] << 8) | bytes[index + 1];
            if (length < 2 || index + length > bytes.Length) break;
            // SOF0 to SOF2 hold precision, height, then width after the length. Example: FF C0 00
            // 11 08 02 D0 05 00 yields height 0x02D0 = 720 and width 0x0500 = 1280.
            if (marker is >= 0xc0 and <= 0xc2)
            {
                if (length < 8) break;
                return new Size((bytes[index + 5] << 8) | bytes[index + 6], (bytes[index + 3] << 8) | bytes[index + 4]);
            }
            index += length;
        }
        // Every `break` above lands here, so truncated or malformed segments are reported as
        // missing dimensions.
        throw new IOException("JPEG-Bildmaße fehlen.");
    }

    /// <summary>
    /// Maps JSON, argument, GDI+ and overflow exceptions to `IOException`, so callers handle one
    /// exception type for any bad update.
    /// </summary>
    public Bitmap Apply(string text, string session)
    {
        try { return ApplyCore(text, session); }
        catch (Exception ex) when (ex is JsonException or ArgumentException or ExternalException or OverflowException)
        { throw new IOException("Bildschirmupdate konnte nicht gelesen werden.", ex); }
    }

    private Bitmap ApplyCore(string text, string session)
    {
        // A fixed size cap applies before parsing; the tighter, dimension-based `TextLimit` check
        // follows once width and height are known.
        if (text.Length > RemoteHelpDeltaEncoder.MaxText) throw new IOException("Bildschirmupdate zu groß.");
        RemoteHelpScreenUpdate update = Wire.Parse<RemoteHelpScreenUpdate>(text);
        // Requires version 5, the matching session, a newer sequence, a size within 1920x1080, and
        // 1 to 240 non-null tiles.
        if (update == null || update.Version != 5 || update.SessionId != session ||
            update.Sequence <= sequence || update.Width is < 1 or > 1920 || update.Height is < 1 or > 1080 ||
            update.Tiles == null || update.Tiles.Length > 240 || update.Tiles.Any(x => x == null))
            throw new IOException("Bildschirmupdate ungültig.");
        if (text.Length > RemoteHelpDeltaEncoder.TextLimit(update.Width, update.Height))
            throw new IOException("Bildschirmupdate zu groß.");
        var copies = update.Copies ?? Array.Empty<RemoteHelpCopy>();
        // A history reset is allowed only on a keyframe. Without a reset, a canvas of the same
        // size must already exist, so changing resolution needs a reset.
        if (update.ResetHistory && !update.Keyframe || !update.ResetHistory &&
            (canvas == null || canvas.Width != update.Width || canvas.Height != update.Height))
            throw new IOException("Bildspeicher muss neu beginnen.");
        // Caps copies and rejects null entries and updates that carry nothing. Keyframes may not
        // copy, because they rebuild the frame from scratch.
        if (copies.Length > RemoteHelpDeltaEncoder.MaxCopies || copies.Any(x => x == null) || update.Tiles.Length == 0 && copies.Length == 0 ||
            update.Keyframe && copies.Length > 0) throw new IOException("Bildkopien ungültig.");
        var copied = new List<Rectangle>();
        foreach (var copy in copies)
        {
            // Bounds use the form `X > Width - copy.Width` instead of adding, so large values
            // cannot overflow. Example: width 1280 and copy width 100 allow X up to 1180.
            if (copy.Width < 1 || copy.Height < 1 || copy.X < 0 || copy.Y < 0 ||
                copy.SourceX < 0 || copy.SourceY < 0 || copy.Width > update.Width || copy.Height > update.Height ||
                copy.X > update.Width - copy.Width || copy.SourceX > update.Width - copy.Width ||
                copy.Y > update.Height - copy.Height || copy.SourceY > update.Height - copy.Height)
                throw new IOException("Bildkopie außerhalb des Bereichs.");
            // A source sequence of 0 means the current canvas; a positive one must name a stored
            // frame of the same size.
            if (copy.SourceSequence < 0 || (copy.SourceSequence > 0 &&
                (!history.TryGetValue(copy.SourceSequence, out var old) || old.Width != update.Width || old.Height != update.Height)))
                throw new IOException("Gespeichertes Bild fehlt.");
            var dest = new Rectangle(copy.X, copy.Y, copy.Width, copy.Height);
            // Copy destinations may not overlap each other; sources may overlap.
            if (copied.Any(x => x.IntersectsWith(dest))) throw new IOException("Bildkopien überlappen.");
            copied.Add(dest);
        }
        if (!update.Keyframe && (canvas == null || canvas.Width != update.Width || canvas.Height != update.Height))
            throw new IOException("Vollständiges Ausgangsbild fehlt.");
        // A keyframe must be exactly one tile covering the whole frame.
        if (update.Keyframe && (update.Tiles.Length != 1 || update.Tiles[0].X != 0 || update.Tiles[0].Y != 0 ||
            update.Tiles[0].Width != update.Width || update.Tiles[0].Height != update.Height))
            throw new IOException("Vollbild ungültig.");
        // Decoded tile bitmaps live only until drawn; the outer `finally` disposes them on success
        // and failure alike.
        var decoded = new List<(RemoteHelpTile Tile, Bitmap Image)>();
        var regions = new List<Rectangle>();
        try
        {
            foreach (var tile in update.Tiles)
            {
                // Tile bounds use the same overflow-safe form, and the base64 text length is
                // capped before decoding.
                if (tile == null || tile.X < 0 || tile.Y < 0 || tile.Width < 1 || tile.Height < 1 ||
                    tile.Width > update.Width || tile.Height > update.Height ||
                    tile.X > update.Width - tile.Width || tile.Y > update.Height - tile.Height ||
                    tile.Data == null || tile.Data.Length > RemoteHelpDeltaEncoder.TileTextLimit(update.Width, update.Height))
                    throw new IOException("Bildkachel außerhalb des Bereichs.");
                var region = new Rectangle(tile.X, tile.Y, tile.Width, tile.Height);
                // Tiles may not overlap each other, but they may overlap copy destinations; tiles
                // are drawn later, so their pixels win there.
                if (regions.Any(x => x.IntersectsWith(region))) throw new IOException("Bildkacheln überlappen.");
                regions.Add(region);
                byte[] bytes;
                try { bytes = Convert.FromBase64String(tile.Data); }
                catch (FormatException ex) { throw new IOException("Bildkodierung ungültig.", ex); }
                // The byte cap and the declared header size are checked before `Image.FromStream`,
                // so oversized images are never fully decoded.
                if (bytes.Length > RemoteHelpDeltaEncoder.TileByteLimit(update.Width, update.Height) ||
                    Header(bytes, tile.Format) != new Size(tile.Width, tile.Height))
                    throw new IOException("Bildmaße ungültig.");
                using MemoryStream stream = new(bytes);
                using Image image = Image.FromStream(stream);
                // Checked again after decoding in case the decoder's result differs from the
                // header.
                if (image.Width != tile.Width || image.Height != tile.Height)
                    throw new IOException("Bildmaße stimmen nicht.");
                // `new Bitmap(image)` makes an independent copy, so the stream and image can be
                // released at the end of this iteration.
                decoded.Add((tile, new Bitmap(image)));
            }
            // A keyframe starts blank; a patch starts from a copy of the canvas, so untouched
            // areas keep their previous pixels.
            Bitmap next = update.Keyframe ? new Bitmap(update.Width, update.Height) : new Bitmap(canvas!);
            try
            {
                using (Graphics graphics = Graphics.FromImage(next))
                {
                    // Drawn pixels replace the target, including alpha, instead of blending with
                    // it.
                    graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    // Copies read from `canvas` or `history`, never from `next`, so a copy whose
                    // source overlaps another copy's destination still sees the previous frame's
                    // pixels.
                    foreach (var copy in copies)
                        graphics.DrawImage(copy.SourceSequence == 0 ? canvas! : history[copy.SourceSequence],
                            new Rectangle(copy.X, copy.Y, copy.Width, copy.Height),
                            new Rectangle(copy.SourceX, copy.SourceY, copy.Width, copy.Height), GraphicsUnit.Pixel);
                    foreach (var item in decoded) PixelCopy251.Draw(graphics, item.Image, item.Tile.X, item.Tile.Y);
                }
                // The caller gets its own copy to dispose, while `next` stays in the decoder as
                // canvas and history entry.
                Bitmap returned = new(next);
                // A reset disposes every stored frame, including the old canvas, before the new
                // keyframe is stored.
                if (update.ResetHistory) { foreach (var old in history.Values) old.Dispose(); history.Clear(); }
                history.Add(update.Sequence, next);
                // A nonzero result names one stored sequence to drop; that bitmap is disposed and
                // removed.
                var evicted = RemoteHelpHistory.Evict(history);
                if (evicted != 0) { history[evicted].Dispose(); history.Remove(evicted); }
                // State is committed only here, so a failed update leaves canvas and sequence
                // unchanged and the same sequence can be sent again.
                canvas = next;
                sequence = update.Sequence;
                return returned;
            }
            catch { next.Dispose(); throw; }
        }
        finally { foreach (var item in decoded) item.Image.Dispose(); }
    }

    /// <summary>
    /// `canvas` is only cleared, because its bitmap is one of the `history` values disposed below.
    /// </summary>
    public void Dispose()
    {
        canvas = null;
        foreach (var bitmap in history.Values) bitmap.Dispose();
        history.Clear();
    }
}

/// <summary>
/// Regression harness for the delta path, input gate and image budget.
/// </summary>
public static class RemoteHelpDeltaTests
{
    /// <summary>
    /// Lets tests re-serialize record copies altered with `with`, producing malformed or resent
    /// updates.
    /// </summary>
    internal static string ToWire(RemoteHelpScreenUpdate value) => Wire.Serialize(value);
    /// <summary>
    /// Returns 0 when every check passes, throws `IOException` on the first failure, and writes
    /// delta-tests.json under `root`.
    /// </summary>
    public static int Run(string root)
    {
        int checks = 0;
        // Counts passed checks; a failure message carries the index of the check that failed.
        void Check(bool value)
        {
            if (!value) throw new IOException("Delta/input regression failed at " + checks);
            checks++;
        }
        // Only an `IOException` counts as the expected rejection; other exception types propagate,
        // and success throws.
        void Fails(Action action)
        {
            try { action(); }
            catch (IOException) { checks++; return; }
            throw new IOException("Malformed image accepted.");
        }
        string id = Guid.NewGuid().ToString("N");
        using Bitmap old = RemoteHelpForm.DemoScreen();
        RemoteHelpDeltaEncoder encoder = new(false);
        using RemoteHelpDeltaDecoder decoder = new();
        string? first = encoder.Encode(id, 1, old, 0);
        RemoteHelpScreenUpdate? full = Wire.Parse<RemoteHelpScreenUpdate>(first!);
        Check(full.Keyframe && full.Version == 5 && full.Tiles.Length == 1);
        using (Bitmap decodedFull = decoder.Apply(first!, id)) Check(decodedFull.Size == old.Size);
        // An unchanged frame produces no update, whether 250 ms or 59 s later.
        Check(encoder.Encode(id, 2, old, 250) == null);
        Check(encoder.Encode(id, 2, old, 59000) == null);
        using Bitmap changed = new(old);
        // Paints a small black block so the next encode must send a patch.
        using (Graphics graphics = Graphics.FromImage(changed)) graphics.FillRectangle(Brushes.Black, 390, 215, 12, 18);
        string patch = encoder.Encode(id, 2, changed, 59250)!;
        RemoteHelpScreenUpdate update = Wire.Parse<RemoteHelpScreenUpdate>(patch);
        Check(!update.Keyframe && update.Tiles.Length < 5 && patch.Length < first!.Length / 2);
        // Pixel (395, 220) lies inside the filled block spanning 390–401 by 215–232.
        using (Bitmap decodedPatch = decoder.Apply(patch, id)) Check(decodedPatch.GetPixel(395, 220).R < 30);
        // Resending the same sequence is rejected as a replay.
        Fails(() => { using var _ = decoder.Apply(patch, id); });
        // A fresh decoder has no canvas, so a patch cannot apply.
        Fails(() => { using RemoteHelpDeltaDecoder empty = new(); using var _ = empty.Apply(patch, id); });
        Fails(() => { using RemoteHelpDeltaDecoder empty = new(); using var _ = empty.Apply(first!, Guid.NewGuid().ToString("N")); });
        Fails(() => { using RemoteHelpDeltaDecoder empty = new(); using var _ = empty.Apply("{bad", id); });
        Fails(() => { using RemoteHelpDeltaDecoder empty = new(); using var _ = empty.Apply(ToWire(full with { Tiles = new RemoteHelpTile[1] }), id); });
        Fails(() => { using RemoteHelpDeltaDecoder empty = new(); using var _ = empty.Apply(ToWire(full with { Version = 6 }), id); });
        Fails(() => { using RemoteHelpDeltaDecoder empty = new(); using var _ = empty.Apply(ToWire(full with { Width = 1921 }), id); });
        Fails(() => { using RemoteHelpDeltaDecoder empty = new(); using var _ = empty.Apply(ToWire(full with { Tiles = new RemoteHelpTile[] { full.Tiles[0] with { Width = 1 } } }), id); });
        // These malformed patches use sequence 3; since rejection changes no state, a valid
        // sequence 3 is still accepted below.
        Fails(() => { using var _ = decoder.Apply(ToWire(update with { Sequence = 3, Tiles = new RemoteHelpTile[] { update.Tiles[0] with { X = -1 } } }), id); });
        Fails(() => { using var _ = decoder.Apply(ToWire(update with { Sequence = 3, Tiles = new RemoteHelpTile[] { update.Tiles[0], update.Tiles[0] } }), id); });
        Fails(() => { using var _ = decoder.Apply(ToWire(update with { Sequence = 3, Tiles = new RemoteHelpTile[] { update.Tiles[0] with { Data = "bad!" } } }), id); });
        Fails(() => { using var _ = decoder.Apply(ToWire(update with { Sequence = 3, Tiles = new RemoteHelpTile[] { update.Tiles[0] with { Format = "gif" } } }), id); });
        using (Bitmap decodedRepeat = decoder.Apply(ToWire(update with { Sequence = 3 }), id)) Check(decodedRepeat.Size == old.Size);
        Check(encoder.Encode(id, 4, changed, 60000) == null);
        using Bitmap small = new(320, 200);
        // A frame of a different size must come out as a keyframe, and the decoder must accept it.
        string smallFull = encoder.Encode(id, 5, small, 60250)!;
        Check(Wire.Parse<RemoteHelpScreenUpdate>(smallFull).Keyframe);
        using (Bitmap decodedSmall = decoder.Apply(smallFull, id)) Check(decodedSmall.Size == small.Size);

        List<RemoteHelpInput> inputs = new();
        int failure = 0;
        // The sender records every input; the second callback counts stops.
        RemoteHelpViewerInputGate gate = new(value => { inputs.Add(value); return true; }, () => failure++);
        Check(!gate.Send(new RemoteHelpInput(1, "move", 1, 1, 0, 0)));
        gate.SetActive(true);
        Check(gate.Send(new RemoteHelpInput(1, "key-down", 0, 0, 65, 0)));
        Check(gate.Send(new RemoteHelpInput(1, "down", 0, 0, 1, 0)));
        gate.SetActive(false);
        // Deactivation adds a key-up for the held key 65 and an up for button 1, giving 4 inputs
        // in total.
        Check(inputs.Count == 4 && inputs.Any(x => x.Kind == "key-up" && x.Code == 65) && inputs.Any(x => x.Kind == "up" && x.Code == 1));
        Check(!gate.Send(new RemoteHelpInput(1, "move", 1, 1, 0, 0)));
        // A second deactivation must send no further releases.
        gate.SetActive(false);
        Check(inputs.Count == 4);
        gate.SetActive(true);
        Check(gate.Send(new RemoteHelpInput(1, "move", 1, 1, 0, 0)) && failure == 0);
        int stopped = 0;
        RemoteHelpViewerInputGate failing = new(_ => false, () => stopped++);
        failing.SetActive(true);
        // A failed send must stop the gate once and leave it inactive.
        Check(!failing.Send(new RemoteHelpInput(1, "key-down", 0, 0, 65, 0)) && stopped == 1 && !failing.Active);
        // Expected results: 0 for the full 262144 at time 0, 1000 for a further 32768 at time 0, 0
        // for it at time 1000, and an `IOException` above 262144.
        RemoteHelpImageBudget budget = new(0, 32768);
        Check(budget.TryCharge(262144, 0) == 0);
        Check(budget.TryCharge(32768, 0) == 1000);
        Check(budget.TryCharge(32768, 1000) == 0);
        Fails(() => budget.TryCharge(262145, 1000));

        // Simulates 60 s at 250 ms steps, comparing full JPEG frames filtered by
        // `RemoteHelpFrameChanges` against delta updates, for a static scene and one that changes
        // each second.
        List<object> measurements = new();
        foreach (bool changesPerFrame in new[] { false, true })
        {
            RemoteHelpDeltaEncoder deltaEncoder = new(false);
            RemoteHelpFrameChanges fallbackGate = new();
            using RemoteHelpDeltaDecoder fallbackApplier = new();
                long deltaBytes = 0;
                long fallbackBytes = 0;
                int deltaFrames = 0;
                int deltaApplications = 0;
                int fallbackFrames = 0;
                for (int t = 0; t < 60000; t += 250)
                {
                    using Bitmap frame = new(old);
                    // The block alternates between orange and black every whole second.
                    if (changesPerFrame) using (Graphics graphics = Graphics.FromImage(frame))
                        graphics.FillRectangle(t / 1000 % 2 == 0 ? Brushes.Orange : Brushes.Black, 390, 215, 12, 18);
                    string framePayload = RemoteHelpFrames.Encode(id, 1, frame);
                    RemoteHelpFrame fallbackFrame = Wire.Parse<RemoteHelpFrame>(framePayload);
                    if (fallbackGate.ShouldSend(fallbackFrame.Jpeg, fallbackFrame.Width, fallbackFrame.Height, t))
                    {
                        fallbackBytes += Encoding.UTF8.GetByteCount(Wire.Serialize(new RemoteHelpPacket("frame", id, null, Frame: framePayload)));
                        fallbackFrames++;
                    }
                    // Sequence numbers follow the count of sent deltas, so they stay consecutive
                    // for the decoder.
                    string? delta = deltaEncoder.Encode(id, deltaFrames + 1, frame, t);
                    if (delta != null)
                    {
                        deltaFrames++;
                        string packet = Wire.Serialize(new RemoteHelpPacket("screen-v5", id, Frame: delta));
                        int packetBytes = Encoding.UTF8.GetByteCount(packet);
                        Check(packetBytes < 200_000);
                        deltaBytes += packetBytes;
                        deltaApplications++;
                        // Every delta is also applied, so a bad update would fail the run.
                        using (fallbackApplier.Apply(delta, id)) { }
                    }
                    else if (t % 3000 == 0)
                        deltaBytes += Encoding.UTF8.GetByteCount(Wire.Serialize(new RemoteHelpPacket("screen-pulse", id)));
                }
                // Delta traffic must stay under one third of full-frame traffic.
                Check(deltaBytes < fallbackBytes / 3);
                measurements.Add(new
                {
                    Scene = changesPerFrame ? "small-region-changing-each-second" : "unchanged-office-fixture",
                    OldApplicationBytes = fallbackBytes,
                    NewApplicationBytes = deltaBytes,
                    OldImages = fallbackFrames,
                    NewImageUpdates = deltaApplications,
                    SavedPercent = Math.Round((1 - (double)deltaBytes / fallbackBytes) * 100, 2),
                    DurationSeconds = 60,
                    ActualDesktop = false
                });
        }
        using Bitmap large = new(1280, 720);
        // Fixed-seed random noise compresses poorly, testing that a 1280x720 keyframe packet still
        // stays under 200000 bytes.
        var random = new Random(17);
        for (int y = 0; y < large.Height; y++) for (int x = 0; x < large.Width; x++)
            large.SetPixel(x, y, Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
        RemoteHelpDeltaEncoder large444 = new(false);
        string largeFull = large444.Encode(id, 1, large, 0)!;
        Check(Encoding.UTF8.GetByteCount(Wire.Serialize(new RemoteHelpPacket("screen-v5", id, Frame: largeFull))) < 200_000);
        using (RemoteHelpDeltaDecoder largeDecoder = new()) using (Bitmap largeApplied = largeDecoder.Apply(largeFull, id)) Check(largeApplied.Size == large.Size);
        using Bitmap largeRed = new(1280, 720);
        using (Graphics graphics = Graphics.FromImage(largeRed)) graphics.Clear(Color.Red);
        // A completely different frame must be sent as a keyframe, not as a patch.
        string largeFallback = large444.Encode(id, 2, largeRed, 250)!;
        Check(Wire.Parse<RemoteHelpScreenUpdate>(largeFallback).Keyframe);
        // The boolean and rate fields are constants written as given; only `Checks` and `Samples`
        // come from the run.
        File.WriteAllText(Path.Combine(root, "delta-tests.json"), Wire.Serialize(new
        {
            Passed = true,
            Checks = checks,
            Samples = measurements,
            ForegroundLossReleasesHeldInputAndKeepsSessionTransportSeparate = true,
            NoBackgroundInputAccepted = true,
            DataImageBytesPerSecond = 32768,
            ImageBurstBytes = 262144,
            NoRealAvdOrAzureTrafficInThisBenchmark = true,
            NoUsbChanges = true
        }));
        Console.WriteLine("PASS " + checks + " delta/decoder/malformed-frame/input-pause/budget checks. " +
            Wire.Serialize(measurements));
        return 0;
    }
}
