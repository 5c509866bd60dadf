/*
 * Regression checks and one helper for remote-help screen capture. RemoteHelpCapturePacing269
 * checks the sampling cadence rule, then feeds synthetic frames through a drag-preview encoder, a
 * wire round trip and a delta decoder. RemoteHelpCaptureTests runs capture attempts through
 * success, fallback and rejection cases, and runs host and viewer drivers against a forced capture
 * fault. Each test throws IOException at its first failed check; otherwise it writes a JSON
 * summary into the given folder and returns 0. RemoteHelpCaptureWork270 runs a blocking capture on
 * the thread pool, calls a pulse callback while it waits, and passes a late result to an abandon
 * callback once the caller has stopped waiting.
 */
using System.Buffers;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Pipes;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Channels;
using Microsoft.Win32.SafeHandles;

namespace CybeRen.Pilot;

public static class RemoteHelpCapturePacing269 {
    /// <summary>
    /// Fast cadence in milliseconds, used while a drag is held or finishing.
    /// </summary>
    public const int TickMilliseconds=40;
    // A held drag, or one that is finishing, keeps the 40-millisecond cadence.
    // All other samples wait 160 milliseconds.
    public static bool Due(long elapsed,bool dragging,bool finishingDrag)
        => elapsed>=(dragging||finishingDrag?TickMilliseconds:160);
    /// <summary>
    /// The root folder must not exist yet. A failing Check reports how many checks had passed
    /// before it.
    /// </summary>
    public static int Tests(string root) {
        // An existing folder is rejected, so each run writes its summary into a fresh folder.
        if (Directory.Exists(root)) throw new IOException("Unique test folder required");
        Directory.CreateDirectory(root);
        var checks=0;
        void Check(bool id){if(!id)throw new IOException("Motion pacing regression "+checks);checks++;}
        // Covers all four flag combinations at each side of the threshold. For example, with both
        // flags false, 159 is not due and 160 is due.
        foreach(var dragging in new[]{false,true})foreach(var finishing in new[]{false,true}){
            var interval=dragging||finishing?TickMilliseconds:160;
            Check(!Due(-1,dragging,finishing));Check(!Due(interval-1,dragging,finishing));
            Check(Due(interval,dragging,finishing));Check(Due(interval+1,dragging,finishing));
        }
        Check(Enumerable.Range(1,25).Select(n=>n*TickMilliseconds)
            .Where(n=>Due(TickMilliseconds,true,false)).ToArray().Length==25);
        // Finishing a drag alone is enough for the 40 ms cadence; with neither flag set, 40 ms is
        // too early.
        Check(Due(TickMilliseconds,false,true));Check(!Due(TickMilliseconds,false,false));
        // generation only advances after a non-null frame, so each Encode call gets the next
        // unused generation number.
        var generation=0L;var sent=0L;var copies=0;var encodeMs=new List<double>();
        var session=Guid.NewGuid().ToString("N");
        var sender=new RemoteHelpDragPreviewEncoder(true);var peer=new RemoteHelpDeltaDecoder();
        try {
            // Sixteen synthetic frames move a window 16 pixels to the right each step.
            using var desktop=new Bitmap(1280,720);
            // The first frame has no predecessor and gets no motion hint. Later frames pass
            // Point(16,0), which matches the real shift.
            for(var index=0;index<16;index++){
                using var previous=new Bitmap(1280,720);
                using(var graphics=Graphics.FromImage(previous)){
                    graphics.Clear(Color.FromArgb(32,54,78));
                    graphics.FillRectangle(Brushes.White,80+index*16,100,640,400);
                    graphics.FillRectangle(Brushes.CornflowerBlue,80+index*16,100,640,32);
                    using var font=new Font("Segoe UI",14);
                    graphics.DrawString("Synthetischer Fensterverschiebetest",font,Brushes.Black,110+index*16,170);
                }
                // The timing covers only the Encode call, not drawing or wire work.
                var encodeWatch=System.Diagnostics.Stopwatch.GetTimestamp();
                var frame=sender.Encode(session,generation+1,previous,index*TickMilliseconds,
                    index==0?null:new Point(16,0));
                encodeMs.Add(System.Diagnostics.Stopwatch.GetElapsedTime(encodeWatch).TotalMilliseconds);
                Check(frame!=null);
                generation++;
                var packet=new RemoteHelpPacket("screen-v5",session,null,null,frame);
                var wire=RemoteHelpScreenWire.Encode(packet);
                // The extra four bytes count toward both the 262144 limit and the total of bytes
                // sent.
                Check(wire.Length+4<=262144);sent+=wire.Length+4;
                var received=RemoteHelpScreenWire.Decode(wire);
                var captured=Wire.Parse<RemoteHelpScreenUpdate>(received.Frame!);copies+=captured.Copies?.Length??0;
                var observed=peer.Apply(received.Frame!,session);
                try{
                    Check(observed.Size==previous.Size);
                    // Point (85+16i, 200) lies in the white body of frame i's window, below the
                    // 32-pixel title bar. A red value above 240 shows the decoded window moved
                    // with it.
                    Check(observed.GetPixel(85+index*16,200).R>240);
                    // Point (40,40) is always background, whose blue component is 78.
                    Check(observed.GetPixel(40,40).B==78);
                    // The last frame is kept as a still desktop for the refinement phase.
                    if(index==15)using(var graphics=Graphics.FromImage(desktop))
                        graphics.DrawImageUnscaled(previous,0,0);
                }finally{observed.Dispose();}
            }
            Check(copies>0);
            var refinements=0;
            // Re-encodes the unchanged desktop at 160 ms steps until the encoder returns null. The
            // limit of 100 stops a run that never settles.
            for(var index=0;index<100;index++){
                var frame=sender.Encode(session,generation+1,desktop,1000+index*160,null);
                if(frame==null)break;
                generation++;
                refinements++;
                using var observed=peer.Apply(frame,session);
            }
            // After refinement nothing is pending, and an encode much later still produces no
            // frame for the same image.
            Check(sender.PendingRefinements==0);
            Check(sender.Encode(session,generation+1,desktop,30000,null)==null);
            File.WriteAllText(Path.Combine(root,"motion-pacing269.json"),
                Wire.Serialize(new{Passed=true,Checks=checks,DragCaptureOpportunityMs=TickMilliseconds,
                    PreviousDragTimerMs=80,QuietCaptureMs=160,
                    FinalReleaseImageUsesFastCadence=true,SyntheticFrames=16,CopyRectangles=copies,WireBytes=sent,
                    EncodingMeanMs=encodeMs.Average(),EncodingMaximumMs=encodeMs.Max(),Refinements=refinements,
                    NoLivePerformanceClaim=true,NoNativeScreenOrInput=true,NoServiceOrSecurityChanges=true}));
            Console.WriteLine("PASS "+checks+" pacing boundaries, final-release image and synthetic v5 motion/quality regressions.");
            return 0;
        } finally {peer.Dispose();}
    }
}
public static class RemoteHelpCaptureTests {
    /// <summary>
    /// The allowed flag is read through a lambda on each call, so changing it inside an action is
    /// visible to CaptureAttempts.
    /// </summary>
    public static int Run(string output) {
        var checks=0;var allowed=true;var primary=0;var fallback=0;
        void Attempt(Action first,Action second)=>RemoteHelpWindowsInput.CaptureAttempts(first,second,()=>allowed,false);
        void Check(bool value){if(!value)throw new IOException("Capture regression failed.");checks++;}
        // Passes only when the action ends in IOException. Any other exception type escapes
        // unchanged.
        void ExpectIo(Action action){try{action();}catch(IOException){checks++;return;}throw new IOException("Capture failure escaped normalization.");}
        Attempt(()=>primary++,()=>fallback++);
        Check(primary==1&&fallback==0);
        // A Win32 error 6 or a GDI ExternalException from the primary action makes the fallback
        // run.
        Attempt(()=>throw new Win32Exception(6),()=>fallback++);Check(fallback==1);
        Attempt(()=>throw new ExternalException("GDI"),()=>fallback++);Check(fallback==2);
        // When both actions fail, with either exception type, the result must be an IOException.
        ExpectIo(()=>Attempt(()=>throw new Win32Exception(6),()=>throw new Win32Exception(6)));
        ExpectIo(()=>Attempt(()=>throw new Win32Exception(6),()=>throw new ExternalException("GDI")));
        // With the guard already false, neither action runs and an IOException is raised.
        allowed=false;ExpectIo(()=>Attempt(()=>primary++,()=>fallback++));Check(primary==1&&fallback==2);
        // The guard turns false while the primary fails, so the fallback must not run.
        allowed=true;ExpectIo(()=>Attempt(()=>{allowed=false;throw new Win32Exception(6);},()=>fallback++));Check(fallback==2);
        // Even a successful primary is rejected when the guard turns false during it.
        allowed=true;ExpectIo(()=>Attempt(()=>{allowed=false;},()=>fallback++));Check(fallback==2);
        // This is the only call not wrapped by ExpectIo. With the last argument true, the throwing
        // primary must be skipped and only the fallback runs, bringing it to 3.
        allowed=true;RemoteHelpWindowsInput.CaptureAttempts(()=>throw new Exception("must not run"),()=>fallback++,()=>allowed,true);
        Check(fallback==3);
        File.WriteAllText(Path.Combine(output,"capture-regression.json"),
            Wire.Serialize(new{Passed=true,Checks=checks,InvalidHandleFallback=true,NativeErrorsNormalized=true,
                LockedBeforeBetweenAndAfterCaptureRejected=true,NoDesktopCaptured=true,NoInputSent=true,RealAvdAcceptanceStillRequired=true}));
        Console.WriteLine("PASS "+checks+" capture fallback/error/desktop-guard cases.");
        return 0;
    }
    /// <summary>
    /// The capture delegate always fails both attempts. The status callback writes a ready marker
    /// once the host reports waiting.
    /// </summary>
    public static async Task<int> HostFault(string root) {
        using var control=new RemoteHelpDevelopmentControl(root,"host");
        using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(25));
        var sink=new FaultSink();
        var failed=false;
        try {
            await RemoteHelpDevelopmentDrivers.Host(control,(_,__)=>Task.FromResult(true),
                ()=>{ RemoteHelpWindowsInput.CaptureAttempts(()=>throw new Win32Exception(6),
                    ()=>throw new Win32Exception(6),()=>true,false); throw new IOException("Unreachable"); },
                sink,status=>{if(status.StartsWith("Warte"))File.WriteAllText(Path.Combine(root,"linked-host-ready.json"),"{}");},
                timeout.Token,null,null,null);
        } catch(IOException failure) { for(Exception current=failure;current!=null;current=current.InnerException) if(current is Win32Exception native&&native.NativeErrorCode==6)failed=true; }
        // Passes only if all of these hold: the native fault surfaced, the timeout did not fire,
        // input was released at least once, and no input event was applied.
        if(!failed||timeout.IsCancellationRequested||sink.Releases<1||sink.Events!=0)
            throw new IOException("Capture fault did not terminate safely.");
        File.WriteAllText(Path.Combine(root,"capture-failure-host.json"),Wire.Serialize(new{NormalizedCaptureFailure=true,InputReleased=true,NoInputApplied=true}));
        return 0;
    }
    /// <summary>
    /// Expects the viewer to end with IOException before rendering any image. It then writes the
    /// revoke trigger file. Nothing is ever written to the input channel.
    /// </summary>
    public static async Task<int> ViewerFault(string root) {
        using var control=new RemoteHelpDevelopmentControl(root,"viewer");
        using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(25));
        var input=Channel.CreateBounded<RemoteHelpInput>(8);var closed=false;var images=0;
        try {
            await RemoteHelpDevelopmentDrivers.Viewer(control,input.Reader,image=>{image.Dispose();images++;return Task.CompletedTask;},
                _=>{},timeout.Token,null,null,null,null,null);
        } catch(IOException){closed=true;}
        if(!closed||timeout.IsCancellationRequested||images!=0)throw new IOException("Viewer did not close after capture fault.");
        File.WriteAllText(Path.Combine(root,"revoke.trigger"),"capture failure safely ended peer"); return 0;
    }
    private sealed class FaultSink:IRemoteHelpInput {
        public int Events;public int Releases;
        public void Apply(RemoteHelpInput input){Events++;}public void ReleaseAll(){Releases++;}
    }
}
public static class RemoteHelpCaptureWork270 {
    /// <summary>
    /// Returns the capture result, calling pulse after each interval the capture is still running.
    /// For example, a 5-second capture with the default 2 seconds gets pulses near 2 s and 4 s.
    /// </summary>
    public static async Task<T> Run<T>(Func<T> capture,Func<Task> pulse,Action<T> abandon,CancellationToken ct,
            TimeSpan? interval=null) {
        ct.ThrowIfCancellationRequested();
        var every=interval??TimeSpan.FromSeconds(2);
        // A zero or negative interval is rejected before any capture starts.
        if(every<=TimeSpan.Zero)throw new ArgumentOutOfRangeException(nameof(interval));
        // The capture is started without the caller's token, so cancellation only stops the
        // waiting, never the capture itself.
        var pending=Task.Run(capture,CancellationToken.None);
        try {
            while(true){
                try {
                    var frame=await pending.WaitAsync(every,ct);
                    ct.ThrowIfCancellationRequested();
                    return frame;
                } catch(TimeoutException) {
                    // The capture may finish just as the wait times out; its result is then
                    // returned instead of pulsing.
                    if(pending.IsCompleted){
                        var frame=await pending;
                        ct.ThrowIfCancellationRequested();
                        return frame;
                    }
                    ct.ThrowIfCancellationRequested();
                    await pulse();
                }
            }
        } catch {
            // On any exit by exception, such as cancellation, a failing pulse or a failed capture,
            // a late successful result goes to abandon. A fault's Exception is read so it counts
            // as observed.
            pending.ContinueWith(done=>{
                if(done.IsCompletedSuccessfully){
                    try{abandon(done.Result);}catch{}
                }else if(done.IsFaulted)_=done.Exception;
            },CancellationToken.None,TaskContinuationOptions.ExecuteSynchronously,TaskScheduler.Default);
            throw;
        }
    }
}
