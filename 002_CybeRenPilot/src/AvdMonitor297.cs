/*
 * Keeps a remote session window alive by calling keep every five seconds on the WinForms timer. If
 * keep throws, the window is closed and disposed and the monitor ends. Closing or disposing the
 * window, DisposeAsync and a failed check all lead to one shared End task, which stops the timer,
 * unhooks the window events and awaits release.
 */
using System.Windows.Forms;

namespace CybeRen.Pilot;

internal sealed class AvdMonitor297 : IAsyncDisposable
{
    private readonly System.Windows.Forms.Timer timer = new()
    {
        Interval = 5000
    };
    private readonly Form window;
    private readonly Func<Task> keep;
    private readonly Func<Task> release;
    private readonly object gate = new();
    private Task? ending;
    private bool checking;

    public AvdMonitor297(
        Form window,
        Func<Task> keep,
        Func<Task> release)
    {
        this.window = window;
        this.keep = keep;
        this.release = release;
        window.FormClosed += Closed;
        window.Disposed += Closed;
        timer.Tick += async (_, _) => await CheckNow();
        timer.Start();
    }

    private void Closed(object? sender, EventArgs args) => End();

    public async Task CheckNow()
    {
        // The checking flag stops a tick from starting while an earlier keep call is still
        // awaited, and once ending is set no new checks run.
        if (checking || ending is not null) { return; }
        checking = true;
        try { await keep(); }
        catch
        {
            try
            {
                if (!window.IsDisposed)
                {
                    window.Close();
                    window.Dispose();
                }
            }
            finally { await End(); }
        }
        finally { checking = false; }
    }

    public Task End()
    {
        // The lock together with ??= starts EndCore only once, and later callers receive the same
        // task.
        lock (gate) { return ending ??= EndCore(); }
    }

    private async Task EndCore()
    {
        timer.Stop();
        timer.Dispose();
        window.FormClosed -= Closed;
        window.Disposed -= Closed;
        // Failures from release are swallowed, except OutOfMemoryException, so ending and disposal
        // do not throw for them.
        try { await release(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }

    public ValueTask DisposeAsync() => new(End());
}
