using System.Diagnostics;
using CybeRen.Pilot;
using Xunit;
namespace Tests;
// Portal links, AVD, client update and remote admin: jobs started as a user starts them, then the rules they rest on.
public class PortalAvdAdminTests{
static readonly System.Reflection.Assembly Pilot=typeof(Wire).Assembly;
static readonly string A=new('a',32),B=new('b',32),C=new('c',32);
// The AVD suites write their verdict into the new folder they are given.
[Theory]
[InlineData("--avd-assignment-tests332","avd-assignment332.json")][InlineData("--avd-marking-tests329","avd-marking.json")]
[InlineData("--avd-tests283","integration-tests283.json")][InlineData("--avd-tests284","avd-client284.json")]
[InlineData("--avd-routing-tests290","avd-routing290.json")][InlineData("--avd-detection-tests292","avd-detection292.json")]
[InlineData("--avd-customer-tests297","avd-customer297.json")][InlineData("--connection-mode-tests334","connection-mode.json")]
public void AvdSuitePasses(string job,string report){var dir=Path.Combine(Run.Temp(),"out");var (code,output)=Run.Exe(Pilot,120,job,dir);Assert.True(code==0,output);Assert.Contains("\"Passed\":true",File.ReadAllText(Path.Combine(dir,report)));}
[Fact] public void DeferredUpdateSuitePasses(){var (code,output)=Run.Exe(Pilot,120,"--deferred-tests237");Assert.True(code==0,output);Assert.StartsWith("PASS 25 ",output);}
// The one program file carries the WebView2 loader and writes it to the user's folder before the first WebView2 call;
// here no WebView2 runtime answers, so the check then fails and says so.
[Fact] public void NativeCheckWritesItsLoaderFirst(){var file=Path.Combine(Run.Temp(),"check.json");var dll=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BrameRixConnect","WebView2Loader",ProductSetup.Version,"WebView2Loader.dll");
 if(File.Exists(dll))File.Delete(dll);Assert.Equal(1,AvdNativeCheck296.Run(file));Assert.Contains("\"Passed\":false",File.ReadAllText(file));var loader=File.ReadAllBytes(dll);Assert.True(loader.Length>100000&&loader[0]=='M'&&loader[1]=='Z');}
// Nothing of the AVD agent is in the (emulated) registry, and every read succeeded.
[Fact] public void DetectionReadWritesLocalReading(){var file=Path.Combine(Run.Temp(),"new","avd.json");var (code,output)=Run.Exe(Pilot,60,"--avd-detection-read292",file);Assert.True(code==0,output);
 var e=Wire.Parse<AvdEnvironment292>(File.ReadAllText(file));Assert.Equal(new AvdEnvironment292(1,"none",false,null,false,true),e);}
// The round trip needs the user's SID for the pipe name; Mono has no WindowsIdentity.User, so the job must end with that, not hang.
[Fact] public void PortalLinkSuiteEndsAtMissingUserSid(){var (code,output)=Run.Exe(Pilot,60,"--portal-link-tests222");Assert.Equal(1,code);Assert.Contains("NotImplementedException",output);Assert.Contains("PortalLink222.get_PipeName",output);}
// A malformed link ends in the fixed portal notice, never a stack trace; the admin review opens its window.
[Theory]
[InlineData("Fernzugriff","--portal-open","torrarix://remote/x")][InlineData("USB Connect · Windows-Adminfenster","--admin-setup303")]
public void OpensWindow(string title,params string[] args){var (shown,output)=Window(title,args);Assert.True(shown,output);Assert.DoesNotContain("Exception",output);}
// An envelope not signed by the fixed publisher key is turned away before anything else is looked at.
[Fact] public void AutomaticUpdateRefusesUnsignedEnvelope(){var file=Path.Combine(Run.Temp(),"release.json");File.WriteAllText(file,"{\"Payload\":\"{}\",\"Signature\":\"AAAA\"}");
 var (code,output)=Run.Exe(Pilot,60,"--automatic-update279",file);Assert.Equal(1,code);Assert.Contains("Updateherausgeber nicht bestätigt.",output);}
// Installing the admin helper or the UI update needs Windows x64 with an installation.
[Theory][InlineData("--admin-install347")][InlineData("--ui-install304")]
public void InstallStopsAtPlatformCheck(string job){var (code,output)=Run.Exe(Pilot,60,job);Assert.Equal(1,code);Assert.Contains("Windows64 und die vorhandene USB-Zentrale sind erforderlich.",output);}
// Acceptance runs only on the released test machine or notebook.
[Theory]
[InlineData("Verbrauchsprüfung nur auf der freigegebenen Testmaschine.","--usage-status240")][InlineData("Prüfung nur auf der freigegebenen Testmaschine.","--pending-status239")]
[InlineData("Verknüpfungsprüfung nur auf der freigegebenen Testmaschine.","--shortcut-update-accept241")][InlineData("Oberflächenupdate nur auf Jonas' bestätigtem Notebook.","--avd-stage296","x")]
public void AcceptanceStaysOnReleasedMachine(string message,params string[] args){var (code,output)=Run.Exe(Pilot,60,args);Assert.Equal(1,code);Assert.Contains(message,output);}
// Admin service and worker failures go to the audit (absent here), never to stdout or stderr.
[Theory][InlineData("--admin-service303")][InlineData("--admin-worker303","not-a-job")][InlineData("--admin-worker303","0123456789abcdef0123456789abcdef")]
public void AdminServiceFailsSilently(params string[] args){var (code,output)=Run.Exe(Pilot,60,args);Assert.Equal(1,code);Assert.Equal("",output.Trim());}

[Fact] public void PortalLinkParseAndFormat(){
 var remote=new PortalTarget222(A,B,false);var admin=remote with{AdminWindows=true};
 Assert.Equal("torrarix://remote/"+A+"/"+B,PortalLink222.Format(remote));Assert.Equal(remote,PortalLink222.Parse(PortalLink222.Format(remote)));
 Assert.Equal(admin,PortalLink222.Parse("torrarix://adminw/"+A+"/"+B));
 foreach(var bad in new[]{"torrarix://remote/"+A+"/"+B+"\n","torrarix://remote/"+A.ToUpperInvariant()+"/"+B,"torrarix://remote/"+A+"/"+B+"/","torrarix://other/"+A+"/"+B,"torrarix://remote/"+A+"/"+B.Substring(1)})Assert.Throws<IOException>(()=>PortalLink222.Parse(bad));
 Assert.Throws<IOException>(()=>PortalLink222.Format(remote with{HostId="../"+B.Substring(3)}));}
// The admin setup is bound to the chosen computer, its owner and a current paired account.
[Fact] public void AdminSetupBindsTargetOwnerAndAccount(){
 var registration=new Registration(B,A,"https://control-endpoint.example/test");var now=DateTimeOffset.UtcNow;
 RemoteAdminSetup347.RequireLocal(new PortalTarget222(A,B,true),registration,B);
 Assert.Throws<IOException>(()=>RemoteAdminSetup347.RequireLocal(new PortalTarget222(A,B,false),registration,B));
 Assert.Throws<IOException>(()=>RemoteAdminSetup347.RequireLocal(new PortalTarget222(A,B,true),registration,C));
 Assert.Throws<UnauthorizedAccessException>(()=>RemoteAdminSetup347.RequireOwner("S-1-5-21-1-2-3-1001","S-1-5-21-1-2-3-1002"));
 var self=Guid.NewGuid().ToString("N");var tenant=Guid.NewGuid().ToString("N");var host=new RemoteHost(self,"PC","",now,[]);
 var reg=new Registration(self,tenant,"https://control-endpoint.example/test");var board=new Board(self,3,[host],[]);var info=new RemoteHelpProductInfo("issuer","test",now.AddHours(1));
 RemoteAdminSetup347.RequireAccount(reg,board,info,now);
 Assert.Throws<IOException>(()=>RemoteAdminSetup347.RequireAccount(reg with{TenantId=Guid.Empty.ToString("N")},board,info,now));
 Assert.Throws<IOException>(()=>RemoteAdminSetup347.RequireAccount(reg,board,info with{ValidUntil=now},now));
 var config=new RemoteAdminConfig303("S-1-5-21-1-2-3-1001",tenant,self,new string('A',64),"issuer");RemoteAdminSetup347.RequireBinding(config,config);
 Assert.Throws<IOException>(()=>RemoteAdminSetup347.RequireBinding(config,config with{HostCertificateSha256=new string('B',64)}));}
// Before a permit nothing is shown or typed; Stop ends the worker for good.
[Fact] public void AdminPolicyRefusesWithoutPermitAndAfterStop(){
 var policy=new RemoteAdminPolicy303(new RemoteAdminConfig303("S-1-5-21-1-2-3-1001",A,B,new string('A',64),"issuer"),"S-1-5-21-1-2-3-1001",1);var now=DateTimeOffset.UtcNow;
 Assert.Throws<UnauthorizedAccessException>(()=>policy.Require(now,true,"Default"));Assert.False(policy.Input(0,new RemoteHelpInput(1,"move")));Assert.Equal(0,policy.Epoch);
 policy.Stop();Assert.Equal("Admin-Fernzugriff beendet.",Assert.Throws<UnauthorizedAccessException>(()=>policy.Require(now,true,"Default")).Message);}
// Discovery checks the local pairing first, asks for bindings only when supported, and refuses foreign or doubled ones.
[Fact] public async Task AvdDiscoveryBranches(){
 var self=Guid.NewGuid().ToString("N");var tenant=Guid.NewGuid().ToString("N");var target=Guid.NewGuid().ToString("N");var now=DateTimeOffset.UtcNow;
 var context=new RemoteHelpProductContext(new Registration(self,tenant,"https://control-endpoint.example/test"),new Board(self,3,[new RemoteHost(target,"AVD","",now,[])],[]),new RemoteHelpProductInfo("issuer","test",now.AddHours(1)));
 var portal=new PortalTarget222(tenant,target,false);var asked=0;
 var binding=new AvdBinding284(tenant,target,Guid.NewGuid().ToString("D"),Guid.NewGuid().ToString("D"),"","de-DE",true,1,now.ToUniversalTime());
 Task<bool> Supported(bool value){asked++;return Task.FromResult(value);}
 await Assert.ThrowsAsync<IOException>(()=>AvdRouting290.Discover(context,portal with{HostId=self},_=>Supported(true),_=>Task.FromResult(new[]{binding})));Assert.Equal(0,asked);
 Assert.Null(await AvdRouting290.Discover(context,portal,_=>Supported(false),_=>throw new IOException("not asked")));
 Assert.Equal(binding,await AvdRouting290.Discover(context,portal,_=>Supported(true),_=>Task.FromResult(new[]{binding})));
 Assert.Null(await AvdRouting290.Discover(context,portal,_=>Supported(true),_=>Task.FromResult(new[]{binding with{Enabled=false}})));
 await Assert.ThrowsAsync<IOException>(()=>AvdRouting290.Discover(context,portal,_=>Supported(true),_=>Task.FromResult(new[]{binding with{TenantId=Guid.NewGuid().ToString("N")}})));
 await Assert.ThrowsAsync<IOException>(()=>AvdRouting290.Discover(context,portal,_=>Supported(true),_=>Task.FromResult(new[]{binding,binding with{Enabled=false}})));}
// The fingerprint follows what Find answers: a new entry, its expiry after 10 minutes, and a switch of account.
[Fact] public void AvdCacheFingerprintFollowsFind(){
 var cache=new AvdEnvironmentCache297();var now=DateTimeOffset.UtcNow;var ticket=cache.Select(A,B);var empty=cache.Fingerprint(now);
 var entry=new AvdEnvironmentEntry292(A,C,AvdDetectionPolicy292.Create(true,1,false,true),now);
 Assert.True(cache.Commit(ticket,A,B,[B,C],[entry],now));var filled=cache.Fingerprint(now);Assert.NotEqual(empty,filled);Assert.Equal(entry,cache.Find(A,B,C,now.AddMinutes(10).AddTicks(-1)));
 Assert.Null(cache.Find(A,B,C,now.AddMinutes(10)));Assert.Equal(empty,cache.Fingerprint(now.AddMinutes(10)));
 Assert.True(cache.Commit(ticket,A,B,[B,C],[entry with{CheckedAt=now.AddSeconds(5)}],now));Assert.Throws<IOException>(()=>cache.Commit(ticket,A,B,[B,C],[entry with{Report=entry.Report with{Kind="none"}}],now));
 cache.Select(C,B);Assert.Null(cache.Find(A,B,C,now));Assert.NotEqual(filled,cache.Fingerprint(now));}
// What the client window's "Adminfenster" entry shows follows its snapshot: unpaired or removed pairing asks to pair first,
// a paired computer without the helper service asks to set it up; a new pairing is checked at once, not after 30 s.
[Fact] public async Task AdminEntryFollowsSnapshot(){
 var now=DateTimeOffset.UtcNow;var paired=new AgentSnapshot(new Registration(B,A,"https://control-endpoint.example/test"),new Board(B,3,[],[]),[],"",now,now,"");
 await RemoteAdminSetup347.Refresh(null);Assert.Equal("Adminfenster: zuerst koppeln",RemoteAdminSetup347.Status);
 await RemoteAdminSetup347.Refresh(paired);Assert.Equal("Adminfenster: einrichten",RemoteAdminSetup347.Status);
 await RemoteAdminSetup347.Refresh(paired with{RegistrationRemoved=true});Assert.Equal("Adminfenster: zuerst koppeln",RemoteAdminSetup347.Status);}

// Starts the program as a user does and reports whether a top-level window with this title appeared within 30 s.
static (bool Shown,string Output) Window(string title,params string[] args){
 var start=new ProcessStartInfo("mono",string.Join(" ",new[]{Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"CybeRenPilot.exe")}.Concat(args).Select(a=>"\""+a+"\""))){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true,WorkingDirectory=Run.Temp()};
 using var p=Process.Start(start)!;var output=p.StandardOutput.ReadToEndAsync();var error=p.StandardError.ReadToEndAsync();var shown=false;
 for(var i=0;i<60&&!shown&&!p.HasExited;i++){Thread.Sleep(500);using var x=Process.Start(new ProcessStartInfo("xwininfo","-root -tree"){UseShellExecute=false,RedirectStandardOutput=true})!;shown=x.StandardOutput.ReadToEnd().Contains("\""+title+"\":");x.WaitForExit();}
 if(!p.HasExited)p.Kill();p.WaitForExit();return (shown,output.Result+error.Result);}
}
