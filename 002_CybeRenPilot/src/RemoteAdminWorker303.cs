using System.Diagnostics;
using System.Security.Principal;
namespace CybeRen.Pilot;
/// <summary>
/// The SYSTEM worker in the owner's session. It serves one session pipe "NorneVel.Usb.RemoteAdmin303.ID"
/// for one client: "renew" (permit), "capture", "input" and "release". Every reply carries the current
/// desktop epoch. The worker ends with the client, on a lock, on an expired permit or on the stop chord.
/// </summary>
public static class RemoteAdminWorker303
{
    /// <summary>Main is an STA thread with COM windows; the desktop work runs on a windowless MTA thread.</summary>
    public static int OnDesktopThread(string id)
    {
        if(!Guid.TryParseExact(id,"N",out _))throw new IOException("Ungültiger Admin-Auftrag.");
        if(!OperatingSystem.IsWindows()||!WindowsIdentity.GetCurrent().IsSystem)throw new UnauthorizedAccessException("Admin-Helfer läuft nur als Windows-Dienst.");
        return RemoteAdminNative303.OnMta(()=>Serve(id));
    }
    static int Serve(string id)
    {
        var config=RemoteAdminService303.ReadConfig();
        int session=Process.GetCurrentProcess().SessionId,pid=Process.GetCurrentProcess().Id,captures=0,inputs=0,stale=0;
        RemoteAdminNative303.DpiAware();
        using var pipe=RemoteHelpLocalPipe.Create(RemoteAdminService303.StartPipe+"."+id,config.OwnerSid);
        using(var connect=new CancellationTokenSource(TimeSpan.FromSeconds(10)))pipe.WaitForConnectionAsync(connect.Token).GetAwaiter().GetResult();
        var caller=RemoteHelpLocalPipe.Caller(pipe);RemoteHelpLocalPolicy.RequireOwner(caller,config.OwnerSid);
        if(caller.SessionId!=session)throw new UnauthorizedAccessException("Admin-Fernzugriff gehört nicht zu dieser Windows-Sitzung.");
        var policy=new RemoteAdminPolicy303(config,caller.Sid,caller.SessionId);
        using var desktop=new RemoteAdminNative303.Desktop();
        var bounds=Screen.PrimaryScreen!.Bounds;var input=new RemoteHelpWindowsInput(bounds);
        void Require()=>policy.Require(DateTimeOffset.UtcNow,RemoteAdminNative303.Unlocked(session),desktop.Refresh());
        try{
            while(true)
            {
                var read=RemoteAdminWire303.Read(pipe,CancellationToken.None);
                // While waiting, the physical chord is polled every 50 ms and the lock, expiry and
                // desktop every second, so a silent client cannot keep the worker past them.
                for(var tick=1;!((IAsyncResult)read).AsyncWaitHandle.WaitOne(50);tick++)
                {
                    if(RemoteAdminNative303.StopChord()){policy.Stop();return 0;}
                    if(tick%20==0&&policy.Epoch>0)Require();
                }
                string text;
                try{text=read.GetAwaiter().GetResult();}catch(IOException){return 0;}
                var message=Wire.Parse<RemoteAdminMessage303>(text);
                var image="";
                switch(message.Action)
                {
                    case "renew":policy.Renew(message.Permit??throw new IOException("Freigabe fehlt."),DateTimeOffset.UtcNow);Require();break;
                    case "capture":
                        Require();var epoch=policy.Epoch;
                        // A frame counts only if the input desktop and the epoch stayed the same while it
                        // was copied; otherwise it is dropped and the desktop checked again.
                        using(var frame=RemoteCaptureTransition310.Capture(()=>RemoteAdminNative303.Capture(bounds),()=>desktop.Current()&&policy.Epoch==epoch,()=>{Require();epoch=policy.Epoch;},x=>x.Dispose()))
                            image=RemoteAdminNative303.Encode(frame);
                        captures++;break;
                    case "input":
                        Require();
                        if(policy.Input(message.Epoch,message.Input??throw new IOException("Eingabe fehlt."))){input.Apply(message.Input);inputs++;}else stale++;
                        break;
                    case "release":Require();input.ReleaseAll();break;
                    default:throw new IOException("Unbekannte Admin-Anfrage.");
                }
                RemoteAdminWire303.Write(pipe,Wire.Serialize(new RemoteAdminReply303(true,"",pid,image,policy.Epoch)),CancellationToken.None).GetAwaiter().GetResult();
            }
        }
        finally{policy.Stop();try{input.ReleaseAll();}catch{}RemoteAdminAudit303.Save("worker",null,new{Captures=captures,Inputs=inputs,Stale=stale});}
    }
}
