/*
 * Runs a chain of regression checks on remote-help sessions and a capture helper. Gated capture
 * delegates hold a capture open while heartbeats, input, Stop, licence changes and cancellation
 * act from other threads. A manually advanced clock, read through Interlocked, drives session
 * expiry, and the licence is read through a closure so a check can swap it mid-capture. Each
 * passing check bumps a counter, and the first failure throws IOException carrying that count. A
 * wire-level run over the root folder follows, then a JSON summary is written and 0 returned.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CybeRen.Pilot;
public static class CaptureIsolationTests270 {
    private static readonly RemoteHelpPeer peer = new("11111111111141118111111111111111","22222222222242228222222222222222","33333333333343338333333333333333");
    /// <summary>
    /// Counts applied input events and ReleaseAll calls with Interlocked, so increments made on
    /// session threads are visible to the awaiting checks.
    /// </summary>
    private sealed class Sink:IRemoteHelpInput { public int Releases; public int Events; public void Apply(RemoteHelpInput input)=>Interlocked.Increment(ref Events); public void ReleaseAll()=>Interlocked.Increment(ref Releases); }
    /// <summary>
    /// Records how often it was disposed, letting checks prove a late capture result was disposed
    /// exactly once rather than leaked or published.
    /// </summary>
    private sealed class Owned:IDisposable { public int Disposed; public void Dispose()=>Interlocked.Increment(ref Disposed); }
    public static async Task<int> Run(string root){
        // A root that already exists is refused, so files from an earlier run cannot mix with this
        // one.
        if(Directory.Exists(root)) throw new IOException("Unique test folder required"); Directory.CreateDirectory(root);
        var checks=0; RemoteHelpLicense license=new(peer.TenantId,true,true,DateTimeOffset.UtcNow.AddMinutes(10)); long clock=0;
        // The failure message carries how many checks passed before it; failing the third Pass
        // reports 2.
        void Pass(bool ok){ if(!ok) throw new IOException("Capture isolation regression "+checks); checks++;}
        #pragma warning disable CS0618
        using(var entered=new ManualResetEventSlim()) using(var release=new ManualResetEventSlim())
        using(var old=new LegacyRemoteHelpSession270(peer,()=>license,new Sink(),null,()=>Interlocked.Read(ref clock))){
            // LongRunning gives the blocking capture its own thread, so it does not hold a pool
            // thread the heartbeat and awaits need.
            old.GrantLocally(true); var work=Task.Factory.StartNew(()=>old.TryCapture(()=>{entered.Set();release.Wait();return 1;},out _),CancellationToken.None,TaskCreationOptions.LongRunning,TaskScheduler.Default);
            // The heartbeat must still be stuck behind the capture after 100 ms. Moving the clock
            // to 15001 before release means it then finds the session expired. Release sits in
            // finally so a failed check cannot leave the capture thread waiting forever.
            Pass(entered.Wait(2000)); var heartbeat=Task.Run(()=>old.Heartbeat(peer.ViewerId,old.Id)); try{var other=await Task.WhenAny(heartbeat,Task.Delay(100)); Pass(other!=heartbeat); Interlocked.Exchange(ref clock,15001);}finally{release.Set();}
            // The legacy capture itself succeeds, but the delayed heartbeat returns false and the
            // session has ended.
            Pass(await work.WaitAsync(TimeSpan.FromSeconds(2))); Pass(!await heartbeat.WaitAsync(TimeSpan.FromSeconds(2))); Pass(!old.Active);
        }
        #pragma warning restore CS0618
        clock=0; var sink=new Sink();
        using(var entered=new ManualResetEventSlim())using(var release=new ManualResetEventSlim())using(var session=new RemoteHelpSession(peer,()=>license,sink,null,()=>Interlocked.Read(ref clock))){
            session.GrantLocally(true); var owned=new Owned(); Owned published=null; var work=Task.Factory.StartNew(()=>session.TryCapture(()=>{entered.Set();release.Wait();return owned;},out published),CancellationToken.None,TaskCreationOptions.LongRunning,TaskScheduler.Default);
            try{
                // Four heartbeats, 7,000 clock units apart (up to 28,000), must each return true
                // within a second while the capture is still blocked.
                Pass(entered.Wait(2000));for(int pulse=1;pulse<=4;pulse++){Interlocked.Exchange(ref clock,pulse*7_000L);Pass(await Task.Run(()=>session.Heartbeat(peer.ViewerId,session.Id)).WaitAsync(TimeSpan.FromSeconds(1)));}
                // Input sent as the host id is refused, while the same input from the viewer id is
                // applied once to the sink.
                Pass(!session.Receive(peer.HostId,session.Id,new RemoteHelpInput(1,"move",1,1,0,0)));Pass(session.Receive(peer.ViewerId,session.Id,new RemoteHelpInput(1,"move",1,1,0,0))&&sink.Events==1);
                // Stop must finish despite the blocked capture and must call ReleaseAll exactly
                // once.
                await Task.Run(session.Stop).WaitAsync(TimeSpan.FromSeconds(1));Pass(!session.Active&&sink.Releases==1);
            }finally{release.Set();}
            // Once released, the stopped session's capture reports false, publishes nothing
            // through out and disposes the frame once, and later heartbeats are refused.
            Pass(!await work.WaitAsync(TimeSpan.FromSeconds(2))); Pass(published==null&&owned.Disposed==1); Pass(!session.Heartbeat(peer.ViewerId,session.Id));
        }
        // false revokes full control through the licence mid-capture, true advances the clock to
        // 15,000 with no heartbeat; either must end the session.
        foreach(var length in new[]{false,true}){
            // Restores full control and a fresh expiry, since the previous pass may have revoked
            // it.
            clock=0;license=license with{FullControl=true,ValidUntil=DateTimeOffset.UtcNow.AddMinutes(10)};
            using(var entered=new ManualResetEventSlim())using(var release=new ManualResetEventSlim())using(var session=new RemoteHelpSession(peer,()=>license,new Sink(),null,()=>Interlocked.Read(ref clock))){
                session.GrantLocally(true);var owned=new Owned();var work=Task.Factory.StartNew(()=>session.TryCapture(()=>{entered.Set();release.Wait();return owned;},out _),CancellationToken.None,TaskCreationOptions.LongRunning,TaskScheduler.Default);
                try{Pass(entered.Wait(2000));if(length)Interlocked.Exchange(ref clock,15_000);else license=license with{FullControl=false};Pass(!session.Active);}finally{release.Set();}
                Pass(!await work.WaitAsync(TimeSpan.FromSeconds(2)));Pass(owned.Disposed==1);
            }
        }
        {// Long capture and wire pulses must overlap, then
         // cancellation must interrupt the pending capture.
            using var entered=new ManualResetEventSlim();using var release=new ManualResetEventSlim();using var stop=new CancellationTokenSource();
            int calls=0,pulses=0;var owned=new Owned();var id=Guid.NewGuid().ToString("N");using var wire=new MemoryStream();
            // Pulses are screen-pulse packets for one id written every 20 ms; x.Dispose handles
            // any capture result that arrives too late.
            var pending=RemoteHelpCaptureWork270.Run(()=>{Interlocked.Increment(ref calls);entered.Set();release.Wait();return owned;},async()=>{await RemoteHelpScreenWire.Write(wire,new RemoteHelpPacket("screen-pulse",id,null,null,null,0,null,0,0,0,0,null,null,false,false,0),stop.Token);Interlocked.Increment(ref pulses);},x=>x.Dispose(),stop.Token,TimeSpan.FromMilliseconds(20));
            // Waits up to about a second for three pulses while the single capture call stays
            // blocked. Cancelling must then fault the pending task with OperationCanceledException
            // before the capture returns.
            try{Pass(entered.Wait(2000));for(int i=0;i<100&&Volatile.Read(ref pulses)<3;i++)await Task.Delay(10);Pass(pulses>=3&&calls==1);stop.Cancel();var cancelled=false;try{await pending.WaitAsync(TimeSpan.FromSeconds(1));}catch(OperationCanceledException){cancelled=true;}Pass(cancelled);}finally{release.Set();}
            // Polls because the frame is only returned, and so disposed, after release.
            for(int i=0;i<100&&owned.Disposed==0;i++)await Task.Delay(10);Pass(owned.Disposed==1);
            // Every packet on the stream must read back as a pulse for the id with revision 0, and
            // their count must equal the pulses recorded.
            wire.Position=0;int pulseChecks=0;while(wire.Position<wire.Length){var pulse=await RemoteHelpScreenWire.Read(wire,default);Pass(pulse.Kind=="screen-pulse"&&pulse.SessionId==id&&pulse.ViewRevision==0);pulseChecks++;}Pass(pulseChecks==pulses);
        }
        {
            // A capture failure must surface as the very same exception instance, not wrapped.
            IOException error=new("Synthetic capture failure",new Win32Exception(6)); bool same=false;try{await RemoteHelpCaptureWork270.Run<Owned>(()=>throw error,()=>Task.CompletedTask,x=>x.Dispose(),CancellationToken.None);}catch(IOException e){same=ReferenceEquals(error,e);} Pass(same);
            TimeoutException timeout=new("Synthetic native timeout");same=false;try{await RemoteHelpCaptureWork270.Run<Owned>(()=>throw timeout,()=>Task.CompletedTask,x=>x.Dispose(),CancellationToken.None);}catch(TimeoutException e){same=ReferenceEquals(timeout,e);}Pass(same);
            // An immediate result comes back as the same object with no pulse written and no
            // disposal, leaving the caller to dispose it.
            int earlyPulses=0;Owned immediate=new();object? reference=immediate;var result=await RemoteHelpCaptureWork270.Run(()=>immediate,()=>{earlyPulses++;return Task.CompletedTask;},x=>x.Dispose(),CancellationToken.None);Pass(ReferenceEquals(reference,result));Pass(earlyPulses==0&&immediate.Disposed==0);immediate.Dispose();
            using(var entered=new ManualResetEventSlim())using(var release=new ManualResetEventSlim()){
                // A failing pulse writer must end the run with its own exception while the capture
                // is blocked, and the late frame is still disposed.
                var owned=new Owned();var pulseError=new IOException("Synthetic wire closed");var t=RemoteHelpCaptureWork270.Run(()=>{entered.Set();release.Wait();return owned;},()=>throw pulseError,x=>x.Dispose(),CancellationToken.None,TimeSpan.FromMilliseconds(20));
                try{Pass(entered.Wait(2000));same=false;try{await t.WaitAsync(TimeSpan.FromSeconds(1));}catch(IOException e){same=ReferenceEquals(pulseError,e);}Pass(same);}finally{release.Set();}
                for(int i=0;i<100&&owned.Disposed==0;i++)await Task.Delay(10);Pass(owned.Disposed==1);
            }
        }
        await CaptureIsolationWire270.Run(root);
        // The wire run counts as one more check; the summary flags are fixed literals written only
        // after every earlier check passed.
        Interlocked.Increment(ref checks);File.WriteAllText(Path.Combine(root,"capture-isolation270.json"),Wire.Serialize(new{Passed=true,Checks=checks,Verbatim82HeartbeatBlockReproduced=true,HeartbeatAndStopIndependentOfBlockedCapture=true,LicenseExpiryAndHeartbeatExpiryStillReject=true,LateFramesDisposed=true,SingleCaptureInFlight=true,IdlePulsesUseExistingWireWithoutFreshnessConfirmation=true,ActualTlsLongCaptureResumePassed=true,NoNativeScreenInputOrServiceChanges=true,NoLiveRepairClaim=true}));
        Console.WriteLine("PASS "+checks+" capture/heartbeat/Stop/revocation/pulse regressions including actual TLS long capture.");return 0;
    }
}
