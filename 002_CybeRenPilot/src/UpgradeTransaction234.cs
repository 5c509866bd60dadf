/*
 * Drives a service upgrade through the IUpgradeOperations234 steps in a fixed order and checks
 * that the pairing survives. State must be idle before and after staging, with the same Host and
 * Tenant. Stop, Activate and Start then run, failures there call Restore, and Commit runs last.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace CybeRen.Pilot;

public sealed record UpgradeState234(
    string Host, string Tenant, bool Busy);

public static class UpgradeTransaction234
{
    /// <summary>
    /// Host and Tenant must each be 32 hex digits without hyphens (the N format), and Busy must be
    /// false.
    /// </summary>
    private static void Idle(UpgradeState234 value)
    {
        if (!Guid.TryParseExact(value.Host, "N", out _) ||
            !Guid.TryParseExact(value.Tenant, "N", out _) || value.Busy)
            throw new IOException(
                "Vor dem Update die eigenen USB-Verbindungen regulär trennen. " +
                "Die laufende Verbindung bleibt bestehen.");
    }

    public static async Task Run(IUpgradeOperations234 ops)
    {
        var before = await ops.Capture();
        Idle(before);
        await ops.Stage();
        var staged = await ops.Capture();
        Idle(staged);
        // Failures up to here happen before Stop, so no Restore is attempted.
        if (staged.Host != before.Host || staged.Tenant != before.Tenant)
            throw new IOException(
                "Die Kopplung wurde während der Prüfung geändert. Update angehalten.");

        var stopping = false;
        try
        {
            stopping = true;
            await ops.Stop();
            await ops.Activate();
            await ops.Start();
            var after = await ops.Capture();
            if (after.Host != before.Host || after.Tenant != before.Tenant)
                throw new IOException("Vorhandene Kopplung nach dem Update nicht bestätigt.");
        }
        catch (Exception original)
        {
            // stopping is set before Stop, so every failure in the try reaches Restore. The
            // original exception is rethrown unless Restore itself fails, in which case both are
            // wrapped.
            if (stopping)
                try { await ops.Restore(); }
                catch (Exception rollback)
                {
                    throw new IOException(
                        "Update angehalten; der vorherige Dienststart konnte nicht bestätigt " +
                        "werden. Kopplungsdaten wurden nicht ersetzt.",
                        new AggregateException(original, rollback));
                }
            throw;
        }
        // Commit lies outside the try, so a failure in Commit does not trigger Restore.
        await ops.Commit();
    }

}
