using System.Buffers.Binary;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Threading.Channels;

namespace CybeRen.Pilot;

/// <summary>
/// One remote-help session over an authenticated peer stream. Every message is a 4-byte big-endian
/// length and a body: control packets are RemoteHelpPacket JSON (Frames), screen, pulse, pause,
/// acknowledgment, stop, clipboard reply and desktop-epoch packets use RemoteHelpScreenWire. Both
/// sides bind their signed permit to the certificates of the stream, exchange and refresh permits,
/// and end together when a permit lapses, the link goes silent for 15 s or either side stops.
/// </summary>
public static class RemoteHelpConnection
{
    const int Silence = 15000, PulseEvery = 2000;
    static readonly string[] ScreenKinds = { "screen-v5", "screen-pulse", "screen-paused", "screen-current", "screen-stopped", "clipboard-result", "clipboard-error", "desktop-epoch" };

    sealed class Link(RemoteHelpPeerStream stream)
    {
        readonly SemaphoreSlim writing = new(1, 1);
        long lastReceived = Environment.TickCount64;
        public bool Silent => Environment.TickCount64 - Interlocked.Read(ref lastReceived) >= Silence;
        public async Task Send(RemoteHelpPacket packet, CancellationToken ct)
        {
            if (Array.IndexOf(ScreenKinds, packet.Kind) >= 0) await SendBody(RemoteHelpScreenWire.Encode(packet), ct);
            else { await writing.WaitAsync(ct); try { await Frames.Write(stream, Wire.Serialize(packet), ct); } finally { writing.Release(); } }
        }
        public async Task SendBody(byte[] body, CancellationToken ct)
        {
            await writing.WaitAsync(ct);
            try { await RemoteHelpScreenWire.WriteBody(stream, body, ct); } finally { writing.Release(); }
        }
        async Task Fill(byte[] buffer, CancellationToken ct)
        {
            // WaitAsync lets cancellation end a read that the stream itself does not cancel.
            for (int done = 0; done < buffer.Length; )
            {
                int read = await stream.ReadAsync(buffer, done, buffer.Length - done, ct).WaitAsync(ct);
                if (read == 0) throw new EndOfStreamException("Verbindung zur Gegenstelle unterbrochen.");
                done += read;
            }
        }
        public async Task<RemoteHelpPacket> Receive(CancellationToken ct)
        {
            var size = new byte[4]; await Fill(size, ct);
            var length = BinaryPrimitives.ReadInt32BigEndian(size);
            if (length is < 2 or > 250000) throw new IOException("Bildschirmnachricht ungültig.");
            var body = new byte[length]; await Fill(body, ct);
            Interlocked.Exchange(ref lastReceived, Environment.TickCount64);
            if (body[0] != (byte)'{') return RemoteHelpScreenWire.Decode(body);
            if (length > 200000) throw new IOException("Nachricht zu groß.");
            try { return Wire.Parse<RemoteHelpPacket>(Encoding.UTF8.GetString(body)); }
            catch (Exception error) when (error is System.Text.Json.JsonException or InvalidDataException) { throw new IOException("Bildschirmnachricht ungültig.", error); }
        }
    }

    sealed class Permits(RemoteHelpPermitClaims own, RemoteHelpPermitClaims peer)
    {
        readonly object gate = new();
        DateTimeOffset ownUntil = own.ExpiresAt, peerUntil = peer.ExpiresAt;
        public DateTimeOffset Until() { lock (gate) return ownUntil < peerUntil ? ownUntil : peerUntil; }
        public void Renewed(DateTimeOffset value) { lock (gate) ownUntil = value; }
        public void PeerRenewed(DateTimeOffset value) { lock (gate) peerUntil = value; }
    }

