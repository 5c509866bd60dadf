namespace CybeRen.Pilot;
/// <summary>Binding of the admin helper, stored as admin.json beside the helper. The status source 351 reads these five names.</summary>
public sealed record RemoteAdminConfig303(string OwnerSid,string TenantId,string HostId,string HostCertificateSha256,string IssuerPublicKey);
/// <summary>Request on the admin pipes: health, start, renew, capture, input, release and the bare "received" echo.</summary>
public sealed record RemoteAdminMessage303(string Action,RemoteHelpSignedPermit? Permit,RemoteHelpInput? Input,long Epoch);
/// <summary>Pipe and Pid name the session pipe and its server after "start"; Image is a Base64 frame after "capture".</summary>
public sealed record RemoteAdminReply303(bool Ok,string Pipe,int Pid,string Image,long Epoch);
