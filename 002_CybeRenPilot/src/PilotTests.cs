/*
 * Self-contained checks of the broker engine and the native parsers, with a console summary and
 * exit code. Each case builds a Fixture: an engine with a settable clock, plus three RSA-keyed
 * hosts enrolled through real bootstrap and invite codes, and a shared four-device inventory.
 * Requests are signed exactly as clients sign them, so authentication, replay, tenant, quota and
 * lease rules run through Engine.Handle. Run stops at the first failing case and returns 1; it
 * returns 0 only when every case passes.
 */
using System.Collections.Concurrent; using System.Security.Cryptography; using System.Security.Cryptography.X509Certificates; using System.Text; using System.Globalization;
namespace CybeRen.Pilot;
public static class PilotTests
{
 /// <summary>
 /// A fixed clock that tests move forward by assigning Now, which makes expiry and staleness cases
 /// deterministic.
 /// </summary>
 sealed class Clock:TimeProvider{public DateTimeOffset Now=DateTimeOffset.UtcNow;public override DateTimeOffset GetUtcNow()=>Now;}
 sealed class DeviceKey:IDisposable
 {
  readonly RSA rsa=RSA.Create(2048);public string Certificate{get;}
  /// <summary>
  /// A self-signed certificate whose validity starts one minute in the past, so it is already valid
  /// when used immediately.
  /// </summary>
  public DeviceKey(){var req=new CertificateRequest("CN=Fixture",rsa,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1);using var cert=req.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-1),DateTimeOffset.UtcNow.AddDays(2));Certificate=Convert.ToBase64String(cert.RawData);}
  public string Sign(string text)=>Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(text),HashAlgorithmName.SHA256,RSASignaturePadding.Pss));
  /// <summary>
  /// The proof signs code, name and certificate joined by newlines, tying the enrollment to the
  /// private key.
  /// </summary>
  public EnrollRequest Enroll(string code,string name="Fixture")=>new(code,name,Certificate,Sign(code+"\n"+name+"\n"+Certificate));
  /// <summary>
  /// A fresh nonce per call keeps separate requests from looking like replays. The timestamp comes
  /// from the fixture clock, so moving the clock makes the request old.
  /// </summary>
  public SignedRequest Request(string action,string id,object body,Clock time){var raw=Wire.Serialize(body);var nonce=Guid.NewGuid().ToString("N");var at=time.Now.ToUnixTimeSeconds();return new(action,id,at,nonce,raw,Sign(Wire.Canonical(action,id,at,nonce,raw)));}
  public void Dispose()=>rsa.Dispose();
 }
 /// <summary>
 /// Source enrolls with a bootstrap code and invites Target into the same tenant. Foreign enrolls
 /// through a separate bootstrap, so it lands in another tenant. Devices A to D are then uploaded
 /// from Source.
 /// </summary>
 sealed class Fixture:IDisposable
 {
  public BrokerEngine Engine=null!;public Registration S=null!,T=null!,F=null!;
  public bool SaveFails;
  public readonly Clock Time=new();public readonly DeviceKey Source=new(),Target=new(),Foreign=new();
  public Fixture()
  {
   // The save callback throws only while SaveFails is set, which lets a case simulate a failed
   // durable write.
   Engine=new BrokerEngine(new(),_=>{if(SaveFails)throw new IOException("disk fixture failure");},Time);
   var c=Engine.Bootstrap("Pilot");S=Engine.Enroll(Source.Enroll(c.Code));
   var invite=(InviteResponse)Engine.Handle(Source.Request("invite",S.HostId,new Query(),Time));
   T=Engine.Enroll(Target.Enroll(invite.Code));
   var f=Engine.Bootstrap("Other");F=Engine.Enroll(Foreign.Enroll(f.Code));
   Upload();
  }
  public void Upload()=>Engine.Handle(Source.Request("inventory",S.HostId,new InventoryUpload([Device("A"),Device("B"),Device("C"),Device("D")]),Time));
  /// <summary>
  /// The device identifier is the hash of the name, so Connect and ShareRequest can address a
  /// device by its letter alone.
  /// </summary>
  public DeviceReport Device(string name)=>new(Wire.Hash(name),"USB "+name,"04B9:0300","USB","2-4",true,true,false,true,Wire.Hash(name));
  public object Call(DeviceKey key,string id,string action,object body)=>Engine.Handle(key.Request(action,id,body,Time));
  /// <summary>
  /// Target always imports from Source, so quota and lease cases all act on the same customer pair.
  /// </summary>
  public Lease Connect(string name="A")=>(Lease)Call(Target,T.HostId,"connect",new ConnectRequest(S.HostId,Wire.Hash(name),"usb"));
  public void Dispose(){Source.Dispose();Target.Dispose();Foreign.Dispose();}
 }
 static int count;
 static void Check(bool ok,string why){if(!ok)throw new(why);}
 static void Case(string name,Action body){body();count++;Console.WriteLine("PASS "+name);}
 /// <summary>
 /// Passes only on an ApiError with the expected code. Any other exception propagates and fails the
 /// run, and so does no exception at all.
 /// </summary>
 static void Reject(string code,Action body){try{body();}catch(ApiError a){Check(a.Code==code,"Wrong rejection: "+a.Code);return;}throw new("Expected refusal "+code);}
 public static int Run()
 {
  try{
   Case("single-use invite blocks other identity",()=>{using var f=new Fixture();var code=f.Engine.Bootstrap("First");using var a=new DeviceKey();using var b=new DeviceKey();f.Engine.Enroll(a.Enroll(code.Code));Reject("enroll",()=>f.Engine.Enroll(b.Enroll(code.Code)));});
   // Enrolling again with the same key and code must return an equal registration rather than a
   // second host.
   Case("lost enrollment response is idempotent with same private key",()=>{using var f=new Fixture();var code=f.Engine.Bootstrap("First");using var a=new DeviceKey();var first=f.Engine.Enroll(a.Enroll(code.Code));var same=f.Engine.Enroll(a.Enroll(code.Code));Check(first==same,"Duplicate enrollment");});
   // Eleven minutes puts the code past the ten-minute validity shown to the operator.
   Case("expired pairing code refused",()=>{using var f=new Fixture();var code=f.Engine.Bootstrap("Expired");f.Time.Now=f.Time.Now.AddMinutes(11);using var a=new DeviceKey();Reject("enroll",()=>f.Engine.Enroll(a.Enroll(code.Code)));});
   // 256 zero bytes has the length of an RSA-2048 signature but is not a valid signature.
   Case("enrollment needs private-key proof",()=>{using var f=new Fixture();var code=f.Engine.Bootstrap("Proof");using var a=new DeviceKey();Reject("enroll",()=>f.Engine.Enroll(a.Enroll(code.Code)with{Proof=Convert.ToBase64String(new byte[256])}));});
   Case("signed request rejects forged host identity",()=>{using var f=new Fixture();Reject("auth",()=>f.Call(f.Foreign,f.S.HostId,"poll",new Query()));});
   Case("request payload tampering refused",()=>{using var f=new Fixture();var req=f.Source.Request("poll",f.S.HostId,new Query(),f.Time);Reject("auth",()=>f.Engine.Handle(req with{Payload="changed"}));});
   Case("request replay refused",()=>{using var f=new Fixture();var req=f.Source.Request("poll",f.S.HostId,new Query(),f.Time);f.Engine.Handle(req);Reject("replay",()=>f.Engine.Handle(req));});
   // Three minutes of clock drift must make an otherwise valid signed request fail authentication.
   Case("old signed request refused",()=>{using var f=new Fixture();var req=f.Source.Request("poll",f.S.HostId,new Query(),f.Time);f.Time.Now=f.Time.Now.AddMinutes(3);Reject("auth",()=>f.Engine.Handle(req));});
   // Target's board must list exactly two hosts, Source and Target, and never Foreign.
   Case("customer board excludes foreign host",()=>{using var f=new Fixture();var board=(PollResult)f.Call(f.Target,f.T.HostId,"poll",new Query());Check(board.Board.Hosts.Count==2&&board.Board.Hosts.All(x=>x.Id!=f.F.HostId),"Tenant leak");});
   Case("foreign source cannot connect",()=>{using var f=new Fixture();Reject("device",()=>f.Call(f.Foreign,f.F.HostId,"connect",new ConnectRequest(f.S.HostId,Wire.Hash("A"),"usb")));});
   Case("private devices are hidden and cannot be imported",()=>{using var f=new Fixture();f.Call(f.Source,f.S.HostId,"inventory",new InventoryUpload([f.Device("A")with{Shared=false}]));Check(((PollResult)f.Call(f.Target,f.T.HostId,"poll",new Query())).Board.Hosts.Single(x=>x.Id==f.S.HostId).Devices.Count==0,"Private leak");Reject("device",()=>f.Connect("A"));});
   Case("remote host cannot change owner sharing",()=>{using var f=new Fixture();Reject("device",()=>f.Call(f.Target,f.T.HostId,"share",new ShareRequest(Wire.Hash("A"),true)));});
   Case("later sharing choice replaces the queued one",()=>{using var f=new Fixture();f.Call(f.Source,f.S.HostId,"share",new ShareRequest(Wire.Hash("A"),false));f.Call(f.Source,f.S.HostId,"share",new ShareRequest(Wire.Hash("A"),true));Check(((PollResult)f.Call(f.Source,f.S.HostId,"poll",new Query())).Commands.Single(x=>x.Type=="share").Shared,"Later sharing choice dropped");});
   Case("busy hardware cannot be stolen",()=>{using var f=new Fixture();f.Call(f.Source,f.S.HostId,"inventory",new InventoryUpload([f.Device("A")with{Busy=true}]));Reject("busy",()=>f.Connect("A"));});
   // After 45 seconds, a poll with no new inventory leaves the last upload too old to import from.
   Case("stale inventory blocks new import",()=>{using var f=new Fixture();f.Time.Now=f.Time.Now.AddSeconds(45);f.Call(f.Source,f.S.HostId,"poll",new Query());Reject("device",()=>f.Connect("A"));});
   Case("one device consumes one slot and connect retry is idempotent",()=>{using var f=new Fixture();var a=f.Connect("A");var b=f.Connect("A");Check(a.Id==b.Id&&f.Engine.Export().Leases.Count==1,"Duplicate device");});
   // Four racing connects must produce exactly three leases; every loser must fail with the quota
   // code, so the limit is enforced atomically.
   Case("Team quota applies under racing requests",()=>{using var f=new Fixture();int accepted=0;Parallel.ForEach(new[]{"A","B","C","D"},name=>{try{f.Connect(name);Interlocked.Increment(ref accepted);}catch(ApiError e){Check(e.Code=="quota","Wrong race result");}});Check(accepted==3&&f.Engine.Export().Leases.Count==3,"Quota race");});
   // Disconnect only queues a detach command; the lease disappears only after Target acknowledges
   // it successfully.
   Case("consumer cannot release quota before confirmed detach",()=>{using var f=new Fixture();var lease=f.Connect("A");f.Call(f.Target,f.T.HostId,"disconnect",lease.Id);Check(f.Engine.Export().Leases.Count==1,"Released early");var cmd=((PollResult)f.Call(f.Target,f.T.HostId,"poll",new Query())).Commands.Single(x=>x.Type=="detach");f.Call(f.Target,f.T.HostId,"ack",new AckRequest(cmd.Id,true,""));Check(f.Engine.Export().Leases.Count==0,"Detach not released");});
   Case("failed detach preserves occupied slot",()=>{using var f=new Fixture();var lease=f.Connect("A");f.Call(f.Target,f.T.HostId,"disconnect",lease.Id);var cmd=((PollResult)f.Call(f.Target,f.T.HostId,"poll",new Query())).Commands.Single(x=>x.Type=="detach");f.Call(f.Target,f.T.HostId,"ack",new AckRequest(cmd.Id,false,"fixture"));Check(f.Engine.Export().Leases.Single().State=="Prüfung erforderlich","Lost uncertain lease");});
   // A foreign acknowledgement does not throw, but the command must remain queued.
   Case("foreign customer cannot acknowledge another device command",()=>{using var f=new Fixture();f.Connect("A");var cmd=((PollResult)f.Call(f.Target,f.T.HostId,"poll",new Query())).Commands.First();f.Call(f.Foreign,f.F.HostId,"ack",new AckRequest(cmd.Id,true,""));Check(f.Engine.Export().Commands.Any(x=>x.Command.Id==cmd.Id),"Foreign ack");});
   // After the failed save the same code must still enroll, which shows the first attempt left no
   // state behind.
   Case("failed durable write rolls back enrollment",()=>{using var f=new Fixture();var code=f.Engine.Bootstrap("Disk");using var key=new DeviceKey();f.SaveFails=true;var failed=false;try{f.Engine.Enroll(key.Enroll(code.Code));}catch(IOException){failed=true;}Check(failed,"Persist did not fail");f.SaveFails=false;f.Engine.Enroll(key.Enroll(code.Code));});
   // Rebuilding an engine from exported state must mark existing leases as unresolved instead of
   // resuming them as connected.
   Case("broker restart marks previous imports uncertain",()=>{using var f=new Fixture();f.Connect("A");var restarted=new BrokerEngine(f.Engine.Export(),_=>{},f.Time);Check(restarted.Export().Leases.Single().State=="Ungeklärt","Blind resume");});
   // A device with a persisted id and a client address must parse as shared, busy, present and not
   // shareable, and the serial from the instance id must not appear in its serialized form.
   Case("usbipd JSON distinguishes connected, busy and unplugged",()=>{var state="{\"Devices\":[{\"InstanceId\":\"USB\\\\VID_04B9&PID_0300\\\\SERIAL\",\"BusId\":\"2-4\",\"Description\":\"SafeNet\",\"PersistedGuid\":\"a\",\"ClientIPAddress\":\"127.0.0.1\"}]}";var device=NativeInventory.ParseState(state).Single();Check(device.Shared&&device.Busy&&!device.CanShare&&device.Present,"Bad native state");Check(!Wire.Serialize(device).Contains("SERIAL"),"Raw USB serial published");});
   Case("duplicate physical inventory refused",()=>{var one="{\"InstanceId\":\"USB\\\\VID_04B9&PID_0300\\\\S\",\"BusId\":\"2-4\"}";var dup=false;try{NativeInventory.ParseState("{\"Devices\":["+one+","+one+"]}");}catch(IOException){dup=true;}Check(dup,"Duplicate accepted");});
   // The 312-byte descriptor carries the bus id in ASCII from offset 256 and the vendor and
   // product bytes at 300 to 303. Here that gives 04B9 and 0300; setting byte 303 to 1 gives 0301,
   // which must be rejected.
   Case("USB descriptor must match selected bus and VID/PID",()=>{var expected=new DeviceReport("id","device","04B9:0300","USB","2-4",true,true,false,true,"id");var good=new byte[312];var bus=Encoding.ASCII.GetBytes("2-4");bus.CopyTo(good,256);good[300]=0x04;good[301]=0xb9;good[302]=0x03;Check(UsbTransport.MatchesDescriptor(good,expected),"Valid descriptor rejected");good[303]=0x01;Check(!UsbTransport.MatchesDescriptor(good,expected),"Substituted hardware accepted");});
   // The lease expects port 41001 and bus 2-4, so the same line pointing at port 3240 must not
   // count as this lease's import.
   Case("owned import matches exact endpoint and hardware",()=>{var lease=new ImportRecord("lease","2-4","04B9:0300",41001,2,"Connected");var good="Imported USB devices\n====================\nPort 02: device in use at high-speed\n SafeNet (04b9:0300)\n -> usbip://127.0.0.1:41001/2-4\n";Check(NativeImport.ParsePorts(good).Single().Matches(lease),"Own port not recognized");Check(!NativeImport.ParsePorts(good.Replace(":41001/",":3240/")).Single().Matches(lease),"Legacy BauSU import adopted");});
   // Text without the expected header, and a listing that repeats port 01, must both raise
   // IOException.
   Case("unknown or duplicate USB ports refused",()=>{foreach(var text in new[]{"error","Imported USB devices\n====================\nPort 01: x\nPort 01: y\n"}){var refused=false;try{NativeImport.ParsePorts(text);}catch(IOException){refused=true;}Check(refused,"Unclear output accepted");}});
   // Only reached when every case passed, so the count equals the number of cases.
   Console.WriteLine("PASS "+count+" pilot coupling/inventory/ownership cases. No Azure, certificate-store or USB driver changes.");return 0;}catch(Exception x){Console.Error.WriteLine(x);return 1;}
 }
}
