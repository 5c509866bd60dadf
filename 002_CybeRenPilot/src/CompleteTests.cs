/*
 * Runs a self-contained series of checks and returns 0 if all pass or 1 at the first failure. The
 * checks cover two-phase certificate renewal, lease reconciliation, signed-request validation,
 * installer owner and package checks, and native import recovery. Each Case runs its action,
 * counts it and prints PASS; any exception escaping a case aborts the rest, because all cases
 * share one try block. Broker cases each build their own Fixture, so no state carries between
 * them. Native import cases pass delegates that stand in for enumeration, detach and save, and
 * record which of them were called.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace CybeRen.Pilot;

public static class CompleteTests
{
    /// <summary>
    /// Incremented only after a case's action returns, so the summary count equals the number of
    /// cases reached without failure.
    /// </summary>
    private static int count;
    private static void Check(bool ok,string message)
    { if(!ok) throw new Exception(message); }
    private static void Case(string name,Action action)
    { action(); count++; Console.WriteLine("PASS "+name); }
    /// <summary>
    /// Passes only if the action throws an ApiError whose Code matches. A different ApiError code
    /// fails through Check, any other exception type escapes uncaught, and a normal return is
    /// itself a failure.
    /// </summary>
    private static void Reject(string code,Action action)
    { try { action(); } catch(ApiError e) { Check(e.Code==code,"Unexpected refusal "+e.Code); return; } throw new Exception("Expected refusal "+code); }
    public static int Run()
    {
        try
        {
            // The certificate and previous-hash fields stay valid; only the proof is replaced with
            // 256 zero bytes, so the refusal must come from checking the proof against the new
            // key.
            Case("renewal preparation requires possession of the NEW private key",()=>
            { using var fixture=new Fixture(); var r=fixture.Replacement.Rotation(fixture.S.HostId) with {Proof=Convert.ToBase64String(new byte[256])};
              Reject("renew",()=>fixture.Call(fixture.Source,fixture.S,"renew-prepare",r)); });
            // The foreign key signs as host F but names S's host ID inside the rotation, crossing
            // hosts.
            Case("renewal cannot replace a foreign host",()=>
            { using var fixture=new Fixture(); var r=fixture.Replacement.Rotation(fixture.S.HostId);
              Reject("renew",()=>fixture.Call(fixture.Other,fixture.F,"renew-prepare",r)); }); Case("renewal commit rejects old-key signature",()=>
            { using var fixture=new Fixture(); var r=fixture.Prepare();
              // The commit is signed with the old Source key rather than the Replacement key named
              // in the preparation.
              Reject("renew",()=>fixture.Call(fixture.Source,fixture.S,"renew-commit",r)); }); Case("pending key is not authorized for ordinary control",()=>
            { using var fixture=new Fixture(); fixture.Prepare();
              Reject("auth",()=>fixture.Call(fixture.Replacement,fixture.S,"poll",new object())); });
            // Beyond the reply, the stored host must carry the new certificate and the original
            // tenant, and the new key must then be accepted for an ordinary poll.
            Case("two-phase renewal activates the new identity without changing tenant or host",()=>
            { using var fixture=new Fixture(); var r=fixture.Prepare(); var reply=(RenewalReply)fixture.Call(fixture.Replacement,fixture.S,"renew-commit",r);
              var host=fixture.Engine.Export().Hosts[fixture.S.HostId]; Check(reply.Certificate==fixture.Replacement.Cert && host.Certificate==reply.Certificate && host.TenantId==fixture.S.TenantId,"Identity replacement mismatch"); fixture.Call(fixture.Replacement,fixture.S,"poll",new object()); }); Case("lost renewal commit response can be retried after broker restart",()=>
            { using var fixture=new Fixture(); var r=fixture.Prepare(); fixture.Call(fixture.Replacement,fixture.S,"renew-commit",r);
              // Restart is simulated by building a new engine from the exported state, with a
              // no-op save and the same clock; replaying the identical commit must return the same
              // certificate rather than an error.
              fixture.Engine=new BrokerEngine(fixture.Engine.Export(),_=>{},fixture.Time); Check(((RenewalReply)fixture.Call(fixture.Replacement,fixture.S,"renew-commit",r)).Certificate==r.Certificate,"Lost response recovery failed"); }); Case("old identity remains usable during the bounded overlap",()=>
            { using var fixture=new Fixture(); var r=fixture.Prepare(); fixture.Call(fixture.Replacement,fixture.S,"renew-commit",r); fixture.Call(fixture.Source,fixture.S,"poll",new object()); }); Case("old identity is rejected after the 24-hour overlap",()=>
            { using var fixture=new Fixture(); var r=fixture.Prepare(); fixture.Call(fixture.Replacement,fixture.S,"renew-commit",r); fixture.Time.Now=fixture.Time.Now.AddHours(25);
              // Advancing 25 hours passes the 24-hour overlap named by the case: the old key now
              // gets "auth" while the new key still polls.
              Reject("auth",()=>fixture.Call(fixture.Source,fixture.S,"poll",new object())); fixture.Call(fixture.Replacement,fixture.S,"poll",new object()); }); Case("failed renewal persistence preserves the old and pending identity",()=>
            { using var fixture=new Fixture(); var r=fixture.Prepare(); fixture.SaveFails=true;
              try { fixture.Call(fixture.Replacement,fixture.S,"renew-commit",r); throw new Exception("Write failure missing"); } catch(IOException) {}
              // After the failed save, the stored certificate must still be the old one and the
              // same commit must succeed on retry.
              fixture.SaveFails=false; Check(fixture.Engine.Export().Hosts[fixture.S.HostId].Certificate==fixture.Source.Cert,"Old identity lost");
              fixture.Call(fixture.Replacement,fixture.S,"renew-commit",r); }); Case("competing renewal preparations are not silently overwritten",()=>
            { using var fixture=new Fixture(); fixture.Prepare(); using var another=new Key();
              Reject("renew",()=>fixture.Call(fixture.Source,fixture.S,"renew-prepare",another.Rotation(fixture.S.HostId))); }); Case("expired preparation cannot commit until prepared again",()=>
            { using var fixture=new Fixture(); var r=fixture.Prepare(); fixture.Time.Now=fixture.Time.Now.AddHours(49);
              Reject("auth",()=>fixture.Call(fixture.Replacement,fixture.S,"renew-commit",r));
              // Validity of 2 days and of 400 days are both refused, while the 180-day default
              // used elsewhere is accepted; each iteration uses a fresh fixture.
              fixture.Call(fixture.Source,fixture.S,"renew-prepare",r); fixture.Call(fixture.Replacement,fixture.S,"renew-commit",r); }); Case("unbounded or short-lived renewal certificates refused",()=>
            { foreach(var days in new[]{2,400}) { using var fixture=new Fixture(); using var key=new Key(days);
              // Rotating to the key's own current certificate must be refused.
              Reject("renew",()=>fixture.Call(fixture.Source,fixture.S,"renew-prepare",key.Rotation(fixture.S.HostId))); } }); Case("renewal must rotate the key",()=>
            { using var fixture=new Fixture(); Reject("renew",()=>fixture.Call(fixture.Source,fixture.S,"renew-prepare",fixture.Source.Rotation(fixture.S.HostId))); }); Case("peer TLS accepts only current or bounded previous certificate pins",()=>
            { using var previous=new Key(); using var current=new Key(); using var unrelated=new Key(); var now=DateTimeOffset.UtcNow;
              Check(UsbTransport.TrustedPeer(Convert.FromBase64String(current.Cert),current.Cert,previous.Cert,now.AddHours(1),now),"Current pin rejected");
              Check(UsbTransport.TrustedPeer(Convert.FromBase64String(previous.Cert),current.Cert,previous.Cert,now.AddHours(1),now),"Overlap rejected");
              // The previous pin is accepted only while the overlap end is later than now; here it
              // ended an hour ago.
              Check(!UsbTransport.TrustedPeer(Convert.FromBase64String(previous.Cert),current.Cert,previous.Cert,now.AddHours(-1),now),"Expired overlap accepted");
              Check(!UsbTransport.TrustedPeer(Convert.FromBase64String(unrelated.Cert),current.Cert,previous.Cert,now.AddHours(1),now),"Unregistered certificate accepted"); }); Case("source restart retains quota until target detach",()=>
            { using var fixture=new Fixture(); fixture.Connect(); fixture.Call(fixture.Source,fixture.S,"source-reset",new object());
              Check(fixture.Engine.Export().Leases.Count==1 && fixture.Engine.Export().Commands.Any(c=>c.HostId==fixture.T.HostId && c.Command.Type=="detach" && !c.Command.StopReconnect),"Restart released quota or disabled reconnect"); }); Case("source and foreign customer cannot confirm target import absence",()=>
            { using var fixture=new Fixture(); var lease=fixture.Connect(); Reject("connection",()=>fixture.Call(fixture.Source,fixture.S,"reconcile",new ReconcileRequest(lease.Id,true)));
              Reject("connection",()=>fixture.Call(fixture.Other,fixture.F,"reconcile",new ReconcileRequest(lease.Id,true))); }); Case("target reconciliation needs positive absence and preserves unrelated leases",()=>
            { using var fixture=new Fixture(); var lease=fixture.Connect(); Reject("connection",()=>fixture.Call(fixture.Target,fixture.T,"reconcile",new ReconcileRequest(lease.Id,false)));
              Check(fixture.Engine.Export().Leases.Count==1,"Unconfirmed state released"); fixture.Call(fixture.Target,fixture.T,"reconcile",new ReconcileRequest(lease.Id,true));
              Check(fixture.Engine.Export().Leases.Count==0 && fixture.Engine.Export().Commands.Single().Command.Type=="close","Ownership reconciliation incomplete"); }); Case("user disconnect overrides an earlier automatic detach",()=>
            { using var fixture=new Fixture(); var lease=fixture.Connect(); fixture.Call(fixture.Source,fixture.S,"interrupted",lease.Id); fixture.Call(fixture.Target,fixture.T,"disconnect",lease.Id); fixture.Engine.Uncertain(lease.Id);
              Check(fixture.Engine.Export().Commands.Single(c=>c.Command.Type=="detach").Command.StopReconnect,"Manual stop would reconnect"); }); Case("extreme or incomplete signed request rejected without arithmetic overflow",()=>
            { using var fixture=new Fixture(); var request=fixture.Source.Request("poll",fixture.S.HostId,new object(),fixture.Time);
              // Extreme Unix timestamps could overflow a naive age calculation; both must yield an
              // "auth" refusal, not an arithmetic exception.
              foreach(var stamp in new[]{long.MinValue,long.MaxValue}) Reject("auth",()=>fixture.Engine.Handle(request with {Time=stamp}));
              Reject("auth",()=>fixture.Engine.Handle(request with {Nonce=null}));
              Reject("auth",()=>fixture.Engine.Handle(null)); }); Case("installer supports local/domain AND Microsoft Entra user identities",()=>
            { ProductSetup.ValidateOwner("S-1-5-21-111-222-333-1001"); ProductSetup.ValidateOwner("S-1-12-1-111-222-333-444"); }); Case("installer refuses broad built-in identities and malformed owner IDs",()=>
            { foreach(var owner in new[]{"S-1-1-0","S-1-5-18","S-1-5-32-544","S-1-12-1-1-2-3-4/../x","S-1-12-1-99999999999999999-2-3-4"})
                try { ProductSetup.ValidateOwner(owner); throw new Exception("Broad/malformed identity accepted"); } catch(IOException) {} });
            Case("embedded driver packages match the previously verified official originals",()=>
            { ProductSetup.VerifyResource("DriverServer","1C984914AEC944DE19B64EFF232421439629699F8138E3DDC29301175BC6D938");
              ProductSetup.VerifyResource("DriverClient","38CAD6D4432B52D5BB9409D9AD03B72FDFFC4ADA4CD3A48FBECA1A2752A8518A"); Check(ProductSetup.Resource("LicenseServer").Length>1000 && ProductSetup.Resource("LicenseClient").Length>1000 && ProductSetup.Resource("SourceServer.zip").Length>100000 && ProductSetup.Resource("SourceClient.zip").Length>100000,"Third-party source/license payload missing"); }); Case("Windows named-pipe success/error responses remain complete across repeated connections",()=>
            { PipeProtocol.Test().GetAwaiter().GetResult(); }); Case("setup worker reports progress, success and errors across verified Windows process boundaries",()=>
            { SetupWorker.Test(); }); Case("reboot clears an unacknowledged pending import only after successful empty enumeration",()=>
            { var record=new ImportRecord("lease","2-4","04B9:0300",41001,0,"Pending"); ImportRecord? saved=null; var detachCalls=0;
              NativeImport.DetachRecord(record,_=>Task.FromResult(""),(_,_)=>{detachCalls++;return Task.CompletedTask;},r=>saved=r).GetAwaiter().GetResult();
              Check(saved==record with{Phase="Detached"} && detachCalls==0,"Pending recovery did not prove absence without detach"); }); Case("failed native enumeration cannot clear a pending import",()=>
            { var saved=false; var record=new ImportRecord("lease","2-4","04B9:0300",41001,0,"Pending");
              // The detach delegate throws a plain Exception, which the IOException catch would
              // not swallow, so any detach attempt fails the case.
              try { NativeImport.DetachRecord(record,_=>Task.FromException<string>(new IOException("driver unavailable")),(_,_)=>throw new Exception("Unexpected detach"),_=>saved=true).GetAwaiter().GetResult(); throw new Exception("Enumeration failure accepted"); }
              catch(IOException) {}
              Check(!saved,"Failed read cleared recovery record"); }); Case("malformed native output cannot masquerade as absent imports",()=>
            { var saved=false; var record=new ImportRecord("lease","2-4","04B9:0300",41001,0,"Pending");
              // Non-empty text that is not an import listing must raise IOException instead of
              // being read as no imports.
              try { NativeImport.DetachRecord(record,_=>Task.FromResult("error: driver unavailable"),(_,_)=>throw new Exception("Unexpected detach"),_=>saved=true).GetAwaiter().GetResult(); throw new Exception("Malformed output accepted"); }
              catch(IOException) {}
              Check(!saved,"Malformed output cleared recovery record"); }); Case("unacknowledged import with occupied ports remains blocked without detaching anything",()=>
            { var saved=false; var record=new ImportRecord("lease","2-4","04B9:0300",41001,0,"Pending");
              // The listing's URL port is 3240, not the record's 41001, so the occupied port
              // cannot be shown to belong to this pending record.
              const string occupied="Imported USB devices\n====================\nPort 02: device in use at high-speed\n SafeNet (04b9:0300)\n -> usbip://127.0.0.1:3240/2-4\n";
              try { NativeImport.DetachRecord(record,_=>Task.FromResult(occupied),(_,_)=>throw new Exception("Foreign detach"),_=>saved=true).GetAwaiter().GetResult(); throw new Exception("Ambiguous pending import cleared"); }
              catch(IOException) {}
              Check(!saved,"Pending record lost with occupied ports"); }); Case("reused known port is never detached or marked absent",()=>
            { var saved=false; var record=new ImportRecord("lease","2-4","04B9:0300",41001,2,"Connected");
              const string occupied="Imported USB devices\n====================\nPort 02: device in use at high-speed\n SafeNet (04b9:0300)\n -> usbip://127.0.0.1:3240/2-4\n";
              try { NativeImport.DetachRecord(record,_=>Task.FromResult(occupied),(_,_)=>throw new Exception("Foreign detach"),_=>saved=true).GetAwaiter().GetResult(); throw new Exception("Reused port accepted"); }
              catch(IOException) {}
              Check(!saved,"Reused port lost ownership protection"); }); Case("confirmed own detach persists only after second native absence check",()=>
            { var record=new ImportRecord("lease","2-4","04B9:0300",41001,2,"Connected");
              // Here the URL port matches 41001, so port 2 is this record's own import and may be
              // detached.
              const string occupied="Imported USB devices\n====================\nPort 02: device in use at high-speed\n SafeNet (04b9:0300)\n -> usbip://127.0.0.1:41001/2-4\n";
              var reads=0; var detached=0; ImportRecord? saved=null;
              // The first enumeration returns the occupied listing and later ones return empty.
              // reads==2 proves absence was re-checked after detaching before the save.
              NativeImport.DetachRecord(record,_=>Task.FromResult(++reads==1?occupied:""),(port,_)=>{detached=port;return Task.CompletedTask;},r=>saved=r).GetAwaiter().GetResult();
              Check(reads==2 && detached==2 && saved?.Phase=="Detached","Own detach was not confirmed"); }); Case("still occupied own port after detach preserves recovery record",()=>
            { var record=new ImportRecord("lease","2-4","04B9:0300",41001,2,"Connected");
              const string occupied="Imported USB devices\n====================\nPort 02: device in use at high-speed\n SafeNet (04b9:0300)\n -> usbip://127.0.0.1:41001/2-4\n";
              var saved=false;
              // Enumeration keeps showing the import after detach, so the case expects IOException
              // and no save.
              try { NativeImport.DetachRecord(record,_=>Task.FromResult(occupied),(_,_)=>Task.CompletedTask,_=>saved=true).GetAwaiter().GetResult(); throw new Exception("Unconfirmed detach accepted"); }
              catch(IOException) {}
              Check(!saved,"Unconfirmed detach marked complete"); });
            Console.WriteLine("PASS "+count+" complete-installer renewal/recovery/package cases; no services, drivers, cloud resources or certificate stores changed."); return 0;
        }
        catch(Exception e) { Console.Error.WriteLine(e); return 1; }
    }
    /// <summary>
    /// Time stands still unless a test assigns Now, which lets cases jump past expiry windows
    /// deterministically.
    /// </summary>
    sealed class Clock:TimeProvider { public DateTimeOffset Now=DateTimeOffset.UtcNow; public override DateTimeOffset GetUtcNow()=>Now; }
    /// <summary>
    /// One 2048-bit RSA key per instance. The certificate is self-signed with PKCS#1 padding, while
    /// request and rotation signatures use PSS with the same key.
    /// </summary>
    sealed class Key:IDisposable { private readonly RSA rsa=RSA.Create(2048); public string Cert {get;}
        /// <summary>
        /// NotBefore is a minute in the past, and days sets the validity length tested by the
        /// certificate-lifetime case.
        /// </summary>
        public Key(int days=180) { var r=new CertificateRequest("CN=CompleteFixture",rsa,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1);
            using var c=r.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-1),DateTimeOffset.UtcNow.AddDays(days)); Cert=Convert.ToBase64String(c.RawData); }
        private string Sign(string value)=>Convert.ToBase64String(rsa.SignData(System.Text.Encoding.UTF8.GetBytes(value),HashAlgorithmName.SHA256,RSASignaturePadding.Pss));
        /// <summary>
        /// The enrollment proof signs the code, the fixed name and the certificate, joined by
        /// newlines.
        /// </summary>
        public EnrollRequest Enroll(string code)=>new(code,"Fixture",Cert,Sign(code+"\nFixture\n"+Cert));
        /// <summary>
        /// Each call draws a fresh nonce, so repeated identical calls are distinct requests; the
        /// timestamp comes from the fixture clock in Unix seconds.
        /// </summary>
        public SignedRequest Request(string action,string host,object data,Clock clock)
        { var payload=Wire.Serialize(data); var nonce=Guid.NewGuid().ToString("N"); var stamp=clock.Now.ToUnixTimeSeconds(); return new(action,host,stamp,nonce,payload,Sign(Wire.Canonical(action,host,stamp,nonce,payload))); }
        /// <summary>
        /// The first field is Wire.Hash of this key's own certificate. The signed text joins
        /// "renew", the host ID, that hash and the certificate with newlines.
        /// </summary>
        public RenewalRequest Rotation(string host)
        { var previous=Wire.Hash(Cert); return new(previous,Cert,Sign("renew\n"+host+"\n"+previous+"\n"+Cert)); }
        public void Dispose()=>rsa.Dispose(); }
    /// <summary>
    /// SaveFails is read on every save, so toggling it affects only later writes. Engine is
    /// settable so a case can swap in a restarted engine.
    /// </summary>
    sealed class Fixture:IDisposable { public readonly Registration S,T,F; public BrokerEngine Engine; public bool SaveFails; public readonly Clock Time=new();
        public readonly Key Source=new(180),Target=new(180),Replacement=new(180),Other=new(180);
        public Fixture()
        { Engine=new BrokerEngine(new BrokerState(),_=>{if(SaveFails) throw new IOException("durable write fixture");},Time);
          S=Engine.Enroll(Source.Enroll(Engine.Bootstrap("One").Code)); var invite=(InviteResponse)Call(Source,S,"invite",new object());
          T=Engine.Enroll(Target.Enroll(invite.Code)); F=Engine.Enroll(Other.Enroll(Engine.Bootstrap("Other").Code));
          // Uploads one device with ID Wire.Hash("device") on bus 2-4, which Connect later
          // requests.
          Call(Source,S,"inventory",new InventoryUpload([new DeviceReport(Wire.Hash("device"),"Fixture USB","04B9:0300","USB","2-4",true,true,false,true,Wire.Hash("device"))],null)); }
        /// <summary>
        /// The signing key and the named host are chosen independently, so negative cases can pair
        /// a key with a host it does not own.
        /// </summary>
        public object Call(Key key,Registration host,string action,object data)=>Engine.Handle(key.Request(action,host.HostId,data,Time));
        /// <summary>
        /// The current Source key signs the preparation that carries the Replacement certificate,
        /// and the request is returned for the commit.
        /// </summary>
        public RenewalRequest Prepare() { var r=Replacement.Rotation(S.HostId); Call(Source,S,"renew-prepare",r); return r; }
        /// <summary>
        /// Target requests S's uploaded device, and the reply is cast to Lease.
        /// </summary>
        public Lease Connect()=>(Lease)Call(Target,T,"connect",new ConnectRequest(S.HostId,Wire.Hash("device"),"usb"));
        /// <summary>
        /// Disposes only the four RSA keys; the engine is left alone.
        /// </summary>
        public void Dispose() { Source.Dispose();Target.Dispose();Replacement.Dispose();Other.Dispose(); } }
}
