using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using CybeRen.Pilot;
using Xunit;
namespace Tests;
// Local service, storage, USB tool, broker and upgrade jobs. What runs under Mono is started as a user starts it;
// the rules these jobs rest on are called in-process where Windows DLLs, RSA-PSS and CertificateRequest are not needed.
public class ServiceJobTests{
static readonly Assembly Pilot=typeof(Wire).Assembly;
static readonly string Exe=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,Path.GetFileName(Pilot.Location));
// Every Windows has SYSTEM\CurrentControlSet\Services; Mono's emulated machine registry has not. A fresh machine
// registry with only that key stands for a Windows machine without any USB Connect service.
static (int Code,string Out) OnCleanMachine(string job){
 var registry=Run.Temp();Directory.CreateDirectory(Path.Combine(registry,"LocalMachine","system","currentcontrolset","services"));
 var start=new ProcessStartInfo("mono","\""+Exe+"\" "+job){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true,WorkingDirectory=Run.Temp()};
 start.EnvironmentVariables["MONO_REGISTRY_PATH"]=registry;
 using var p=Process.Start(start)!;var err=p.StandardError.ReadToEndAsync();var o=p.StandardOutput.ReadToEnd();
 if(!p.WaitForExit(60000)){p.Kill();throw new TimeoutException(job);}return (p.ExitCode,o+err.Result);}
[Theory]
[InlineData("--upgrade-inspect234",0,"{\"Profile\":\"TorraRixCustomer\",\"InstalledVersion\":\"0.0\"")]
[InlineData("--notebook-preflight91",1,"Diese App-Fassung gehört ausschließlich zum vorhandenen Notebook-Bestand.")]
public void ReadsTheMachineAsUserStartsIt(string job,int code,string expected){var (c,output)=OnCleanMachine(job);Assert.True(c==code,output);Assert.Contains(expected,output);}

// --native-tests89 as it runs with the right child command: the fixture jobs started as processes; a reboot warning on
// stderr is kept, an info line is no warning, exit code 7 is a verified failure, a timeout is not.
[Fact] public async Task NativeToolOutcomes(){
 Task<NativeToolOutput86> Fixture(string name,int ms)=>NativeInventory.RunDetailed86("mono",[Exe,"--native-"+name+"-fixture89"],TimeSpan.FromMilliseconds(ms));
 var warning=await Fixture("warning",60000);Assert.Equal("fixture-ok",warning.Output.Trim());Assert.True(warning.HasWarning&&warning.RestartRequired);
 var info=await Fixture("info",60000);Assert.Equal("fixture-ok",info.Output.Trim());Assert.False(info.HasWarning||info.RestartRequired);
 Assert.Equal(7,(await Assert.ThrowsAsync<NativeToolFailed86>(()=>Fixture("failure",60000))).ExitCode);
 Assert.IsNotType<NativeToolFailed86>(await Assert.ThrowsAnyAsync<IOException>(()=>Fixture("wait",300)));}

// The worker half of --setup-worker-test: two progress stages, then one final notice with restart or with the error.
[Theory][InlineData("success",0)][InlineData("error",1)]
public async Task SetupWorkerReportsStagesThenOneResult(string mode,int code){
 string name="NorneVel.Usb.SetupWorker."+Guid.NewGuid().ToString("N");
 using var server=new NamedPipeServerStream(name,PipeDirection.In,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous);
 var worker=SetupWorker.Run(["--setup-worker-test",name,mode]);await server.WaitForConnectionAsync();
 var notices=new List<SetupNotice>();do notices.Add(Wire.Parse<SetupNotice>(await Frames.Read(server,default)));while(!notices.Last().Done);
 Assert.Equal(code,await worker);
 Assert.Equal(new[]{"Prüfschritt 1 von 2","Prüfschritt 2 von 2"},notices.Take(2).Select(n=>n.Stage));Assert.Equal(3,notices.Count);
 Assert.Equal(mode=="success",notices[2].Restart);Assert.Equal(mode=="success"?"":"Geprüfter Testfehler des Einrichtungshelfers.",notices[2].Error);}

// Service pipe: 150 kB replies, success and error alternating, one connection each as ServiceRuntime serves them.
[Fact] public Task ServicePipeRepliesArriveWhole()=>PipeProtocol.Test();

// Private records: protected on disk, replaced in place without leftovers, removable.
[Fact] public void PrivateFilesRoundTrip(){
 var files=new PrivateFiles(Run.Temp());var kept=new Registration("host","tenant","https://relay.example/control");
 files.Save("registration",new Registration("old","old","old"));files.Save("registration",kept);
 Assert.Equal(kept,files.Read<Registration>("registration"));
 var stored=Assert.Single(Directory.GetFiles(files.Root));Assert.EndsWith("registration.dpapi",stored);Assert.DoesNotContain("tenant",File.ReadAllText(stored));
 files.Remove("registration");Assert.False(files.Exists("registration"));}

