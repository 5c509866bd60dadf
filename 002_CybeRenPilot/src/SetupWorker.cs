/*
 * Runs product setup in a second process and relays its progress back to the caller. Start and
 * Test each make a fresh pipe name, launch this program with that name, and hand both to Launch.
 * Launch serves the pipe: it waits for either a connection or the process exit, confirms that the
 * client's process id equals the started process, then reads frames until a notice marked Done.
 * Run is the worker side: it checks the arguments, connects within 10 s, sends one notice per
 * stage, and finishes with a Done notice carrying the restart flag or the error message.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
namespace CybeRen.Pilot;
/// <summary>
/// The unelevated setup window starts this program elevated with "--install-worker"; the worker
/// runs ProductSetup.Install and reports SetupNotice frames over a one-shot pipe whose client
/// process must be the started worker.
/// </summary>
public static class SetupWorker
{
    /// <summary>
    /// fresh and recovery allow those setup kinds; an automatic update passes false for both.
    /// </summary>
    public static Task<SetupNotice> Start(string ownerSid,bool broker,Action<string> progress,CancellationToken ct,bool fresh=true,bool recovery=true)
    {
        // The owner is validated before any process is started.
        ProductSetup.ValidateOwner(ownerSid);
        string pipe=Name();
        // Run reads these positions: args[1] is the pipe, args[2] the owner SID, args[3] broker,
        // args[4] fresh and args[5] recovery. The "runas" verb, which asks for elevation, requires
        // UseShellExecute.
        return Launch(new(Environment.ProcessPath!,$"--install-worker {pipe} {ownerSid} {(broker?1:0)} {(fresh?1:0)} {(recovery?1:0)}")
            {UseShellExecute=true,Verb="runas",WindowStyle=ProcessWindowStyle.Hidden},pipe,progress,ct);
    }
    /// <summary>
    /// Starts this program twice as a test worker (no elevation, no setup): once ending in
    /// success, once in an error, and checks every notice.
    /// </summary>
    public static void Test()
    {
        // Each mode gets its own pipe and a 60 s timeout; GetAwaiter().GetResult blocks the caller
        // until that worker is done.
        foreach(string mode in new[]{"success","error"})
        {
            using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(60));
            string pipe=Name();var stages=new List<string>();
            var result=Launch(new(Environment.ProcessPath!,$"--setup-worker-test {pipe} {mode}"){UseShellExecute=false,CreateNoWindow=true},pipe,stages.Add,timeout.Token).GetAwaiter().GetResult();
            // Both stage notices must arrive in order. Success must bring Restart with an empty
            // Error; error mode must bring no Restart and exactly TestError.
            if(!stages.SequenceEqual(Stages)||!result.Done||(mode=="success"?!result.Restart||result.Error.Length>0:result.Restart||result.Error!=TestError))
                throw new IOException("Einrichtungshelfer meldete nicht vollständig: "+mode);
        }
    }
    public static async Task<int> Run(string[] args)
    {
        bool test=args.Length==3&&args[0]=="--setup-worker-test";
        // The test form takes 3 arguments and the install form takes 6.
        if(!test&&!(args.Length==6&&args[0]=="--install-worker"))throw new IOException("Ungültiger Einrichtungsauftrag.");
        // The 15-minute limit covers connecting, installing and every notice sent.
        using var timeout=new CancellationTokenSource(TimeSpan.FromMinutes(15));var ct=timeout.Token;
        using var pipe=new NamedPipeClientStream(".",args[1],PipeDirection.Out,PipeOptions.Asynchronous);
        await pipe.ConnectAsync(10000,ct);
        // The lock serialises frame writes so two notices never interleave on the pipe.
        void Send(SetupNotice notice){lock(pipe)Frames.Write(pipe,Wire.Serialize(notice),ct).GetAwaiter().GetResult();}
        try
        {
            bool restart;
            if(test){foreach(var stage in Stages)Send(new(stage));if(args[2]=="error")throw new IOException(TestError);restart=true;}
            else
            {
                var profile=UpgradeProfile234.Current;
                // A fresh setup needs args[4] to be "1" and a recovery needs args[5] to be "1". An
                // automatic update passing 0 and 0 therefore only proceeds on an existing
                // installation that needs no recovery.
                if(profile.IsFresh&&args[4]!="1"||profile.IsRecovery&&args[5]!="1")throw new IOException("Diese Einrichtungsart ist für diesen Auftrag nicht freigegeben.");
                restart=await ProductSetup.Install(args[2],args[3]=="1",stage=>Send(new(stage)),ct);
            }
            // This Done notice ends the read loop in Launch.
            Send(new("Einrichtung abgeschlossen",true,restart));return 0;
        }
        catch(Exception e){try{Send(new("Einrichtung angehalten",true,false,e.Message));}catch{}return 1;}
    }
    static readonly string[] Stages=["Prüfschritt 1 von 2","Prüfschritt 2 von 2"];
    const string TestError="Geprüfter Testfehler des Einrichtungshelfers.";
    /// <summary>
    /// A new GUID per launch keeps concurrent launches from sharing a pipe name.
    /// </summary>
    static string Name()=>"NorneVel.Usb.SetupWorker."+Guid.NewGuid().ToString("N");
    static async Task<SetupNotice> Launch(ProcessStartInfo start,string name,Action<string> progress,CancellationToken ct)
    {
        // The server allows a single instance, so only one client can connect to this name.
        using var pipe=new NamedPipeServerStream(name,PipeDirection.In,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous);
        using var process=Process.Start(start)??throw new IOException("Einrichtungshelfer wurde nicht gestartet.");
        using var stop=CancellationTokenSource.CreateLinkedTokenSource(ct);
        var connected=pipe.WaitForConnectionAsync(stop.Token);
        // Whichever wait finishes first, stop cancels the other. If the process exits before
        // connecting, the launch fails.
        var first=await Task.WhenAny(connected,process.WaitForExitAsync(stop.Token));stop.Cancel();
        if(first!=connected)throw new IOException("Einrichtungshelfer wurde vorzeitig beendet.");
        await connected;
        // The pipe is only trusted after the connected client proves to be the process started
        // above, not another process that opened the same name.
        if(!GetNamedPipeClientProcessId(pipe.SafePipeHandle,out uint pid)||pid!=process.Id)throw new IOException("Einrichtungshelfer nicht bestätigt.");
        while(true)
        {
            // Every notice before the Done one only reports its Stage through progress.
            var notice=Wire.Parse<SetupNotice>(await Frames.Read(pipe,ct));
            if(notice.Done)return notice;
            progress(notice.Stage);
        }
    }
    [DllImport("kernel32.dll",SetLastError=true)]static extern bool GetNamedPipeClientProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle pipe,out uint process);
}
