/*
 * Fetches a server-managed remote access grant from the local service and checks it against this
 * machine's registration, host board and certificate pins. It then turns the grant into a stored
 * trusted-remote policy. Sync calls remote-incoming and ignores any reply that is not an object
 * with Version 229. It loads remote-context, lets Decide pick a status, then disables, saves or
 * keeps the local policy and reports the status with a managed-ack229 request.
 */
using System.Linq;
using System.Text.Json;
namespace CybeRen.Pilot;
public sealed record ManagedClientGrant229(string TenantId,string HostId,string ViewerId,string HostKey,string ViewerKey,bool Enabled,long Revision,DateTimeOffset UpdatedAt,string Actor);public sealed record ManagedClientEnvelope229(int Version,ManagedClientGrant229 Grant);public sealed record ManagedClientDecision229(string Status,TrustedRemotePolicy224 Policy=null);
public static class ManagedRemoteClient229 {
 /// <summary>
 /// Checks run in a fixed order. A wrong tenant or host, a revision below 1 or a timestamp more
 /// than five seconds ahead throws. Next come "disabled", then "blocked" when a local Version 0
 /// policy holds the same revision (grant 3 with local revision 3 blocks, grant 4 does not).
 /// Missing or identical host and viewer, pin mismatches, an availability error or expired info
 /// give "unconfirmed". Otherwise a Version 1 policy is returned, "ready" with a desktop, else
 /// "locked".
 /// </summary>
 public static ManagedClientDecision229 Decide(ManagedClientGrant229 grant,RemoteHelpProductContext context,TrustedRemotePolicy224 local,string sid,DateTimeOffset now,bool desktop){if(grant.Revision<1||grant.UpdatedAt>now.AddSeconds(5)||grant.TenantId!=context.Registration.TenantId||grant.HostId!=context.Registration.HostId||context.Board.SelfId!=grant.HostId)throw new IOException("Dauerfreigabe gehört nicht zu diesem Rechner.");if(!grant.Enabled)return new("disabled");if(local!=null&&local.Version==0&&local.ServerRevision229==grant.Revision)return new("blocked");var host=context.Board.Hosts.SingleOrDefault(x=>x.Id==grant.HostId);var viewer=context.Board.Hosts.SingleOrDefault(x=>x.Id==grant.ViewerId);if(host==null||viewer==null||host.Id==viewer.Id||grant.HostKey!=TrustedRemote224.Pin(host.Certificate)||grant.ViewerKey!=TrustedRemote224.Pin(viewer.Certificate)||context.Info.AvailabilityError!=null||context.Info.ValidUntil<=now)return new("unconfirmed");return new(desktop?"ready":"locked",new TrustedRemotePolicy224(1,sid,grant.TenantId,grant.HostId,grant.HostKey,grant.ViewerId,grant.ViewerKey,grant.UpdatedAt,grant.Revision));}
 /// <summary>
 /// An "unconfirmed" status returns without an acknowledgement. "disabled" only removes a Version 1
 /// policy, so a local Version 0 block stays.
 /// </summary>
 public static async Task Sync(CancellationToken ct){var raw=await LocalServiceClient.Call<JsonElement>("remote-incoming",new{IncludeConfiguration229=true},false,ct);if(raw.ValueKind!=JsonValueKind.Object||!raw.TryGetProperty("Version",out var version)||version.GetInt32()!=229)return;var envelope=Wire.Parse<ManagedClientEnvelope229>(raw.GetRawText());var grant=envelope.Grant;if(grant==null)return;var context=await LocalServiceClient.Call<RemoteHelpProductContext>("remote-context",new{},false,ct);var current=TrustedRemote224.Read();var decision=Decide(grant,context,current,TrustedRemote224.User,DateTimeOffset.UtcNow,RemoteManagedDesktop309.Available());if(decision.Status=="unconfirmed")return;if(decision.Status=="disabled"&&current!=null&&current.Version==1)TrustedRemote224.Disable();var policy=decision.Policy;if(policy!=null&&current!=policy)TrustedRemote224.Save(policy);await LocalServiceClient.Call<JsonElement>("remote-request",new{Kind="managed-ack229",HostId=grant.HostId,Revision=grant.Revision,Status=decision.Status},false,ct);}
}
