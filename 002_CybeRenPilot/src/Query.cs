global using q = CybeRen.Pilot.Query;
namespace CybeRen.Pilot;
// The empty body of a request that carries no data; "q" is its short name in the callers.
public sealed record Query();
