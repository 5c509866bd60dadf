namespace CybeRen.Pilot;
/// <summary>
/// Holds the detection entries of one account and local host. Select hands out a ticket and makes
/// every older ticket stale, so only the newest refresh may commit.
/// </summary>
internal sealed class AvdEnvironmentCache297{
 static readonly TimeSpan MaxAge=TimeSpan.FromMinutes(10),Skew=TimeSpan.FromSeconds(5);
 readonly object gate=new();long ticket;string tenant="",self="";Dictionary<string,AvdEnvironmentEntry292> entries=new(StringComparer.Ordinal);
 /// <summary>
 /// Another account or local host drops the entries at once.
 /// </summary>
 public long Select(string tenant,string self){lock(gate){if(this.tenant!=tenant||this.self!=self){this.tenant=tenant;this.self=self;entries=new(StringComparer.Ordinal);}return ++ticket;}}
 public bool IsCurrent(long ticket,string tenant,string self){lock(gate)return ticket==this.ticket&&tenant==this.tenant&&self==this.self;}
 /// <summary>
 /// Returns false for a stale ticket. Otherwise the list replaces all entries, or throws
 /// IOException when any entry is duplicate, foreign, off the board, undated, more than 5 s ahead
 /// of now, or an invalid report.
 /// </summary>
 public bool Commit(long ticket,string tenant,string self,IEnumerable<string> board,IEnumerable<AvdEnvironmentEntry292> list,DateTimeOffset now){lock(gate){
  if(!IsCurrent(ticket,tenant,self))return false;
  var hosts=new HashSet<string>(board,StringComparer.Ordinal);var next=new Dictionary<string,AvdEnvironmentEntry292>(StringComparer.Ordinal);
  foreach(var e in list){if(e is null)throw new IOException("AVD-Erkennung unvollständig.");AvdDetectionPolicy292.Validate(e.Report);
   if(e.TenantId!=tenant||!hosts.Contains(e.HostId)||e.CheckedAt==default||e.CheckedAt>now+Skew||next.ContainsKey(e.HostId))throw new IOException("AVD-Erkennung passt nicht zu diesem Konto.");next[e.HostId]=e;}
  entries=next;return true;}}
 /// <summary>
 /// Only an entry of the selected account and local host younger than 10 minutes is found.
 /// </summary>
 public AvdEnvironmentEntry292? Find(string tenant,string self,string host,DateTimeOffset now){lock(gate)return tenant==this.tenant&&self==this.self&&entries.TryGetValue(host,out var e)&&now-e.CheckedAt<MaxAge?e:null;}
 public void Clear(){lock(gate){ticket++;tenant=self="";entries=new(StringComparer.Ordinal);}}
 /// <summary>
 /// Changes whenever what Find would answer changes, expiry included.
 /// </summary>
 public string Fingerprint(DateTimeOffset now){lock(gate)return tenant+":"+self+"|"+string.Join(",",entries.Values.Where(e=>now-e.CheckedAt<MaxAge).OrderBy(e=>e.HostId,StringComparer.Ordinal).Select(e=>e.HostId+"="+e.Report.Kind));}
}
