/*
 * Runs the real host form with synthetic capture and input through test hooks, first for
 * "window-close" and then for "windows-lock". For each mode it loads the remote context, asks the
 * local service for a remote request and builds hooks. These count captures and input, log session
 * events with the capture count seen at lock and unlock, and in lock mode lock the workstation on
 * demand. After the form closes it waits briefly for the background session and checks the
 * counters and the counterpart's result file. An IOException reports the first mode whose
 * lifecycle or no-resume condition fails.
 */
using System.Runtime.InteropServices;

namespace CybeRen.Pilot;

public static class ProductWindowTests40 {
    /// <summary>
    /// Returns false on failure; SetLastError lets the Win32Exception below pick up the error code.
    /// </summary>
    [DllImport("user32.dll",SetLastError=true)] private static extern bool LockWorkStation();
    /// <summary>
    /// Counts with Interlocked because the host session calls it off the UI thread.
    /// </summary>
    private sealed class Sink:IRemoteHelpInput {public int Events,Releases;public void Apply(RemoteHelpInput v) {Interlocked.Increment(ref Events);}public void ReleaseAll(){Interlocked.Increment(ref Releases);}}
    public static int Run() {
        ApplicationConfiguration.Initialize();var cases=new List<object>();
        foreach(var mode in new[]{"window-close","windows-lock"}) {
            using var timeout=new CancellationTokenSource(TimeSpan.FromMinutes(6));
            var context=LocalServiceClient.Call<RemoteHelpProductContext>("remote-context",new{},false,timeout.Token).GetAwaiter().GetResult();
            var other=context.Board.Hosts.Single(x=>x.Id!=context.Registration.HostId).Id;
            LocalServiceClient.Call<string>("remote-request",new{Mode=mode},false,timeout.Token).GetAwaiter().GetResult();
            // -1 means the lock or unlock event has not been seen yet.
            var sink=new Sink();var capture=0;var lockCapture=-1;var unlockCapture=-1;var locked=false;var unlocked=false;var ended=false;
            var events=new List<string>();
            // The event callback stores the capture count at lock and unlock and treats any "End:"
            // prefix as session end. The lock action exists only in windows-lock mode and refuses
            // to run until case-ready-windows-lock.json exists.
            var hook=new RemoteHelpHostTestHooks(()=>{Interlocked.Increment(ref capture);return RemoteHelpProductFixture.NextImage();},sink,value=>{lock(events){events.Add(value);if(value=="WindowsEvent:SessionLock"){locked=true;lockCapture=Volatile.Read(ref capture);}if(value=="WindowsEvent:SessionUnlock"){unlocked=true;unlockCapture=Volatile.Read(ref capture);}if(value.StartsWith("End:"))ended=true;}ProductServiceTest40.Save("window-events-"+mode+".json",new{Mode=mode,Events=events.ToArray(),CaptureCount=capture,InputEvents=sink.Events,Released=sink.Releases,locked,unlocked,ended});},mode=="windows-lock"?()=>{if(!File.Exists(ProductServiceTest40.PathFor("case-ready-windows-lock.json")))throw new IOException("Connect the isolated test first");ProductServiceTest40.Save("lock-request.json",new{RequestedByVisibleTestButton=true});if(!LockWorkStation())throw new System.ComponentModel.Win32Exception();}:null);
            using var form=new RemoteHelpWindowsHostForm(ProductServiceTest40.Root,false,()=>new RemoteHelpProductControl(context,other,ProductServiceTest40.Root),hook);
            form.Text="USB Connect · Eigener Fenstertest40 · "+(mode=="window-close"?"Fenster schließen":"Windows-Sperre");
            ProductServiceTest40.Save("active-window-test.json",new{Mode=mode,RealHostForm=true,RealConsentDialog=true,NoActualDesktopCapture=true,NoNativeInput=true});
            using var timer=new System.Windows.Forms.Timer{Interval=250};
            // Writes the ready file once lock, unlock and end are seen and the background session
            // is complete; for example lockCapture 7 with capture 7 gives NoAutoResume true, and
            // capture 8 gives false.
            timer.Tick+=delegate {if(mode=="windows-lock"&&locked&&unlocked&&ended&&form.BackgroundSession?.IsCompleted==true)ProductServiceTest40.Save("unlock-verified-ready.json",new{Ready=true,locked,unlocked,NoAutoResume=capture==lockCapture,CaptureAtLock=lockCapture,CaptureAtUnlock=unlockCapture,CaptureNow=capture});};
            timer.Start();
            Application.Run(form);
            timer.Stop();
            var background=form.BackgroundSession;if(background is not null)try {background.WaitAsync(TimeSpan.FromSeconds(10)).GetAwaiter().GetResult();} catch(OperationCanceledException){} catch(IOException){}
            // Requires end, at least 4 captures, at least 6 input events and at least 1 release.
            if(!ended||capture<4||sink.Events<6||sink.Releases<1)throw new IOException("Real host window lifecycle not confirmed: "+mode);
            if(!SpinWait.SpinUntil(()=>File.Exists(ProductServiceTest40.PathFor("peer-case-"+mode+".json")),10000))throw new IOException("Counterpart failed to end");
            // In lock mode no capture may have happened after the lock, so the session must not
            // resume after unlock.
            if(mode=="windows-lock"&&(!locked||!unlocked||capture!=lockCapture))throw new IOException("Actual lock/unlock or no-resume condition missing");
            // NoAutomaticResume is always true for window-close.
            cases.Add(new{Mode=mode,Passed=true,RealFormClosed=true,ActualLock=locked,ActualUnlock=unlocked,NoAutomaticResume=mode!="windows-lock"||capture==lockCapture,CaptureCount=capture,InputEvents=sink.Events,Releases=sink.Releases});
            ProductServiceTest40.Save("window-progress.json",cases);
        }
        ProductServiceTest40.Save("product-window-result.json",new{Passed=true,ActualHostForms=true,RealWindowsLockUnlock=true,SyntheticImagesAndInput=true,Results=cases});return 0;
    }
}
