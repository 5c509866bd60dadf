/*
 * An end-to-end test driver that checks the local service's remote-help path and must run as the
 * fixture owner in the fixture's session. It first makes sure USB control calls fail and that the
 * tag guard accepts and rejects the expected values. Each of six faulty modes must have its
 * connection refused. Each of four teardown modes hosts a real session with a counting input sink,
 * triggers the teardown, and checks the counterpart's result file. Progress and a final summary
 * are saved as JSON, and any failed check throws, which ends the run.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text.Json;

namespace CybeRen.Pilot;

public static class ProductTestClient40
{
    /// <summary>
    /// Counts are changed with Interlocked because the host task applies input while the test
    /// thread reads the totals.
    /// </summary>
    sealed class Sink:IRemoteHelpInput{public int Events;public int Releases;
        public void Apply(RemoteHelpInput input)=>Interlocked.Increment(ref Events);public void ReleaseAll()=>Interlocked.Increment(ref Releases);}
    /// <summary>
    /// Polls every 50 ms until the counterpart writes the file; only the overall token ends the
    /// wait.
    /// </summary>
    static async Task WaitFile(string name,CancellationToken ct)
    {while(!File.Exists(ProductServiceTest40.PathFor(name)))await Task.Delay(50,ct);}
    public static async Task<int> Run()
    {using var all=new CancellationTokenSource(TimeSpan.FromMinutes(3));var ct=all.Token;var results=new List<object>();
        if(Process.GetCurrentProcess().SessionId!=ProductServiceTest40.Settings.SessionId||
            WindowsIdentity.GetCurrent().User!.Value!=ProductServiceTest40.Settings.OwnerSid)
            throw new IOException("Must run as original fixture owner in interactive session");
        var context=await LocalServiceClient.Call<RemoteHelpProductContext>("remote-context",new{},false,ct);
        // Single throws unless exactly one board host differs from this registration's host.
        var host=context.Board.Hosts.Single(x=>x.Id!=context.Registration.HostId);
        using var control=new RemoteHelpProductControl(context,host.Id,ProductServiceTest40.Root);
        // The disconnect call must fail with IOException; if it returns, the
        // InvalidOperationException escapes the catch and fails the run.
        try{await LocalServiceClient.Call<object>("disconnect",new ConnectRequest("","","usb"),false,ct);
            throw new InvalidOperationException("USB control permitted in isolated profile");}
        catch(IOException){results.Add(new{Case="USB actions disabled in isolated test profile",Passed=true});}
        // CloudTag must reject the first two values and accept the third.
        if(ProductServiceTest40.CloudTag(0xA0000003u)
           ||ProductServiceTest40.CloudTag(0xA000000Cu)
           ||!ProductServiceTest40.CloudTag(0x9000E01Au))
            throw new IOException("Test path tag guard invalid");
        foreach(var mode in new[]{"no-consent","bad-signature","wrong-session","expired","wrong-certificate","wrong-peer"})
        {var id=await control.Call<string>("remote-request",new{Mode=mode},ct);
            // Every mode except no-consent sends a consent with a forged session id and SID, and
            // the connection must still fail.
            if(mode!="no-consent")await control.Call<object>("remote-consent",new{SessionId=id,Accepted=true,WindowsSessionId=-99,HostUserSid="forged"},ct);
            bool rejected=false;
            // Only IOException or an authentication failure counts as a refusal; any other
            // exception ends the run.
            try{using var stream=await control.Connect(id,true,ct);}
            catch(Exception e) when(e is IOException or System.Security.Authentication.AuthenticationException){rejected=true;}
            if(!rejected)throw new IOException("Unsafe full product service accepted: "+mode);
            results.Add(new{Case=mode,Passed=true,ConnectionRejected=true});}
        foreach(var mode in new[]{"revocation","peer-close","gui-close","service-stop"})
        {var id=await control.Call<string>("remote-request",new{Mode=mode},ct);
            await control.Call<object>("remote-consent",new{SessionId=id,Accepted=true,WindowsSessionId=-99,HostUserSid="forged"},ct);
            using var stream=await control.Connect(id,true,ct);
            var sink=new Sink();var consent=0;
            // The consent callback throws if the claims still carry the forged values, so a case
            // passes only when the service substituted the real owner SID and session. It counts
            // how often consent is asked.
            var hostTask=RemoteHelpConnection.Host(stream,
                t=>control.Permit(id,t),context.Info.IssuerPublicKey,
                (claims,_)=>{if(claims.HostUserSid!=ProductServiceTest40.Settings.OwnerSid||
                    claims.WindowsSessionId!=Process.GetCurrentProcess().SessionId)throw new IOException("Forged caller reached signed consent");
                    consent++;return Task.FromResult(true);},
                RemoteHelpProductFixture.NextImage,sink,ct,null,null,null,null);
            await WaitFile("case-ready-"+mode+".json",ct);
            // Waits up to 3 s for at least six input events, stopping early if the host ends; a
            // timeout or fewer than six events fails the case.
            if(!SpinWait.SpinUntil(()=>Volatile.Read(ref sink.Events)>=6|| hostTask.IsCompleted,3000)||sink.Events<6)
                throw new IOException("Synthetic input return missing: "+mode);
            var controlMs=0d;
            // In revocation mode the stop call is timed; more than 4000 ms means the control call
            // waited behind the image stream.
            if(mode=="revocation"){var timer=Stopwatch.StartNew();await control.Call<object>("remote-stop",id,ct);
                controlMs=timer.Elapsed.TotalMilliseconds;
                if(controlMs>4000)throw new IOException("Control pipe blocked behind image stream");}
            else if(mode=="gui-close")stream.Dispose();
            else if(mode=="service-stop")ProductServiceTest40.Save("stop-service-ready.json",new{Ready=true,InputEvents=sink.Events});
            // The expected teardown exceptions are ignored only while the overall token is still
            // live; a timeout from WaitAsync is not caught.
            try{await hostTask.WaitAsync(TimeSpan.FromSeconds(15),ct);}
            catch(Exception e) when((e is IOException or ObjectDisposedException or OperationCanceledException)&&!ct.IsCancellationRequested){}
            // Every case needs at least one ReleaseAll, exactly one consent, and no overall
            // cancellation.
            if(sink.Releases<1||consent!=1||ct.IsCancellationRequested)throw new IOException("Host cleanup/consent failed: "+mode);
            await WaitFile("peer-case-"+mode+".json",ct);
            var peer=JsonDocument.Parse(File.ReadAllText(ProductServiceTest40.PathFor("peer-case-"+mode+".json"))).RootElement;
            // The counterpart must report at least four frames, mutual TLS, and no timeout.
            if(peer.GetProperty("Frames").GetInt32()<4||!peer.GetProperty("MutualTls").GetBoolean()||
                peer.GetProperty("TimedOut").GetBoolean())throw new IOException("Peer did not end independently before timeout: "+mode);
            results.Add(new{Case=mode,Passed=true,InputEvents=sink.Events,Released=sink.Releases,LocalConsentCount=consent,
                ControlCallMilliseconds=controlMs,Frames=peer.GetProperty("Frames").GetInt32()});
            // The progress file is rewritten after each case, so it holds every result so far.
            ProductServiceTest40.Save("client-progress.json",results);
        }
        // The summary flags are fixed literals; only Results holds measured data.
        ProductServiceTest40.Save("product-client-result.json",new{Passed=true,ActualProductServiceRuntime=true,ActualMutualTls=true,
            SeparateCounterpartProcess=true,ControlAndImagePipes=true,PrivateKeyExported=false,SyntheticPicturesAndInputOnly=true,
            ExternalCloudProviderTested=false,ActualWindowsLockTested=false,SecondInteractiveUserTested=false,Results=results});
        return 0;
    }
}
