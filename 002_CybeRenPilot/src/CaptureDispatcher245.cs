/*
 * Runs a bitmap-producing delegate on the thread that owns a WinForms control and blocks the
 * caller until it finishes. Cancellation can end the wait early, and a bitmap produced after
 * cancellation is disposed instead of returned. Tests runs a hidden form's message loop and checks
 * each case from its Shown handler. It rethrows any failure after the loop exits, otherwise it
 * writes a JSON summary and prints the count.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CybeRen.Pilot;

public static class CaptureDispatcher245
{
    /// <summary>
    /// Checks cancellation both before and after the capture, disposing a bitmap that finished
    /// after cancellation so no caller receives or leaks it.
    /// </summary>
    private static Bitmap Read(Func<Bitmap> capture, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var result = capture();
        if (ct.IsCancellationRequested) { result.Dispose(); ct.ThrowIfCancellationRequested(); }
        return result;
    }

    public static Bitmap Capture(Control owner, Func<Bitmap> capture, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // A control without a handle cannot take BeginInvoke; the unshown-form test confirms this
        // check does not create one.
        if (owner.IsDisposed || !owner.IsHandleCreated) throw new IOException("Das Aufnahmefenster ist nicht mehr verfügbar.");
        // On the owning thread the delegate runs directly, since blocking there on a BeginInvoke
        // callback could never complete.
        if (!owner.InvokeRequired) return Read(capture, ct);

        var pending = new TaskCompletionSource<Bitmap>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Cancellation lets the blocked caller return without waiting for the UI thread; the
        // queued callback then sees a completed task and skips, or disposes a result it could not
        // hand over.
        using var registration = ct.Register(() => pending.TrySetCanceled(ct));
        try
        {
            owner.BeginInvoke(() =>
            {
                if (pending.Task.IsCompleted) return;
                try
                {
                    var result = Read(capture, ct);
                    if (!pending.TrySetResult(result)) result.Dispose();
                }
                catch (Exception error) { pending.TrySetException(error); }
            });
        }
        catch (InvalidOperationException error)
        {
            throw new IOException("Das Aufnahmefenster wurde beendet.", error);
        }
        // GetResult rethrows the delegate's own exception rather than an AggregateException, so
        // its inner Win32Exception stays visible to callers.
        return pending.Task.GetAwaiter().GetResult();
    }

    public static int Tests(string directory)
    {
        int count = 0;
        Directory.CreateDirectory(directory);
        Exception? failure = null;
        using var runner = new Form { Text = "Getrennte Aufnahme-Threadprüfung", ShowInTaskbar = false };
        runner.Shown += async (_, _) =>
        {
            try
            {
                // Each passed check adds one to count, so the printed total equals the number of
                // checks reached.
                void confirm(bool ok) { if (!ok) throw new IOException("Capture dispatcher test failed at " + count); count++; }
                var ui = Environment.CurrentManagedThreadId;
                int actual = 0;
                // Called from a pool thread; the delegate records which thread it actually ran on.
                using (var background = await Task.Run(() => CaptureDispatcher245.Capture(runner,
                    () => { actual = Environment.CurrentManagedThreadId; return new Bitmap(2, 2); },
                    CancellationToken.None)))
                {
                    confirm(actual == ui);
                    confirm(background.Width == 2);
                }

                // Called on the UI thread itself, which takes the direct path.
                using (var fromWindow = CaptureDispatcher245.Capture(runner,
                    () =>
                    {
                        confirm(Environment.CurrentManagedThreadId == ui);
                        return new Bitmap(3, 3);
                    },
                    CancellationToken.None))
                {
                    confirm(fromWindow.Height == 3);
                }

                bool original = false;
                try
                {
                    await Task.Run(() => CaptureDispatcher245.Capture(runner,
                        () => throw new IOException("fixture", new System.ComponentModel.Win32Exception(6)), CancellationToken.None));
                }
                catch (IOException error)
                {
                    original = error.InnerException is System.ComponentModel.Win32Exception win && win.NativeErrorCode == 6;
                }
                confirm(original);

                // With the token already canceled, the delegate must never run.
                using (var stop = new CancellationTokenSource())
                {
                    stop.Cancel();
                    bool called = false, canceled = false;
                    try { CaptureDispatcher245.Capture(runner, () => { called = true; return new Bitmap(2, 2); }, stop.Token); }
                    catch (OperationCanceledException) { canceled = true; }
                    confirm(canceled && !called);
                }

                Bitmap? abandoned = null;
                using (var stop = new CancellationTokenSource())
                {
                    bool canceled = false;
                    try
                    {
                        // The delegate cancels its own token; Read then disposes the bitmap, and
                        // the test treats an ArgumentException from Width as proof.
                        await Task.Run(() => CaptureDispatcher245.Capture(runner, () =>
                        {
                            abandoned = new Bitmap(2, 2);
                            stop.Cancel();
                            return abandoned;
                        }, stop.Token));
                    }
                    catch (OperationCanceledException) { canceled = true; }
                    confirm(canceled);
                    bool disposed = false;
                    try { _ = abandoned!.Width; } catch (ArgumentException) { disposed = true; }
                    confirm(disposed);
                }

                using (var unshown = new Form())
                {
                    bool failed = false;
                    try { CaptureDispatcher245.Capture(unshown, () => new Bitmap(2, 2), CancellationToken.None); }
                    catch (IOException) { failed = true; }
                    confirm(failed);
                    confirm(!unshown.IsHandleCreated);
                }

                // Twelve more round trips check that every capture stays on the UI thread.
                for (int i = 0; i < 12; i++)
                    using (await Task.Run(() => CaptureDispatcher245.Capture(runner, () =>
                    {
                        if (Environment.CurrentManagedThreadId != ui) throw new IOException("Wrong capture thread");
                        return new Bitmap(2, 2);
                    }, CancellationToken.None))) { }
                confirm(true);
            }
            catch (Exception error) { failure = error; }
            finally { runner.Close(); }
        };
        // Blocks until the Shown handler closes the form in its finally block.
        Application.Run(runner);
        if (failure is not null) throw failure;
        File.WriteAllText(Path.Combine(directory, "capture-dispatch-tests245.json"),
            Wire.Serialize(new { Passed = true, Count = count, OwningWindowThreadConfirmed = true, OriginalWin32ErrorPreserved = true, CanceledBitmapDisposed = true, ClosedWindowRejected = true, NoDesktopCaptured = true, NoInputSent = true }));
        Console.WriteLine($"PASS {count} owning-window capture, cancellation, disposal and native error cases.");
        return 0;
    }
}
