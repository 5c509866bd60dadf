namespace CybeRen.Pilot;

/// <summary>A connected host and its inventory.</summary>
public sealed record RemoteHost(
    string Id,
    string Name,
    string Certificate,
    DateTimeOffset LastSeen,
    List<DeviceReport> Devices,
    string PreviousCertificate = "",
    DateTimeOffset PreviousUntil = default,
    string[]? Capabilities = null);
