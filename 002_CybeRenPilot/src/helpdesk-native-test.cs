/*
 * Runs a two-sided input test in which a host form lets remote input reach only its own text box,
 * and a viewer drives it. The two sides exchange state through files in a shared root folder. The
 * host first confirms that it is the visible foreground window and that none of the listed keys is
 * held. It then writes the click target, runs the development host driver with capture limited to
 * its client bounds, and writes diagnostic and result files. The viewer reads the target and sends
 * a click and two key presses on the first frames. On the fifth frame it writes a revoke trigger.
 */
using System.Text.Json;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading.Channels;

namespace CybeRen.Pilot;
public sealed class RemoteHelpContainedNativeTest : Form
{
    /// <summary>
    /// Result becomes 0 on success and 1 on failure. The armed flag turns on the deactivate and
    /// move aborts only after bounds and handles are recorded.
    /// </summary>
    private readonly string root; private readonly TextBox marker = new(); private readonly CancellationTokenSource stop = new(); private Action? endSession; private Rectangle bounds; private IntPtr ownWindow; private IntPtr editWindow; private Rectangle editBounds; private ContainedInput? native; private bool armed, matched; private string failure = ""; public int Result { get; private set; }
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")] private static extern IntPtr WindowFromPoint(Point point);
    [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr window, uint flags);
    [DllImport("user32.dll")] private static extern bool GetPhysicalCursorPos(out Point point);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
    public RemoteHelpContainedNativeTest(string root)
    {
        this.root = root; Text = "RemoteHelp isolierter Testkontext"; Width = 540; Height = 300; StartPosition = FormStartPosition.Manual; TopMost = true; marker.Left = 24; marker.Top = 160; marker.Width = 480; Controls.Add(marker);
        Disposed += (_, _) => Stop();
        // matched latches true once the box reads "ab" in any case and is never reset, so later
        // edits cannot clear it.
        marker.TextChanged += (_, _) => { if (marker.Text.Equals("ab", StringComparison.OrdinalIgnoreCase)) matched = true; };
        // After arming, losing activation records a reason and stops the session.
        Deactivate += (_, _) => { if (armed) { failure = "own-window-deactivated"; Stop(); } };
        FormClosing += (_, _) => Stop();
        FormClosed += (_, _) => stop.Dispose();
        // Compares the current screen rectangle of the client area with the one saved at arming,
        // so any shift aborts the session.
        Move += (_, _) => { if (armed && RectangleToScreen(ClientRectangle) != bounds) { failure = "own-window-moved"; Stop(); } };
        Shown += async (_, _) =>
        {
            try
            {
                if (!RemoteHelpDesktopGuard.Available()) throw new IOException("Windows-Sitzung ist nicht für den isolierten Nativtest verfügbar.");
                // The 150 ms delay gives activation time to settle before the foreground check.
                // The test aborts if any listed key is already down when checked.
                Activate(); BringToFront(); await Task.Delay(150); if (!IsWindowVisible(Handle) || GetForegroundWindow()!=Handle || new[]{16,17,18,91,92,65,66}.Any(key=>GetAsyncKeyState(key)<0)) throw new IOException("Eigenes Fenster nicht sichtbar/exklusiv im Vordergrund oder Taste gedrückt; keine Testeingabe ausgeführt.");
                // Bounds and handles are stored before armed is set, so the Move and Deactivate
                // handlers and ContainedInput never read unset values.
                bounds=RectangleToScreen(ClientRectangle); ownWindow=Handle; editWindow=marker.Handle; editBounds=marker.RectangleToScreen(marker.ClientRectangle); native=new(this,bounds); armed=true;
                // The target is the centre of the text box in client coordinates. With Left 24 and
                // Width 480, X is 24 + 240 = 264, and Y is Top 160 plus half the box height.
                Point target=RemoteHelpCoordinates.Normalize(new(marker.Left+marker.Width/2,marker.Top+marker.Height/2),ClientSize,ClientSize)!.Value; File.WriteAllText(Path.Combine(root,"native-target.json"), Wire.Serialize(new { X=target.X, Y=target.Y }));
                using RemoteHelpDevelopmentControl control=new(root,"host");
                // The host driver runs on the thread pool. Capture checks the foreground before
                // and after grabbing and disposes the bitmap if focus changed in between. A status
                // starting with "Warte" writes the ready file. The session end action is stored
                // atomically for Stop. Only the first failure message is kept.
                await Task.Run(async()=>{ try { await RemoteHelpDevelopmentDrivers.Host(control,(_,_)=>Task.FromResult(Foreground()),()=>{ if(!Foreground()) throw new IOException("Testfenster verlassen."); Bitmap image=RemoteHelpWindowsInput.CaptureDisplayOnly(bounds); if(!Foreground()){ image.Dispose(); throw new IOException("Vordergrund gewechselt."); } return image;},native,status=>{ if(status.StartsWith("Warte")) File.WriteAllText(Path.Combine(root,"linked-host-ready.json"),"{}"); },stop.Token,session=>Interlocked.Exchange(ref endSession,session)); } catch (Exception error) when (error is IOException or OperationCanceledException) { if (failure.Length==0) failure=error.Message; } });
                GetPhysicalCursorPos(out Point physical);
                // Diagnostics are written before the success check, so they exist whether or not
                // the test passes.
                File.WriteAllText(Path.Combine(root,"native-diagnostic.json"), Wire.Serialize(new { Events=native.Events, ExpectedMarker=matched, Failure=failure, OwnForeground=GetForegroundWindow()==ownWindow, Visible=IsWindowVisible(ownWindow), CursorInsideClient=bounds.Contains(Cursor.Position), CursorInsideMarker=editBounds.Contains(Cursor.Position), HitOwnRoot=GetAncestor(WindowFromPoint(Cursor.Position),2)==ownWindow, HitEdit=WindowFromPoint(Cursor.Position)==editWindow, CursorX=Cursor.Position.X, CursorY=Cursor.Position.Y, PhysicalX=physical.X, PhysicalY=physical.Y, Bounds=bounds, EditBounds=editBounds }));
                // The viewer sends eight inputs, so fewer applied events or an unmatched marker
                // means the test failed.
                if (!matched || native.Events<8) throw new IOException("Windows-Eingaben im eigenen Testfenster nicht vollständig bestätigt.");
                File.WriteAllText(Path.Combine(root,"native-host-result.json"), Wire.Serialize(new { ExpectedTypedMarkerMatched=true, OnlyOwnForegroundWindow=true, CaptureBoundsOwnClientOnly=true, NoOtherApplicationOperated=true })); Result=0;
            }
            catch (Exception error)
            {
                // IsHandleCreated is checked first because reading Handle would otherwise create
                // the window handle.
                File.WriteAllText(Path.Combine(root,"native-failure.json"), Wire.Serialize(new { ExceptionType=error.GetType().Name, OwnForeground=IsHandleCreated && GetForegroundWindow()==Handle, DesktopAvailable=RemoteHelpDesktopGuard.Available(), Armed=armed, Failure=failure }));
                Console.Error.WriteLine(error.GetType().Name); Result=1;
            }
            finally { Stop(); Close(); }
        };
    }
    /// <summary>
    /// Returns false once stopping has begun, so the capture and input paths refuse work after
    /// cancellation.
    /// </summary>
    private bool Foreground() => !stop.IsCancellationRequested && GetForegroundWindow() == ownWindow && RemoteHelpDesktopGuard.Available();
    /// <summary>
    /// Stop can be called repeatedly from several events. Exchange runs the session end at most
    /// once, and cancellation happens only once.
    /// </summary>
    private void Stop() { Interlocked.Exchange(ref endSession, null)?.Invoke(); if (!stop.IsCancellationRequested) stop.Cancel(); native?.ReleaseAll(); }
    /// <summary>
    /// Viewer side with a 25 second limit. It returns 0 only after at least five frames arrive
    /// without timing out.
    /// </summary>
    public static async Task<int> Viewer(string root)
    {
        using RemoteHelpDevelopmentControl control = new(root, "viewer");
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(25));
        // A capacity of 32 leaves room for the eight queued inputs, so TryWrite does not drop any.
        Channel<RemoteHelpInput> channel = Channel.CreateBounded<RemoteHelpInput>(32); int frames = 0;
        using JsonDocument target = JsonDocument.Parse(File.ReadAllText(Path.Combine(root,"native-target.json"))); int x = target.RootElement.GetProperty("X").GetInt32(), y = target.RootElement.GetProperty("Y").GetInt32();
        // Frame 1 queues a move to the target plus down and up, and frame 2 queues key presses 65
        // and 66 and a final move. Frame 5 writes the revoke trigger. Images narrower than 100
        // pixels are rejected. IOException and cancellation are swallowed, and the frame count
        // decides the outcome.
        try { await RemoteHelpDevelopmentDrivers.Viewer(control, channel.Reader, image => { using (image) if (image.Width < 100) throw new IOException("Testfensterbild fehlt."); if (++frames == 1) foreach (RemoteHelpInput item in new[] { new RemoteHelpInput(1,"move",x,y,0), new RemoteHelpInput(2,"down",0,0,1), new RemoteHelpInput(3,"up",0,0,1) }) channel.Writer.TryWrite(item); if (frames == 2) foreach (RemoteHelpInput item in new[] { new RemoteHelpInput(4,"key-down",0,0,65), new RemoteHelpInput(5,"key-up",0,0,65), new RemoteHelpInput(6,"key-down",0,0,66), new RemoteHelpInput(7,"key-up",0,0,66), new RemoteHelpInput(8,"move",x,y,0) }) channel.Writer.TryWrite(item); if (frames == 5) File.WriteAllText(Path.Combine(root,"revoke.trigger"), "revoke own-window-only native test"); return Task.CompletedTask; }, _ => {}, timeout.Token); } catch (Exception error) when (error is IOException or OperationCanceledException) { }
        if (frames < 5 || timeout.IsCancellationRequested) throw new IOException("Native Fensterübertragung/Entzug fehlgeschlagen."); return 0;
    }
    /// <summary>
    /// Wraps the Windows input sender with containment checks and counts inputs that were applied.
    /// </summary>
    private sealed class ContainedInput : IRemoteHelpInput
    {
        private readonly RemoteHelpContainedNativeTest form; private readonly RemoteHelpWindowsInput inner; public int Events;
        public ContainedInput(RemoteHelpContainedNativeTest form, Rectangle bounds) { this.form = form; inner = new RemoteHelpWindowsInput(bounds); }
        /// <summary>
        /// A press is allowed only when the cursor lies inside the text box bounds and hits its
        /// window. Key events must use code 65 or 66. Events rises only after the inner Apply
        /// returns, so rejected or failed inputs are not counted.
        /// </summary>
        public void Apply(RemoteHelpInput value) { if (!form.Foreground()) throw new IOException("Testfenster nicht im Vordergrund."); Rectangle edit = form.editBounds; if (value.Kind == "down" && (!edit.Contains(Cursor.Position) || WindowFromPoint(Cursor.Position) != form.editWindow)) throw new IOException("Maus liegt nicht auf dem eigenen festgelegten Testfeld; kein Klick ausgeführt."); if (value.Kind.StartsWith("key-", StringComparison.Ordinal) && value.Code is not (65 or 66)) throw new IOException("Nur zwei festgelegte Testtasten erlaubt."); inner.Apply(value); Interlocked.Increment(ref Events); }
        public void ReleaseAll() => inner.ReleaseAll();
    }
}
/// <summary>
/// Immutable tile: position, size, format name and data string.
/// </summary>
public sealed record RemoteHelpTile(int X,int Y,int Width,int Height,string Format,string Data);
