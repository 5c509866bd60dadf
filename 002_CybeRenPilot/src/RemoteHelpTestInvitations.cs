/*
 * Seals a test invitation (device profile plus endpoint) into a password-encrypted JSON envelope,
 * opens it again, validates it, and imports it into a new profile directory. Seal and Open derive
 * a 32-byte key with PBKDF2-SHA256 at 300,000 iterations over a random 16-byte salt. They then use
 * AES-GCM with a 12-byte nonce, a 16-byte tag and a fixed associated-data string. Seal, Open and
 * Import each call Validate, so an invitation is sealed, returned or written only while it passes
 * those checks.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CybeRen.Pilot;

public sealed record RemoteHelpTestInvitation(int Version, RemoteHelpDeviceDevelopmentProfile Device, RemoteHelpDevelopmentEndpoint Endpoint);
/// <summary>
/// All byte fields are Base64 text, and Open accepts only Version 1.
/// </summary>
public sealed record RemoteHelpEncryptedInvitation(int Version, string Salt, string Nonce, string Ciphertext, string Tag);

public static class RemoteHelpTestInvitations
{
    /// <summary>
    /// This is the associated data for both Encrypt and Decrypt, so changing it makes every
    /// existing envelope fail the tag check.
    /// </summary>
    private static readonly byte[] Context = System.Text.Encoding.UTF8.GetBytes("BRAMERIX Connect isolated remote test invitation v1");
    public static string Seal(RemoteHelpTestInvitation invitation, string password)
    {
        Validate(invitation);
        // The accepted length is 16 to 128 characters inclusive. Open does not check length, and a
        // wrong password there simply fails the tag.
        if (password.Length is < 16 or > 128) throw new IOException("Testkennwort mit mindestens16Zeichen erforderlich.");
        // A fresh salt and nonce on every call mean that sealing the same invitation twice gives
        // different envelopes.
        byte[] salt = RandomNumberGenerator.GetBytes(16); byte[] nonce = RandomNumberGenerator.GetBytes(12);
        byte[] plain = System.Text.Encoding.UTF8.GetBytes(Wire.Serialize(invitation));
        byte[] key = Rfc2898DeriveBytes.Pbkdf2(password, salt, 300_000, HashAlgorithmName.SHA256, 32);
        byte[] ciphertext = new byte[plain.Length]; byte[] tag = new byte[16];
        // GCM ciphertext is the same length as the plaintext, and the tag buffer matches the
        // declared 16-byte tag size. The key and plaintext are zeroed on every exit path.
        try { using AesGcm aes = new(key, 16); aes.Encrypt(nonce, plain, ciphertext, tag, Context);
            return Wire.Serialize(new RemoteHelpEncryptedInvitation(1, Convert.ToBase64String(salt), Convert.ToBase64String(nonce), Convert.ToBase64String(ciphertext), Convert.ToBase64String(tag))); }
        finally { CryptographicOperations.ZeroMemory(key); CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>
    /// Reverses Seal: a wrong password or a changed byte fails the tag check; the result is validated.
    /// </summary>
    public static RemoteHelpTestInvitation Open(string sealedText, string password)
    {
        // A null parse and any version other than 1 are both rejected here.
        var envelope = Wire.Parse<RemoteHelpEncryptedInvitation>(sealedText); if (envelope?.Version != 1) throw new IOException("Unbekannte Testeinladung.");
        byte[] key = Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(envelope.Salt), 300_000, HashAlgorithmName.SHA256, 32);
        byte[] ciphertext = Convert.FromBase64String(envelope.Ciphertext); byte[] plain = new byte[ciphertext.Length];
        // Decrypt checks the tag over ciphertext and context. Only a CryptographicException from
        // this block is turned into the generic invalid-invitation IOException.
        try { using AesGcm aes = new(key, 16); aes.Decrypt(Convert.FromBase64String(envelope.Nonce), ciphertext, Convert.FromBase64String(envelope.Tag), plain, Context);
            var invitation = Wire.Parse<RemoteHelpTestInvitation>(System.Text.Encoding.UTF8.GetString(plain)); Validate(invitation); return invitation; }
        catch (CryptographicException) { throw new IOException("Testeinladung oder Kennwort ungültig."); }
        finally { CryptographicOperations.ZeroMemory(key); CryptographicOperations.ZeroMemory(plain); }
    }

    public static void Validate(RemoteHelpTestInvitation value)
    {
        RemoteHelpDeviceDevelopmentProfile device = value.Device; RemoteHelpDevelopmentEndpoint endpoint = value.Endpoint;
        // Expiry must be in the future but no more than two hours ahead, and the endpoint must
        // carry exactly the same expiry. An empty RelayEndpoint means the direct address is
        // checked; otherwise the relay is checked. The port must lie in 1024 to 65535.
        if (value.Version != 1 || !device.DevelopmentOnly || device.Role is not ("host" or "viewer") || !device.TestRelay || !endpoint.TestPaymentsOnly || !endpoint.TestRelay
            || device.ExpiresAt is null || endpoint.ExpiresAt != device.ExpiresAt || device.ExpiresAt <= DateTimeOffset.UtcNow || device.ExpiresAt > DateTimeOffset.UtcNow.AddHours(2)
            || !(endpoint.RelayEndpoint.Length == 0 ? RemoteHelpTestNetwork.AllowedAddress(endpoint.Address) : RemoteHelpTestNetwork.AllowedRelay(endpoint.RelayEndpoint)) || endpoint.Port is < 1024 or > 65_535 || device.OwnId == device.OtherId)
            throw new IOException("Abgelaufene oder ungeeignete Testeinladung.");
        // This runs only in relay mode, where the send token is checked against the relay and the
        // expiry.
        if (endpoint.RelayEndpoint.Length > 0 && !RemoteHelpTestNetwork.ValidSendToken(device.RelaySendToken, endpoint.RelayEndpoint, device.ExpiresAt.Value))
            throw new IOException("Kurzlebiger eigener Internet-Testzugang fehlt.");
        // Each id must be a non-empty GUID written as 32 hex digits with no separators.
        foreach (string id in new[] { device.TenantId, device.OwnId, device.OtherId }) if (!Guid.TryParseExact(id, "N", out Guid guid) || guid == Guid.Empty) throw new IOException("Testzuordnung fehlt.");
        using X509Certificate2 own = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(device.OwnPfx), device.Password, X509KeyStorageFlags.EphemeralKeySet);
        // The own identity must carry a private key and be unexpired, and it is loaded with an
        // ephemeral key set.
        if (!own.HasPrivateKey || own.NotAfter.ToUniversalTime() <= DateTime.UtcNow) throw new IOException("Testidentität abgelaufen.");
        using X509Certificate2 peer = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(device.PeerCertificate));
        using X509Certificate2 issuer = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(endpoint.Certificate));
        // The peer certificate must be public-only, and both the peer and issuer certificates must
        // still be valid.
        if (peer.HasPrivateKey || peer.NotAfter.ToUniversalTime() <= DateTime.UtcNow || issuer.NotAfter.ToUniversalTime() <= DateTime.UtcNow) throw new IOException("Testgegenstelle abgelaufen.");
        using ECDsa key = ECDsa.Create(); key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(endpoint.IssuerPublicKey), out _);
    }

    /// <summary>
    /// Every import goes to a new directory with a random suffix, so repeated imports of the same
    /// invitation never overwrite each other. The return value is that directory's path.
    /// </summary>
    public static string Import(RemoteHelpTestInvitation invitation, string packageRoot)
    {
        Validate(invitation);
        string target = Path.Combine(packageRoot, "profiles", invitation.Device.Role + "-" + Guid.NewGuid().ToString("N"));
        PrivateFiles files = new(target);
        files.Save("device-" + invitation.Device.Role, invitation.Device);
        // The endpoint is written with File.WriteAllText, while the device profile is stored
        // through PrivateFiles.
        File.WriteAllText(Path.Combine(target, "control-ready.json"), Wire.Serialize(invitation.Endpoint));
        return target;
    }
}
