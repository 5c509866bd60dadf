/*
 * Turns successive screen captures into JSON screen-update strings for a remote-help session.
 * Encode reads the bitmap's pixels and predicts the new frame from the last sent state plus copy
 * commands. It then sends only the changed 64-pixel blocks as PNG or JPEG tiles, and falls back to
 * a full-screen keyframe when the delta is too large or costs more. The encoder keeps the last
 * sent pixel state, a history of states keyed by sequence, and, with still refinement on, a set of
 * blocks that were sent lossily or moved. When a frame brings nothing new, Refine resends those
 * blocks as PNG. Checkpoint snapshots this state so it can be put back, and Reset makes the next
 * Encode start with a keyframe.
 */
using System;
using System.IO;
using System.Buffers;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CybeRen.Pilot;

/// <summary>
/// One serialized update: keyframes carry a single full-screen tile and null Copies, while deltas
/// carry changed tiles plus copy commands; ResetHistory mirrors the encoder flag that is set after
/// a reset or size change.
/// </summary>
public sealed record RemoteHelpScreenUpdate(int Version, string SessionId, long Sequence,
    int Width, int Height, bool Keyframe, RemoteHelpTile[] Tiles, RemoteHelpCopy[]? Copies = null,
    bool ResetHistory = false);

public sealed class RemoteHelpDeltaEncoder
{
    public const int TileSize = 64, LegacyMaxText = 145000, MaxText = 300000, MaxCopies = 32;
    /// <summary>
    /// Pixel state the receiver should hold after the last update, in 32bpp order; null until the
    /// first successful Encode or after Reset.
    /// </summary>
    byte[]? previous;
    /// <summary>
    /// Array from the last unchanged-size capture, handed back to ReadPixels for reuse; it is
    /// cleared whenever the capture becomes previous, so the two never share an array.
    /// </summary>
    byte[]? captureBuffer;
    int width, height;
    readonly bool refineStill;

    /// <summary>
    /// The byte budget is 145000 - 20000 = 125000 up to 1280x720 and 300000 - 75000 = 225000 above
    /// it; TileTextLimit turns that into Base64 length, e.g. 4 * ((225000 + 2) / 3) = 300000.
    /// </summary>
    public static int TileByteLimit(int width, int height) => width <= 1280 && height <= 720
        ? LegacyMaxText - 20000
        : MaxText - 75000;
    public static int TileTextLimit(int width, int height) => 4 * ((TileByteLimit(width, height) + 2) / 3);
    public static int TextLimit(int width, int height) => width <= 1280 && height <= 720 ? LegacyMaxText : MaxText;
    public string LastReason { get; private set; } = "initial";
    bool resetHistory = true;
    /// <summary>
    /// Pixel state after each encoded sequence; its entries share arrays with previous rather than
    /// copying them.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<long, byte[]> history = new();
    /// <summary>
    /// Blocks awaiting a sharp resend, mapped to the number of distinct colours sampled in them;
    /// fewer colours are refined first.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<Rectangle, int> pendingRefinement = new();

    public RemoteHelpDeltaEncoder(bool refineStill = false) => this.refineStill = refineStill;

    public int PendingRefinements => pendingRefinement.Count;

    /// <summary>
    /// The returned action puts back the dimensions, flags, reason and both dictionaries as they
    /// were at this call; pixel arrays are restored by reference, not copied.
    /// </summary>
    public Action Checkpoint()
    {
        var pixels = previous;
        var savedWidth = width;
        var savedHeight = height;
        var savedReset = resetHistory;
        var savedReason = LastReason;
        var savedHistory = new System.Collections.Generic.Dictionary<long, byte[]>(history);
        var savedRefinement = new System.Collections.Generic.Dictionary<Rectangle, int>(pendingRefinement);
        return () =>
        {
            previous = pixels;
            width = savedWidth;
            height = savedHeight;
            resetHistory = savedReset;
            LastReason = savedReason;
            history.Clear();
            foreach (var entry in savedHistory)
                history.Add(entry.Key, entry.Value);
            pendingRefinement.Clear();
            foreach (var entry in savedRefinement)
                pendingRefinement.Add(entry.Key, entry.Value);
        };
    }

