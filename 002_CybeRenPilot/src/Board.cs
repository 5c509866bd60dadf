/*
 * Immutable records for device sharing: a poll result pairs the current board with commands, and
 * an acknowledgment names a command by its id.
 */
namespace CybeRen.Pilot;

public sealed record Board(string SelfId, int Limit, List<RemoteHost> Hosts, List<Lease> Connections);
public sealed record ShareRequest(string DeviceId, bool Shared);
public sealed record ConnectRequest(string SourceId, string DeviceId, string Mode = "usb");
/// <summary>
/// Mode defaults to "usb", as in ConnectRequest, so a lease made from a request without a mode gets
/// that value.
/// </summary>
public sealed record Lease(string Id, string SourceId, string TargetId, string DeviceId, string State, DateTimeOffset Created, string Mode = "usb");
public sealed record Command(string Id, string Type, string LeaseId, string DeviceId, bool Shared = false, bool StopReconnect = false);
public sealed record PollResult(Board Board, List<Command> Commands);
public sealed record AckRequest(string CommandId, bool Ok, string Message);
