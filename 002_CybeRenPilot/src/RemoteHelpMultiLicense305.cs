/*
 * Declares immutable records for tenant remote-help licenses, peer identities and sequenced input
 * events.
 */
namespace CybeRen.Pilot;
public sealed record RemoteHelpLicense(string TenantId,bool Active,bool FullControl,DateTimeOffset ValidUntil);
public sealed record RemoteHelpPeer(string TenantId,string HostId,string ViewerId);
public sealed record RemoteHelpInput(long Sequence,string Kind,int X=0,int Y=0,int Code=0,long DesktopEpoch=0);
