/*
 * Global JSON usings plus a record of a process and file hash.
 */
global using System.Text.Json;
global using System.Text.Json.Serialization;
namespace CybeRen.Pilot;
public sealed record PendingWindow239(int ProcessId,
    long StartedUtcTicks, string File,
    string SHA256);
