/*
 * Two immutable records: a role-and-machine service selection valid until a given time, and an
 * access code with send token.
 */
using System.IO.Pipes;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.Json;
namespace CybeRen.Pilot;
public sealed record ServiceSelection43(string Role,string Machine,string OwnerSid,string RunId,DateTimeOffset Until);
public sealed record ServiceAccess43(string Code,string SendToken);
