/*
 * Keeps a remote-control session usable under three conditions: it was granted locally, the
 * license callback still reports an active, unexpired full-control license for the peer's tenant,
 * and a heartbeat arrived within the last 15 seconds. All state is read and changed under one
 * lock. Once ended, a session never becomes active again, and held input is released.
 */
namespace CybeRen.Pilot;

/// <summary>
/// The session before capture isolation: TryCapture holds the session lock while the capture
/// runs, so a heartbeat or Stop waits behind a blocked capture. Kept only so CaptureIsolationTests270
/// can reproduce that blocking.
/// </summary>
[Obsolete("Nur für den Regressionstest 270; RemoteHelpSession verwenden.")]
public sealed class LegacyRemoteHelpSession270 : IDisposable
{
    readonly object gate = new();
    readonly RemoteHelpPeer peer;
    readonly Func<RemoteHelpLicense> readLicense;
    readonly Func<DateTimeOffset> utc;
    readonly Func<long> monotonic;
    readonly IRemoteHelpInput input;
    long lastHeartbeat;
    bool active, ended;
    public string Id { get; } = Guid.NewGuid().ToString("N");
    public bool Active { get { lock (gate) return Usable(); } }
    public LegacyRemoteHelpSession270(RemoteHelpPeer peer, Func<RemoteHelpLicense> trustedLicense, IRemoteHelpInput input, Func<DateTimeOffset>? utc = null, Func<long>? monotonic = null)
    {
        // All three ids must be 32-digit hex GUIDs (format N), and host and viewer must differ.
        if (!Guid.TryParseExact(peer.TenantId, "N", out _) || !Guid.TryParseExact(peer.HostId, "N", out _) || !Guid.TryParseExact(peer.ViewerId, "N", out _) || peer.HostId == peer.ViewerId) throw new IOException("Ungültige Fernzugriff-Zuordnung.");
        this.peer = peer; readLicense = trustedLicense; this.input = input;
        this.utc = utc ?? (() => DateTimeOffset.UtcNow);
        // The default monotonic clock counts milliseconds, so the 15000 in Usable means 15
        // seconds. Both clocks can be injected.
        this.monotonic = monotonic ?? (() => Environment.TickCount64);
    }
    /// <summary>
    /// Any exception from the license callback counts as unlicensed.
    /// </summary>
    bool Licensed() { try { var l = readLicense(); return l.TenantId == peer.TenantId && l.Active && l.FullControl && l.ValidUntil > utc(); } catch { return false; } }
    bool Usable()
    {
        if (!active || ended) return false;
        // Usable ends the session itself when a check fails, so reading Active or sending a
        // heartbeat can end the session.
        if (!Licensed() || monotonic() - lastHeartbeat >= 15000) { End(); return false; }
        return true;
    }
    /// <summary>
    /// A grant is accepted only once. A second grant, or a grant after End, throws.
    /// </summary>
    public void GrantLocally(bool accepted) { lock (gate) { if (ended || active || !accepted || !Licensed()) throw new IOException("Fernsteuerung nicht freigegeben."); active = true; lastHeartbeat = monotonic(); } }
    public bool Heartbeat(string viewerId, string sessionId) { lock (gate) { if (!Usable() || viewerId != peer.ViewerId || sessionId != Id) return false; lastHeartbeat = monotonic(); return true; } }
    public bool TryCapture<T>(Func<T> capture, out T? frame)
    {
        lock (gate)
        {
            // frame is reset before the check, so a false result never carries a value.
            frame = default;
            if (!Usable()) return false;
            frame = capture();
            return true;
        }
    }
    /// <summary>
    /// Returns early once ended, so input.ReleaseAll runs at most once.
    /// </summary>
    void End() { if (ended) return; active = false; ended = true; input.ReleaseAll(); }
    public void Dispose() { lock (gate) End(); }
}
