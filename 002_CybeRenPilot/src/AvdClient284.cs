/*
 * Keeps a per-account list of AVD bindings from the local service and turns one binding into a
 * reserved, then monitored session. Refresh fills the static list that IsConfigured and Tile read
 * to decide whether a host tile offers AVD, and Resolve finds a binding for one target. Reserve
 * stores a lease that Monitor or ReleasePending later takes out, so Reserve must run first; Tests
 * checks the binding policy offline and writes a JSON result.
 */
using System.Windows.Forms;
using System.Text.Json;
namespace CybeRen.Pilot;
internal static class AvdClient284{
 /// <summary>
 /// bindings belong to the tenant in account; acquired holds leases from Reserve until Monitor or
 /// ReleasePending removes them, keyed "tenantId:hostId".
 /// </summary>
 static AvdBinding284[] bindings=Array.Empty<AvdBinding284>(); static string account="";static readonly Dictionary<string,AvdLease284> acquired=new();
 static DateTimeOffset checkedAt;
 /// <summary>
 /// The account check keeps a list fetched for an earlier tenant from answering for a new one
 /// before Refresh replaces it.
 /// </summary>
 public static bool IsConfigured(PortalTarget222 t) => account==t.TenantId && bindings.Any(b=>b.TenantId==t.TenantId&&b.HostId==t.HostId&&b.Enabled);
 /// <summary>
 /// The target must be in the registered tenant, must not be this host, and must appear exactly
 /// once on a board that names this host as itself, while the context shows no availability error
 /// and ValidUntil is still ahead.
 /// </summary>
 public static bool LocalAllowed(RemoteHelpProductContext c,PortalTarget222 t)=>c.Registration.TenantId==t.TenantId&&c.Board.SelfId==c.Registration.HostId&&t.HostId!=c.Registration.HostId&&c.Board.Hosts.Count(h=>h.Id==t.HostId)==1&&c.Info.AvailabilityError==null&&c.Info.ValidUntil>DateTimeOffset.UtcNow;
 public static bool Tile(AgentSnapshot s,RemoteHost h)=>s!=null&&s.Registration!=null&&s.Board!=null&&s.CanControl&&!s.RegistrationRemoved&&s.Board.SelfId==s.Registration.HostId&&s.Board.Hosts.Count(x=>x.Id==h.Id)==1&&h.Id!=s.Registration.HostId&&IsConfigured(new(s.Registration.TenantId,h.Id,false));
 public static async Task Refresh(AgentSnapshot? s)
 {
  var r=s?.Registration;
  // Clearing account also makes the next valid snapshot count as an account change, so that
  // refresh queries at once instead of waiting.
  if(r==null||s!.Board?.SelfId!=r!.HostId){bindings=Array.Empty<AvdBinding284>();account="";return;}
  if(account!=r!.TenantId){account=r.TenantId;bindings=Array.Empty<AvdBinding284>();checkedAt=default;}
  // checkedAt is set before the calls, so a failed or timed-out query is also not retried for 30
  // s; one 3 s token covers both calls.
  if(DateTimeOffset.UtcNow-checkedAt<TimeSpan.FromSeconds(30))return;
  checkedAt=DateTimeOffset.UtcNow;
  try{using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(3));var info=await LocalServiceClient.Call<JsonElement>("remote-info",new Query(),false,timeout.Token);
   if(!info.TryGetProperty("AvdSupported284",out var supported)||supported.ValueKind!=JsonValueKind.True){bindings=Array.Empty<AvdBinding284>();return;}
   var list=await LocalServiceClient.Call<AvdBinding284[]>("remote-request",new AvdRequest284("avd-list284","",0,""),false,timeout.Token);
   // A binding for any other tenant throws, and the catch then drops the whole list, not just that
   // entry.
   foreach(var b in list){AvdPolicy284.Validate(b);if(b.TenantId!=r.TenantId)throw new IOException("Falsches AVD-Konto.");}
   // Another Refresh may switch account during the awaits; this check keeps a late reply from
   // being stored for the wrong tenant.
   if(account==r.TenantId)bindings=list;}catch(Exception e) when(e is not OutOfMemoryException){bindings=Array.Empty<AvdBinding284>();}}
 public static async Task<AvdBinding284?> Discover(RemoteHelpProductContext c,PortalTarget222 t,CancellationToken ct) => await AvdRouting290.Discover(c,t,async token=>{var info=await LocalServiceClient.Call<JsonElement>("remote-info",new Query(),false,token);return info.TryGetProperty("AvdSupported284",out var supported)&&supported.ValueKind==JsonValueKind.True;},token=>LocalServiceClient.Call<AvdBinding284[]>("remote-request",new AvdRequest284("avd-list284","",0,""),false,token),ct);
 public static async Task<AvdBinding284> Resolve(RemoteHelpProductContext c,PortalTarget222 t,CancellationToken ct)
 {if(!LocalAllowed(c,t))throw new IOException("AVD-Konto nicht bestätigt.");if(AvdRoute283.MatchesTarget(t))return new AvdBinding284(t.TenantId,t.HostId,"<avd-workspace-id>","<avd-resource-id>","","de-DE",true,1,DateTimeOffset.UtcNow);return await Discover(c,t,ct)??throw new IOException("Die Kunden-AVD-Zuordnung ist nicht eingerichtet.");}
 /// <summary>
 /// The lease is removed before the end call, so a repeated call sends nothing; errors from the end
 /// call are ignored.
 /// </summary>
 public static async Task ReleasePending(AvdBinding284 b){if(!acquired.Remove(b.TenantId+":"+b.HostId,out var lease))return;try{using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(5));await LocalServiceClient.Call<object>("remote-request",new AvdRequest284("avd-end284","",0,lease.Id),false,timeout.Token);}catch{}}
 /// <summary>
 /// The lease must return the same binding by record equality and an id AvdPolicy284.Id accepts; a
 /// second Reserve for the same tenant and host replaces the stored lease.
 /// </summary>
 public static async Task Reserve(AvdBinding284 b,CancellationToken ct)
 {var lease=await LocalServiceClient.Call<AvdLease284>("remote-request",new AvdRequest284("avd-start284",b.HostId,b.Revision,""),false,ct);if(lease.Binding!=b||!AvdPolicy284.Id(lease.Id))throw new IOException("AVD-Reservierung nicht bestätigt.");acquired[b.TenantId+":"+b.HostId]=lease;}
 /// <summary>
 /// Takes the lease out of acquired, so a later ReleasePending does nothing, and gives
 /// AvdMonitor297 a keep step that fails if the id or binding changed and an end step.
 /// </summary>
 public static void Monitor(Form window,AvdBinding284 b)
 {if(!acquired.Remove(b.TenantId+":"+b.HostId,out var lease))throw new IOException("AVD-Sitzungsprüfung fehlt.");new AvdMonitor297(window,async()=>{using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(8));var current=await LocalServiceClient.Call<AvdLease284>("remote-request",new AvdRequest284("avd-keep284","",0,lease.Id),false,timeout.Token);if(current.Id!=lease.Id||current.Binding!=b)throw new IOException("AVD-Zuordnung geändert.");},async()=>{using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(5));await LocalServiceClient.Call<object>("remote-request",new AvdRequest284("avd-end284","",0,lease.Id),false,timeout.Token);});}
 public static int Tests(string folder)
 {
  Directory.CreateDirectory(folder);int count=0;void Check(bool ok){if(!ok)throw new IOException("AVD284 test "+count);count++;}
  var b=new AvdBinding284(new string('a',32),new string('b',32),Guid.NewGuid().ToString("D"),Guid.NewGuid().ToString("D"),"","de-DE",true,1,DateTimeOffset.UtcNow);
  AvdPolicy284.Validate(b);Check(AvdNavigation283.Allowed(AvdPolicy284.Address(b)));Check(AvdNavigation283.Allowed(AvdPolicy284.Address(b with{EntraTenantId=Guid.NewGuid().ToString("D")})));
  // Each altered copy must make Validate throw IOException; any other exception type ends the run.
  foreach(var bad in new[]{b with{TenantId=new string('A',32)},b with{HostId="../x"},b with{WorkspaceId="https://evil.invalid"},b with{ResourceId=Guid.Empty.ToString("D")},b with{EntraTenantId="x&redirect=evil"},b with{Keyboard="javascript:bad"},b with{Revision=-1}}){bool fail=false;try{AvdPolicy284.Validate(bad);}catch(IOException){fail=true;}Check(fail);}
  Check(AvdPolicy284.Profile(b)==AvdPolicy284.Profile(b with{HostId=new string('c',32)}));Check(AvdPolicy284.Profile(b)!=AvdPolicy284.Profile(b with{TenantId=new string('d',32)}));Check(AvdPolicy284.Profile(b).Length==64);Check(AvdPolicy284.Profile(b).All(char.IsAsciiHexDigit));
  Check(AvdPreferences284.Default.Remember==false);Check(AvdPreferences284.Default.Keyboard=="de-DE");
  File.WriteAllText(Path.Combine(folder,"avd-client284.json"),Wire.Serialize(new{Passed=true,Count=count,NoLoginProfileOrNetwork=true,NoUSBServiceChanges=true}));return 0;}
}
