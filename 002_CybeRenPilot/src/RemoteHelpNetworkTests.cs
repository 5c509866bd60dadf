/*
 * Runs end-to-end tests of the remote-help protocol over loopback TCP with mutual TLS, using
 * generated certificates, a generated ECDsa permit issuer and a counting input sink in place of
 * real desktop input. Run saves a fixture into a fresh folder inside the working directory and
 * starts host and viewer child processes, which coordinate only through files in that folder:
 * host-ready.json carries the listener port, revoked.fixture makes every later permit request
 * fail, and each side writes a result JSON. RecoveryAfterConnection runs both sides in one
 * process. It injects permit failures and then a persistent outage, and checks frames, input,
 * consent and rate metrics.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO.Pipes;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Channels;

namespace CybeRen.Pilot;

public static class RemoteHelpNetworkTests
{
    /// <summary>
    /// The full path must start with the working directory plus a separator, compared
    /// case-insensitively, so the working directory itself is rejected as well. For example, with
    /// work C:\w, "out\x" becomes C:\w\out\x and passes, while "..\x" throws.
    /// </summary>
    private static string Root(string path){var full=Path.GetFullPath(path);var work=Path.GetFullPath(Environment.CurrentDirectory);if(!full.StartsWith(work+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("Testdaten müssen im Arbeitsbereich bleiben.");return full;}
    /// <summary>
    /// Creates a self-signed, non-CA RSA-2048 certificate whose enhanced key usage allows both
    /// server and client authentication, so either peer can present it in mutual TLS. Validity
    /// starts a minute in the past, so a certificate used right away is already valid, and it ends
    /// an hour later.
    /// </summary>
    internal static X509Certificate2 Certificate(string name)
    {
        using var rsa=RSA.Create(2048);
        var request=new CertificateRequest("CN=NorneVelUsb-Remote-"+name,rsa,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false,false,0,true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyEncipherment|X509KeyUsageFlags.DigitalSignature,true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection{new Oid("1.3.6.1.5.5.7.3.1"),new Oid("1.3.6.1.5.5.7.3.2")},true));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-1),DateTimeOffset.UtcNow.AddHours(1));
    }
    /// <summary>
    /// Callers may pass an already-rooted path, since Root applied twice gives the same result. Any
    /// fixture not flagged DevelopmentOnly is rejected before its keys are used.
    /// </summary>
    private static RemoteHelpPrivateFixture Read(string path){var data=new PrivateFiles(Root(path)).Read<RemoteHelpPrivateFixture>("remote-wire-fixture");if(!data.DevelopmentOnly)throw new IOException("Nur getrennte Testidentitäten erlaubt.");return data;}
    internal static X509Certificate2 Load(string pfx,string password)=>X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(pfx),password,X509KeyStorageFlags.UserKeySet);
    /// <summary>
    /// Builds the permit callback for the child processes. Each call checks for revoked.fixture in
    /// the shared folder before signing, so once the viewer writes that file, the next permit
    /// request in either process throws. The claims bind the SHA-256 hex of both certificates' raw
    /// bytes and the Windows session and user SID stored in the fixture.
    /// </summary>
    private static Func<CancellationToken,Task<RemoteHelpSignedPermit>> Permission(RemoteHelpPrivateFixture data,X509Certificate2 host,X509Certificate2 viewer,string root)=>ct=>
    {
        ct.ThrowIfCancellationRequested();
        if(File.Exists(Path.Combine(root,"revoked.fixture")))throw new IOException("Testlizenz entzogen.");
        using var issuer=ECDsa.Create();issuer.ImportPkcs8PrivateKey(Convert.FromBase64String(data.IssuerPrivateKey),out _);
        var now=DateTimeOffset.UtcNow;
        var claims=new RemoteHelpPermitClaims(1,data.TenantId,data.SessionId,data.HostId,data.ViewerId,Convert.ToHexString(SHA256.HashData(host.RawData)),Convert.ToHexString(SHA256.HashData(viewer.RawData)),data.WindowsSessionId,data.HostUserSid,2,now,now.AddSeconds(20),now.AddHours(1));
        return Task.FromResult(RemoteHelpPermit.Sign(claims,issuer));
    };
    /// <summary>
    /// Host side of the process test. It listens on an OS-assigned loopback port, serves one client
    /// and passes only if the sink saw at least six inputs and at least one release. Six matches
    /// the inputs the viewer queues on its first frame.
    /// </summary>
    public static async Task<int> HostFixture(string path)
    {
        var root=Root(path);var data=Read(root);using var host=Load(data.HostPfx,data.Password);using var viewer=Load(data.ViewerPfx,data.Password);
        var listener=new TcpListener(IPAddress.Loopback,0);listener.Start();
        using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(25));
        var input=new Sink();
        // The port is published only after Start, so the file always names a live listener. Run
        // waits for this file before launching the viewer.
        File.WriteAllText(Path.Combine(root,"host-ready.json"),Wire.Serialize(new{Port=((IPEndPoint)listener.LocalEndpoint).Port}));
        try
        {
            using var client=await listener.AcceptTcpClientAsync(timeout.Token);
            // Each side pins the other's certificate as the expected peer. The host passes true
            // here and the viewer passes false.
            using var tls=await UsbTransport.TlsCertificate(client.GetStream(),host,Convert.ToBase64String(viewer.RawData),true,timeout.Token);
            // The session is expected to end by revocation, so these exception types are
            // swallowed, and success is judged afterwards from the sink counters. Consent is
            // always granted.
            try{await RemoteHelpProductFixture.HostPipe(tls,channel=>RemoteHelpConnection.Host(channel,Permission(data,host,viewer,root),data.IssuerPublicKey,static(_,_)=>Task.FromResult(true),RemoteHelpProductFixture.NextImage,input,timeout.Token),timeout.Token);}catch(Exception ex)when(ex is IOException or OperationCanceledException or ObjectDisposedException){}
            if(input.Events<6||input.Releases<1)throw new IOException("Testeingaben oder Freigabeentzug fehlen.");
            File.WriteAllText(Path.Combine(root,"host-result.json"),Wire.Serialize(new{Passed=true,InputEvents=input.Events,Released=input.Releases,ActualWindowsInput=false}));
            return 0;
        }
        finally{listener.Stop();}
    }
    /// <summary>
    /// Viewer side of the process test. Its 20-second deadline is shorter than the host's 25
    /// seconds, and Run waits 22 seconds for it.
    /// </summary>
    public static async Task<int> ViewerFixture(string path)
    {
        var root=Root(path);var data=Read(root);using var host=Load(data.HostPfx,data.Password);using var viewer=Load(data.ViewerPfx,data.Password);
        using var ready=JsonDocument.Parse(File.ReadAllText(Path.Combine(root,"host-ready.json")));var port=ready.RootElement.GetProperty("Port").GetInt32();
        using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var client=new TcpClient();await client.ConnectAsync(IPAddress.Loopback,port,timeout.Token);
        using var tls=await UsbTransport.TlsCertificate(client.GetStream(),viewer,Convert.ToBase64String(host.RawData),false,timeout.Token);
        // Capacity 64 leaves room for the six queued inputs, so TryWrite only fails if the queue
        // is not drained.
        var queue=Channel.CreateBounded<RemoteHelpInput>(64);var frames=0;
        try{await RemoteHelpConnection.Viewer(tls,Permission(data,host,viewer,root),data.IssuerPublicKey,queue.Reader,image=>
        {
            // Each frame bitmap is disposed here after a minimum-size check of 100 by 100.
            using(image){if(image.Width<100||image.Height<100)throw new IOException("Bild nicht angekommen.");}
            frames++;
            if(frames==1)foreach(var item in new[]{new RemoteHelpInput(1,"move",32767,32767,0,0),new RemoteHelpInput(2,"down",0,0,1,0),new RemoteHelpInput(3,"up",0,0,1,0),new RemoteHelpInput(4,"key-down",0,0,65,0),new RemoteHelpInput(5,"key-up",0,0,65,0),new RemoteHelpInput(6,"wheel",0,0,120,0)})if(!queue.Writer.TryWrite(item))throw new IOException("Testeingaben nicht wartbar.");
            // Writing this file after the fourth frame makes the next permit call on both sides
            // throw, which ends both sessions.
            if(frames==4)File.WriteAllText(Path.Combine(root,"revoked.fixture"),"Synthetic authorization revoked; terminate both peers.");
            return Task.CompletedTask;
        },timeout.Token);}
        catch(Exception ex)when(ex is IOException or OperationCanceledException or ObjectDisposedException){}
        // Passes only if at least four frames arrived and the session ended before the 20-second
        // deadline fired.
        if(frames<4||timeout.IsCancellationRequested)throw new IOException("Bildstream oder serverseitiger Rechteentzug fehlgeschlagen.");
        File.WriteAllText(Path.Combine(root,"viewer-result.json"),Wire.Serialize(new{Passed=true,Frames=frames,StoppedAfterRevocation=true,ActualDesktopCaptured=false}));return 0;
    }
    /// <summary>
    /// If TorraRix.dll sits in the app base directory, it runs that dll under tools\dn\dotnet.exe
    /// from the working directory; otherwise it relaunches the current executable. Standard error
    /// is redirected so Run can include it in failure messages.
    /// </summary>
    private static Process Start(string mode,string root)
    {
        var host=Path.Combine(Environment.CurrentDirectory,"tools","dn","dotnet.exe");var dll=Path.Combine(AppContext.BaseDirectory,"TorraRix.dll");
        var info=new ProcessStartInfo(File.Exists(dll)?host:Environment.ProcessPath!){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,RedirectStandardOutput=true,RedirectStandardError=true};
        if(File.Exists(dll))info.ArgumentList.Add(dll);info.ArgumentList.Add(mode);info.ArgumentList.Add(root);
        return Process.Start(info) ?? throw new IOException("Testprozess nicht gestartet.");
    }
    /// <summary>
    /// Each run uses a new GUID-named folder, so fixtures from earlier runs are never reused.
    /// </summary>
    public static int Run(string output)
    {
        var root=Root(Path.Combine(output,"private-fixture-"+Guid.NewGuid().ToString("N")));Directory.CreateDirectory(root);
        using var hostGenerated=Certificate("Host");using var viewerGenerated=Certificate("Viewer");using var issuer=ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Twenty-four random bytes give a 48-character hex password shared by both PFX exports.
        var pass=Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        // The current process's session id and user SID are stored so that permits signed in the
        // children match the user running them.
        var fixture=new RemoteHelpPrivateFixture(true,Convert.ToBase64String(hostGenerated.Export(X509ContentType.Pfx,pass)),Convert.ToBase64String(viewerGenerated.Export(X509ContentType.Pfx,pass)),pass,Convert.ToBase64String(issuer.ExportPkcs8PrivateKey()),Convert.ToBase64String(issuer.ExportSubjectPublicKeyInfo()),Guid.NewGuid().ToString("N"),Guid.NewGuid().ToString("N"),Guid.NewGuid().ToString("N"),Guid.NewGuid().ToString("N"),Process.GetCurrentProcess().SessionId,System.Security.Principal.WindowsIdentity.GetCurrent().User!.Value);
        new PrivateFiles(root).Save("remote-wire-fixture",fixture);
        using var hostProcess=Start("--remote-wire-host-fixture",root);Process? viewerProcess=null;
        try
        {
            // Polls for up to 10 seconds until the host either exits or publishes its port. Either
            // a timeout or an early exit fails the test and reports the host's standard error.
            if(!SpinWait.SpinUntil(()=>hostProcess.HasExited||File.Exists(Path.Combine(root,"host-ready.json")),10000)||hostProcess.HasExited)throw new IOException("Testhost nicht bereit: "+hostProcess.StandardError.ReadToEnd());
            viewerProcess=Start("--remote-wire-viewer-fixture",root);
            // The viewer gets 22 seconds, just above its own 20-second deadline, and the host then
            // gets 5 more to finish.
            if(!viewerProcess.WaitForExit(22000)||!hostProcess.WaitForExit(5000))throw new IOException("Fernzugriff-Prozesstest überschritt Frist.");
            if(hostProcess.ExitCode!=0||viewerProcess.ExitCode!=0)throw new IOException("Host: "+hostProcess.StandardError.ReadToEnd()+" Viewer: "+viewerProcess.StandardError.ReadToEnd());
            var result=Wire.Serialize(new{Passed=true,SeparateProcesses=true,MutualTls=true,ScreenFrames=true,MouseAndKeyboardReturn=true,LicenseRevocationTerminatedBoth=true,WindowsDesktopOrInputChanged=false,PrivateFixtureNotForDeployment=true});
            File.WriteAllText(Path.Combine(Root(output),"network-test-result.json"),result);Console.WriteLine(result);return 0;
        }
        finally
        {
            // Kills any child still running, whether the test passed or threw.
            if(!hostProcess.HasExited)hostProcess.Kill();
            if(viewerProcess!=null){if(!viewerProcess.HasExited)viewerProcess.Kill();viewerProcess.Dispose();}
        }
    }
    /// <summary>
    /// In-process recovery test on one TLS connection. Each side's third permit call fails with a
    /// nested exception chain, so exactly two failures are expected. Four frames after the second
    /// failure, every permit call fails, and both sides must then stop with an expected exception
    /// or a clean permit expiry.
    /// </summary>
    public static async Task RecoveryAfterConnection(string output)
    {
        using var hostMetrics=new RemoteHelpPerformance(output,"host");
        using var viewerMetrics=new RemoteHelpPerformance(output,"viewer");
        using var hostGenerated=Certificate("RecoveryHost");using var viewerGenerated=Certificate("RecoveryViewer");
        var pass=Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        using var host=Load(Convert.ToBase64String(hostGenerated.Export(X509ContentType.Pfx,pass)),pass);
        using var viewer=Load(Convert.ToBase64String(viewerGenerated.Export(X509ContentType.Pfx,pass)),pass);
        using var issuer=ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var stop=new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var listener=new TcpListener(IPAddress.Loopback,0);listener.Start();
        var id=Guid.NewGuid().ToString("N");var tenantId=Guid.NewGuid().ToString("N");var hostId=Guid.NewGuid().ToString("N");var viewerId=Guid.NewGuid().ToString("N");
        var publicKey=Convert.ToBase64String(issuer.ExportSubjectPublicKeyInfo());
        var channel=Channel.CreateBounded<RemoteHelpInput>(32);var sink=new Sink();
        int frames=0,failures=0,hostCalls=0,viewerCalls=0,consents=0,afterFailure=0;
        int persistentOutage=0;DateTimeOffset hostExpiry=DateTimeOffset.MinValue;DateTimeOffset hostEndedAt=DateTimeOffset.MinValue;
        // The host and viewer keep separate call counters, so each side hits its own injected
        // failure on its third call.
        Task<RemoteHelpSignedPermit> Permission(bool isHost,CancellationToken ct)=>RemoteHelpNetworkRecovery.Call("remote-status",_=>{
            var call=isHost?Interlocked.Increment(ref hostCalls):Interlocked.Increment(ref viewerCalls);
            if(Volatile.Read(ref persistentOutage)!=0)throw new SocketException(11001);
            if(call==3){Interlocked.Increment(ref failures);throw new IOException("synthetic outer",new Microsoft.Azure.Relay.RelayException("synthetic relay",new System.Net.WebSockets.WebSocketException("synthetic websocket",new IOException("synthetic stream",new SocketException(11001)))));}
            var now=DateTimeOffset.UtcNow;
            RemoteHelpSignedPermit result;
            // The lock serializes signing because both sides' permit calls share one ECDsa
            // instance and can overlap.
            lock(issuer)result=RemoteHelpPermit.Sign(new RemoteHelpPermitClaims(1,tenantId,id,hostId,viewerId,Convert.ToHexString(SHA256.HashData(host.RawData)),Convert.ToHexString(SHA256.HashData(viewer.RawData)),Process.GetCurrentProcess().SessionId,System.Security.Principal.WindowsIdentity.GetCurrent().User!.Value,2,now,now.AddSeconds(8),now.AddHours(1)),issuer);
            // Records the host's latest eight-second mark so a host that ends without an exception
            // can be matched against it at the end.
            if(isHost)hostExpiry=now.AddSeconds(8);
            return Task.FromResult(result);
        },ct);
        Exception? hostEnd=null,viewerEnd=null;
        // The capture callback draws a 16×16 square at (300,180) that alternates blue and orange,
        // so consecutive frames always differ. Whatever happens, hostEndedAt is set in finally so
        // the expiry window can be checked.
        async Task RunHost()
        {
            using var tcp=await listener.AcceptTcpClientAsync(stop.Token);
            using var tls=await UsbTransport.TlsCertificate(tcp.GetStream(),host,Convert.ToBase64String(viewer.RawData),true,stop.Token);
            var capture=0;
            try{await RemoteHelpConnection.Host(tls,ct=>Permission(true,ct),publicKey,(_,_)=>{consents++;return Task.FromResult(true);},()=>{var image=RemoteHelpForm.DemoScreen();using var graphics=Graphics.FromImage(image);graphics.FillRectangle((++capture%2==0)?Brushes.Blue:Brushes.Orange,300,180,16,16);return image;},sink,stop.Token,metrics:hostMetrics);}
            catch(Exception ex)when(RemoteHelpNetworkRecovery.IsExpected(ex)){hostEnd=ex;}
            finally{hostEndedAt=DateTimeOffset.UtcNow;}
        }
        var previewFrames=0;var buttonUp=false;var restored=false;
        // Frame one queues a move to (20000,20000) and a button press. After two later frames that
        // are 960 pixels wide, the release is sent once. Restored is set when a 960-wide frame
        // arrives after that release.
        Task SendFrame(Bitmap image)
        {
            var restoredFrame=image.Width==960;image.Dispose();
            if(++frames==1){channel.Writer.TryWrite(new RemoteHelpInput(1,"move",20000,20000,0,0));channel.Writer.TryWrite(new RemoteHelpInput(1,"down",0,0,1,0));}
            if(frames>1&&restoredFrame){if(++previewFrames>=2&&!buttonUp){buttonUp=true;channel.Writer.TryWrite(new RemoteHelpInput(1,"up",0,0,1,0));}}
            if(buttonUp&&restoredFrame)restored=true;
            // After both injected failures, the fourth frame switches on the persistent outage.
            if(Volatile.Read(ref failures)==2&&Interlocked.Increment(ref afterFailure)>=4)Volatile.Write(ref persistentOutage,1);
            return Task.CompletedTask;
        }
        // The listener is already started, so the viewer's connect cannot race the host's accept.
        var hostTask=RunHost();
        try
        {
            using var tcp=new TcpClient();await tcp.ConnectAsync(IPAddress.Loopback,((IPEndPoint)listener.LocalEndpoint).Port,stop.Token);
            using var tls=await UsbTransport.TlsCertificate(tcp.GetStream(),viewer,Convert.ToBase64String(host.RawData),false,stop.Token);
            try{await RemoteHelpConnection.Viewer(tls,ct=>Permission(false,ct),publicKey,channel.Reader,SendFrame,stop.Token,metrics:viewerMetrics);}
            catch(Exception ex)when(RemoteHelpNetworkRecovery.IsExpected(ex)){viewerEnd=ex;}
            await hostTask;
            using var hostPerf=JsonDocument.Parse(hostMetrics.Snapshot());using var viewerPerf=JsonDocument.Parse(viewerMetrics.Snapshot());
            // Both sides must report 262,144 bytes per second, that is 256 × 1024, as the image
            // rate.
            if(hostPerf.RootElement.GetProperty("ImageBytesPerSecond").GetInt32()!=262_144||viewerPerf.RootElement.GetProperty("ImageBytesPerSecond").GetInt32()!=262_144)throw new IOException("Actual TLS rate negotiation failed");
            // A clean host end means no exception, ending within two seconds after the last host
            // permit's eight-second mark.
            var hostExpired=hostEnd==null&&hostEndedAt>=hostExpiry&&hostEndedAt<=hostExpiry.AddSeconds(2);
            // Exactly one consent proves the recoveries stayed in one session. Exactly two
            // failures confirms each side hit its injected failure once.
            if(frames<8||failures!=2||afterFailure<4||consents!=1||sink.Releases<1||sink.Events<3||!restored||previewFrames<2||stop.IsCancellationRequested||(hostEnd==null&&!hostExpired)||viewerEnd==null)throw new Exception("Connected recovery/drag/controlled persistent failure not established: "+Wire.Serialize(new{frames,failures,afterFailure,consents,sink.Releases,sink.Events,restored,previewFrames,cleanExpiry=hostExpired,Cancelled=stop.IsCancellationRequested,HostEnd=hostEnd?.GetType().Name,HostMessage=hostEnd?.Message,ViewerEnd=viewerEnd?.GetType().Name,ViewerMessage=viewerEnd?.Message}));
            File.WriteAllText(Path.Combine(output,"connected-recovery-result.json"),Wire.Serialize(new{Passed=true,Images=frames,InjectedDnsFailures=failures,ImagesAfterFailures=afterFailure,ConsentCount=consents,InputEvents=sink.Events,Released=sink.Releases,PreviewFrames=previewFrames,FullResolutionRestored=restored,SameTlsSession=true,PersistentOutageEndedBoth=true,HostEnd=hostEnd?.GetType().Name??"clean-permit-expiry",ViewerEnd=viewerEnd.GetType().Name,NativeInput=false}));
        }finally{stop.Cancel();listener.Stop();try{await hostTask;}catch{}}
    }
    /// <summary>
    /// The counters use Interlocked, so increments coming from the connection's tasks are not lost.
    /// </summary>
    private sealed class Sink:IRemoteHelpInput{public int Events,Releases;public void Apply(RemoteHelpInput value)=>Interlocked.Increment(ref Events);public void ReleaseAll()=>Interlocked.Increment(ref Releases);}
}