    static async Task<(RemoteHelpPermitClaims Claims, RemoteHelpSignedPermit Signed)> OwnPermit(Func<CancellationToken, Task<RemoteHelpSignedPermit>> permit, string issuer, RemoteHelpPeerStream stream, bool host, CancellationToken ct, RemoteHelpPermitClaims? expected = null)
    {
        var signed = await permit(ct);
        var claims = RemoteHelpPermit.Verify(signed, issuer, DateTimeOffset.UtcNow);
        var (own, other) = host ? (claims.HostCertificateSha256, claims.ViewerCertificateSha256) : (claims.ViewerCertificateSha256, claims.HostCertificateSha256);
        if (!own.Equals(stream.LocalHash, StringComparison.OrdinalIgnoreCase) || !other.Equals(stream.RemoteHash, StringComparison.OrdinalIgnoreCase) )
            throw new IOException("Fernzugriff-Gegenstelle passt nicht zur Freigabe.");
        if (expected is not null) Same(claims, expected);
        return (claims, signed);
    }
    static RemoteHelpPermitClaims PeerPermit(RemoteHelpSignedPermit? signed, string issuer, RemoteHelpPermitClaims own)
    {
        if (signed is null) throw new IOException("Fernzugriff-Freigabe fehlt.");
        var claims = RemoteHelpPermit.Verify(signed, issuer, DateTimeOffset.UtcNow);
        Same(claims, own);
        return claims;
    }
    static void Same(RemoteHelpPermitClaims a, RemoteHelpPermitClaims b)
    {
        if (a.TenantId != b.TenantId || a.SessionId != b.SessionId || a.HostId != b.HostId || a.ViewerId != b.ViewerId
            || a.HostCertificateSha256 != b.HostCertificateSha256 || a.ViewerCertificateSha256 != b.ViewerCertificateSha256)
            throw new IOException("Freigabe inzwischen geändert.");
    }
    static async Task Phase(Func<Task> loop, RemoteHelpPhase266 phase)
    {
        try { await loop(); }
        catch (Exception error) when (error is not OperationCanceledException) { RemoteHelpFailurePhase266.Mark(error, phase); throw; }
    }
    /// <summary>
    /// The first loop to finish decides the outcome: a normal return is a graceful stop, an
    /// exception ends the session with that exception. The others are cancelled and awaited briefly.
    /// </summary>
    static async Task Together(CancellationTokenSource end, params Task[] loops)
    {
        var first = await Task.WhenAny(loops);
        end.Cancel();
        try { await Task.WhenAll(loops).WaitAsync(TimeSpan.FromSeconds(5)); } catch { }
        await first;
    }
    static async Task Idle(CancellationToken ct) => await Task.Delay(Timeout.Infinite, ct);

