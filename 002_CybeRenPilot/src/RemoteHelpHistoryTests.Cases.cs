/*
 * Runs the history and budget checks end to end and fails by throwing. A shuttle loop encodes 48
 * frames of a detailed wallpaper whose window slides right and back, using both the current and
 * the previous delta encoder. It decodes each current frame and compares the two encoders' wire
 * sizes and budget stalls. Later blocks test patch merging, copying from an earlier anchor frame,
 * and rejection of copies from unknown or evicted sequences. They also test re-anchoring after an
 * explicit reset, and one encoder/decoder pair whose histories must stay in step serves all of
 * these anchor blocks.
 */
namespace CybeRen.Pilot;
using System.Drawing;
using System.Text;

/// <summary>
///     Tests for the delta encoder's bounded copy history and the image budget, using the production codec and
///     public wire types.
/// </summary>
public static class RemoteHelpHistoryTests
{
    // The first 12 frames measure the initial movement; the rest repeat the motion.
    const int WarmupFrames = 12;
    /// <summary>
    /// Frames 12 through 47 are the repeated motion, and encoded timestamps advance 125 ms per
    /// frame.
    /// </summary>
    const int ShuttleFrames = 48;

    /// <summary>
    /// The fixed Random seed makes every call draw the same 4000 lines, so two calls differ only in
    /// the white window and its text, shifted right by offset pixels.
    /// </summary>
    static Bitmap Desktop(int offset)
    {
        var bitmap = new Bitmap(1280, 720);
        using var g = Graphics.FromImage(bitmap);
        var random = new Random(71);
        g.Clear(Color.DarkSlateBlue);
        for (var index = 0; index < 4000; index++)
        {
            using var pen = new Pen(Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
            var a = random.Next(1280);
            var b = random.Next(720);
            g.DrawLine(pen, a, b, Math.Min(1279, a + random.Next(5, 80)), Math.Min(719, b + random.Next(5, 50)));
        }
        g.FillRectangle(Brushes.White, 40 + offset, 50, 900, 580);
        g.FillRectangle(Brushes.Navy, 40 + offset, 50, 900, 28);
        using var font = new Font("Segoe UI", 12);
        for (var i = 0; i < 24; i++)
            g.DrawString("Scharfe Schrift – Rechnung 123456 – Artikel und Mengen " + i, font, Brushes.Black, 55 + offset,
                85 + i * 21);
        return bitmap;
    }

    /// <summary>
    /// The figure returned here is what both budgets are charged, so it must stay between 1 and
    /// BurstBytes or TryCharge throws.
    /// </summary>
    static int Size(string id, string encoded)
    {
        return Encoding.UTF8.GetByteCount(Wire.Serialize(new RemoteHelpPacket("screen-v5", id, null, null, encoded)))
               + 4;
    }

    public static int Run(string root)
    {
        Directory.CreateDirectory(root);

        var checks = 0;

        // Each passing check is counted, and a failure aborts the run with an IOException carrying
        // the check's name.
        void Check(bool get, string name)
        {
            if (!get) throw new IOException(name);
            checks++;
        }

        var session = Guid.NewGuid().ToString("N");
        var encoder = new RemoteHelpDeltaEncoder(false);
        var previousEncoder = new RemoteHelpPreviousDeltaEncoder();
        using var decoder = new RemoteHelpDeltaDecoder();
        var encoded = new List<string>();
        long newImageBytes = 0, previousImageBytes = 0, newInitialBytes = 0, previousInitialBytes = 0;
        var referencedCopies = 0;
        var newMaximumWait = 0;
        var previousMaximumWait = 0;
        long newClock = 0, previousClock = 0;
        var worstEncodeMs = 0d;

        // Both budgets start drained so the repeated motion is paced by the steady rate alone.
        var newBudget = new RemoteHelpImageBudget(0, RemoteHelpImageBudget.BytesPerSecond);
        var previousBudget = new RemoteHelpImageBudget(0, RemoteHelpImageBudget.BytesPerSecond);
        // The constructor fills each bucket to BurstBytes, so charging exactly that amount at time
        // 0 leaves zero tokens.
        newBudget.TryCharge(RemoteHelpImageBudget.BurstBytes, 0);
        previousBudget.TryCharge(RemoteHelpImageBudget.BurstBytes, 0);

        for (var index = 0; index < ShuttleFrames; index++)
        {
            var phase = index % 12;
            // Phases 0 to 6 move the window right from 0 to 150 pixels, and phases 7 to 11 bring
            // it back through 125 down to 25. For example, index 8 gives offset (12 - 8) * 25 =
            // 100.
            var offset = (phase <= 6 ? phase : 12 - phase) * 25;
            var previousPhase = (index - 1) % 12;
            // Frame 0 has no predecessor, so it takes its own offset. At index 12, phase 0 follows
            // phase 11, which gives a motion of 0 - 25 = -25.
            var previousOffset = index == 0 ? offset : (previousPhase <= 6 ? previousPhase : 12 - previousPhase) * 25;
            using var source = Desktop(offset);
            Point? motion = index == 0 ? null : new Point(offset - previousOffset, 0);
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var wire = encoder.Encode(session, index + 1, source, index * 125, motion);
            stopwatch.Stop();
            worstEncodeMs = Math.Max(worstEncodeMs, stopwatch.Elapsed.TotalMilliseconds);
            var previousWire = previousEncoder.Encode(session, index + 1, source, index * 125, motion);
            encoded.Add(wire);

            var update = Wire.Parse<RemoteHelpScreenUpdate>(wire);
            // Counts copies that name a source sequence above 0.
            referencedCopies += update.Copies?.Count(c => c.SourceSequence > 0) ?? 0;
            using var applied = decoder.Apply(wire, session);
            Check(applied.Size == source.Size, "Full resolution retained");

            if (index < WarmupFrames)
            {
                newInitialBytes += Size(session, wire);
                previousInitialBytes += Size(session, previousWire);
            }

            if (index >= WarmupFrames)
            {
                var newBytes = Size(session, wire);
                var previousBytes = Size(session, previousWire);
                newImageBytes += newBytes;
                previousImageBytes += previousBytes;
                // Each budgeted frame is due 125 ms after the previous one, counted from 0 at
                // frame 12. If an earlier wait already pushed the clock past that point, the clock
                // is not moved back, because TryCharge rejects time going backwards.
                newClock = Math.Max(newClock, (index - WarmupFrames) * 125);
                previousClock = Math.Max(previousClock, (index - WarmupFrames) * 125);

                var wait = newBudget.TryCharge(newBytes, newClock);
                newMaximumWait = Math.Max(newMaximumWait, wait);
                newClock += wait;
                // A refused charge deducts nothing, so charging again after the returned wait must
                // succeed. At 32768 bytes per second, a 10000-byte frame on an empty bucket waits
                // ceil(305.2) = 306 ms.
                Check(wait == 0 || newBudget.TryCharge(newBytes, newClock) == 0, "New image fits unchanged token budget");

                wait = previousBudget.TryCharge(previousBytes, previousClock);
                previousMaximumWait = Math.Max(previousMaximumWait, wait);
                previousClock += wait;
                Check(wait == 0 || previousBudget.TryCharge(previousBytes, previousClock) == 0,
                    "Old comparison fits same token budget");
            }
        }

        Check(referencedCopies > 0, "Historical pixels actually referenced");
        Check(newImageBytes < previousImageBytes / 2,
            "Detailed wallpaper repeated movement uses less than half the image bytes");
        Check(newMaximumWait < previousMaximumWait, "Measured budget stall reduced");
        Check(newInitialBytes < previousInitialBytes, "Initial movement also uses less image data");

        // The first four rectangles tile a 96x96 square (4096 + 2048 + 2048 + 1024 = 9216 pixels).
        // The 9x11 patch at x 200 touches none of them, and equal total area shows that merging
        // adds no pixels or overlap.
        var patches = new List<Rectangle>
        {
            new(0, 0, 64, 64), new(64, 0, 32, 64), new(0, 64, 64, 32), new(64, 64, 32, 32), new(200, 0, 9, 11)
        };
        var merged = RemoteHelpPatchMerge.Merge(patches);
        Check(merged.Count == 2 && merged.Contains(new Rectangle(0, 0, 96, 96)), "Exact adjacent changes merge");
        Check(merged.Sum(x => x.Width * x.Height) == patches.Sum(x => x.Width * x.Height),
            "Merging does not add pixels or overlap");

        // A frame that returns to an earlier desktop must copy from that anchor, and only from known history.
        var anchorEncoder = new RemoteHelpDeltaEncoder(false);
        using var anchorDecoder = new RemoteHelpDeltaDecoder();
        using var first = Desktop(0);
        using var moved = Desktop(160);
        var firstWire = anchorEncoder.Encode(session, 1, first, 0, null);
        using var firstApplied = anchorDecoder.Apply(firstWire, session);
        var movedWire = anchorEncoder.Encode(session, 2, moved, 125, null);
        using (anchorDecoder.Apply(movedWire, session))
        {
        }

        // Sequence 3 repeats the first desktop after frame 2 shifted the window by 160 pixels, so
        // the encoder should copy from sequence 1.
        var returnWire = anchorEncoder.Encode(session, 3, first, 250, null);
        var returned = Wire.Parse<RemoteHelpScreenUpdate>(returnWire);
        Check(returned.Copies?.Any(c => c.SourceSequence == 1) ?? false, "Anchor frame reused");
        try
        {
            // A copy from sequence 999, which the decoder never received, must make Apply throw
            // IOException. The plain Exception below is not caught, so acceptance would fail the
            // run.
            using var unknown = anchorDecoder.Apply(Wire.Serialize(returned with
            {
                Copies = new[] { new RemoteHelpCopy(0, 0, 0, 0, 64, 64, 999) }
            }), session);
            throw new Exception("Unknown history accepted");
        }
        catch (IOException)
        {
            checks++;
        }

        // Every seventh pixel is compared with the decoded frame 1 rather than the source bitmap,
        // so copied regions must reproduce earlier decoded pixels exactly.
        using (var restored = anchorDecoder.Apply(returnWire, session))
        {
            for (var y = 0; y < 720; y += 7)
                for (var x = 0; x < 1280; x += 7)
                    Check(restored.GetPixel(x, y) == firstApplied.GetPixel(x, y),
                        "Restored pixels preserve original decoded quality");
        }

        // Unrelated frames fill the bounded history.
        for (var sequence = 4; sequence <= 22; sequence++)
        {
            // Sequences 4 to 22 are 19 solid-colour frames unlike the desktop, and each is decoded
            // so the decoder's history advances with the encoder's.
            using var filler = new Bitmap(1280, 720);
            using (var graphics = Graphics.FromImage(filler))
                graphics.Clear(Color.FromArgb(sequence * 7, sequence * 3, sequence * 5));
            var fillerWire = anchorEncoder.Encode(session, sequence, filler, sequence * 125, null);
            using var fillerApplied = anchorDecoder.Apply(fillerWire, session);
        }

        // After the fillers, the encoder is still expected to offer sequence 1 as a copy source,
        // while a copy from sequence 2 must be rejected below.
        var anchorWire = anchorEncoder.Encode(session, 23, first, 3000, null);
        var anchorUpdate = Wire.Parse<RemoteHelpScreenUpdate>(anchorWire);
        Check(anchorUpdate.Copies?.Any(c => c.SourceSequence == 1) ?? false,
            "First anchor survives bounded history eviction");
        try
        {
            var evicted = anchorUpdate with { Copies = new[] { new RemoteHelpCopy(0, 0, 0, 0, 64, 64, 2) } };
            using (anchorDecoder.Apply(Wire.Serialize(evicted), session))
                throw new Exception("Evicted history accepted");
        }
        catch (IOException)
        {
            checks++;
        }

        // The genuine frame 23 still decodes after the rejected one, so the failed update must not
        // have changed decoder state.
        using (var unchanged = anchorDecoder.Apply(anchorWire, session))
            Check(unchanged.Size == first.Size, "Failed history update does not advance canvas");

        // Reset clears the encoder history, and the next frame carries ResetHistory so the decoder
        // clears its history as well.
        anchorEncoder.Reset();
        var resetWire = anchorEncoder.Encode(session, 24, first, 3125, null);
        Check(Wire.Parse<RemoteHelpScreenUpdate>(resetWire).ResetHistory, "Pause/resume explicitly resets both histories");
        using (anchorDecoder.Apply(resetWire, session))
        {
        }

        // Twenty-one further fillers follow, after which sequence 46 of the first desktop must
        // copy from 24, the first frame after the reset.
        for (var sequence = 25; sequence <= 45; sequence++)
        {
            using var filler = new Bitmap(1280, 720);
            using (var graphics = Graphics.FromImage(filler))
                graphics.Clear(Color.FromArgb(sequence * 3, sequence * 4, sequence * 5));
            var fillerWire = anchorEncoder.Encode(session, sequence, filler, sequence * 125, null);
            using var fillerApplied = anchorDecoder.Apply(fillerWire, session);
        }

        var resumedWire = anchorEncoder.Encode(session, 46, first, 6000, null);
        Check(Wire.Parse<RemoteHelpScreenUpdate>(resumedWire).Copies?.Any(c => c.SourceSequence == 24) ?? false,
            "New anchor retained after pause and history eviction");
        using (var resumed = anchorDecoder.Apply(resumedWire, session))
            Check(resumed.Size == first.Size, "Resumed history remains synchronized");

        // Replays all 48 shuttle-loop wires through the TLS round trip, which counts as one check.
        RemoteHelpMotionTests.TlsRoundTrip(session, encoded).GetAwaiter().GetResult();
        checks++;

        // This point is reached only when no check has thrown. SavedPercent would be 60 for 40000
        // against 100000 bytes, and HistoryFrames and the flags below are fixed values, not
        // measurements.
        var result = new
        {
            Passed = true,
            Checks = checks,
            WarmupFrames = WarmupFrames,
            RepeatedMotionFrames = ShuttleFrames - WarmupFrames,
            NewApplicationBytes = newImageBytes,
            PreviousApplicationBytes = previousImageBytes,
            SavedPercent = Math.Round((1d - (double)newImageBytes / previousImageBytes) * 100d, 2),
            InitialMovementApplicationBytes = newInitialBytes,
            PreviousInitialMovementApplicationBytes = previousInitialBytes,
            NewMaximumBudgetWaitMs = newMaximumWait,
            PreviousMaximumBudgetWaitMs = previousMaximumWait,
            WorstEncodeMs = worstEncodeMs,
            HistoryFrames = 16,
            SameResolution = true,
            SameImageQuality = true,
            ImageBudgetBytesPerSecond = RemoteHelpImageBudget.BytesPerSecond,
            FirstTimeUnknownPixelsStillRequireTransfer = true,
            RealAvdMeasurement = false
        };
        File.WriteAllText(Path.Combine(root, "history-tests.json"), Wire.Serialize(result));
        Console.WriteLine(Wire.Serialize(result));
        return 0;
    }
}
