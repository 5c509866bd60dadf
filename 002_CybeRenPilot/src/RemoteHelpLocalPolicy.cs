/*
 * Checks that a local remote-help caller and its permit belong to the registered host and the
 * current Windows session, and adapts a PilotClient to the remote-help service backend. Calls, the
 * certificate, the registration and data streams are forwarded to that client.
 */
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
namespace CybeRen.Pilot;
public sealed record RemoteHelpLocalCaller(string Sid,int SessionId);
public static class RemoteHelpLocalPolicy {
    /// <summary>
    /// A null owner never matches the non-null caller SID, and session 0 or lower is refused.
    /// </summary>
    public static void RequireOwner(RemoteHelpLocalCaller caller,string? owner)=>
        _ = caller.Sid!=owner||caller.SessionId<=0?throw new UnauthorizedAccessException("Fernzugriff benötigt den angemeldeten Einrichter in seiner Windows-Sitzung."):0;
    /// <summary>
    /// Host requests compare HostId with reg.HostId, viewer requests compare ViewerId, and only
    /// host requests must also match the caller's Windows session and SID.
    /// </summary>
    public static void RequireBinding(RemoteHelpPermitClaims claims,Registration reg,RemoteHelpPipeRequest request,RemoteHelpLocalCaller caller)=>
        _ = claims.SessionId!=request.SessionId||claims.TenantId!=reg.TenantId||(request.Host?claims.HostId:claims.ViewerId)!=reg.HostId||request.Host&&(claims.WindowsSessionId!=caller.SessionId||claims.HostUserSid!=caller.Sid)?throw new IOException("Fernzugriff gehört nicht zu dieser Windows-Sitzung."):0;
}
public sealed class PilotRemoteHelpServiceBackend:IRemoteHelpServiceBackend,IDisposable{
PilotClient client;
public PilotRemoteHelpServiceBackend(PilotClient client)=>this.client=client;
public Registration Registration=>client.Registration;
public System.Security.Cryptography.X509Certificates.X509Certificate2 Certificate=>client.Identity.Certificate;
public async Task<T> Call<T>(string action,object payload,CancellationToken ct){
    if(action=="poll"){
        // For poll only the Board of the PollResult is returned, converted to T by serializing and
        // reparsing it.
        return Wire.Parse<T>(Wire.Serialize((await client.Call<PollResult>(action,payload,ct)).Board))!;
    }
    return await client.Call<T>(action,payload,ct);
}
public Task<Stream> RemoteData(string session,CancellationToken ct)=>client.RemoteData(session,ct);
public void Dispose(){}}