    public static async Task Host(RemoteHelpPeerStream stream, Func<CancellationToken, Task<RemoteHelpSignedPermit>> permit, string issuerPublicKey,
        Func<RemoteHelpPermitClaims, CancellationToken, Task<bool>> authorize, Func<Bitmap> capture, IRemoteHelpInput input, CancellationToken ct,
        Action<Action>? registerStop = null, RemoteHelpPerformance? metrics = null, IRemoteClipboardHost303? clipboard = null, IRemoteAdminDesktop303? admin = null)
    {
        var link = new Link(stream);
        RemoteHelpPermitClaims own; RemoteHelpSignedPermit signed; RemoteHelpPacket hello;
        try
        {
            (own, signed) = await OwnPermit(permit, issuerPublicKey, stream, true, ct);
            using var first = CancellationTokenSource.CreateLinkedTokenSource(ct); first.CancelAfter(TimeSpan.FromSeconds(20));
            hello = await link.Receive(first.Token);
        }
        catch (Exception error) when (error is not OperationCanceledException) { throw RemoteHelpFailurePhase266.Mark(error, RemoteHelpPhase266.HostPermissions); }
        var id = own.SessionId;
        if (hello.Kind != "hello" || hello.SessionId != id) throw new IOException("Unbekannte Fernzugriff-Nachricht.");
        var permits = new Permits(own, PeerPermit(hello.Permit, issuerPublicKey, own));
        var rate = RemoteHelpImageBudget.Negotiate(hello.MaxImageBytesPerSecond);
        var maximum = RemoteHelpResolution.Negotiate(hello.MaxScreenWidth, hello.MaxScreenHeight);
        metrics?.SetImageRate(rate);
        if (!await authorize(own, ct)) { await link.Send(new RemoteHelpPacket("screen-stopped", id), ct); throw new IOException("Fernzugriff am Zielrechner abgelehnt."); }
        var files = clipboard as IRemoteFiles311;
        await link.Send(new RemoteHelpPacket("hello", id, Permit: signed, MaxImageBytesPerSecond: rate, ClipboardText: clipboard is not null && hello.ClipboardText,
            AdminEpoch: admin is not null, ClipboardFiles: files is not null && hello.ClipboardFiles), ct);
        using var session = new RemoteHelpSession(new RemoteHelpPeer(own.TenantId, own.HostId, own.ViewerId), () => new RemoteHelpLicense(own.TenantId, true, true, permits.Until()), input, sessionId: id);
        session.GrantLocally(true);
        using var end = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using var wake = new SemaphoreSlim(0);
        var stopped = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        registerStop?.Invoke(() => stopped.TrySetResult(true));
        bool viewing = false, paused = false, dragging = false; long revision = 0, lastUp = 0; var state = new object();
        bool Authorized() { lock (state) return viewing && !paused && session.Active; }

        async Task Clipboard(RemoteHelpPacket request)
        {
            try
            {
                if (clipboard is null || !Guid.TryParseExact(request.RequestId, "N", out _)) throw new IOException("Zwischenablage nicht vereinbart.");
                var text = request.Kind switch
                {
                    "clipboard-get" => clipboard.Read(Authorized),
                    "clipboard-set" => Set(request.Text),
                    _ => files is null ? throw new IOException("Dateikopieren nicht vereinbart.")
                        : admin is not null && request.DesktopEpoch != admin.Epoch ? throw new IOException("Kopieren benötigt ein aktuelles Bild.")
                        : files.ExecuteFiles(request.Text ?? "", Authorized, Copy)
                };
                await link.Send(new RemoteHelpPacket("clipboard-result", id, RequestId: request.RequestId, Text: text), end.Token);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or TimeoutException or System.Runtime.InteropServices.ExternalException)
            {
                if (Guid.TryParseExact(request.RequestId, "N", out _)) await link.Send(new RemoteHelpPacket("clipboard-error", id, RequestId: request.RequestId), end.Token);
            }
            string Set(string? text) { clipboard!.Write(RemoteClipboardText303.Validate(text!), Authorized); return ""; }
            // Ctrl+C on the shared desktop, for a copy the viewer asked for.
            void Copy() { foreach (var (kind, code) in new[] { ("key-down", 0x11), ("key-down", 0x43), ("key-up", 0x43), ("key-up", 0x11) }) input.Apply(new RemoteHelpInput(1, kind, 0, 0, code, admin?.Epoch ?? 0)); }
        }
        async Task Receive()
        {
            while (true)
            {
                var packet = await link.Receive(end.Token);
                if (packet.SessionId != id) throw new IOException("Fremde Sitzung.");
                switch (packet.Kind)
                {
                    case "viewing":
                        lock (state) { viewing = packet.Viewing == true; revision = packet.ViewRevision; }
                        if (!session.Heartbeat(own.ViewerId, id)) throw new IOException("Fernzugriff-Lizenz oder Verbindung beendet.");
                        wake.Release(); break;
                    case "input":
                        if (packet.Input is null) throw new IOException("Fernsteuerung angehalten: Eingabe ungültig.");
                        lock (state) if (paused || !viewing) break;
                        if (!session.Receive(own.ViewerId, id, packet.Input))
                            throw new IOException(session.Active ? "Fernsteuerung angehalten: Eingabe ungültig." : "Fernzugriff-Lizenz oder Verbindung beendet.");
                        if (packet.Input.Kind == "down") dragging = true;
                        if (packet.Input.Kind == "up") { dragging = false; lastUp = Environment.TickCount64; }
                        break;
                    case "permit": permits.PeerRenewed(PeerPermit(packet.Permit, issuerPublicKey, own).ExpiresAt); break;
                    case "desktop-epoch": admin?.Acknowledge(packet.DesktopEpoch); break;
                    case "clipboard-get": case "clipboard-set": case "clipboard-files": await Clipboard(packet); break;
                    case "stop": session.Stop(); await link.Send(new RemoteHelpPacket("screen-stopped", id), end.Token); return;
                    default: throw new IOException("Unbekannte Fernzugriff-Nachricht.");
                }
            }
        }
        async Task Refresh() => await RemoteHelpPermissionRefresh.Run(async token =>
        {
            var (claims, next) = await OwnPermit(permit, issuerPublicKey, stream, true, token, own);
            permits.Renewed(claims.ExpiresAt); admin?.Renew(next);
            await link.Send(new RemoteHelpPacket("permit", id, Permit: next), token);
        }, permits.Until, end.Token);
        async Task Guard()
        {
            while (true)
            {
                await Task.Delay(250, end.Token);
                if (link.Silent) throw new IOException("Verbindung zur Gegenstelle unterbrochen.");
                if (!session.Active) throw new IOException("Fernzugriff-Lizenz oder Verbindung beendet.");
            }
        }
        async Task Images()
        {
            using var encoder = new RemoteHelpDragPreviewEncoder(true);
            var budget = new RemoteHelpImageBudget(Environment.TickCount64, rate);
            long sequence = 0, acknowledged = 0, epoch = 0, lastSent = Environment.TickCount64, lastCapture = 0;
            while (true)
            {
                bool wanted; long current;
                lock (state) { wanted = viewing; current = revision; }
                var now = Environment.TickCount64;
                if (!wanted || !RemoteHelpCapturePacing269.Due(now - lastCapture, dragging, now - lastUp < 500))
                {
                    if (Environment.TickCount64 - lastSent >= PulseEvery) { await link.Send(new RemoteHelpPacket("screen-pulse", id), end.Token); lastSent = Environment.TickCount64; }
                    await wake.WaitAsync(wanted ? RemoteHelpCapturePacing269.TickMilliseconds : 500, end.Token);
                    continue;
                }
                lastCapture = now;
                if (admin is not null && admin.Epoch != epoch)
                {
                    epoch = admin.Epoch; encoder.Reset();
                    await link.Send(new RemoteHelpPacket("desktop-epoch", id, DesktopEpoch: epoch), end.Token);
                }
                var started = Stopwatch.GetTimestamp();
                var image = await RemoteHelpCaptureWork270.Run(() => session.TryCapture(capture, out var frame) ? frame : null, async () =>
                {
                    // A capture that blocks pauses input until it returns; each pause notice goes out
                    // only with a freshly confirmed permit.
                    bool first; lock (state) { first = !paused; paused = true; }
                    if (first) { input.ReleaseAll(); acknowledged = 0; }
                    var (claims, next) = await OwnPermit(permit, issuerPublicKey, stream, true, end.Token, own);
                    permits.Renewed(claims.ExpiresAt); admin?.Renew(next);
                    await link.Send(new RemoteHelpPacket("permit", id, Permit: next), end.Token);
                    await link.Send(new RemoteHelpPacket("screen-paused", id), end.Token);
                    lastSent = Environment.TickCount64;
                }, frame => frame?.Dispose(), end.Token);
                if (image is null) throw new IOException("Fernzugriff-Lizenz oder Verbindung beendet.");
                lock (state) paused = false;
                metrics?.Record("capture", RemoteHelpPerformance.Elapsed(started));
                string? text; var restore = encoder.Checkpoint();
                using (var limited = RemoteHelpResolution.Limit(image, maximum))
                {
                    started = Stopwatch.GetTimestamp();
                    text = RemoteHelpResolution.Encode(encoder, id, sequence + 1, limited, Environment.TickCount64, null, ref maximum);
                }
                if (text is not null)
                {
                    var body = RemoteHelpScreenWire.Encode(new RemoteHelpPacket("screen-v5", id, Frame: text));
                    var waited = Stopwatch.GetTimestamp();
                    if (body.Length > RemoteHelpImageBudget.BurstBytes || !await budget.WaitWhileWanted(body.Length, () => { lock (state) return viewing; }, end.Token))
                    {
                        restore();
                        if (body.Length > RemoteHelpImageBudget.BurstBytes) throw new IOException("Bildnachricht überschreitet Datenrahmen.");
                        continue;
                    }
                    await link.SendBody(body, end.Token);
                    sequence++; lastSent = Environment.TickCount64;
                    if (metrics is not null)
                    {
                        var update = Wire.Parse<RemoteHelpScreenUpdate>(text);
                        metrics.RecordImage(sequence, encoder.LastReason, body.Length, Encoding.UTF8.GetByteCount(text), RemoteHelpPerformance.Elapsed(waited), update.Keyframe, update.Tiles.Length, update.Copies?.Length ?? 0, dragging, true);
                    }
                }
                else if (Environment.TickCount64 - lastSent >= PulseEvery) { await link.Send(new RemoteHelpPacket("screen-pulse", id), end.Token); lastSent = Environment.TickCount64; }
                // The view revision is confirmed once the screen as it was when the capture began
                // is with the viewer, either as an image or because nothing changed.
                bool confirm; lock (state) confirm = !paused && current > 0 && current != acknowledged && RemoteHelpImageBudget.CurrentView(viewing, current, revision);
                if (confirm) { await link.Send(new RemoteHelpPacket("screen-current", id, ViewRevision: current), end.Token); acknowledged = current; }
            }
        }
        async Task Stopped()
        {
            await stopped.Task.WaitAsync(end.Token);
            session.Stop();
            await link.Send(new RemoteHelpPacket("screen-stopped", id), end.Token);
        }
        try
        {
            await Together(end, Phase(Receive, RemoteHelpPhase266.HostReceive), Phase(Refresh, RemoteHelpPhase266.HostPermissions),
                Phase(Guard, RemoteHelpPhase266.HostGuard), Phase(Images, RemoteHelpPhase266.HostImages), Stopped());
        }
        finally { session.Stop(); }
    }

