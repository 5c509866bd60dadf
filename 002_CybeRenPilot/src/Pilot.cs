/*
 * Lets a host or viewer device run a remote-help session against a development control endpoint
 * using a separate test profile. The constructor reads the device profile and control-ready.json
 * from a directory inside the current working directory. It rejects any profile or endpoint that
 * is not marked for development or test use, is expired, or does not match, and then loads the
 * device certificate. Call signs each control request with that certificate's RSA key and sends it
 * over a connection from Open, which is plain TCP or an Azure Relay hybrid connection. Data does
 * the same to obtain a relay data channel. When the test relay is off, the host must call
 * PrepareHost before Connect, so that the loopback listener exists.
 */
namespace CybeRen.Pilot;

using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

/// <summary>
/// Device settings read by PrivateFiles from the entry "device-host" or "device-viewer". OwnPfx is
/// base64 PKCS#12 opened with Password, and DataPort is the loopback peer port used only when
/// TestRelay is false.
/// </summary>
public sealed record RemoteHelpDeviceDevelopmentProfile(
    bool DevelopmentOnly,
    string Role,
    string TenantId,
    string OwnId,
    string OtherId,
    string OwnPfx,
    string Password,
    string PeerCertificate,
    int DataPort,
    bool TestRelay = false,
    DateTimeOffset? ExpiresAt = null,
    string RelaySendToken = "");

