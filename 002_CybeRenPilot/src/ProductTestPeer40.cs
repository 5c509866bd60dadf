/*
 * Runs a loopback TCP peer that plays a synthetic remote-help target for the viewer tests, using a
 * fresh host certificate and a new P-256 key that signs its permits. Each connection carries one
 * framed request whose token must match the test settings token. Control actions go through
 * Control, which changes the shared static state (registered viewer certificate, mode, current
 * Case) under gate. "data-viewer" instead turns the stream into mutual TLS and hosts the current
 * Case. The order matters: fixture-register supplies the viewer certificate used for TLS and
 * permits, and remote-request creates the Case that status, stop and data-viewer must name.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace CybeRen.Pilot;

public static class ProductTestPeer40 {
    /// <summary>
    /// Serializes every read and write of the static fields and Case counters across concurrent
    /// connection tasks and host callbacks.
    /// </summary>
    private static readonly object gate=new();
    /// <summary>
    /// One session per remote-request: callers must echo Id back, and once Revoked is set every
    /// later Permit call for it throws.
    /// </summary>
    private sealed class Case {
        public string Mode,Id;public bool Revoked;public int Captures,Releases;
        public List<RemoteHelpInput> Inputs;
        public Case(string mode){Mode=mode;Id=Guid.NewGuid().ToString("N");Inputs=new();}
    }
    /// <summary>
    /// Records each input and release under gate, then rewrites the progress file so the viewer
    /// test can read the counts after the session.
    /// </summary>
    private sealed class Sink(Case c):IRemoteHelpInput {public void Apply(RemoteHelpInput v) {lock(gate)c.Inputs.Add(v);State(c);}public void ReleaseAll() {lock(gate)c.Releases++;State(c);}}
    /// <summary>
    /// The three ids and the tenant are fixed for the process lifetime; viewerCertificate stays
    /// empty until fixture-register stores one.
    /// </summary>
    private static string mode="window-close",hostId=Guid.NewGuid().ToString("N"),viewerId=Guid.NewGuid().ToString("N"),tenant=Guid.NewGuid().ToString("N"),viewerCertificate="";
    private static Case? current;const int Schema=1;
    private static X509Certificate2 host=null!;private static ECDsa issuer=null!;
    private static string PublicKey=>Convert.ToBase64String(issuer.ExportSubjectPublicKeyInfo());
    /// <summary>
    /// Signs a new permit on each call, so every status poll and host permit request gets fresh
    /// timestamps (now, now plus 20 seconds, now plus one hour). The permit binds tenant, case,
    /// both ids, hashes of both certificates and the settings' session and owner values.
    /// </summary>
    private static RemoteHelpSignedPermit Permit(Case c) {
        lock(gate) {
            if(c.Revoked)throw new IOException("Synthetic host revoked");
            var now=DateTimeOffset.UtcNow;
            return RemoteHelpPermit.Sign(new(Schema,tenant,c.Id,hostId,viewerId,RemoteHelpPermit.CertificateHash(Convert.ToBase64String(host.RawData)),RemoteHelpPermit.CertificateHash(viewerCertificate),ProductServiceTest40.Settings.SessionId,ProductServiceTest40.Settings.OwnerSid,1,now,now.AddSeconds(20),now.AddHours(1)),issuer);
        }
    }
    /// <summary>
    /// Overwrites one progress file per mode with counts derived from the recorded inputs; code 65
    /// is counted under KeyDownA and KeyUpA.
    /// </summary>
    private static void State(Case c) {lock(gate)ProductServiceTest40.Save("peer-progress-"+c.Mode+".json",new{Mode=c.Mode,CaptureCount=c.Captures,InputCount=c.Inputs.Count,Move=c.Inputs.Count(x=>x.Kind=="move"),MouseDown=c.Inputs.Count(x=>x.Kind=="down"),MouseUp=c.Inputs.Count(x=>x.Kind=="up"),KeyDownA=c.Inputs.Count(x=>x.Kind=="key-down"&&x.Code==65),KeyUpA=c.Inputs.Count(x=>x.Kind=="key-up"&&x.Code==65),Wheel=c.Inputs.Count(x=>x.Kind=="wheel"),Releases=c.Releases,Revoked=c.Revoked});}
    /// <summary>
    /// The whole dispatch runs under gate, so changes to mode or current cannot interleave with
    /// Permit or the data-viewer check.
    /// </summary>
    private static object Control(string action,string payload){lock(gate){switch(action) {
        // The viewer certificate must pass LocalIdentity.Valid; the parsed object is disposed, but
        // its base64 text is kept for TLS pinning and the permit hash.
        case"fixture-register":viewerCertificate=JsonDocument.Parse(payload).RootElement.GetProperty("Certificate").GetString()!;using(var cert=X509CertificateLoader.LoadCertificate(Convert.FromBase64String(viewerCertificate)))if(!LocalIdentity.Valid(cert))throw new IOException("Invalid fresh viewer certificate");
            return new Registration(viewerId,tenant,"loopback-viewer-test-only");
        // Only these two modes are accepted; the mode is applied when the next remote-request
        // creates a Case.
        case"fixture-mode":mode=JsonDocument.Parse(payload).RootElement.GetProperty("Mode").GetString()!;if(mode is not("window-close"or"stop-button"))throw new IOException("Unknown real-viewer case");
            return new{Mode=mode};
        // The board lists the viewer and the synthetic target; the viewer test picks the host
        // whose id differs from its own registration.
        case"poll":return new Board(viewerId,Schema,new(){
            new(viewerId,"Installed viewer service",viewerCertificate,DateTimeOffset.UtcNow,new(),"",default,null),
            new(hostId,"Synthetic own target",Convert.ToBase64String(host.RawData),DateTimeOffset.UtcNow,new(),"",default,null),
        },new());
        case"remote-info":return new RemoteHelpProductInfo(PublicKey,"synthetic-viewer-only",DateTimeOffset.UtcNow.AddHours(1));
        // Replaces current with a new Case in the current mode; any earlier Case is dropped and
        // its id no longer matches.
        case"remote-request":var request=JsonDocument.Parse(payload).RootElement;if(request.GetProperty("HostId").GetString()!=hostId)throw new IOException("Wrong target");current=new Case(mode);return new RemoteHelpSessionStateView(current.Id,tenant,hostId,viewerId,"active");
        case"remote-status":if(current is null||Wire.Parse<string>(payload)!=current.Id)throw new IOException("Foreign session");return Permit(current);
        // Revoking makes the host's per-request permit callback throw, which ends a running
        // session.
        case"remote-stop":if(current is null||Wire.Parse<string>(payload)!=current.Id)throw new IOException("Foreign stop");current.Revoked=true;State(current);return new{Stopped=true};
        default:throw new IOException("Synthetic target refuses non-remote actions");}}}
    /// <summary>
    /// Serves exactly one request per TCP connection and disposes the client afterwards.
    /// </summary>
    private static async Task Handle(TcpClient tcp,CancellationToken ct) {
        using(tcp)try {
            var stream=tcp.GetStream();var request=Wire.Parse<Request40>(await Frames.Read(stream,ct));
            // FixedTimeEquals also returns false when the byte lengths differ.
            if(!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(request.Token),Encoding.UTF8.GetBytes(ProductServiceTest40.Settings.Token)))throw new IOException("Untrusted test caller");
            // Calls Permit only so that a revoked case throws before "ready" is sent; after that
            // frame the same stream carries the TLS session.
            if(request.Action=="data-viewer"){Case c;lock(gate){c=current??throw new IOException();if(Wire.Parse<string>(request.Payload)!=c.Id)throw new IOException();Permit(c);}await Frames.Write(stream,"ready",ct);await ServeHost(stream,c,ct);return;}
            await PipeProtocol.SendReply(stream,new(true,Wire.Serialize(Control(request.Action,request.Payload)),""),ct);
        } catch(Exception exception) {try {await PipeProtocol.SendReply(tcp.GetStream(),new(false,"",exception.GetType().Name+": "+exception.Message),ct);} catch {}}
    }
    /// <summary>
    /// Bounds one hosted session to eight minutes, also cancelled by the outer token through the
    /// link.
    /// </summary>
    private static async Task ServeHost(Stream stream,Case c,CancellationToken outer) {
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(outer);
        var ended="";
        timeout.CancelAfter(TimeSpan.FromMinutes(8));
        var tlsBound=false;
        try {
            // Authenticates with the host certificate pinned to the registered viewer certificate;
            // tlsBound turns true only after the handshake.
            using var tls=await UsbTransport.TlsCertificate(stream,host,viewerCertificate,true,timeout.Token);tlsBound=true;
            // Consent is always granted, and each capture bumps the counter before returning the
            // next fixture image.
            await RemoteHelpConnection.Host(tls,_=>Task.FromResult(Permit(c)),PublicKey,(_,_)=>Task.FromResult(true),()=>{lock(gate)c.Captures++;State(c);return RemoteHelpProductFixture.NextImage();},new Sink(c),timeout.Token);
            // The finally block below decides Passed: TLS bound, at least 4 captures, at least 1
            // release and no cancellation, so 5 captures with 1 release passes while 3 captures
            // fails.
            ended="clean";
        } catch(Exception exception) {ended=exception.GetType().Name;ProductServiceTest40.Save("peer-error-"+c.Mode+".json",new{Error=exception.ToString()});
        } finally {State(c);ProductServiceTest40.Save("peer-case-"+c.Mode+".json",new{Passed=tlsBound&&c.Captures>=4&&c.Releases>=1&&!timeout.IsCancellationRequested,MutualTls=tlsBound,Captures=c.Captures,InputCount=c.Inputs.Count,Releases=c.Releases,Ended=ended,TimedOut=timeout.IsCancellationRequested,ActualDesktopCaptured=false,ActualWindowsInput=false,SyntheticHostConsent=true});}
    }
    public static async Task<int> Run() {
        using var identity=new FreshTestIdentity40(new(Path.Combine(ProductServiceTest40.Data,"Peer")),"peer");host=identity.Certificate;
        using var key=ECDsa.Create(ECCurve.NamedCurves.nistP256);issuer=key;using var stop=new CancellationTokenSource(TimeSpan.FromMinutes(15));
        // Port 0 lets the system pick a free loopback port, which is published in peer-ready.json.
        var listener=new TcpListener(IPAddress.Loopback,0);listener.Start();var tasks=new List<Task>();
        ProductServiceTest40.Save("peer-ready.json",new PeerReady40((listener.LocalEndpoint as IPEndPoint)!.Port,hostId,tenant,PublicKey));
        // On exit the finally block cancels every handler, stops the listener, waits for all
        // handler tasks and writes peer-ended.json.
        try {
            while(!stop.IsCancellationRequested&&!File.Exists(ProductServiceTest40.PathFor("stop-peer.txt"))) {
                // A 250 ms accept timeout makes the loop recheck the stop file about four times a
                // second; that timeout is swallowed only while stop is not requested.
                using var tick=CancellationTokenSource.CreateLinkedTokenSource(stop.Token);tick.CancelAfter(250);
                try {var tcp=await listener.AcceptTcpClientAsync(tick.Token);tasks.Add(Handle(tcp,stop.Token));} catch(OperationCanceledException) when(!stop.IsCancellationRequested) {}
            }
        } finally {stop.Cancel();listener.Stop();try {await Task.WhenAll(tasks);} catch {}ProductServiceTest40.Save("peer-ended.json",new{Stopped=true,OnlyLoopback=true});}
        return 0;
    }
}
