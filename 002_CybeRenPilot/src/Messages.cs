namespace CybeRen.Pilot;

/// <summary>Body of an invite request.</summary>
public sealed record InviteRequest(string Name);

/// <summary>Reply to an invite request.</summary>
public sealed record InviteResponse(string Code, DateTimeOffset Expires);

/// <summary>The public face of a USB device.</summary>
public sealed record DeviceReport(
    string Id,
    string Name,
    string VendorProduct,
    string Category,
    string BusId,
    bool Present,
    bool Shared,
    bool Busy,
    bool CanShare,
    string InstanceHash);

/// <summary>Body of an inventory upload.</summary>
public sealed record InventoryUpload(
    List<DeviceReport> Devices,
    string[]? Capabilities = null);