public sealed class RemoteHelpDevelopmentControl : IRemoteHelpControl, IDisposable {
    /// <summary>
    /// Set only by PrepareHost when TestRelay is false; Connect as host dereferences it, so
    /// PrepareHost must run first.
    /// </summary>
    TcpListener? hostListener;
    public string Root { get; }
    public RemoteHelpDeviceDevelopmentProfile Profile { get; }
    public RemoteHelpDevelopmentEndpoint Endpoint { get; }
    public X509Certificate2 Certificate { get; }
    public RemoteHelpPerformance? Performance { get; set; }
    public RemoteHelpDevelopmentControl(string root, string role) {
        Root = Path.GetFullPath(root);
        var allowed = Path.GetFullPath(Environment.CurrentDirectory);
        // Appending the separator requires Root to lie strictly below the working directory: with
        // /work as the working directory, /work/a passes, while /work and /workshop are rejected.
        // The comparison ignores case.
        if (!Root.StartsWith(allowed + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || role is not ("host" or "viewer")) {
            throw new IOException("Getrenntes Fernzugriff-Testprofil erforderlich.");
        }
        Profile = new PrivateFiles(Root).Read<RemoteHelpDeviceDevelopmentProfile>("device-" + role);
        Endpoint = Wire.Parse<RemoteHelpDevelopmentEndpoint>(File.ReadAllText(Path.Combine(Root, "control-ready.json")));
        // The address is checked only when no relay endpoint is given, otherwise only the relay
        // URI is checked; the port must lie in 1 to 65535.
        if (!Profile.DevelopmentOnly || Profile.Role != role
            || !Endpoint.TestPaymentsOnly
            || (Endpoint.RelayEndpoint.Length == 0
                ? !RemoteHelpTestNetwork.AllowedAddress(Endpoint.Address)
                : !RemoteHelpTestNetwork.AllowedRelay(Endpoint.RelayEndpoint))
            || Endpoint.Port is < 1 or > 65535) {
            throw new IOException("Nur lokale getrennte Entwicklungsprofile zulässig.");
        }
        // Both sides must agree on TestRelay; an expiry equal to the current time already counts
        // as expired, and a null expiry is not checked here.
        if (Profile.TestRelay != Endpoint.TestRelay
            || Profile.ExpiresAt is { } profileExpires && profileExpires <= DateTimeOffset.UtcNow
            || Endpoint.ExpiresAt is { } endpointExpires && endpointExpires <= DateTimeOffset.UtcNow) {
            throw new IOException("Testeinladung abgelaufen.");
        }
        // With no profile expiry, DateTimeOffset.MinValue is passed to the token check.
        if (Endpoint.RelayEndpoint.Length > 0
            && !RemoteHelpTestNetwork.ValidSendToken(Profile.RelaySendToken, Endpoint.RelayEndpoint,
                Profile.ExpiresAt ?? DateTimeOffset.MinValue)) {
            throw new IOException("Internet-Testzugang abgelaufen oder falsch zugeordnet.");
        }
        Certificate = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(Profile.OwnPfx), Profile.Password,
            X509KeyStorageFlags.UserKeySet);
    }
    /// <summary>
    /// Without a relay endpoint, connects directly over TCP; the TcpClient is disposed if the
    /// connect fails or is cancelled, so no socket is left open.
    /// </summary>
    async Task<Stream> Open(CancellationToken ct) {
        if (Endpoint.RelayEndpoint.Length == 0) {
            var tcp = new TcpClient();
            try {
                await tcp.ConnectAsync(System.Net.IPAddress.Parse(Endpoint.Address), Endpoint.Port, ct);
                return tcp.GetStream();
            } catch {
                tcp.Dispose();
                throw;
            }
        }
        // The relay and token are checked again here at connect time; the token must carry the
        // "SharedAccessSignature " prefix, including the space.
        if (!RemoteHelpTestNetwork.AllowedRelay(Endpoint.RelayEndpoint)
            || !Profile.RelaySendToken.StartsWith("SharedAccessSignature ", StringComparison.Ordinal)) {
            throw new IOException("Eigener Internet-Testzugang fehlt.");
        }
        var client = new Microsoft.Azure.Relay.HybridConnectionClient(new Uri(Endpoint.RelayEndpoint), Microsoft.Azure.Relay.TokenProvider.CreateSharedAccessSignatureTokenProvider(Profile.RelaySendToken), true) { OperationTimeout = TimeSpan.FromSeconds(20) };
        // WaitAsync only stops waiting on cancellation, and the connect keeps running. The
        // continuation disposes a connection that arrives late, or reads the exception so it is
        // not left unobserved.
        var opening = client.CreateConnectionAsync();
        try { return await opening.WaitAsync(ct); } catch {
            _ = opening.ContinueWith(static t => {
                if (t.Status == TaskStatus.RanToCompletion) { t.Result.Dispose(); } else { _ = t.Exception; }
            }, TaskScheduler.Default);
            throw;
        }
    }
    /// <summary>
    /// Only "poll" and actions starting with "remote-" are accepted. The payload is serialized
    /// once, all attempts share a 6-second budget linked to the caller's token, and the elapsed
    /// time is recorded in finally even when the call fails.
    /// </summary>
    public async Task<T> Call<T>(string action, object payload, CancellationToken ct) {
        var began = System.Diagnostics.Stopwatch.GetTimestamp();
        try {
        if (action != "poll" && !action.StartsWith("remote-", StringComparison.Ordinal)) {
            throw new IOException("Keine Live-/USB-Aktion erlaubt.");
        }
        var text = Wire.Serialize(payload);
        // The key stays alive for every attempt made by RemoteHelpNetworkRecovery and is disposed
        // when Call returns.
        using var key = Certificate.GetRSAPrivateKey() ?? throw new IOException("Geräteidentität fehlt.");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(6));
        return await RemoteHelpNetworkRecovery.Call(action, async token => {
            // Each run of the delegate gets a new request id and timestamp, so every attempt
            // carries its own signature.
            var request = Guid.NewGuid().ToString("N");
            var issued = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The signature covers the UTF-8 bytes of Wire.Canonical over the same five fields,
            // using SHA-256 with PSS padding.
            var attemptRequest = new SignedRequest(action, Profile.OwnId, issued, request, text,
                Convert.ToBase64String(key.SignData(System.Text.Encoding.UTF8.GetBytes(Wire.Canonical(
                    action, Profile.OwnId, issued, request, text)),
                    System.Security.Cryptography.HashAlgorithmName.SHA256,
                    System.Security.Cryptography.RSASignaturePadding.Pss)));
            using var connection = await Open(token);
            using var stream = await UsbTransport.TlsCertificate(connection,
                Certificate, Endpoint.Certificate, false, token);
            await Frames.Write(stream, Wire.Serialize(attemptRequest), token);
            var response = Wire.Parse<RemoteHelpDevelopmentReply>(await Frames.Read(stream, token));
            // A reply that is not Ok becomes an IOException carrying the server's error text.
            if (!response.Ok) { throw new IOException("Fernzugriff-Entwicklungszentrale: " + response.Error); }
            return Wire.Parse<T>(response.Payload);
        }, deadline.Token);
        } finally { Performance?.Record("control", RemoteHelpPerformance.Elapsed(began)); }
    }
    /// <summary>
    /// Works only when both the profile and the endpoint enable TestRelay. The 25-second deadline
    /// covers opening the connection, TLS setup, the signed "remote-data" request and the wait for
    /// the literal "ready" frame.
    /// </summary>
    public async Task<Stream> Data(string session, CancellationToken ct) {
        if (!Profile.TestRelay || !Endpoint.TestRelay) { throw new IOException("Kein eigener Test-Relay."); }
        // Both are tracked outside the try so the catch can dispose whichever was created before a
        // failure.
        Stream? connection = null, stream = null;
        try {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(TimeSpan.FromSeconds(25));
            connection = await Open(deadline.Token);
            stream = await UsbTransport.TlsCertificate(connection, Certificate, Endpoint.Certificate, false, deadline.Token);
            using var key = Certificate.GetRSAPrivateKey();
            var text = Wire.Serialize(new RemoteHelpDataRequest(session));
            var request = Guid.NewGuid().ToString("N");
            var issued = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var signed = new SignedRequest("remote-data", Profile.OwnId, issued, request, text,
                Convert.ToBase64String(key!.SignData(System.Text.Encoding.UTF8.GetBytes(Wire.Canonical(
                    "remote-data", Profile.OwnId, issued, request, text)),
                    System.Security.Cryptography.HashAlgorithmName.SHA256,
                    System.Security.Cryptography.RSASignaturePadding.Pss)));
            await Frames.Write(stream, Wire.Serialize(signed), deadline.Token);
            if (await Frames.Read(stream, deadline.Token) != "ready") {
                throw new IOException("Test-Relay nicht freigegeben.");
            }
            return stream;
        } catch {
            stream?.Dispose();
            connection?.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Sends the session string itself as the payload of the "remote-status" action.
    /// </summary>
    public Task<RemoteHelpSignedPermit> Permit(string session, CancellationToken ct)
        => Call<RemoteHelpSignedPermit>("remote-status", session, ct);
    public string OwnId => Profile.OwnId;
    public string OtherId => Profile.OtherId;
    public string TenantId => Profile.TenantId;
    public string IssuerPublicKey => Endpoint.IssuerPublicKey;
    public void PrepareHost() {
        if (!Profile.TestRelay) {
            hostListener = new TcpListener(System.Net.IPAddress.Loopback, Profile.DataPort);
            hostListener.Start();
        }
    }
    /// <summary>
    /// Gets the raw peer stream from the test relay, from the host listener or from a loopback
    /// connect to DataPort. It then passes that stream to UsbTransport.TlsCertificate with the
    /// profile's PeerCertificate and the host flag, whereas the control path passes false.
    /// </summary>
    public async Task<RemoteHelpPeerStream> Connect(string session, bool host, CancellationToken ct) {
        Stream data;
        if (Profile.TestRelay) {
            data = await Data(session, ct);
        } else if (host) {
            var tcp = await hostListener!.AcceptTcpClientAsync(ct);
            data = tcp.GetStream();
        } else {
            var tcp = new System.Net.Sockets.TcpClient();
            await tcp.ConnectAsync(System.Net.IPAddress.Loopback, Profile.DataPort, ct);
            data = tcp.GetStream();
        }
        // If TLS setup fails, the raw stream is disposed before the exception propagates.
        try {
            return RemoteHelpPeerStream.FromTls(await UsbTransport.TlsCertificate(data,
                Certificate, Profile.PeerCertificate, host, ct), true);
        } catch {
            data.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Stops the listener if one was started and disposes the certificate, after which Call, Data
    /// and Connect can no longer sign or set up TLS.
    /// </summary>
    public void Dispose() {
        hostListener?.Stop();
        Certificate.Dispose();
    }
}
public sealed record RemoteHelpSessionStateView(string Id, string TenantId, string HostId, string ViewerId, string State);
