namespace CybeRen.Pilot;
/// <summary>
/// One computer of one customer account, as a portal link names it. AdminWindows marks the
/// "adminw" link form that opens the admin setup on that computer.
/// </summary>
public sealed record PortalTarget222(string TenantId,string HostId,bool AdminWindows);
