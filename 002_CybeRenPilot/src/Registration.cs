namespace CybeRen.Pilot;

/// <summary>The registration of this host: its id, its tenant, and the endpoint it reports to.</summary>
public sealed record Registration(string HostId, string TenantId, string Endpoint);
