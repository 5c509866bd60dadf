/*
 * Decides whether a portal target should use the saved standard remote route instead of the
 * automatic one, and tests that rule against a marking store on disk. UsesStandard joins the
 * portal target, the local registration and its board, and the AvdMarking key of that host. A
 * target of another account, a target missing from the board, or a target with no key gets false.
 */
namespace CybeRen.Pilot;
internal static class AvdAssignmentValidation{
 /// <summary>
 /// True only when the target belongs to this registration's account, stands once on its own
 /// board and carries a saved reset to the standard route.
 /// </summary>
 internal static bool UsesStandard(RemoteHelpProductContext c,PortalTarget222 t,AvdMarking marks){var host=c.Board.Hosts.FirstOrDefault(h=>h.Id==t.HostId);
  // The snapshot is built with empty lists and default times. The standard-choice checks below
  // pass only if Key gives the same key here as for the fully dated snapshot in Tests.
  return t.TenantId==c.Registration.TenantId&&host!=null&&AvdMarking.Key(new AgentSnapshot(c.Registration,c.Board,[],"",default,default,""),host) is {} key&&marks.UsesStandard(key);}
 /// <summary>
 /// Works in a "marks" subfolder of folder. A failed check throws an IOException named after it.
 /// </summary>
 internal static int Tests(string folder){
  // Check counts passes and throws at the first failure, so the JSON summary is written only when
  // all 16 checks pass.
  Directory.CreateDirectory(folder);int count=0;void Check(bool ok,string name){if(!ok)throw new IOException(name);count++;}
  string tenant=Guid.NewGuid().ToString("N"),self=Guid.NewGuid().ToString("N"),target=Guid.NewGuid().ToString("N"),other=Guid.NewGuid().ToString("N");var now=DateTimeOffset.UtcNow;
  var host=new RemoteHost(target,"AVD-Ziel","",now,[],"");
  var context=new RemoteHelpProductContext(new Registration(self,tenant,"https://control-endpoint.example/test"),new Board(self,3,[host],[]),new RemoteHelpProductInfo("test","internal",now.AddHours(1)));
  var state=new AgentSnapshot(context.Registration,context.Board,[],"",now,now.AddDays(1),"",true);
  var portal=new PortalTarget222(tenant,target,false);var marks=new AvdMarking(Path.Combine(folder,"marks"));
  // The key is taken from a snapshot with times and the trailing flag set, and it must match the
  // key UsesStandard derives.
  var key=AvdMarking.Key(state,host)??throw new IOException("Paired target missing key");
  Check(!UsesStandard(context,portal,marks),"Unmarked target keeps automatic route");
  // Set with true records a Microsoft choice, and a Microsoft choice alone does not count as
  // standard.
  marks.Set(key,true);Check(!UsesStandard(context,portal,marks),"Microsoft choice is not standard");
  Check(AvdDetectionClient292.Label(state,host,marks)=="Zuordnung prüfen","Unconfirmed Microsoft choice asks for review");
  marks.ResetToStandard(key);Check(UsesStandard(context,portal,marks),"Standard choice suppresses Microsoft route");
  // A new AvdMarking over the same folder must read back the standard choice written by
  // ResetToStandard.
  Check(UsesStandard(context,portal,new AvdMarking(Path.Combine(folder,"marks"))),"Standard choice persists after reload");
  Check(UsesStandard(context,portal with{AdminWindows=true},marks),"Admin link names the same target");
  Check(AvdDetectionClient292.Label(state,host,marks)=="Standard-Fernzugriff","Standard badge shown");
  Check(!UsesStandard(context,portal with{TenantId=other},marks),"Foreign account link ignores choice");
  Check(!UsesStandard(context,portal with{HostId=other},marks),"Other target ignores choice");
  // Each of these changes the registration or the board while the saved key stays the same, and
  // each must turn the answer back to false.
  Check(!UsesStandard(context with{Registration=context.Registration with{TenantId=other}},portal,marks),"Other local account ignores choice");
  Check(!UsesStandard(context with{Registration=context.Registration with{Endpoint="https://example.invalid"}},portal,marks),"Other server keeps its own choice");
  Check(!UsesStandard(context with{Board=context.Board with{Hosts=[]}},portal,marks),"Removed target ignores choice");
  Check(!UsesStandard(context with{Board=context.Board with{Hosts=[host,host]}},portal,marks),"Duplicate target ignores choice");
  Check(!UsesStandard(context with{Board=context.Board with{SelfId=other}},portal,marks),"Stale board ignores choice");
  marks.ResetChoice(key);Check(!UsesStandard(context,portal,marks),"Restore automatic removes standard choice");
  Check(AvdDetectionClient292.Label(state,host,marks)=="","Badge removed");
  // The summary goes beside the marks folder and records the count, 16 when all checks pass.
  File.WriteAllText(Path.Combine(folder,"avd-assignment332.json"),Wire.Serialize(new{Passed=true,Count=count,NoNetworkOrServiceChanges=true}));return 0;}
}
