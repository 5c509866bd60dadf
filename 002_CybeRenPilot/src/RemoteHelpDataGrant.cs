/*
 * Immutable records carrying a session request and a grant's four identifiers.
 */
namespace CybeRen.Pilot;

public sealed record RemoteHelpDataRequest(string SessionId);

public sealed record RemoteHelpDataGrant(
    string SessionId,
    string HostId,
    string ViewerId,
    string ActorId);
