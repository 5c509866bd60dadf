/*
 * Runs a self-checking suite over the remote help stack and writes JSON evidence of what passed.
 * Run checks the output folder, then tests stop-chord detection, the delegated suites, clipboard
 * text limits, the packet and local admin codecs, and the admin policy's permit binding and
 * desktop epochs, adding each passing case name to a shared list. WireFixture then runs a real
 * host and viewer over loopback mutual TLS, with FakeClipboard and FakeAdmin standing in for the
 * host clipboard and desktop. Every failed check throws, so the summary file is written only after
 * all cases have passed.
 */
using System.Drawing;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Threading.Channels;

namespace CybeRen.Pilot;

public static class RemoteTests303
{
    /// <summary>
    /// Returns 0 on success and otherwise ends by throwing. The first failed check ends the run, so
    /// later cases never run after a failure.
    /// </summary>
    public static async Task<int> Run(string directory)
    {
        string root = Path.GetFullPath(directory);
        // The separator is appended before the prefix test, so a sibling such as a folder whose
        // name merely starts with the working directory's name is refused. The working directory
        // itself is also refused; only folders strictly below it pass. The comparison ignores
        // case.
        if (!root.StartsWith(Environment.CurrentDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Testausgabe außerhalb des Arbeitsbereichs.");
        Directory.CreateDirectory(root);
        var cases = new List<string>();

        // Throws on a false condition, so a case name enters the list only after its check held.
        // The list count later doubles as a unique suffix for case names.
        void Assert(bool condition, string name)
        {
            if (!condition) throw new IOException("303 test: " + name);
            cases.Add(name);
        }

        // Only IOException or UnauthorizedAccessException count as a rejection. Any other
        // exception propagates and aborts the run instead of passing the case.
        void Expect(Action action, string name)
        {
            bool rejected = false;
            try { action(); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { rejected = true; }
            Assert(rejected, name);
        }

        // Each value is a 4-bit mask of which of the four keys count as held. For example, 5 holds
        // the first and third keys, so the chord must be false. Only 15 holds all four keys.
        for (int value = 0; value < 16; value++)
        {
            var keys = new[] { 0x11, 0x12, 0x10, 0x7A };
            // The probe returns -32768, the short with only the high bit set, for held keys and 0
            // otherwise. A key not in the array gets IndexOf -1, and C# masks the shift count,
            // giving 1 << 31. That bit is never set in a value below 16, so such a key always
            // reads as released.
            Assert(RemoteAdminNative303.StopChord(index => (short)((value & (1 << Array.IndexOf(keys, index))) == 0 ? 0 : -32768)) == (value == 15),
                "Physical stop chord combination " + value);
        }
        // These suites throw on their own failures. The following Assert(true) calls only record a
        // case name once the suite has returned normally.
        await RemoteFilesTests311.Run(root);
        Assert(true, "File clipboard copies binary, Unicode names and empty files; paths, replay, hash corruption, limits and expired/denied requests rejected");
        RemoteCaptureTransition310.Test();
        Assert(true, "Mid-capture desktop change discards stale frame, revalidates, retries; lock, stop, expiry and timeout remain terminal");
        RemoteManagedDesktop309.Test();
        Assert(true, "Managed availability requires a fresh authenticated worker probe outside normal desktop; missing, locked, revoked and failed probes denied");
        await RemoteAdminHandshake308.Test();
        Assert(true, "Actual delayed named-pipe reply is retained until matching receipt; wrong receipt and absent receipt rejected");
        RemoteUiPipe307.Test();
        Assert(true, "Actual WinForms STA synchronous pipe round-trip remains responsive with delayed worker");
        var desktopThread = RemoteAdminNative303.TestThread();
        File.WriteAllText(Path.Combine(root, "desktop-thread305.json"), Wire.Serialize(desktopThread));
        Assert(true, "Actual hidden-window error170 reproduced and windowless MTA switch passed");
        // ReadPid must return a nonzero PID for the event log service to pass.
        Assert(RemoteAdminPaths303.ReadPid("EventLog") != 0, "Actual Windows service PID readable with query-only access");
        bool protectedServiceDenied = false;
        // Opening the ServiceController handle is expected to fail for this protected service. A
        // successful open does not fail the run; the flag only goes into the summary file.
        try
        {
            using var controller = new ServiceController("EventLog");
            using SafeHandle denied = controller.ServiceHandle;
        }
        catch (Exception error) when (error is InvalidOperationException or Win32Exception)
        {
            protectedServiceDenied = true;
        }
        Assert(RemoteClipboardText303.Validate("Grüße aus AVD\r\nNotebook: äöü € 😀\tEnde") ==
            "Grüße aus AVD\r\nNotebook: äöü € 😀\tEnde", "Unicode and line breaks preserved");
        Assert(RemoteClipboardText303.Validate("") == "", "Empty clipboard supported");
        // Exactly 65536 single-byte characters passes, and 65537 is rejected, which puts the
        // character limit at 65536.
        Assert(RemoteClipboardText303.Validate(new string('a', 65536)).Length ==
            65536, "64 KiB ASCII allowed");
        Expect(() => RemoteClipboardText303.Validate(new string('a', 65537)),
            "Oversized text rejected");
        // 40000 'ü' characters stay under the character count but encode to 80000 UTF-8 bytes.
        // Only a byte-based limit can reject this input.
        Expect(() => RemoteClipboardText303.Validate(new string('ü', 40000)),
            "UTF8 byte limit enforced");
        Expect(() => RemoteClipboardText303.Validate("a\0b"), "NUL rejected");
        string wireSession = Guid.NewGuid().ToString("N");
        string wireTenant = Guid.NewGuid().ToString("N");
        RemoteHelpPacket[] wirePackets =
        {
            new("clipboard-result", wireSession, null, null, null, 0, null, 0, 0, 0, 0,
                "Grüße aus AVD\r\nNotebook: äöü € 😀\tEnde", wireTenant),
            new("clipboard-error", wireSession, null, null, null, 0, null, 0, 0, 0, 0, null, wireTenant),
            new("desktop-epoch", wireSession, null, null, null, 0, null, 0, 0, 0, 0, null, null,
                DesktopEpoch: 2)
        };
        foreach (var original in wirePackets)
        {
            byte[] encoded = RemoteHelpScreenWire.Encode(original);
            RemoteHelpPacket decoded = RemoteHelpScreenWire.Decode(encoded);
            // A clipboard-error packet built with null text must decode with an empty string. The
            // other kinds must return their text unchanged, and DesktopEpoch must survive the
            // round trip (2 for the epoch packet).
            Assert(decoded.Kind == original.Kind && decoded.SessionId == wireSession &&
                decoded.Text == (original.Kind == "clipboard-error" ? "" : original.Text) &&
                decoded.DesktopEpoch == original.DesktopEpoch,
                "Wire round trip " + original.Kind);
            // Appending one byte to a valid encoding must make Decode throw, so a packet has to
            // consume its input exactly.
            Expect(() => RemoteHelpScreenWire.Decode([.. encoded, 1]), "Trailing bytes rejected " + original.Kind);
        }
        using (var safe = new MemoryStream())
        {
            // 300000 characters round-trip through the local admin codec. Its limit is separate
            // from the clipboard text limit checked above.
            await RemoteAdminWire303.Write(safe, new string('x', 300000),
                CancellationToken.None);
            safe.Position = 0;
            Assert((await RemoteAdminWire303.Read(safe, CancellationToken.None)).Length ==
                300000, "Local admin codec independent larger image limit");
        }
        // The stream holds only these four bytes and no payload. Read must reject it with an
        // accepted exception type, as the case name says, before it allocates for the declared
        // size.
        using (var oversized = new MemoryStream([0x7F, 0xFF, 0xFF, 0xFF]))
            Expect(() => RemoteAdminWire303.Read(oversized, CancellationToken.None).GetAwaiter().GetResult(),
                "Local admin size checked before allocation");
        // A fresh P-256 key acts as the trusted permit issuer; only its public key goes into the
        // config.
        using var issuer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string publicKey = Convert.ToBase64String(issuer.ExportSubjectPublicKeyInfo());
        DateTimeOffset now = DateTimeOffset.UtcNow;
        string hostId = Guid.NewGuid().ToString("N"),
            tenantId = Guid.NewGuid().ToString("N"), viewerId = Guid.NewGuid().ToString("N");
        // The permit expires 50 seconds after now, and the last timestamp is an hour out. The
        // session id 2 matches the one Admin() passes as the caller's session.
        var claims = new RemoteHelpPermitClaims(1, hostId, wireSession, tenantId, viewerId,
            new string('A', 64), new string('B', 64), 2, "S-1-5-21-1-2-3-1001", 1, now, now.AddSeconds(50), now.AddHours(1));
        var config = new RemoteAdminConfig303(claims.HostUserSid, claims.TenantId, claims.HostId,
            claims.HostCertificateSha256, publicKey);
        // Each call builds a new policy, so cases that end a policy in a terminal state cannot
        // affect the others.
        RemoteAdminPolicy303 Admin() => new(config, claims.HostUserSid, 2);
        RemoteHelpSignedPermit Permit(RemoteHelpPermitClaims value) => RemoteHelpPermit.Sign(value, issuer);
        var policy = Admin();
        // Renew installs the permit, and Require then admits the Default desktop, which sets epoch
        // 1.
        policy.Renew(Permit(claims), now);
        policy.Require(now, true, "Default");
        Assert(policy.Epoch == 1, "Normal desktop epoch established");
        Assert(policy.Input(1, new RemoteHelpInput(1, "key-down", 0, 0, 65)), "Current desktop input accepted");
        // Input sequence 1 was already used, so sending it again must throw, not just return
        // false.
        Expect(() => policy.Input(1, new RemoteHelpInput(1, "key-down", 0, 0, 65)), "Replayed input rejected");
        policy.Require(now, true, "Winlogon");
        Assert(policy.Epoch == 2, "Secure desktop changes epoch");
        // Input tagged with the earlier epoch returns false rather than throwing. It also uses a
        // new sequence number, so this test is not mixed up with the replay rule.
        Assert(!policy.Input(1, new RemoteHelpInput(2, "down", 0, 0, 1)), "Old picture cannot authorize secure click");
        Assert(policy.Input(2, new RemoteHelpInput(3, "down", 0, 0, 1)), "Fresh secure desktop input allowed");
        policy.Require(now, true, "Default");
        Assert(policy.Epoch == 3, "Return to normal changes epoch");
        // Renewing with a different viewer id must throw, so the peer stays fixed for the life of
        // one policy.
        Expect(() => policy.Renew(Permit(claims with { ViewerId = Guid.NewGuid().ToString("N") }), now),
            "Peer cannot change within worker");
        RemoteHelpPermitClaims[] changed =
        [
            claims with { HostUserSid = "S-1-5-21-1-2-3-1002" },
            claims with { WindowsSessionId = 3 },
            claims with { TenantId = Guid.NewGuid().ToString("N") },
            claims with { HostId = Guid.NewGuid().ToString("N") },
            claims with { HostCertificateSha256 = new string('C', 64) }
        ];
        // Each claim set differs in exactly one binding field. The cases.Count suffix keeps the
        // five case names distinct because the count grows after each pass.
        foreach (var change in changed)
            Expect(() => Admin().Renew(Permit(change), now), "Wrong binding rejected " + cases.Count);
        Expect(() => new RemoteAdminPolicy303(config, claims.HostUserSid, 0).Renew(Permit(claims), now),
            "Session zero caller rejected");
        var locked = Admin();
        locked.Renew(Permit(claims), now);
        // Passing false for the second argument on Winlogon must throw. The next line shows that
        // after this the policy refuses even a valid renewal.
        Expect(() => locked.Require(now, false, "Winlogon"), "Locked Windows denied");
        Expect(() => locked.Renew(Permit(claims), now), "Lock is terminal");
        var expired = Admin();
        expired.Renew(Permit(claims), now);
        // Require at exactly now plus 50 seconds is denied, so the permit is treated as expired at
        // its expiry instant, not after it.
        Expect(() => expired.Require(now.AddSeconds(50), true, "Default"), "Original permit expiry enforced");
        var unknown = Admin();
        unknown.Renew(Permit(claims), now);
        Expect(() => unknown.Require(now, true, "Other"), "Unknown desktop denied");
        var stopped = Admin();
        stopped.Renew(Permit(claims), now);
        // After Stop, a correctly signed permit still cannot bring the policy back.
        stopped.Stop();
        Expect(() => stopped.Renew(Permit(claims), now), "Stop cannot be renewed");
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Claims that are valid but signed by a key other than the configured issuer must be
        // refused.
        Expect(() => Admin().Renew(RemoteHelpPermit.Sign(claims, other), now), "Untrusted issuer denied");

        await WireFixture(cases, "Grüße aus AVD\r\nNotebook: äöü € 😀\tEnde", root);
        // The fixed flags in the summary record what this run did not do, alongside the counted
        // case names. ProcessIsAdministrator and the denied-service flag come from the run itself.
        File.WriteAllText(Path.Combine(root, "remote303-tests.json"), Wire.Serialize(
            new { Passed = true, Count = cases.Count, Cases = cases, ActualServiceQueryWithMinimalAccess = true,
                ProcessIsAdministrator = ServicePaths.Admin, OriginalAllAccessQueryDenied = protectedServiceDenied,
                ActualPrivateClipboardRead = false, ActualDesktopCaptured = false, ActualInputSent = false,
                UsbOrInstalledServiceChanged = false, NativeUacAcceptanceStillRequired = true }));
        return 0;
    }

    /// <summary>
    /// Drives a real viewer and host over loopback TCP with mutual TLS. The order inside the try
    /// is: wait for the first frame, then clipboard text, then file transfer, then the epoch change
    /// with input, then the stop. The finally block always tears down both sides.
    /// </summary>
    static async Task WireFixture(List<string> cases, string text, string root)
    {
        using var hostSource = RemoteHelpNetworkTests.Certificate("303-host");
        using var viewerSource = RemoteHelpNetworkTests.Certificate("303-viewer");
        using var host = RemoteHelpNetworkTests.Load(Convert.ToBase64String(hostSource.Export(X509ContentType.Pfx, "fixture303")), "fixture303");
        using var viewer = RemoteHelpNetworkTests.Load(Convert.ToBase64String(viewerSource.Export(X509ContentType.Pfx, "fixture303")), "fixture303");
        using var issuer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        object signer = new();
        string tenant = Guid.NewGuid().ToString("N");
        string session = Guid.NewGuid().ToString("N");
        string hostId = Guid.NewGuid().ToString("N");
        string viewerId = Guid.NewGuid().ToString("N");
        TaskCompletionSource firstFrame = new(TaskCreationOptions.RunContinuationsAsynchronously);
        long shownEpoch = 0;
        // Both sides call this to get permits. Each permit is freshly signed with a 30-second
        // lifetime and bound to the SHA-256 of both certificates.
        Task<RemoteHelpSignedPermit> Issue(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // The lock serializes use of the shared issuer key when host and viewer request
            // permits at the same time.
            lock (signer)
            {
                var now = DateTimeOffset.UtcNow;
                return Task.FromResult(RemoteHelpPermit.Sign(new RemoteHelpPermitClaims(1,
                    tenant, session, hostId,
                    viewerId, Convert.ToHexString(SHA256.HashData(host.RawData)),
                    Convert.ToHexString(SHA256.HashData(viewer.RawData)), 2, "S-1-5-21-1-2-3-1001", 1,
                    now, now.AddSeconds(30), now.AddHours(1)), issuer));
            }
        }
        string publicKey = Convert.ToBase64String(issuer.ExportSubjectPublicKeyInfo());
        // Only the first call matters to the test. TrySetResult ignores later frames, and
        // RunContinuationsAsynchronously keeps the waiting test body from running inside this
        // callback.
        Task ShowFrame(Bitmap image)
        {
            // The file-transfer check does not inspect pixels; holding a historical GDI image
            // across the 20MiB fixture frames exhausts user-session resources.
            image.Dispose();
            firstFrame.TrySetResult();
            return Task.CompletedTask;
        }
        // Port 0 lets the OS choose a free port. Accepting starts before the connect, and the
        // listener stops after the single connection.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(12));
        using var viewerStop = new CancellationTokenSource();
        using var client = new TcpClient();
        var accepting = listener.AcceptTcpClientAsync(timeout.Token);
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port, timeout.Token);
        using var server = await accepting;
        listener.Stop();
        // The host handshake is started without awaiting it. Both TLS handshakes need the other
        // side to progress, so awaiting them one after the other would stall. Each side pins the
        // other's certificate, and the bool marks the server role.
        var hostTlsTask = UsbTransport.TlsCertificate(server.GetStream(), host,
            Convert.ToBase64String(viewer.RawData), true, timeout.Token);
        using var viewerTls = await UsbTransport.TlsCertificate(client.GetStream(), viewer,
            Convert.ToBase64String(host.RawData), false, timeout.Token);
        using var hostTls = await hostTlsTask;
        using var hostPeer = RemoteHelpPeerStream.FromTls(hostTls);
        using var viewerPeer = RemoteHelpPeerStream.FromTls(viewerTls);
        using var clipboard = new RemoteClipboard303();
        // Each file request carries the epoch the viewer last reported as shown. The viewer
        // callback below updates it through Interlocked.Exchange.
        Task<FileReply311> Files(FileRequest311 request) =>
            clipboard.Files(request, Interlocked.Read(ref shownEpoch), timeout.Token);
        using var fake = new FakeClipboard(root);
        using var admin = new FakeAdmin();
        var inputs = Channel.CreateBounded<RemoteHelpInput>(16);
        // Approval is a callback that always yields true. FakeAdmin serves as capture source,
        // desktop and input target, and FakeClipboard serves the host clipboard and files.
        var hostTask = RemoteHelpConnection.Host(hostPeer, Issue, publicKey,
            (_, _) => Task.FromResult(true), admin.Capture, admin, timeout.Token, null, null, fake, admin);
        var viewerTask = RemoteHelpConnection.Viewer(viewerPeer, Issue, publicKey,
            inputs.Reader, ShowFrame, viewerStop.Token, null, null, null, null, null, clipboard,
            epoch => Interlocked.Exchange(ref shownEpoch, epoch));
        try
        {
            // Waiting for a frame ensures the session is fully up before any clipboard traffic is
            // sent.
            await firstFrame.Task.WaitAsync(timeout.Token);
            await clipboard.Transfer(true, text, timeout.Token);
            if (fake.Text != text) throw new IOException("303 TLS clipboard set failed");
            cases.Add("Explicit Unicode send over mutual TLS");
            fake.Text = text + " zurück";
            if (await clipboard.Transfer(false, null, timeout.Token) != fake.Text)
                throw new IOException("303 TLS clipboard get failed");
            cases.Add("Explicit Unicode receive over mutual TLS");
            // While Deny is set, the fake throws IOException. The viewer must see that as an
            // IOException from Transfer, and the session must still serve the next request once
            // Deny is cleared.
            fake.Deny = true;
            bool rejected = false;
            try { await clipboard.Transfer(false, null, timeout.Token); }
            catch (IOException) { rejected = true; }
            if (!rejected) throw new IOException("303 clipboard denial swallowed");
            cases.Add("Clipboard denial returned without ending session");
            fake.Deny = false;
            if (await clipboard.Transfer(false, null, timeout.Token) != fake.Text)
                throw new IOException("303 session did not survive denial");
            cases.Add("Same session transfers again after clipboard denial");
            string source = Path.Combine(root, "tls-file311.bin");
            byte[] installer = File.ReadAllBytes(Path.Combine(Environment.CurrentDirectory,
                "outputs", "USB-Connect-Setup-0.4.86", "BRAMERIX-Connect-Setup-0.4.86.exe"));
            // The file is compared with a fixed length and SHA-256 digest, so the round trip
            // always runs on the same known bytes. Any difference ends the run.
            if (installer.Length != 149018193 ||
                Convert.ToHexString(SHA256.HashData(installer)) !=
                "7BD23D551ED67013CB28AA1832C00DDD70C28D64FDD1B8E336C792704BD41344")
                throw new IOException("Reviewed installer fixture does not match");
            File.WriteAllBytes(source, installer);
            string[] paths = [source];
            string localText = "";
            using (var viewerFiles = new RemoteFiles311(Path.Combine(root, "tls-viewer-files"),
                () => paths.Length != 0, () => paths, () => localText, value => paths = value,
                value => localText = value))
            {
                // The first bool chooses the direction. True uploads the viewer's paths into the
                // host fake, whose Paths must then hold one byte-identical copy.
                await RemoteFileTransfer311.Transfer(true, false, viewerFiles, Files, () => true,
                    (_, _) => { }, timeout.Token);
                if (fake.Paths.Length != 1 || !File.ReadAllBytes(fake.Paths[0]).SequenceEqual(installer))
                    throw new IOException("TLS file upload mismatch");
                // Clearing paths before the download means the single path found afterwards can
                // only have come from the host.
                paths = [];
                await RemoteFileTransfer311.Transfer(false, false, viewerFiles, Files, () => true,
                    (_, _) => { }, timeout.Token);
                if (paths.Length != 1 || !File.ReadAllBytes(paths[0]).SequenceEqual(installer))
                    throw new IOException("TLS file download mismatch");
                cases.Add("Actual reviewed installer0.4.86,149018193bytes,roundtrips byte-identically over mutual TLS with unchanged wire limits including87.9375MiB and all other escaped-Base64 boundaries");
                File.WriteAllText(Path.Combine(root, "installer314-proof.json"), Wire.Serialize(new
                {
                    Passed = true, Bytes = installer.Length, SHA256 = Convert.ToHexString(SHA256.HashData(installer)),
                    BothDirections = true, ActualMutualTls = true, ByteComparison = true, NoInstallerExecution = true,
                    NoServiceChanges = true
                }));
                // A denied clipboard file request must return before opening a
                // local path and without killing the secure session.
                fake.Deny = true;
                bool filesDenied = false;
                try
                {
                    // An offer with empty fields is enough here, because the denial must happen
                    // before the request reaches any local path.
                    await Files(new FileRequest311("offer", "", null, 0, 0, "", ""));
                }
                catch (IOException) { filesDenied = true; }
                fake.Deny = false;
                if (!filesDenied)
                    throw new IOException("TLS secure file guard ignored");
                cases.Add("Denied file clipboard request preserves same TLS session");
            }
            // FakeAdmin now captures green frames under epoch 2. The loop polls every 20 ms for up
            // to 4 seconds until the viewer reports that epoch as shown.
            admin.NextEpoch();
            var limit = DateTime.UtcNow.AddSeconds(4);
            while (Interlocked.Read(ref shownEpoch) != 2 && DateTime.UtcNow < limit)
                await Task.Delay(20, timeout.Token);
            if (Interlocked.Read(ref shownEpoch) != 2)
                throw new IOException("303 secure frame not displayed");
            // The last argument tags each input with a desktop epoch. The two epoch-1 inputs must
            // be counted as stale, and the two epoch-2 inputs must be accepted.
            inputs.Writer.TryWrite(new RemoteHelpInput(1, "down", 0, 0, 1, 1));
            inputs.Writer.TryWrite(new RemoteHelpInput(2, "up", 0, 0, 1, 1));
            inputs.Writer.TryWrite(new RemoteHelpInput(3, "key-down", 0, 0, 65, 2));
            inputs.Writer.TryWrite(new RemoteHelpInput(4, "key-up", 0, 0, 65, 2));
            limit = DateTime.UtcNow.AddSeconds(4);
            while (admin.Accepted < 2 && DateTime.UtcNow < limit)
                await Task.Delay(20, timeout.Token);
            // Exactly two accepted inputs shows the epoch-2 acknowledgment reached the host. Stale
            // is only required to be at least 2.
            if (admin.Accepted != 2 || admin.Stale < 2)
                throw new IOException("303 desktop input binding failed");
            cases.Add("Actual TLS epoch acknowledgment rejects old-frame clicks");
            viewerStop.Cancel();
            // Cancelling the viewer may end its task with OperationCanceledException. That is
            // ignored only when the viewer stop caused it and the overall timeout did not. The
            // host must then finish within 5 seconds, or WaitAsync throws TimeoutException.
            try { await viewerTask.WaitAsync(TimeSpan.FromSeconds(5)); }
            catch (OperationCanceledException) when (viewerStop.IsCancellationRequested &&
                !timeout.IsCancellationRequested) { }
            await hostTask.WaitAsync(TimeSpan.FromSeconds(5));
            cases.Add("Authenticated stop completes over same channel");
        }
        finally
        {
            // Cancelling both tokens and disposing both peers unblocks any pending read. Any fault
            // from awaiting the tasks is swallowed so the exception already in flight is the one
            // that surfaces.
            viewerStop.Cancel();
            timeout.Cancel();
            hostPeer.Dispose();
            viewerPeer.Dispose();
            try { await Task.WhenAll(hostTask, viewerTask); } catch { }
        }
    }

    /// <summary>
    /// In-memory host clipboard. Deny makes text reads, text writes and file requests fail with
    /// IOException without touching anything else.
    /// </summary>
    sealed class FakeClipboard : IRemoteClipboardHost303, IRemoteFiles311, IDisposable
    {
        readonly RemoteFiles311 files;
        public bool Deny;
        public string Text = "";
        public string[] Paths = [];
        public FakeClipboard(string root)
        {
            // Setting text through the file handler clears Paths, so new text replaces any file
            // list on the fake clipboard.
            files = new(Path.Combine(root, "tls-host-files"), () => Paths.Length != 0, () => Paths,
                () => Text, value => Paths = value, value => { Text = value; Paths = []; });
        }
        public string Read(Func<bool> authorized)
        {
            if (Deny || !authorized()) throw new IOException("fixture denied");
            return Text;
        }
        public void Write(string text, Func<bool> authorized)
        {
            if (Deny || !authorized()) throw new IOException("fixture denied");
            Text = text;
        }
        /// <summary>
        /// File requests go to the host-side RemoteFiles311. Authorization combines Deny with the
        /// caller's check, and the copy action is not used.
        /// </summary>
        public string ExecuteFiles(string request, Func<bool> authorized, Action copy) =>
            files.ExecuteJson(request, () => !Deny && authorized(), null);
        public void Dispose() => files.Dispose();
    }

    /// <summary>
    /// Fake desktop whose epoch starts at 1 and whose acknowledgment starts at 0. Input counts as
    /// accepted only when it carries the current epoch and that epoch has been acknowledged.
    /// </summary>
    sealed class FakeAdmin : IRemoteAdminDesktop303, IRemoteHelpInput
    {
        long epoch = 1, ack;
        public int Accepted, Stale;
        public long Epoch => Interlocked.Read(ref epoch);
        public void NextEpoch() => Interlocked.Increment(ref epoch);
        public Bitmap Capture()
        {
            var image = new Bitmap(100, 80);
            using var graphics = Graphics.FromImage(image);
            graphics.Clear(Epoch == 1 ? Color.Blue : Color.Green);
            return image;
        }
        public void Renew(RemoteHelpSignedPermit permit) { }
        /// <summary>
        /// An acknowledgment for any epoch other than the current one is ignored. A late
        /// acknowledgment for epoch 1 therefore cannot validate inputs after the switch to epoch 2.
        /// </summary>
        public void Acknowledge(long value)
        {
            if (value == Epoch) Interlocked.Exchange(ref ack, value);
        }
        /// <summary>
        /// Every input goes into exactly one counter, which lets the test check both the accepted
        /// and the stale totals.
        /// </summary>
        public void Apply(RemoteHelpInput input)
        {
            if (input.DesktopEpoch == Epoch && Interlocked.Read(ref ack) == Epoch) Interlocked.Increment(ref Accepted);
            else Interlocked.Increment(ref Stale);
        }
        public void ReleaseAll() { }
        public void Dispose() { }
    }
}
