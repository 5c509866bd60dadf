/*
 * Labels remote host tiles with their AVD status, drawing on configured bindings, user markings,
 * the local detector and a cache of environments reported through the local service. Refresh runs
 * at most once per 60 s and one at a time; it reports this machine's environment, reads back all
 * entries and commits them under a ticket. It commits an empty list when support is missing or a
 * call fails. Label picks the text, and Decorate and AddBadge draw it onto a tile.
 */
using System.Text.Json;using System.Windows.Forms;namespace CybeRen.Pilot;internal static class AvdDetectionClient292{
static readonly AvdEnvironmentCache297 cache=new();static AvdEnvironment292? local;static DateTimeOffset localAt,checkedAt;static string identity="";static readonly SemaphoreSlim refreshing=new(1);
/// <summary>
/// A detector result is reused for up to 60 s before it is read again.
/// </summary>
static AvdEnvironment292 Local(){if(local==null||DateTimeOffset.UtcNow-localAt>=TimeSpan.FromSeconds(60)){local=AvdDetector292.Read();localAt=DateTimeOffset.UtcNow;}return local;}
public static async Task Refresh(AgentSnapshot? snapshot){var reg=snapshot?.Registration;if(reg==null||snapshot!.Board?.SelfId!=reg!.HostId||snapshot.RegistrationRemoved){cache.Clear();identity="";checkedAt=default;return;}
 // Select runs on an account change and when a refresh starts, superseding earlier tickets, so a
 // refresh still in flight cannot commit over a newer one.
 var id=reg.TenantId+":"+reg.HostId;if(identity!=id){identity=id;checkedAt=default;cache.Select(reg.TenantId,reg.HostId);}
 // Wait(0) never blocks, so a refresh that finds another one running returns instead of queueing.
 if(DateTimeOffset.UtcNow-checkedAt<TimeSpan.FromSeconds(60)||!refreshing.Wait(0))return;
 var ticket=cache.Select(reg.TenantId,reg.HostId);
 try{using var deadline=new CancellationTokenSource(TimeSpan.FromSeconds(6));
  var info=await LocalServiceClient.Call<JsonElement>("remote-info",new Query(),false,deadline.Token);
  if(!info.TryGetProperty("AvdEnvironmentSupported292",out var supported)||supported.ValueKind!=JsonValueKind.True){cache.Commit(ticket,reg.TenantId,reg.HostId,snapshot.Board.Hosts.Select(h=>h.Id),Array.Empty<AvdEnvironmentEntry292>(),DateTimeOffset.UtcNow);return;}
  // This machine's environment is sent before the list is read back, and the second info call
  // checks support again.
  await LocalServiceClient.Call<object>("remote-request",new AvdEnvironmentReport292("avd-environment-report292",Local()),false,deadline.Token);
  info=await LocalServiceClient.Call<JsonElement>("remote-info",new Query(),false,deadline.Token);
  if(!info.TryGetProperty("AvdEnvironmentSupported292",out supported)||supported.ValueKind!=JsonValueKind.True)throw new IOException("AVD-Erkennung zurzeit nicht verfügbar.");
  var environments=Wire.Parse<AvdEnvironmentEntry292[]>(info.GetProperty("Environments292").GetRawText());
    cache.Commit(ticket,reg.TenantId,reg.HostId,snapshot.Board.Hosts.Select(h=>h.Id),environments,DateTimeOffset.UtcNow);
 }catch(Exception e) when(e is not OutOfMemoryException){
   cache.Commit(ticket,reg.TenantId,reg.HostId,snapshot.Board.Hosts.Select(h=>h.Id),Array.Empty<AvdEnvironmentEntry292>(),DateTimeOffset.UtcNow);
 }finally{if(cache.IsCurrent(ticket,reg.TenantId,reg.HostId))checkedAt=DateTimeOffset.UtcNow;refreshing.Release();}}
public static string Label(AgentSnapshot? snapshot,RemoteHost host,AvdMarking? markings=null){var reg=snapshot?.Registration;
 // A host that is missing from the board or listed twice gets no label.
 if(reg==null||snapshot!.Board?.SelfId!=reg!.HostId||snapshot.RegistrationRemoved||snapshot.Board.Hosts.Count(x=>x.Id==host.Id)!=1)return"";
 // The order is: a standard-access marking, then a configured binding, then a review marking, then
 // detection for this machine or the cached entry for another host.
 if(AvdMarking.Key(snapshot,host) is {} key&&(markings??AvdMarking.Local).UsesStandard(key))return"Standard-Fernzugriff";
 var configured=ConfiguredLabel296(snapshot,host);if(configured!="")return configured;
 if(AvdMarking.Key(snapshot,host) is {} review&&(markings??AvdMarking.Local).Contains(review))return"Zuordnung prüfen";
 if(host.Id==reg.HostId)return AvdDetectionPolicy292.Label(Local());
 var value=cache.Find(reg.TenantId,reg.HostId,host.Id,DateTimeOffset.UtcNow);return value==null?"":AvdDetectionPolicy292.Label(value.Report);}
internal static string ConfiguredLabel296(AgentSnapshot snapshot,RemoteHost host)=>AvdRoute283.Tile(snapshot,host) || AvdClient284.Tile(snapshot,host)?"AVD · Zugang eingerichtet":"";
 public static string Fingerprint(AgentSnapshot s)=>Wire.Serialize(new{Cache=cache.Fingerprint(DateTimeOffset.UtcNow),Configured=s.Board?.Hosts.Select(h=>new{h.Id,Label=Label(s,h)}),Local=Local().Kind});
/// <summary>
/// px scales 96-DPI pixels; for example, 108 at 144 DPI gives 162.
/// </summary>
public static void Decorate(Control tile,AgentSnapshot snapshot,RemoteHost host,int dpi){AddBadge(tile,Label(snapshot,host),host.Name,dpi);}static int px(int n,int dpi)=>(int)Math.Round(n*dpi/96f);
/// <summary>
/// An empty label leaves the tile unchanged; otherwise the tile grows to 108 logical pixels and the
/// badge is placed 82 from the top.
/// </summary>
internal static void AddBadge(Control tile,string label,string name,int dpi){if(label=="")return;tile.Height=px(108,dpi);tile.Controls.Add(new Label{Text=label,AccessibleName=name+": "+label,Left=px(5,dpi),Top=px(82,dpi),Width=tile.Width-px(10,dpi),Height=px(23,dpi),Font=Style.Font(8,true),ForeColor=Style.Muted,AutoEllipsis=true});}
}
