namespace CybeRen.Pilot;

/// <summary>
/// Timing namespace of the 299 remote-access staging (imported there as TC); the staging files use
/// no member of it yet.
/// </summary>
public static class RemoteHelpAccessTiming299 { }