    /// <summary>
    /// Dropping previous makes the next Encode treat the frame as new and emit a keyframe with the
    /// history-reset flag, reported as "resume".
    /// </summary>
    public void Reset()
    {
        LastReason = "resume";
        previous = null;
        captureBuffer = null;
        history.Clear();
        pendingRefinement.Clear();
        resetHistory = true;
    }
    internal static byte[] Pixels(Bitmap image) => ReadPixels(image, null);

    static byte[] ReadPixels(Bitmap image, byte[]? reuse)
    {
        Bitmap? converted = null;
        var source = image;
        try
        {
            // Other formats are redrawn into 32bpp ARGB with SourceCopy, so alpha is copied rather
            // than blended against the blank target.
            if (image.PixelFormat != PixelFormat.Format32bppArgb)
            {
                converted = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
                using var graphics = Graphics.FromImage(converted);
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                graphics.DrawImage(image, 0, 0);
                source = converted;
            }
            var data = source.LockBits(new Rectangle(Point.Empty, source.Size), ImageLockMode.ReadOnly,
                PixelFormat.Format32bppArgb);
            try
            {
                var length = image.Width * image.Height * 4;
                // The caller's buffer is reused only when its length matches width * height * 4;
                // after a size change a new array is allocated.
                var buffer = reuse != null && reuse.Length == length ? reuse : new byte[length];
                // When rows are padded the stride exceeds width * 4, so each row is copied
                // separately to keep the output tightly packed.
                if (data.Stride == image.Width * 4)
                    System.Runtime.InteropServices.Marshal.Copy(data.Scan0, buffer, 0, buffer.Length);
                else
                    for (var y = 0; y < image.Height; y++)
                        System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, buffer,
                            y * image.Width * 4, image.Width * 4);
                return buffer;
            }
            finally
            {
                source.UnlockBits(data);
            }
        }
        finally
        {
            converted?.Dispose();
        }
    }

    /// <summary>
    /// Any format other than "png" is encoded as JPEG at the given quality; Single throws if the
    /// system does not report exactly one JPEG encoder.
    /// </summary>
    static byte[] EncodeImage(Bitmap image, string format, long quality = 85)
    {
        using var stream = new MemoryStream();
        if (format == "png") image.Save(stream, ImageFormat.Png);
        else
        {
            var encoder = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().Single(x => x.FormatID == ImageFormat.Jpeg.Guid);
            using var parameters = new EncoderParameters(1);
            parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
            image.Save(stream, encoder, parameters);
        }
        return stream.ToArray();
    }
    RemoteHelpTile Tile(Bitmap image, Rectangle rect, int maxText)
    {
        // Cloning to 24bpp drops alpha before either encoding is tried.
        using var copy = image.Clone(rect, PixelFormat.Format24bppRgb);
        var png = EncodeImage(copy, "png");
        var jpeg = EncodeImage(copy, "jpeg");
        // PNG wins unless its Base64 overflows the text limit or, with still
        // refinement, it costs more than twice the JPEG.
        var usePng = 4 * ((png.Length + 2) / 3) + 1024 <= maxText
            && (!refineStill || png.Length <= jpeg.Length * 2);
        return new RemoteHelpTile(rect.X, rect.Y, rect.Width, rect.Height, usePng ? "png" : "jpeg",
            Convert.ToBase64String(usePng ? png : jpeg));
    }

    /// <summary>
    /// Estimates the update size from a fixed base, a fixed cost per copy and per tile, and each
    /// tile's decoded byte count; e.g. an 8-character Base64 string ending in "==" counts 8 / 4 * 3
    /// - 2 = 4 bytes.
    /// </summary>
    static int PayloadBytes(System.Collections.Generic.IEnumerable<RemoteHelpTile> parts, int copies) =>
        37 + 20 * copies + parts.Sum(tile => 13 + tile.Data.Length / 4 * 3 -
            (tile.Data.EndsWith("==", StringComparison.Ordinal) ? 2 : tile.Data.EndsWith("=", StringComparison.Ordinal) ? 1 : 0));

    void MarkRefinement(Rectangle changed, byte[] pixels, int imageWidth, int imageHeight)
    {
        // Diff updates name blocks of 64 pixels, so the source mask follows the
        // same grid instead of relitigating every mixed renderer block.
        for (var y = changed.Top / TileSize * TileSize; y < changed.Bottom; y += TileSize)
            for (var x = changed.Left / TileSize * TileSize; x < changed.Right; x += TileSize)
            {
                // Blocks on the right or bottom edge are clipped to the image, so their rectangles
                // match those Encode builds.
                var rect = new Rectangle(x, y, Math.Min(TileSize, imageWidth - x), Math.Min(TileSize, imageHeight - y));
                if (rect.IsEmpty || pendingRefinement.ContainsKey(rect)) continue;
                var colors = new System.Collections.Generic.HashSet<int>();
                // One pixel in every 8 along each axis is sampled, 64 samples for a full block,
                // and only the first three bytes are keyed, leaving out alpha.
                for (var sampleY = rect.Top; sampleY < rect.Bottom; sampleY += 8)
                    for (var sampleX = rect.Left; sampleX < rect.Right; sampleX += 8)
                    {
                        var offset = (sampleY * imageWidth + sampleX) * 4;
                        colors.Add(pixels[offset] | pixels[offset + 1] << 8 | pixels[offset + 2] << 16);
                    }
                pendingRefinement.Add(rect, colors.Count);
            }
    }

    /// <summary>
    /// Parses the update just produced, so the mask follows exactly what was sent, including any
    /// JPEG fallback chosen inside Tile or Encode.
    /// </summary>
    void TrackRefinement(string text, byte[] pixels, int imageWidth, int imageHeight)
    {
        if (!refineStill) return;
        var update = Wire.Parse<RemoteHelpScreenUpdate>(text);
        // A keyframe replaces the whole screen, so older marks are dropped before its own
        // full-screen tile is judged.
        if (update.Keyframe) pendingRefinement.Clear();
        // Copied regions are marked because their pixels come from older, possibly lossy, states.
        foreach (var copy in update.Copies ?? Array.Empty<RemoteHelpCopy>())
            MarkRefinement(new Rectangle(copy.X, copy.Y, copy.Width, copy.Height), pixels, imageWidth, imageHeight);
        foreach (var tile in update.Tiles)
        {
            var rect = new Rectangle(tile.X, tile.Y, tile.Width, tile.Height);
            if (tile.Format == "jpeg")
                MarkRefinement(rect, pixels, imageWidth, imageHeight);
            else
                // A sharp tile supersedes all refinements it covers; keeping a
                // partial mask would spend the next tick sending old JPEG data.
                foreach (var source in pendingRefinement.Keys.Where(rect.Contains).ToArray())
                    pendingRefinement.Remove(source);
        }
    }

    /// <summary>
    /// Runs only when a frame of unchanged size matches the prediction and has no copies; it
    /// returns null, with reason "unchanged", when nothing awaits refinement.
    /// </summary>
    string Refine(string session, long sequence, Bitmap image, byte[] pixels)
    {
        if (pendingRefinement.Count == 0)
        {
            LastReason = "unchanged";
            return null;
        }
        var parts = new System.Collections.Generic.List<RemoteHelpTile>();
        var patches = new System.Collections.Generic.List<Rectangle>();
        var bytes = 512;
        foreach (var item in pendingRefinement.OrderBy(x => x.Value)
            // Fewest sampled colours first, then nearest the screen centre.
            .ThenBy(x => Math.Abs(x.Key.Left * 2 + x.Key.Width - image.Width)
                + Math.Abs(x.Key.Top * 2 + x.Key.Height - image.Height)))
        {
            using var patch = image.Clone(item.Key, PixelFormat.Format24bppRgb);
            var tile = new RemoteHelpTile(item.Key.X, item.Key.Y, item.Key.Width, item.Key.Height, "png",
                Convert.ToBase64String(EncodeImage(patch, "png")));
            var tileBytes = Wire.Serialize(tile).Length + 1;
            // The first block is always taken; later ones stop the loop once the running estimate,
            // which starts at 512, would pass 48000 bytes or 240 tiles are reached.
            if (parts.Count > 0 && (bytes + tileBytes > 48_000 || parts.Count == 240))
                break;
            parts.Add(tile);
            patches.Add(item.Key);
            bytes += tileBytes;
        }
        var text = Wire.Serialize(new RemoteHelpScreenUpdate(5, session, sequence, image.Width,
            image.Height, false, parts.ToArray(), Array.Empty<RemoteHelpCopy>(), false));
        if (text.Length > 48_000 || text.Length > TextLimit(image.Width, image.Height))
            throw new IOException("Bildschirmupdate zu groß.");
        // A counted transport credit can still be awaiting ScreenAck. Reusing
        // that update's backing buffer would let a concurrent refinement tick
        // mutate captured visitor pixels before transmission.
        var nextPrevious = pixels.AsSpan().SequenceEqual(previous.AsSpan())
            ? previous : (byte[])previous.Clone();
        foreach (var patch in patches)
        {
            if (!ReferenceEquals(nextPrevious, previous))
                for (var yy = patch.Top; yy < patch.Bottom; yy++)
                    Array.Copy(pixels, (yy * image.Width + patch.X) * 4, nextPrevious,
                        (yy * image.Width + patch.X) * 4, patch.Width * 4);
            // Each sent block leaves the mask, so the next idle tick moves on to the next batch.
            pendingRefinement.Remove(patch);
        }
        previous = nextPrevious;
        history[sequence] = nextPrevious;
        var refinementEvicted = RemoteHelpHistory.Evict(history);
        if (refinementEvicted != 0)
            history.Remove(refinementEvicted);
        LastReason = "quality-refinement";
        return text;
    }

    public string Encode(string session, long sequence, Bitmap image, long now, Point? motion = null)
    {
        var maxText = TextLimit(image.Width, image.Height);
        // The session must be a 32-digit GUID without separators, the sequence must be at least 1,
        // and the size must lie within 1x1 to 1920x1080.
        if (!Guid.TryParseExact(session, "N", out _) || sequence < 1 || image.Width is < 1 or > 1920 || image.Height is < 1 or > 1080)
            throw new IOException("Bildschirmbereich ungültig.");
        // width and height still describe the last encoded frame here, so a new size discards the
        // history, which is keyed to the old layout.
        if (width != image.Width || height != image.Height)
        {
            history.Clear();
            pendingRefinement.Clear();
            resetHistory = true;
        }
        // A resume reset is reported only until the next encoded state: after a
        // keyframe succeeds, the session's ordinary bounded history resumes.
        LastReason = previous == null ? LastReason == "resume" ? "resume" : "initial" :
            width != image.Width || height != image.Height ? "size-change" : "delta";
        // When the size is unchanged, the capture array is kept for reuse; if it becomes previous,
        // it is released again further down.
        var current = ReadPixels(image, captureBuffer);
        captureBuffer = null;
        var changed = previous == null || width != image.Width || height != image.Height;
        if (!changed) captureBuffer = current;
        var parts = new System.Collections.Generic.List<RemoteHelpTile>();
        // Copy commands are looked for only when there is a previous frame of the same size to
        // copy from.
        var copies = changed ? Array.Empty<RemoteHelpCopy>() : RemoteHelpMotion.Find(previous!, current, image.Width, image.Height, motion);
        string Wrap(bool key, RemoteHelpTile[] tiles) => Wire.Serialize(new RemoteHelpScreenUpdate(5, session,
            sequence, image.Width, image.Height, key, tiles, key ? null : copies, resetHistory));
        // Verify the complete sparse payload.  An oversized update is
        // retried as a keyframe at smaller JPEG qualities.
        // Predict through already-materialized history.
        var candidate = changed ? null : copies.Length == 0 ? previous! : RemoteHelpHistory.Apply(previous!, history, image.Width, copies);
        if (!changed)
        {
            // Restore may return extra copy commands, which are appended and the prediction
            // rebuilt with them.
            var spare = RemoteHelpHistory.Restore(history, candidate, current, image.Width,
                image.Height, copies);
            if (spare.Length > 0)
            {
                copies = copies.Concat(spare).ToArray();
                candidate = RemoteHelpHistory.Apply(previous, history, image.Width, copies);
            }
        }
        if (!changed)
        {
            var boxes = new System.Collections.Generic.List<Rectangle>();
            for (var y = 0; y < image.Height; y += TileSize)
                for (var x = 0; x < image.Width; x += TileSize)
                {
                    // Each grid block yields the bounds of its pixels that differ from the
                    // prediction; unchanged blocks add nothing.
                    var box = RemoteHelpMotion.ChangedBounds(candidate!, current, image.Width,
                        new Rectangle(x, y, Math.Min(TileSize, image.Width - x), Math.Min(TileSize, image.Height - y)));
                    if (!box.IsEmpty) boxes.Add(box);
                }
            // A frame that matches the prediction without copies is used for quality refinement
            // instead of an empty delta.
            if (boxes.Count == 0 && copies.Length == 0) return Refine(session, sequence, image, current);
            boxes = RemoteHelpPatchMerge.Merge(boxes);
            // More than 240 merged patches, or one patch covering the whole screen, is sent as a
            // keyframe.
            if (boxes.Count > 240 || boxes.Count == 1 && boxes[0] == new Rectangle(Point.Empty, image.Size))
            {
                changed = true;
                LastReason = "changed-screen";
            }
            else
                foreach (var box in boxes)
                    parts.Add(Tile(image, box, maxText));
        }
        var candidateText = changed ? "" : Wrap(false, parts.ToArray());
        var anchorWins = false;
        // Past 80 tiles, a single full-screen tile is tried and chosen when it fits and its
        // estimated payload is smaller than the delta's.
        if (!changed && parts.Count > 80)
        {
            var full = Tile(image, new Rectangle(Point.Empty, image.Size), maxText);
            var anchor = Wrap(true, new[] { full });
            if (anchor.Length <= maxText && PayloadBytes(new[] { full }, 0) < PayloadBytes(parts, copies.Length))
            {
                changed = true;
                anchorWins = true;
                candidateText = anchor;
                LastReason = "delta-cost-full";
            }
        }
        // A keyframe is built when the frame is new or resized, when merging called for one, or
        // when the delta text overflows; an anchor that already won is kept.
        if ((changed && !anchorWins) || candidateText.Length > maxText || parts.Count > 240)
        {
            if (!changed) LastReason = "delta-overflow";
            changed = true;
            var anchor = Tile(image, new Rectangle(Point.Empty, image.Size), maxText);
            candidateText = Wrap(true, new[] { anchor });
            if (candidateText.Length > maxText)
            {
                // If the full-screen tile is still too long, JPEG quality is lowered step by step
                // until the text fits; after the lowest step it throws.
                foreach (var quality in new[] { 75L, 60L, 45L, 30L, 20L, 12L, 5L })
                {
                    var jpeg = EncodeImage(image, "jpeg", quality);
                    candidateText = Wrap(true, new[] { new RemoteHelpTile(0, 0, image.Width, image.Height, "jpeg", Convert.ToBase64String(jpeg)) });
                    if (candidateText.Length <= maxText)
                        break;
                }
            }
            if (candidateText.Length > maxText)
                throw new IOException("Bildschirmupdate zu groß.");
        }
        if (changed)
        {
            // captureBuffer is cleared so the next capture cannot overwrite the new previous
            // state.
            previous = current;
            captureBuffer = null;
        }
        else
        {
            // Copy commands may already have materialized relay-owned history.
            // Never overwrite the authority that those commands may reference.
            if (parts.Count > 0 && candidate == previous) candidate = (byte[])candidate!.Clone();
            previous = candidate!;
            // Changed tile rows are copied from the capture into the predicted state, so previous
            // matches what the receiver will show.
            foreach (var part in parts)
                for (var yy = part.Y; yy < part.Y + part.Height; yy++)
                    Array.Copy(current, (yy * image.Width + part.X) * 4, previous, (yy * image.Width + part.X) * 4, part.Width * 4);
        }
        // Each successful encode records its state under its sequence; a non-zero key returned by
        // Evict is removed from the history.
        history[sequence] = previous;
        var evicted = RemoteHelpHistory.Evict(history);
        if (evicted != 0)
            history.Remove(evicted);
        TrackRefinement(candidateText, current, image.Width, image.Height);
        // The history-reset flag is sent only once, on the first update after a reset or size
        // change.
        resetHistory = false;
        width = image.Width;
        height = image.Height;
        return candidateText;
    }
}