    public static async Task Viewer(RemoteHelpPeerStream stream, Func<CancellationToken, Task<RemoteHelpSignedPermit>> permit, string issuerPublicKey,
        ChannelReader<RemoteHelpInput> input, Func<Bitmap, Task> showImage, CancellationToken ct, Func<bool>? wantsFrames = null, Action<string>? status = null,
        RemoteHelpPerformance? metrics = null, RemoteHelpViewFreshness? freshness = null, Action<long>? screenCurrent = null, RemoteClipboard303? clipboard = null,
        Action<long>? desktopChanged = null)
    {
        var link = new Link(stream);
        RemoteHelpPermitClaims own; RemoteHelpSignedPermit signed; RemoteHelpPacket hello;
        try
        {
            (own, signed) = await OwnPermit(permit, issuerPublicKey, stream, false, ct);
            await link.Send(new RemoteHelpPacket("hello", own.SessionId, Permit: signed, MaxScreenWidth: RemoteHelpResolution.FullHd.Width, MaxScreenHeight: RemoteHelpResolution.FullHd.Height,
                MaxImageBytesPerSecond: RemoteHelpImageBudget.InteractiveBytesPerSecond, ClipboardText: clipboard is not null, ClipboardFiles: clipboard is not null), ct);
            hello = await link.Receive(ct);
        }
        catch (Exception error) when (error is not OperationCanceledException) { throw RemoteHelpFailurePhase266.Mark(error, RemoteHelpPhase266.ViewerPermissions); }
        var id = own.SessionId;
        if (hello.SessionId != id) throw new IOException("Fremde Bildschirmnachricht.");
        if (hello.Kind == "screen-stopped") throw new IOException("Zielrechner hat nicht freigegeben.");
        if (hello.Kind != "hello") throw new IOException("Unbekannte Fernzugriff-Nachricht.");
        var permits = new Permits(own, PeerPermit(hello.Permit, issuerPublicKey, own));
        metrics?.SetImageRate(RemoteHelpImageBudget.Negotiate(hello.MaxImageBytesPerSecond));
        clipboard?.SetEnabled(hello.ClipboardText, hello.ClipboardFiles);
        status?.Invoke("Verbunden · Fernsteuerung freigegeben");
        using var end = new CancellationTokenSource();
        using var decoder = new RemoteHelpDeltaDecoder();
        bool paused = false, stopping = false;

        async Task Images()
        {
            long pendingEpoch = 0;
            while (true)
            {
                var packet = await link.Receive(end.Token);
                if (packet.SessionId != id) throw new IOException("Fremde Bildschirmnachricht.");
                switch (packet.Kind)
                {
                    case "screen-v5":
                        var started = Stopwatch.GetTimestamp();
                        var image = decoder.Apply(packet.Frame!, id);
                        metrics?.Record("decode", RemoteHelpPerformance.Elapsed(started), Encoding.UTF8.GetByteCount(packet.Frame!));
                        Volatile.Write(ref paused, false);
                        started = Stopwatch.GetTimestamp();
                        await showImage(image);
                        metrics?.Record("display", RemoteHelpPerformance.Elapsed(started));
                        if (pendingEpoch != 0)
                        {
                            // The epoch is acknowledged only after its first frame was shown, so
                            // clicks aimed at an older desktop stay stale.
                            desktopChanged?.Invoke(pendingEpoch);
                            await link.Send(new RemoteHelpPacket("desktop-epoch", id, DesktopEpoch: pendingEpoch), end.Token);
                            pendingEpoch = 0;
                        }
                        break;
                    case "screen-pulse": Volatile.Write(ref paused, false); break;
                    case "screen-paused":
                        Volatile.Write(ref paused, true);
                        status?.Invoke("Bildschirmaufnahme pausiert · Eingaben ruhen bis zum nächsten Bild");
                        break;
                    case "screen-current":
                        Volatile.Write(ref paused, false);
                        if (freshness is null || freshness.IsCurrent(packet.ViewRevision)) screenCurrent?.Invoke(packet.ViewRevision);
                        break;
                    case "desktop-epoch": pendingEpoch = packet.DesktopEpoch; break;
                    case "permit": permits.PeerRenewed(PeerPermit(packet.Permit, issuerPublicKey, own).ExpiresAt); break;
                    case "clipboard-result": case "clipboard-error":
                        if (clipboard is null) throw new IOException("Zwischenablage nicht vereinbart.");
                        clipboard.Reply(packet); break;
                    case "screen-stopped":
                        if (Volatile.Read(ref stopping)) return;
                        throw new IOException("Fernzugriff-Freigabe beendet.");
                    default: throw new IOException("Unbekannte Fernzugriff-Nachricht.");
                }
            }
        }
        async Task Inputs()
        {
            long sequence = 0;
            while (await input.WaitToReadAsync(end.Token))
                while (input.TryRead(out var value))
                    if (!Volatile.Read(ref paused)) await link.Send(new RemoteHelpPacket("input", id, value with { Sequence = ++sequence }), end.Token);
            await Idle(end.Token);
        }
        async Task Heartbeats()
        {
            (bool Viewing, long Revision) last = (false, -1); long lastBeat = 0;
            while (true)
            {
                if (link.Silent) throw new IOException("Verbindung zur Gegenstelle unterbrochen.");
                var now = (Viewing: wantsFrames?.Invoke() ?? true, Revision: freshness?.Snapshot().Revision ?? 1);
                if (now != last || Environment.TickCount64 - lastBeat >= 1000)
                {
                    await link.Send(new RemoteHelpPacket("viewing", id, Viewing: now.Viewing, ViewRevision: now.Revision), end.Token);
                    last = now; lastBeat = Environment.TickCount64;
                }
                await Task.Delay(50, end.Token);
            }
        }
        async Task Requests()
        {
            if (clipboard is null) { await Idle(end.Token); return; }
            while (await clipboard.Requests.WaitToReadAsync(end.Token))
                while (clipboard.Requests.TryRead(out var request)) await link.Send(request with { SessionId = id }, end.Token);
            await Idle(end.Token);
        }
        async Task Refresh() => await RemoteHelpPermissionRefresh.Run(async token =>
        {
            var (claims, next) = await OwnPermit(permit, issuerPublicKey, stream, false, token, own);
            permits.Renewed(claims.ExpiresAt);
            await link.Send(new RemoteHelpPacket("permit", id, Permit: next), token);
        }, permits.Until, end.Token);
        // A stop by the caller asks the host to end and waits up to 3 s for its confirmation.
        using var stop = ct.Register(() =>
        {
            Volatile.Write(ref stopping, true);
            _ = Task.Run(async () => { try { await link.Send(new RemoteHelpPacket("stop", id), end.Token).WaitAsync(TimeSpan.FromSeconds(3)); } catch { } try { end.CancelAfter(3000); } catch (ObjectDisposedException) { } });
        });
        try
        {
            await Together(end, Phase(Images, RemoteHelpPhase266.ViewerImages), Phase(Inputs, RemoteHelpPhase266.ViewerInputs),
                Phase(Heartbeats, RemoteHelpPhase266.ViewerHeartbeats), Phase(Requests, RemoteHelpPhase266.ViewerInputs), Phase(Refresh, RemoteHelpPhase266.ViewerPermissions));
        }
        catch (Exception) when (ct.IsCancellationRequested) { }
        finally { clipboard?.SetEnabled(false); }
        ct.ThrowIfCancellationRequested();
    }
}
