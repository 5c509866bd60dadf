/*
 * Holds the credentials and identifiers for a private remote-help test fixture.
 */
namespace CybeRen.Pilot;
public sealed record RemoteHelpPrivateFixture(bool DevelopmentOnly, string HostPfx, string ViewerPfx, string Password, string IssuerPrivateKey, string IssuerPublicKey, string TenantId, string HostId, string ViewerId, string SessionId, int WindowsSessionId, string HostUserSid);