sealed class Clock:TimeProvider{public DateTimeOffset Now=DateTimeOffset.UtcNow;public override DateTimeOffset GetUtcNow()=>Now;}
static string Refused(Action action)=>Assert.Throws<ApiError>(action).Code;
// Broker enrolment and invites: every attempt counts before any check (60 a minute); a failed save keeps nothing; a new
// invite purges expired ones. (A valid enrolment proof is RSA-PSS, which Mono lacks.)
[Fact] public void BrokerEnrolmentAndInviteRules(){
 var clock=new Clock();var failing=false;var engine=new BrokerEngine(new(),_=>{if(failing)throw new IOException("disk");},clock);
 Assert.Equal("input",Refused(()=>engine.Bootstrap(" ")));
 var invite=engine.Bootstrap("Kunde");Assert.Equal(40,invite.Code.Length);Assert.Equal(clock.Now.AddMinutes(10),invite.Expires);
 var request=new EnrollRequest(invite.Code,"PC","certificate","proof");
 for(int i=0;i<60;i++)Assert.Equal("enroll",Refused(()=>engine.Enroll(request)));
 Assert.Equal("rate",Refused(()=>engine.Enroll(request)));
 clock.Now=clock.Now.AddMinutes(11);Assert.Equal("enroll",Refused(()=>engine.Enroll(request)));
 failing=true;Assert.Throws<IOException>(()=>engine.Bootstrap("Verworfen"));failing=false;
 Assert.Single(engine.Export().Limits);
 engine.Bootstrap("Neu");var state=engine.Export();
 Assert.Equal(new[]{3,3},state.Limits.Values);Assert.DoesNotContain(state.Invites.Values,x=>x.Expires==invite.Expires);Assert.Single(state.Invites);}

// After a broker restart no lease is trusted; an uncertain lease queues one detach for its target, not two.
[Fact] public void BrokerRestartLeavesLeasesUncertain(){
 var saved=new BrokerState();saved.Leases.Add(new Lease("lease","source","target","device","Verbunden",DateTimeOffset.UtcNow));
 var engine=new BrokerEngine(saved,_=>{});Assert.Equal("Ungeklärt",engine.Export().Leases.Single().State);
 engine.Uncertain("lease");engine.Uncertain("lease");
 var detach=Assert.Single(engine.Export().Commands);Assert.Equal(("target","detach","lease"),(detach.HostId,detach.Command.Type,detach.Command.LeaseId));}

// Storage refusals that come before any file is opened (the opening itself is ntdll: Mono limit).
[Fact] public void StorageRefusesBeforeOpening(){
 var volume=new StorageVolume("stick",Run.Temp(),"Teststick",1);using var files=new StorageFiles([volume],_=>{},false);
 int Status(StorageFiles f,string op,string path="",int count=0)=>f.Handle(new(op,path,Count:count)).Status;
 foreach(var path in new[]{"stick/../outside","stick/a:b","stick/a\\b","stick/CON.txt","stick/file.","stick/a//b","/stick/a","stick/System Volume Information/x","stick/.bramerix-upload-1"})Assert.Equal(403,Status(files,"stat",path));
 Assert.Equal(404,Status(files,"stat","other/source.txt"));Assert.Equal(405,Status(files,"format","stick"));Assert.Equal(400,Status(files,"read",count:10000000));
 Assert.Equal("stick",files.Handle(new("list",Count:128)).Entries!.Single().Name);
 using var replaced=new StorageFiles([volume],_=>throw new IOException("volume changed"),false);Assert.Equal(409,Status(replaced,"stat","stick/source.txt"));}

// WebDAV drive: a PROPPATCH whose body is no XML is refused with 400, and the drive goes on serving.
[Fact] public async Task DriveOutlivesMalformedRequest(){
 var link=await Run.Loopback();using var client=link.Client;using var source=link.Server;
 using var stop=new CancellationTokenSource();_=StorageRpc.Serve(source.GetStream(),new StorageFiles([new StorageVolume("stick",Run.Temp(),"Teststick",1)],_=>{},false),stop.Token);
 using var dav=new StorageWebDav("lease",new StorageRpc(client.GetStream()),stop.Token);using var http=new System.Net.Http.HttpClient();
 var root=$"http://127.0.0.1:{dav.Endpoint.Port}/{dav.Endpoint.Token}/stick";
 var patch=await http.SendAsync(new(new("PROPPATCH"),root){Content=new System.Net.Http.StringContent("<propertyupdate")});
 Assert.Equal(System.Net.HttpStatusCode.BadRequest,patch.StatusCode);
 Assert.Equal(System.Net.HttpStatusCode.OK,(await http.SendAsync(new(System.Net.Http.HttpMethod.Options,root))).StatusCode);stop.Cancel();}

