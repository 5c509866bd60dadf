/*
 * Records holding automatic-update preferences and a receipt of prepared versions.
 */
namespace CybeRen.Pilot;

public sealed record ClientUpdateSettings279(bool Automatic = true, string AttemptedVersion = "");
public sealed record ClientUpdateReceipt279(string Version, bool Prepared, DateTimeOffset AtUtc);
