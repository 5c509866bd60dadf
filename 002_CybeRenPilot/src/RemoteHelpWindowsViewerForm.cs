/*
 * A Windows Forms viewer that shows frames from a remote desktop session and forwards local mouse,
 * keyboard and clipboard-file actions to it. The constructor builds the toolbar and picture area
 * and wires the input handlers. On Shown it starts a background driver task that hands back
 * frames, status text and freshness confirmations, each marshalled onto the UI thread. Input
 * leaves only through Send, which requires a displayed frame (controlling), a confirmed fresh view
 * (inputReady), no running file copy and a live session. A session ends either through End or
 * through the Shown handler's finally; both disable the gate, mark the session ended and clear the
 * image.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CybeRen.Pilot;

public sealed class RemoteHelpWindowsViewerForm : Form
{
    public RemoteHelpWindowsViewerForm(string directory,
        bool layoutOnly = false,
        Func<IRemoteHelpControl>? connect = null,
        Registration? usageAccount = null)
    {
        endEvidence = new RemoteHelpFirstEnd266(directory, "viewer");
        // Each input the gate accepts is stamped with the current desktop epoch and written to the
        // bounded channel. The epoch is read atomically because the driver updates it from another
        // thread. TryWrite drops the input when all 128 slots are full. The stop callback records
        // InputGateStop before End runs.
        inputGate = new RemoteHelpViewerInputGate(value => inputs.Writer.TryWrite(value with { DesktopEpoch = Interlocked.Read(ref desktopEpoch303) }), () => { endEvidence.Save(RemoteHelpEndReason266.InputGateStop); End(); });
        this.directory = directory;
        // Without a connect factory, the title gets the test suffix and Shown falls back to the
        // development control.
        Text = "USB Connect · Fernzugriff · " + ProductSetup.Version + " · Fernsteuern" + (connect is null ? " (Testfassung)" : "");
        ClientSize = new(1100, 760); MinimumSize = new(640, 480); Font = Style.Font(); BackColor = Style.Canvas;
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new(12), WrapContents = true };
        var endButton = new Button { Text = "Fernzugriff beenden", AutoSize = true };
        toolbar.Controls.Add(endButton);
        status.Text = "Verbindung zum Zielrechner wird vorbereitet."; toolbar.Controls.Add(status); viewport.Controls.Add(screen); Controls.Add(viewport); Controls.Add(toolbar);
        var sizeMode = new Button { Text = "Originalgröße", AutoSize = true }; toolbar.Controls.Add(sizeMode); toolbar.Controls.Add(resolution);
        sizeMode.Click += (_, _) => { originalSize = !originalSize; sizeMode.Text = originalSize ? "An Fenster anpassen" : "Originalgröße"; viewport.AutoScrollPosition = Point.Empty; UpdateDisplayMode(); };

        if (connect is not null && !layoutOnly && !ProductServiceTest40.Active)
        {
            var usage = new RemoteUsageCard240 { Dock = DockStyle.Bottom };
            if (usageAccount is not null) usage.SetAccount(usageAccount);
            // WinForms docks controls in reverse child order. The toolbar (index 2) therefore
            // takes the top, the usage card the bottom, and the viewport fills what remains.
            Controls.Add(usage); Controls.SetChildIndex(viewport, 0); Controls.SetChildIndex(usage, 1); Controls.SetChildIndex(toolbar, 2);
        }
        endButton.Click += (_, _) => End();
        KeyPreview = true;
        screen.TabStop = true;
        // Moves are throttled to one per 25 ms of TickCount64. If the last move went out at t=0, a
        // move at t=10 is dropped and one at t=30 is sent. lastMove advances even when SendMove
        // sends nothing.
        screen.MouseMove += (_, e) => { if (Environment.TickCount64 - lastMove < 25) return; lastMove = Environment.TickCount64; SendMove(e.Location); };
        screen.MouseDown += (_, e) =>
        {
            screen.Focus();
            if (controlling && !ended && !clipboardBusy311) inputGate.SetActive(ContainsFocus);
            // The press is sent only after a successful move, so the remote cursor sits at the
            // click point first.
            if (SendMove(e.Location)) Send(new(1, "down", 0, 0, Button(e.Button), 0));
        };
        screen.MouseUp += (_, e) => Send(new(1, "up", 0, 0, Button(e.Button), 0));
        // The delta is clamped to ±1200, ten standard 120-unit notches.
        screen.MouseWheel += (_, e) => Send(new(1, "wheel", 0, 0, Math.Clamp(e.Delta, -1200, 1200), 0));
        // KeyPreview lets the form see keys before the screen control. Branch order matters: the
        // copy/paste shortcut comes first. While a transfer runs, every key is swallowed and
        // Escape cancels only the transfer. Otherwise Escape ends the session, and other keys are
        // forwarded.
        KeyDown += async (_, e) =>
        {
            if (screen.Focused && RemoteFileTransfer311.Shortcut(e.KeyCode, e.Modifiers))
            {
                e.SuppressKeyPress = true;
                await RemoteCopyPasteAsync(e.KeyCode == Keys.V);
            }
            else if (clipboardBusy311)
            {
                if (e.KeyCode == Keys.Escape) clipboardCancel311?.Cancel();
                e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Escape) { endEvidence.Save(RemoteHelpEndReason266.EscapeKey); End(); e.SuppressKeyPress = true; }
            else if (controlling && screen.Focused) { Send(new(1, "key-down", 0, 0, (int)e.KeyCode, 0)); e.SuppressKeyPress = true; }
        };
        KeyUp += (_, e) =>
        {
            if (clipboardBusy311) { e.SuppressKeyPress = true; return; }
            if (controlling && screen.Focused) { Send(new(1, "key-up", 0, 0, (int)e.KeyCode, 0)); e.SuppressKeyPress = true; }
        };
        // Leaving the foreground blocks input at once. Viewing stays on only while a file copy is
        // running.
        Deactivate += (_, _) => { viewerForeground = false; freshness.SetViewing(clipboardBusy311); inputReady = false; inputGate.SetActive(false); if (controlling && !ended) { status.Text = clipboardBusy311 ? "Dateikopie läuft im Hintergrund weiter …" : "Verbunden · Bild und Eingaben pausiert (Fenster im Hintergrund)."; RemoteHelpDiagnostic.Save(directory, "viewer", "input-paused-focus-lost"); } };
        Activated += (_, _) =>
        {
            // Viewing is cycled off and on. Input then stays blocked until the driver confirms a
            // revision the freshness tracker still reports as current. resumedAt feeds
            // lastResumeMs.
            viewerForeground = true; freshness.SetViewing(false); freshness.SetViewing(true); resumedAt = Environment.TickCount64;
            if (controlling && !ended) { inputReady = false; inputGate.SetActive(false); status.Text = "Verbunden · Bild wird aktualisiert …"; }
        };
        // The handler is global to the application, so FormClosed removes it again.
        Application.ThreadException += OnUiException;
        FormClosed += (_, _) => { Application.ThreadException -= OnUiException; endEvidence.Save(RemoteHelpEndReason266.WindowClosed); End(); screen.Image?.Dispose(); };
        Shown += async (_, _) =>
        {
            if (layoutOnly) { screen.Image = RemoteHelpForm.DemoScreen(); return; }
            try
            {
                // The control is disposed only after the background session task has completed.
                using var control = connect?.Invoke() ?? new RemoteHelpDevelopmentControl(directory, "viewer");
                BackgroundSession = Task.Run(() => RemoteHelpDevelopmentDrivers.Viewer(control, inputs.Reader, ShowFrameAsync, message =>
                {
                    if (!IsDisposed && IsHandleCreated)
                    {
                        // BeginInvoke can still throw if the handle is destroyed after the check;
                        // that case is ignored. A capture-paused message also blocks input.
                        try { BeginInvoke(() => { if (!IsDisposed) { if (message.StartsWith("Bildschirmaufnahme pausiert")) { inputReady = false; inputGate.SetActive(false); } status.Text = message; } }); } catch (InvalidOperationException) { }
                    }
                }, stop.Token, () => viewerForeground || clipboardBusy311, freshness, revision =>
                {
                    if (!IsDisposed && IsHandleCreated)
                    {
                        // Every condition is rechecked on the UI thread, so a confirmation for an
                        // old revision, a background window or a finished session does not arm
                        // input. The gate opens only when this form holds focus and no file copy
                        // runs.
                        try { BeginInvoke(() => { if (ended || IsDisposed || stop.IsCancellationRequested || !freshness.IsCurrent(revision) || !viewerForeground || screen.Image is null || !controlling) return; inputReady = true; freshnessConfirmations++; lastResumeMs = Environment.TickCount64 - resumedAt; inputGate.SetActive(!clipboardBusy311 && ActiveForm == this && ContainsFocus); if (!clipboardBusy311) status.Text = "Verbunden · Fernsteuerung freigegeben"; }); } catch (InvalidOperationException) { }
                    }
                }, clipboard303, epoch => Interlocked.Exchange(ref desktopEpoch303, epoch)));
                await BackgroundSession;
            }
            catch (Exception error) when (RemoteHelpNetworkRecovery.IsExpected(error))
            {
                // Only errors that RemoteHelpNetworkRecovery.IsExpected accepts are caught here;
                // any others propagate from the handler. The diagnostic separates a user cancel
                // from a connection failure.
                endEvidence.Save(RemoteHelpEndReason266.TransportError, error);
                RemoteHelpDiagnostic.Save(directory, "viewer", stop.IsCancellationRequested ? "cancelled" : "connection-error", error); if (!IsDisposed) status.Text = stop.IsCancellationRequested ? "Fernzugriff beendet." : RemoteHelpNetworkRecovery.EndMessage(error);
            }
            finally { clipboard303.Dispose(); ended = true; inputReady = false; inputGate.SetActive(false); controlling = false; ClearScreen(); }
        };
    }
    /// <summary>
    /// Exposed so callers can await the session's end.
    /// </summary>
    internal Task? BackgroundSession { get; private set; }
    internal object TestSnapshot => new { DisplayedFrames = displayedFrames, HasImage = screen.Image is not null, Controlling = controlling, Ended = ended, InputReady = inputReady, Foreground = viewerForeground, ScreenFocused = screen.Focused, ContainsFocus, FreshnessConfirmations = freshnessConfirmations, LastResumeMs = lastResumeMs, Status = status.Text };
    private readonly RemoteHelpFirstEnd266 endEvidence;
    private readonly RemoteClipboard303 clipboard303 = new();
    /// <summary>
    /// Set by the driver through Interlocked.Exchange. A copy or paste is bound to the epoch read
    /// at its start.
    /// </summary>
    private long desktopEpoch303;
    /// <summary>
    /// Volatile because the driver's capture predicate reads it from another thread.
    /// </summary>
    private volatile bool clipboardBusy311;
    private CancellationTokenSource? clipboardCancel311;
    /// <summary>
    /// Checks run in order: a running copy, a live focused session with confirmed input, then file
    /// support. Only after all pass does it mark the copy busy, close the gate and run the transfer
    /// under a token linked to the session stop.
    /// </summary>
    private async Task RemoteCopyPasteAsync(bool paste)
    {
        if (clipboardBusy311) { status.Text = "Dateikopie läuft noch. Bitte auf die Kopierbestätigung warten; Esc bricht ab."; return; }
        if (!controlling || ended || !inputReady || !screen.Focused || !viewerForeground) return;
        if (!clipboard303.FilesEnabled) { status.Text = "Strg+C und Strg+V benötigen die neue Fassung auf beiden Rechnern."; return; }
        // Busy is set before the first await, so a repeated shortcut gets the still-running
        // message instead of starting a second transfer.
        clipboardBusy311 = true; var started = System.Diagnostics.Stopwatch.StartNew();
        long copiedBytes = 0; var epoch = Interlocked.Read(ref desktopEpoch303);
        inputGate.SetActive(false);
        // The linked source means ending the session also cancels the copy, while Escape cancels
        // only the copy.
        using var clipboardStop = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        clipboardCancel311 = clipboardStop;
        // A transfer counts only while the session is live, the desktop is available and the epoch
        // has not changed since the start.
        bool Current() => !ended && !stop.IsCancellationRequested && RemoteHelpDesktopGuard.Available() && Interlocked.Read(ref desktopEpoch303) == epoch;
        Task<FileReply311> Request(FileRequest311 request) => clipboard303.Files(request, epoch, clipboardStop.Token);
        try {
        using var files = RemoteFiles311.Native();
        status.Text = paste ? "Zwischenablage wird zum Ziel kopiert …" : "Auswahl wird kopiert …";
        // Progress is shown in MiB; 5242880 bytes reads as 5.0. ConfigureAwait(true) resumes on
        // the UI thread for the status updates that follow.
        await RemoteFileTransfer311.Transfer(paste, !paste, files, Request, Current, (done, total) => { copiedBytes = done; if (!IsDisposed) status.Text = $"Dateien werden kopiert: {done / 1048576.0:0.0} von {total / 1048576.0:0.0} MB … (Esc: abbrechen)"; }, clipboardStop.Token).ConfigureAwait(true);
        // An epoch change during the transfer surfaces as an IOException, which the catch below
        // turns into the status message.
        if (!Current()) throw new IOException("Bildschirm geändert. Bitte erneut einfügen.");
        if (paste && viewerForeground && screen.Focused && inputReady)
        {
            // Busy must be cleared first because Send refuses input during a copy. The remote side
            // then gets Ctrl down, V down, V up, Ctrl up.
            clipboardBusy311 = false; inputGate.SetActive(ActiveForm == this && ContainsFocus);
            foreach (var input in new[] { new RemoteHelpInput(1, "key-down", 0, 0, (int)Keys.ControlKey, 0), new RemoteHelpInput(1, "key-down", 0, 0, (int)Keys.V, 0), new RemoteHelpInput(1, "key-up", 0, 0, (int)Keys.V, 0), new RemoteHelpInput(1, "key-up", 0, 0, (int)Keys.ControlKey, 0) }) Send(input);
        }
        status.Text = paste && viewerForeground && screen.Focused && inputReady ? "Zwischenablage eingefügt." : "Kopiert. Mit Strg+V einfügen.";
        }
        catch (Exception error) when (error is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException or ArgumentException or System.Runtime.InteropServices.ExternalException) { if (!ended) status.Text = error is OperationCanceledException ? "Kopieren beendet." : (error is TimeoutException ? "Keine rechtzeitige Antwort beim Dateikopieren." : error.Message) + $" ({copiedBytes / 1048576.0:0.0} MB, {started.Elapsed.TotalMinutes:0.0} Min.)"; }
        finally { clipboardCancel311 = null; clipboardBusy311 = false; if (!viewerForeground) freshness.SetViewing(false); if (!ended && inputReady) inputGate.SetActive(ActiveForm == this && ContainsFocus); }
    }
    /// <summary>
    /// When HandleUiFailure accepts the exception, its callback ends the session. Otherwise the
    /// exception is rethrown with its original stack trace.
    /// </summary>
    private void OnUiException(object? sender, ThreadExceptionEventArgs args)
    {
        if (RemoteHelpNetworkRecovery.HandleUiFailure(args.Exception, error =>
        {
            endEvidence.Save(RemoteHelpEndReason266.UiTransportError, error);
            RemoteHelpDiagnostic.Save(directory, "viewer", "ui-network-error", error);
            End();
            if (!IsDisposed) status.Text = RemoteHelpNetworkRecovery.EndMessage(error);
        })) return;
        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(args.Exception).Throw();
    }
    private readonly string directory;
    private readonly RemoteHelpViewerInputGate inputGate;
    private readonly Label status = new() { AutoSize = true };
    private readonly PictureBox screen = new SelectableScreen { Dock = DockStyle.Fill, BackColor = Style.Navy, SizeMode = PictureBoxSizeMode.Zoom };
    private readonly Panel viewport = new() { Dock = DockStyle.Fill, AutoScroll = true };
    private readonly Label resolution = new() { AutoSize = true };
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Bounded at 128, so a stalled driver causes inputs to be dropped rather than queued without
    /// limit.
    /// </summary>
    private readonly System.Threading.Channels.Channel<RemoteHelpInput> inputs = System.Threading.Channels.Channel.CreateBounded<RemoteHelpInput>(128);
    private readonly RemoteHelpViewFreshness freshness = new();
    private bool controlling, ended, originalSize, inputReady;
    /// <summary>
    /// Volatile for the same cross-thread predicate read as clipboardBusy311.
    /// </summary>
    private volatile bool viewerForeground;
    private long lastMove, resumedAt; private int displayedFrames, freshnessConfirmations; private double lastResumeMs;
    /// <summary>
    /// Making the picture box selectable lets it hold focus, which the screen.Focused checks depend
    /// on. Treating every key as an input key sends arrows and Tab to KeyDown instead of using them
    /// for focus navigation.
    /// </summary>
    private sealed class SelectableScreen : PictureBox
    {
        public SelectableScreen() => SetStyle(ControlStyles.Selectable, true);
        protected override bool IsInputKey(Keys keyData) => true;
    }
    /// <summary>
    /// In original-size mode the picture takes the image's size, so the auto-scrolling viewport
    /// scrolls over it. Otherwise it fills the viewport and zooms.
    /// </summary>
    private void UpdateDisplayMode()
    {
        screen.Dock = originalSize ? DockStyle.None : DockStyle.Fill;
        screen.SizeMode = originalSize ? PictureBoxSizeMode.Normal : PictureBoxSizeMode.Zoom;
        if (originalSize && screen.Image is not null) screen.Size = screen.Image.Size;
    }
    private bool SendMove(Point point)
    {
        if (!controlling || screen.Image == null) return false;
        // When Normalize yields no value, nothing is sent and the caller's button press is skipped
        // as well.
        var source = RemoteHelpCoordinates.Normalize(point, screen.ClientSize, screen.Image.Size);
        return source.HasValue && Send(new(1, "move", source.Value.X, source.Value.Y, 0, 0));
    }
    private bool Send(RemoteHelpInput input) => !clipboardBusy311 && controlling && inputReady && !ended && !stop.IsCancellationRequested && inputGate.Send(input);
    /// <summary>
    /// The bitmap's ownership passes to this method. It is disposed on every discard path, and the
    /// replaced image is disposed after the swap. The first displayed frame sets controlling, which
    /// Send needs.
    /// </summary>
    private async Task ShowFrameAsync(System.Drawing.Bitmap image)
    {
        if (IsDisposed || stop.IsCancellationRequested)
        {
            image.Dispose();
            return;
        }
        await this.InvokeAsync(() =>
        {
            if (ended || IsDisposed)
            {
                image.Dispose();
                return;
            }
            var old = screen.Image;
            screen.Image = image;
            resolution.Text = $"{image.Width} × {image.Height}";
            UpdateDisplayMode();
            old?.Dispose();
            displayedFrames++;
            controlling = true;
        }, stop.Token);
    }
    private void ClearScreen()
    {
        if (IsDisposed) return;
        var old = screen.Image;
        screen.Image = null;
        old?.Dispose();
    }
    /// <summary>
    /// The ended flag makes repeated calls do nothing. The clipboard is disposed and the gate
    /// closed before the stop token is cancelled.
    /// </summary>
    private void End()
    {
        if (ended) return;
        endEvidence.Save(RemoteHelpEndReason266.UserStop);
        clipboard303.Dispose();
        ended = true;
        inputGate.SetActive(false);
        controlling = false;
        ClearScreen();
        if (!stop.IsCancellationRequested) stop.Cancel();
        if (!IsDisposed) status.Text = "Fernzugriff beendet. Für eine neue Sitzung erneut freigeben.";
    }
    /// <summary>
    /// Maps the left, right and middle buttons to 1, 2 and 3; any other button becomes 0.
    /// </summary>
    private static int Button(MouseButtons button) => button switch { MouseButtons.Left => 1, MouseButtons.Right => 2, MouseButtons.Middle => 3, _ => 0 };
}