// Upgrade profile: exactly one known service whose image is "<programs>\<name>\v<version>\TorraRix.exe" --service with
// a version from 0.3 up to the update (in this machine's path form); retained data only as one TorraRixCustomer, only
// for its installer with a whole identity.
[Fact] public void UpgradeAndRecoverySelection(){
 string programs=Path.Combine(Path.GetTempPath(),"Programme"),data=Path.Combine(Path.GetTempPath(),"Daten");
 string Image(string name,string version,string exe="TorraRix.exe",string mode="--service")=>"\""+Path.Combine(programs,name,"v"+version,exe)+"\" "+mode;
 InstalledUpgrade234 Select(Dictionary<string,string> services)=>UpgradeProfile234.Select(services,programs,data,new Version(0,4,79,0));
 var chosen=Select(new(){["TorraRixPair65"]=Image("TorraRixPair65","0.4.53")});
 Assert.Equal(("NorneVel.Usb.Pair65.Agent",Path.Combine(data,"TorraRixPair65"),new Version(0,4,53),false),(chosen.Pipe,chosen.Data,chosen.Version,chosen.IsFresh));
 foreach(var services in new Dictionary<string,string>[]{new(),new(){["Other"]=Image("Other","0.4.53")},new(){["TorraRix"]=Image("TorraRix","0.4.80")},new(){["TorraRix"]=Image("TorraRix","0.2")},
  new(){["TorraRix"]=Image("TorraRix","0.4.53",mode:"--broker-service")},new(){["TorraRix"]=Image("TorraRix","0.4.53","BrameRixConnect.exe")},new(){["TorraRix"]=Image("TorraRixCustomer","0.4.53")},
  new(){["TorraRix"]=Image("TorraRix","0.4.53"),["TorraRixCustomer"]=Image("TorraRixCustomer","0.4.53")}})
  Assert.Throws<IOException>(()=>Select(services));
 Assert.True(RetainedRecovery362.SelectProfile(["TorraRixCustomer"],programs,data).IsRecovery);
 Assert.Throws<IOException>(()=>RetainedRecovery362.SelectProfile(["TorraRixCustomer","TorraRix"],programs,data));
 const string owner="S-1-5-21-1-2-3-1001";RetainedRecovery362.RequireOwner(owner,owner,true);
 Assert.Throws<IOException>(()=>RetainedRecovery362.RequireOwner(owner,"S-1-5-21-1-2-3-1002",true));Assert.Throws<IOException>(()=>RetainedRecovery362.RequireOwner(owner,owner,false));}

// Recovery service activation: rollback only on failure, the original error kept; a failed rollback is reported with both.
[Fact] public async Task RecoveryTransactionRollsBackOnlyOnFailure(){
 var events=new List<string>();Func<Task> Step(string name,bool fails=false)=>()=>{events.Add(name);return fails?Task.FromException(new IOException(name)):Task.CompletedTask;};
 await RetainedRecovery362.Transaction(Step("activate"),Step("confirm"),Step("rollback"));Assert.Equal(new[]{"activate","confirm"},events);
 events.Clear();Assert.Equal("confirm",(await Assert.ThrowsAsync<IOException>(()=>RetainedRecovery362.Transaction(Step("activate"),Step("confirm",true),Step("rollback")))).Message);
 Assert.Equal(new[]{"activate","confirm","rollback"},events);
 var both=await Assert.ThrowsAsync<IOException>(()=>RetainedRecovery362.Transaction(Step("activate",true),Step("confirm"),Step("rollback",true)));
 Assert.Equal(2,Assert.IsType<AggregateException>(both.InnerException).InnerExceptions.Count);}

// --self-test stops in StorageTests (ntdll); of the suites after it, those needing no CertificateRequest run here.
[Fact] public void SelfTestSuitesAfterStorage(){
 var migration=Run.Captured(EndpointMigrationTests.Run);var removal=Run.Captured(PairingRemovalTests.Run);
 Assert.Equal(0,migration.Code);Assert.Contains("PASS 6 endpoint migration",migration.Out);Assert.Equal(0,removal.Code);Assert.Contains("PASS 13 isolated local removal",removal.Out);}
}
