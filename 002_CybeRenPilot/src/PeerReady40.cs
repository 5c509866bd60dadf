/*
 * Immutable positional record holding a port, two identifiers and a public key, compared by value.
 */
namespace CybeRen.Pilot;

public sealed record PeerReady40(int Port, string ViewerId, string TenantId, string PublicKey);
