namespace CybeRen.Pilot;
// The empty body of a request that carries no data.
public sealed record Query();
