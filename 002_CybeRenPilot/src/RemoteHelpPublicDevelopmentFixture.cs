namespace CybeRen.Pilot;

/// <summary>Lauffähige, unabhängige Entwicklungsidentität für öffentlichen Isolationstest.</summary>
public sealed record RemoteHelpPublicDevelopmentFixture(bool DevelopmentOnly, string TenantId, string HostId, string ViewerId, string HostCertificate, string ViewerCertificate, int FixtureNetCents);
