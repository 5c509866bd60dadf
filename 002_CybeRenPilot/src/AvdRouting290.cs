/*
 * Discover finds the enabled AVD binding for one target. It first confirms the local context, then
 * asks whether AVD is supported, and only then lists the bindings and validates them as a whole.
 * RemoteStartGate290 is a non-blocking flag that admits one caller at a time until Exit is called.
 */
namespace CybeRen.Pilot;

internal static class AvdRouting290
{
    public static async Task<AvdBinding284?> Discover(
        RemoteHelpProductContext context,
        PortalTarget222 target,
        Func<CancellationToken, Task<bool>> supported,
        Func<CancellationToken, Task<AvdBinding284[]>> list,
        CancellationToken ct = default)
    {
        // Cancellation is checked before the work starts and after each await, so a cancel during
        // supported or list stops before its result is used.
        ct.ThrowIfCancellationRequested();
        if (!AvdClient284.LocalAllowed(context, target))
            { throw new IOException("Rechner und Kundenkonto konnten nicht bestätigt werden."); }
        var available = await supported(ct);
        ct.ThrowIfCancellationRequested();
        if (!available) { return null; }
        var bindings = await list(ct);
        ct.ThrowIfCancellationRequested();
        // A null list or one with more than 4096 entries is treated as a failure, not as "no
        // binding".
        if (bindings is null || bindings.Length > 4096)
            { throw new IOException("AVD-Zuordnung konnte nicht bestätigt werden."); }
        var hosts = new HashSet<string>(
            StringComparer.Ordinal);
        // Every binding is validated and must belong to the target's tenant and carry a unique
        // HostId. One bad entry throws for the whole list instead of being skipped.
        foreach (var binding in bindings)
        {
            AvdPolicy284.Validate(binding);
            if (binding.TenantId != target.TenantId
                || !hosts.Add(binding.HostId))
                { throw new IOException("AVD-Konto oder Rechnerzuordnung ist nicht eindeutig."); }
        }
        // HostIds are unique, so SingleOrDefault cannot throw. A missing binding and a disabled
        // one both return null.
        return bindings.SingleOrDefault(
            b => b.HostId == target.HostId && b.Enabled);
    }
}

internal sealed class RemoteStartGate290
{
    private int busy;

    /// <summary>
    /// Atomically changes busy from 0 to 1; only the caller that made the change gets true, and
    /// later callers get false until Exit resets it.
    /// </summary>
    public bool TryEnter() =>
        Interlocked.CompareExchange(ref busy, 1, 0) == 0;

    public void Exit() =>
        Interlocked.Exchange(ref busy, 0);
}
