/*
 * Issues and checks short-lived signed permits for a remote-help session. Sign validates the
 * claims as of their own issue time, serializes them to JSON and signs the UTF-8 bytes with ECDSA
 * over SHA-256 in fixed-width form. Verify works in reverse order: size limits, signature check
 * with the issuer's Base64 SubjectPublicKeyInfo, an exact field-name check, then deserialization
 * and the same Validate rules at the caller's time.
 */
using System.Text.Json;

namespace CybeRen.Pilot;

public sealed record RemoteHelpPermitClaims(int Version, string TenantId, string SessionId, string HostId, string ViewerId, string HostCertificateSha256, string ViewerCertificateSha256, int WindowsSessionId, string HostUserSid, long LicenseRevision, DateTimeOffset IssuedAt, DateTimeOffset ExpiresAt, DateTimeOffset PaidUntil);
public sealed record RemoteHelpSignedPermit(string Payload, string Signature);

public static class RemoteHelpPermit
{
    /// <summary>
    /// Case-sensitive binding, so a field written "version" would not fill Version.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = false };

    public static RemoteHelpSignedPermit Sign(RemoteHelpPermitClaims claims, System.Security.Cryptography.ECDsa issuer)
    {
        Validate(claims, claims.IssuedAt);
        var payload = JsonSerializer.Serialize(claims, Json);
        return new(payload, Convert.ToBase64String(issuer.SignData(System.Text.Encoding.UTF8.GetBytes(payload), System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation)));
    }

    public static RemoteHelpPermitClaims Verify(RemoteHelpSignedPermit permit, string trustedIssuerSpki, DateTimeOffset now)
    {
        // Limits apply before any decoding; a 64-byte fixed-width signature is 88 Base64
        // characters, within the 100 limit.
        if (permit is null || permit.Payload is null || permit.Payload.Length > 6000 || permit.Signature is null || permit.Signature.Length > 100) throw new IOException("Fernhilfe-Freigabe ungültig.");
        try
        {
            using var key = System.Security.Cryptography.ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(trustedIssuerSpki), out _);
            if (key.KeySize != 256 || !key.VerifyData(System.Text.Encoding.UTF8.GetBytes(permit.Payload), Convert.FromBase64String(permit.Signature), System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) throw new IOException("Fernhilfe-Aussteller nicht bestätigt.");
            using var document = JsonDocument.Parse(permit.Payload, new JsonDocumentOptions { MaxDepth = 3 });
            // The names come from the record's 13 public properties, so adding one to the record
            // makes every permit without that field fail here.
            var expected = typeof(RemoteHelpPermitClaims).GetProperties().Select(x => x.Name).ToHashSet(StringComparer.Ordinal);
            // The count check catches duplicate names, which the set would merge: a repeated
            // Version gives 14 members against 13.
            if (document.RootElement.ValueKind != JsonValueKind.Object || document.RootElement.EnumerateObject().Count() != expected.Count || !document.RootElement.EnumerateObject().Select(x => x.Name).ToHashSet(StringComparer.Ordinal).SetEquals(expected)) throw new IOException("Fernhilfe-Felder ungültig.");
            var claims = JsonSerializer.Deserialize<RemoteHelpPermitClaims>(permit.Payload, Json) ?? throw new IOException("Freigabe fehlt.");
            Validate(claims, now);
            return claims;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or System.Security.Cryptography.CryptographicException or ArgumentException) { throw new IOException("Fernhilfe-Freigabe nicht bestätigt.", ex); }
    }

    private static void Validate(RemoteHelpPermitClaims c, DateTimeOffset now)
    {
        static bool Id(string value) => Guid.TryParseExact(value, "N", out var id) && id != Guid.Empty;
        // Only uppercase hex is accepted, matching what CertificateHash returns.
        static bool Hash(string value) => value is { Length: 64 } && value.All(ch => ch is >= '0' and <= '9' or (>= 'A' and <= 'F'));
        // Time example: issued 12:00:00Z may expire no later than 12:01:30Z, and IssuedAt may be
        // up to 5 seconds ahead of now; in Sign, now is IssuedAt itself.
        if (c.Version != 1 || !new[] { c.TenantId, c.SessionId, c.HostId, c.ViewerId }.All(Id) || c.HostId == c.ViewerId || !Hash(c.HostCertificateSha256) || !Hash(c.ViewerCertificateSha256) || c.WindowsSessionId < 1 || c.HostUserSid is null || c.HostUserSid.Length > 180 || !System.Text.RegularExpressions.Regex.IsMatch(c.HostUserSid, @"\AS-1-(?:[0-9]+-){1,14}[0-9]+\z") || c.LicenseRevision < 1 || c.IssuedAt.Offset != TimeSpan.Zero || c.ExpiresAt.Offset != TimeSpan.Zero || c.PaidUntil.Offset != TimeSpan.Zero || c.IssuedAt > now.AddSeconds(5) || c.ExpiresAt <= now || c.ExpiresAt <= c.IssuedAt || c.ExpiresAt - c.IssuedAt > TimeSpan.FromSeconds(90) || c.ExpiresAt > c.PaidUntil) throw new IOException("Fernhilfe-Freigabe abgelaufen oder falsch zugeordnet.");
    }
    /// <summary>
    /// The Base64 text is decoded and its bytes hashed, giving 64 uppercase hex characters.
    /// </summary>
    public static string CertificateHash(string certificate) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Convert.FromBase64String(certificate)));
}
