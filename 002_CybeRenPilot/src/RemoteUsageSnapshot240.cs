/*
 * Immutable record of registration, usage view, availability text and check time.
 */
namespace CybeRen.Pilot;
public sealed record RemoteUsageSnapshot240(Registration Registration,RemoteUsageView240 Usage,string Availability,DateTimeOffset CheckedAt);
