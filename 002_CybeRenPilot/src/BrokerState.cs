namespace CybeRen.Pilot;
/// <summary>
/// Everything the broker keeps, saved as one JSON document. Invites and EnrollmentReceipts are keyed
/// by the hash of the normalized code, Nonces by "host:nonce" with the request time in Unix seconds,
/// Limits by tenant with its connection quota.
/// </summary>
public sealed class BrokerState{public Dictionary<string,HostState> Hosts{get;set;}=new();public Dictionary<string,InviteState> Invites{get;set;}=new();public Dictionary<string,string> EnrollmentReceipts{get;set;}=new();public Dictionary<string,int> Limits{get;set;}=new();public Dictionary<string,long> Nonces{get;set;}=new();public List<Lease> Leases{get;set;}=new();public List<WorkItem> Commands{get;set;}=new();}
public sealed class HostState{public string Id{get;set;}="";public string TenantId{get;set;}="";public string Name{get;set;}="";public string Certificate{get;set;}="";public DateTimeOffset LastSeen{get;set;}
 public string PendingCertificate{get;set;}="";public DateTimeOffset PendingUntil{get;set;}public string PreviousCertificate{get;set;}="";public DateTimeOffset PreviousUntil{get;set;}
 public List<DeviceReport> Devices{get;set;}=new();public string[] Capabilities{get;set;}=[];public DateTimeOffset InventorySeen{get;set;}}
public sealed record InviteState(string CodeHash,string TenantId,DateTimeOffset Expires);
/// <summary>A command queued for one host until that host acknowledges it.</summary>
public sealed record WorkItem(string HostId,Command Command);
