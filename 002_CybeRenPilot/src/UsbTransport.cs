/*
 * Carries one USB/IP device import over a mutually authenticated TLS link whose peers accept each
 * other only by a pinned certificate hash. Tls or TlsCertificate wraps a stream and returns it
 * authenticated. Serve reads the remote request and checks that it names the shared device. It
 * then re-reads the local inventory and forwards the request to the local service on loopback. It
 * checks the returned descriptor against the device before handing both streams to Frames.Bridge.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CybeRen.Pilot;

public static class UsbTransport
{
    public static bool TrustedPeer(byte[] actual, string current, string previous, DateTimeOffset previousUntil, DateTimeOffset now)
    {
        // The certificate must pass LocalIdentity.Valid, and its SHA-256 must equal that of the
        // Base64 current certificate. The previous one is accepted only while previousUntil is
        // later than now: with previousUntil 10:00 and now 10:05, only the current certificate
        // passes. Any parse or Base64 error yields false.
        try { using var peer = X509CertificateLoader.LoadCertificate(actual); if (!LocalIdentity.Valid(peer)) return false; var cur=SHA256.HashData(Convert.FromBase64String(current)); var hash=SHA256.HashData(actual); return CryptographicOperations.FixedTimeEquals(hash, cur)||(previousUntil>now&&previous.Length>0&&CryptographicOperations.FixedTimeEquals(hash,SHA256.HashData(Convert.FromBase64String(previous)))); } catch { return false; }
    }

    private static byte[] Header(ushort code, uint status = 0)
    {
        var header = new byte[8];
        // Eight big-endian bytes hold a fixed 0x111, the 2-byte code and the 4-byte status;
        // Header(0x8003, 0) is 01 11 80 03 00 00 00 00.
        BinaryPrimitives.WriteUInt16BigEndian(header, 0x111);
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), code);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(4), status);
        return header;
    }

    public static bool MatchesDescriptor(byte[] bytes, DeviceReport d)
    {
        // Only a 0x138-byte (312) block is compared. The bus id is the 32 ASCII bytes at 0x100
        // with trailing NULs cut. The ids are two 2-byte fields shown as uppercase hex, so bytes
        // 12 AB 34 CD give "12AB:34CD"; VendorProduct must be uppercase to match.
        if (bytes.Length != 0x138) return false;
        var bus = Encoding.ASCII.GetString(bytes, 0x100, 32).TrimEnd('\0');
        var product = Convert.ToHexString(bytes.AsSpan(0x12c, 2)) + ":" + Convert.ToHexString(bytes.AsSpan(0x12e, 2));
        return bus == d.BusId && product == d.VendorProduct;
    }

    public static async Task<SslStream> TlsCertificate(Stream stream, X509Certificate2 self, string peerCert, bool server, CancellationToken ct, string previous = "", DateTimeOffset previousUntil = default)
    {
        // The discarded hash makes a non-Base64 peerCert throw before any SslStream is created.
        _ = SHA256.HashData(Convert.FromBase64String(peerCert));
        // The callback ignores the reported policy errors and decides only through TrustedPeer, so
        // chain and host-name results play no part in acceptance.
        var tls = new SslStream(stream, leaveInnerStreamOpen:false, (_, cert, _, _) => { if (cert == null) return false; using var peer = X509CertificateLoader.LoadCertificate(cert.GetRawCertData()); return TrustedPeer(peer.RawData, peerCert, previous, previousUntil, DateTimeOffset.UtcNow); });
        // If authentication fails the SslStream is disposed, and because leaveInnerStreamOpen is
        // false this also closes the given stream. On success the caller owns both streams.
        try
        {
            if (server)
                await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = self, ClientCertificateRequired = true, EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13, CertificateRevocationCheckMode = X509RevocationMode.NoCheck }, ct);
            else
                await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = "NorneVelUsbPilot", ClientCertificates = [self], EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13, CertificateRevocationCheckMode = X509RevocationMode.NoCheck }, ct);
            return tls;
        }
        catch { tls.Dispose(); throw; }
    }

    /// <summary>
    /// Same handshake as TlsCertificate, with the local certificate taken from a LocalIdentity.
    /// </summary>
    public static async Task<SslStream> Tls(Stream stream, LocalIdentity self, string peerCert, bool server, CancellationToken ct, string previous = "", DateTimeOffset previousUntil = default)
    {
        _ = SHA256.HashData(Convert.FromBase64String(peerCert));
        var tls = new SslStream(stream, leaveInnerStreamOpen:false, (_, cert, _, _) => { if (cert == null) return false; using var peer = X509CertificateLoader.LoadCertificate(cert.GetRawCertData()); return TrustedPeer(peer.RawData, peerCert, previous, previousUntil, DateTimeOffset.UtcNow); });
        try
        {
            if (server)
                await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = self.Certificate, ClientCertificateRequired = true, EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13, CertificateRevocationCheckMode = X509RevocationMode.NoCheck }, ct);
            else
                await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = "NorneVelUsbPilot", ClientCertificates = [self.Certificate], EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13, CertificateRevocationCheckMode = X509RevocationMode.NoCheck }, ct);
            return tls;
        }
        catch { tls.Dispose(); throw; }
    }

    public static async Task Serve(Stream tls, DeviceReport device, CancellationToken ct)
    {
        // The 15-second deadline covers the request, the backend connect and its reply; the bridge
        // afterwards runs on ct alone.
        using var handshake = CancellationTokenSource.CreateLinkedTokenSource(ct); handshake.CancelAfter(TimeSpan.FromSeconds(15));
        var header = new byte[8];
        var bus = new byte[32];
        await tls.ReadExactlyAsync(header, handshake.Token);
        // Any header other than Header(0x8003, 0) ends the session before the bus id is read.
        if (!header.AsSpan().SequenceEqual(Header(0x8003, 0))) throw new IOException("Nur der freigegebene Geräteimport ist erlaubt.");
        await tls.ReadExactlyAsync(bus, handshake.Token);
        var expectedBus = new byte[32];
        Encoding.ASCII.GetBytes(device.BusId).CopyTo(expectedBus, 0);
        // The requested bus id must equal device.BusId in ASCII, zero-padded to 32 bytes ("1-2"
        // followed by 29 zero bytes). A BusId longer than 32 bytes makes CopyTo throw.
        if (!bus.AsSpan().SequenceEqual(expectedBus)) throw new IOException("Anderes USB-Gerät angefordert.");
        // Re-confirm the exact selected physical bus immediately before opening
        // the local USB/IP session.
        var latest = (await NativeInventory.Read(ct)).SingleOrDefault(x => x.Id == device.Id && x.BusId == device.BusId && x.VendorProduct == device.VendorProduct && x.Shared && x.Present && !x.Busy)
            ?? throw new IOException("Gewähltes USB-Gerät ist nicht mehr frei/verfügbar.");
        using var backend = new TcpClient { NoDelay = true };
        // The header and bus id are forwarded exactly as received to the local service on loopback
        // port 3240.
        await backend.ConnectAsync(IPAddress.Loopback, 3240, handshake.Token);
        var local = backend.GetStream();
        await local.WriteAsync(header, handshake.Token); await local.WriteAsync(bus, handshake.Token);
        var reply = new byte[8]; await local.ReadExactlyAsync(reply, handshake.Token);
        // Any reply other than Header(0x0003, 0) aborts before anything is sent back to the peer.
        if (!reply.AsSpan().SequenceEqual(Header(0x0003, 0))) throw new IOException("USB-Dienst lehnt den Import ab.");
        var descriptor = new byte[0x138]; await local.ReadExactlyAsync(descriptor, handshake.Token);
        // If the descriptor no longer matches the re-read entry, the peer is sent the same reply
        // code with status 1 before the session ends.
        if (!MatchesDescriptor(descriptor, latest)) { await tls.WriteAsync(Header(0x0003, 1), ct); throw new IOException("USB-Gerät hat sich geändert. Verbindung angehalten."); }
        // Only a matching reply and descriptor are relayed; Frames.Bridge then takes over both
        // streams under ct.
        await tls.WriteAsync(reply, handshake.Token); await tls.WriteAsync(descriptor, handshake.Token);
        await Frames.Bridge(tls, local, ct);
    }
}
