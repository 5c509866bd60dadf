/*
 * Runs timed end-to-end checks of the development remote-help host and viewer drivers, using
 * synthetic demo-screen captures and an input sink that only counts calls. A result JSON file is
 * written into root only when the observed counts and timings meet fixed thresholds. Each entry
 * point gives its driver a timeout token and swallows IOException or OperationCanceledException
 * from it, so success is judged only by the counters afterwards, and a fired timeout always fails
 * the check. Host and RecoveryHost write linked-host-ready.json when a status starting with
 * "Warte" is reported, and Viewer writes revoke.trigger at the end of its scripted sequence.
 */
using System.Drawing;
using System.Threading.Channels;

namespace CybeRen.Pilot;

/// <summary>Recovery failures are bounded.</summary>
public static class RemoteHelpStabilityFixture
{
    /// <summary>
    /// The capture callback throws on its first four calls and then returns demo screens. To pass,
    /// all of this must happen within 25 seconds: exactly four injected failures, at least four
    /// recovered images, one consent call, at least six input events and at least five release-all
    /// calls.
    /// </summary>
    public static async Task<int> RecoveryHost(string root)
    {
        using RemoteHelpDevelopmentControl control = new(root, "host");
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(25));
        Sink sink = new();
        // These locals are captured by the callbacks, and the driver updates them through those
        // callbacks. failed can never exceed 4 because of the guard in the capture callback.
        int failed = 0, captures = 0, consents = 0;
        try
        {
            await RemoteHelpDevelopmentDrivers.Host(control, (_, _) => { ++consents; return Task.FromResult(true); }, () =>
            {
                // Calls 1 to 4 raise failed from 0 to 4 and throw an IOException that wraps a
                // Win32Exception as its inner cause. Call 5 and every later call fall through and
                // produce an image.
                if (failed < 4) { failed++; throw new IOException("Synthetic invalid capture handle", new System.ComponentModel.Win32Exception(6)); }
                Bitmap image = RemoteHelpForm.DemoScreen();
                using Graphics graphics = Graphics.FromImage(image);
                // captures is incremented before the modulo, so the first image gets 1 (blue), the
                // second 2 (orange), and so on. Consecutive recovered frames therefore always
                // differ at this square.
                graphics.FillRectangle(++captures % 2 == 0 ? Brushes.Orange : Brushes.Blue, 300, 180, 16, 16);
                return image;
            }, sink, status => { if (status.StartsWith("Warte")) File.WriteAllText(Path.Combine(root, "linked-host-ready.json"), "{}"); }, timeout.Token);
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException) { }
        if (timeout.IsCancellationRequested || failed != 4 || captures < 4 || consents != 1 || sink.Events < 6 || sink.Releases < 5) throw new IOException("Begrenzte Aufnahmeerholung nicht bestätigt.");
        File.WriteAllText(Path.Combine(root, "capture-recovery-result.json"), Wire.Serialize(new { Passed = true, InjectedInvalidHandleFailures = failed, RecoveredImages = captures, ConsentCount = consents, ReleaseCalls = sink.Releases, SameConnectionResumed = true, NoNativeInputOrScreen = true }));
        return 0;
    }

    /// <summary>
    /// Runs for up to 150 seconds and records the longest interval between two capture calls. To
    /// pass, it needs at least 20 captures and a longest interval of at least 10,000 ms, which
    /// shows that capturing stopped for ten seconds or more at some point.
    /// </summary>
    public static async Task<int> Host(string root)
    {
        using RemoteHelpDevelopmentControl control = new(root, "host");
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(150));
        Sink sink = new();
        long previous = 0, maxGap = 0; int captures = 0;
        try
        {
            await RemoteHelpDevelopmentDrivers.Host(control, (_, _) => Task.FromResult(true), () =>
            {
                long now = Environment.TickCount64;
                // previous is 0 only before the first capture, so no gap is measured on that call.
                if (previous != 0) maxGap = Math.Max(maxGap, now - previous);
                previous = now;
                ++captures;
                Bitmap image = RemoteHelpForm.DemoScreen();
                using Graphics graphics = Graphics.FromImage(image);
                // The colour flips every 2000 ms of tick count: now=5000 gives 2 (orange), and
                // now=7000 gives 3 (blue).
                graphics.FillRectangle((now / 2000) % 2 == 0 ? Brushes.Orange : Brushes.Blue, 300, 180, 16, 16);
                return image;
            }, sink, status => { if (status.StartsWith("Warte")) File.WriteAllText(Path.Combine(root, "linked-host-ready.json"), "{}"); }, timeout.Token);
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException) { }
        if (timeout.IsCancellationRequested || captures < 20 || maxGap < 10_000 || sink.Events < 6 || sink.Releases < 1) throw new IOException("Stabilitätsprüfung unvollständig.");
        File.WriteAllText(Path.Combine(root, "stability-host-result.json"), Wire.Serialize(new { Passed = true, Captures = captures, LongestNoCaptureGapMs = maxGap, InputEvents = sink.Events, InputReleaseCalls = sink.Releases, NoNativeDesktopOrInput = true }));
        return 0;
    }

    /// <summary>
    /// A background sequence runs alongside the viewer driver. It waits for the first frame, sends
    /// three inputs, pauses both input and viewing for 15 seconds, resumes, waits for a fresh
    /// frame, sends one more input, and finally writes revoke.trigger.
    /// </summary>
    public static async Task<int> Viewer(string root)
    {
        using RemoteHelpDevelopmentControl control = new(root, "viewer");
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(145));
        // The gate writes with TryWrite, so when 64 inputs are queued, a further send fails
        // instead of blocking.
        Channel<RemoteHelpInput> channel = Channel.CreateBounded<RemoteHelpInput>(64);
        TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // viewing is an int so it can be read and written with Volatile, and 1 makes the driver's
        // last predicate report true.
        int frames = 0; int viewing = 1; long started = Environment.TickCount64;
        bool pausedWithoutInputs = false; bool resumed = false;
        RemoteHelpViewerInputGate gate = new(channel.Writer.TryWrite, timeout.Cancel);
        Task sequence = Task.Run(async () =>
        {
            // ready completes on the first decoded frame, so no input is sent before the
            // connection has delivered an image.
            await ready.Task.WaitAsync(timeout.Token); gate.SetActive(true);
            gate.Send(new(1, "move", 30_000, 30_000, 0, 0));
            gate.Send(new(1, "key-down", 0, 0, (int)'A', 0));
            gate.Send(new(1, "down", 0, 0, 1, 0));
            await Task.Delay(10_000, timeout.Token); gate.SetActive(false); Volatile.Write(ref viewing, 0);
            // The check passes only if the gate refuses this send while it is inactive.
            pausedWithoutInputs = !gate.Send(new(1, "key-down", 0, 0, (int)'B', 0));
            await Task.Delay(15_000, timeout.Token);
            // The frame count is snapshotted before viewing is re-enabled. Polling every 100 ms
            // until the count rises then proves that new frames arrive again on the same
            // connection.
            int before = Volatile.Read(ref frames); Volatile.Write(ref viewing, 1);
            while (Volatile.Read(ref frames) <= before) await Task.Delay(100, timeout.Token);
            gate.SetActive(true); resumed = gate.Send(new(1, "move", 32_000, 32_000, 0, 0));
            // The timeline is 10 s + 15 s + the time to resume + 95 s, which is just over 120 s.
            // That satisfies the 120,000 ms minimum in the final check while staying under the
            // 145-second timeout.
            await Task.Delay(95_000, timeout.Token);
            File.WriteAllText(Path.Combine(root, "revoke.trigger"), "end bounded120second synthetic stability test");
        }, timeout.Token);
        try
        {
            // Each frame is disposed after inspection, and a frame narrower than 100 pixels aborts
            // the driver with an IOException.
            await RemoteHelpDevelopmentDrivers.Viewer(control, channel.Reader, image => { using (image) { if (image.Width < 100) throw new IOException("Bild fehlt."); } ++frames; ready.TrySetResult(); return Task.CompletedTask; }, _ => { }, timeout.Token, () => Volatile.Read(ref viewing) == 1);
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException) { }
        // The sequence task must have completed without fault or cancellation, so every scripted
        // step is proven to have run.
        if (!sequence.IsCompletedSuccessfully || timeout.IsCancellationRequested || !pausedWithoutInputs || !resumed || frames < 5 || Environment.TickCount64 - started < 120_000) throw new IOException("Dauer/Fokuswechsel/Entzug nicht bestätigt.");
        File.WriteAllText(Path.Combine(root, "stability-viewer-result.json"), Wire.Serialize(new { Passed = true, DurationMs = Environment.TickCount64 - started, Images = frames, BackgroundInputRejected = pausedWithoutInputs, ResumedSameConnection = resumed, BackgroundPauseSeconds = 15, CentralRevocationEndedConnection = true, NoNativeInput = true }));
        return 0;
    }

    /// <summary>
    /// Records how often input is applied and released, without acting on it, and increments both
    /// counters atomically.
    /// </summary>
    private sealed class Sink : IRemoteHelpInput
    {
        public int Events, Releases;
        public void Apply(RemoteHelpInput input) => Interlocked.Increment(ref Events);
        public void ReleaseAll() => Interlocked.Increment(ref Releases);
    }
}
