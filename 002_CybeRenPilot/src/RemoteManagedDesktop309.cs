/*
 * Decides whether remote access may go on when the normal desktop is not available. Register keeps
 * a weak reference to the current client, and Unregister drops it only for that same client.
 * Available reads the client under the lock, then calls Decide outside it: the normal desktop
 * passes without asking the client, and otherwise only a fresh true from the client's confirmation
 * counts.
 */
using System;
using System.IO;

namespace CybeRen.Pilot;

/// <summary>
/// Der normale Desktop benötigt keinen Helfer; der sichere Desktop ist nur mit
/// einer frischen Bestätigung des aktiven verwalteten Helfers verfügbar.
/// </summary>
internal static partial class RemoteManagedDesktop309
{
    private static readonly object gate = new();
    /// <summary>
    /// Weak, so a registration does not keep the client alive. A collected client reads as none,
    /// which Decide treats as unconfirmed.
    /// </summary>
    private static WeakReference<RemoteAdminClient303>? active;

    internal static void Register(RemoteAdminClient303 client)
    {
        lock (gate) active = new WeakReference<RemoteAdminClient303>(client);
    }
    internal static void Unregister(RemoteAdminClient303 client)
    {
        // A late Unregister from an older client leaves a newer registration in place.
        lock (gate)
            if (active?.TryGetTarget(out var current) == true && ReferenceEquals(client, current))
                active = null;
    }
    internal static bool Available()
    {
        RemoteAdminClient303? client = null;
        lock (gate) active?.TryGetTarget(out client);
        return Decide(RemoteHelpDesktopGuard.Available(), client == null ? null : new Func<bool>(client.ConfirmManagedDesktop));
    }
    private static bool Decide(bool normalDesktop, Func<bool>? confirm)
    {
        if (normalDesktop) return true;
        // A missing client, a false result and any exception all mean not available.
        try { return confirm?.Invoke() == true; } catch { return false; }
    }
    internal static void Test()
    {
        var probes = 0;
        if (!Decide(true, () => { probes += 1; return false; }) || probes != 0)
            throw new IOException("Normaler Desktop benötigt keinen Helfer.");
        if (Decide(false, null) || Decide(false, () => false) ||
            Decide(false, () => throw new IOException()) ||
            Decide(false, () => throw new UnauthorizedAccessException()) ||
            Decide(false, () => throw new OperationCanceledException()))
            throw new IOException("Unbestätigter sicherer Desktop zugelassen.");
        if (!Decide(false, () => { probes += 1; return true; }) || probes != 1)
            throw new IOException("Frische Helferbestätigung fehlt.");
        // Decide calls the confirmation anew each time and keeps no earlier result.
        if (Decide(false, () => false)) throw new IOException("Alte Bestätigung wiederverwendet.");
    }
}
