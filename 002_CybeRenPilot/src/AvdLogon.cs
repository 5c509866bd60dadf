/*
 * Checks an AVD binding and derives a web-client address and a profile key from it. Address
 * validates first, while Profile only parses the workspace ID.
 */
using System.Security.Cryptography;
using System.Text;
namespace CybeRen.Pilot;
public sealed record AvdReservation284(string Id, string TenantId, string HostId, string ViewerId, string HostKey, string ViewerKey, long MappingRevision, DateTimeOffset StartedAt, DateTimeOffset UpdatedAt);
public sealed record AvdLease284(string Id, AvdBinding284 Binding, DateTimeOffset ExpiresAt);
public static class AvdPolicy284
{
 /// <summary>
 /// Accepts only 32 hex digits with no hyphens, not all zero, and in lowercase. An uppercase ID
 /// parses but fails the lowercase comparison.
 /// </summary>
 public static bool Id(string? id)=>id is not null&&Guid.TryParseExact(id,"N",out var g)&&g!=Guid.Empty&&id==id.ToLowerInvariant();
 public static bool ObjectId(string? id)=>id is not null&&Guid.TryParseExact(id,"D",out var g)&&g!=Guid.Empty;
 /// <summary>
 /// An empty EntraTenantId means no tenant and passes, but null fails. UpdatedAt must carry a zero
 /// UTC offset.
 /// </summary>
 public static void Validate(AvdBinding284? b){if(b is null||!Id(b.TenantId)||!Id(b.HostId)||!ObjectId(b.WorkspaceId)||!ObjectId(b.ResourceId)||b.EntraTenantId is null||(b.EntraTenantId!=""&&!ObjectId(b.EntraTenantId))||b.Keyboard is not("de-DE"or"auto")||b.Revision<0||b.UpdatedAt.Offset!=TimeSpan.Zero)throw new IOException("AVD-Zuordnung ungültig.");}
 public static string Address(AvdBinding284 b){Validate(b);return $"https://windows.cloud.microsoft/webclient/avd/{Guid.Parse(b.WorkspaceId):D}/{Guid.Parse(b.ResourceId):D}"+(b.EntraTenantId==""?"":"?tenant="+Guid.Parse(b.EntraTenantId).ToString("D"));}
 /// <summary>
 /// Uppercase hex SHA-256 of TenantId, a newline and the lowercase hyphenated workspace ID, so
 /// workspace IDs that differ only in case give one key.
 /// </summary>
 public static string Profile(AvdBinding284 b)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(b.TenantId+"\n"+Guid.Parse(b.WorkspaceId).ToString("D"))));
}
