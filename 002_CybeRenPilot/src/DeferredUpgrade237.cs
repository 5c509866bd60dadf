/*
 * Runs a deferred upgrade through an IDeferredUpgrade237 in a fixed order: capture state, stage,
 * capture again, configure the next start, capture again, then commit. Each recapture is compared
 * with the first through Same, which compares only Host and Tenant, so a busy flag alone does not
 * stop the run. If configuring or the second comparison fails, Run tries to restore the previous
 * start configuration and then rethrows. Tests drives a fake through named failures and checks the
 * outcome and the recorded step sequence.
 */
namespace CybeRen.Pilot;

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

/// <summary>Testable deferred upgrade: no StopAgent/StartAgent API exists in this path.</summary>
public static class DeferredUpgrade237
{
    private static void Same(UpgradeState234 before, UpgradeState234 after)
    {
        if (before.Host != after.Host || before.Tenant != after.Tenant)
        {
            throw new IOException("Die Kopplung wurde während der Prüfung geändert. Es wird nichts überschrieben.");
        }
    }

    public static async Task Run(IDeferredUpgrade237 ops)
    {
        var before = await ops.Capture();
        await ops.Stage();
        // This comparison is outside the try block, so a pairing change after staging throws
        // before any configuration is touched and nothing is restored.
        Same(before, await ops.Capture());
        try
        {
            await ops.ConfigureNextStart();
            Same(before, await ops.Capture());
        }
        catch (Exception original)
        {
            // Configuration-only recovery. It deliberately never stops or starts the service.
            try
            {
                await ops.RestoreConfiguration();
            }
            catch (Exception recovery)
            {
                throw new IOException(
                    "Die Vorbereitung wurde angehalten; der bisherige Startauftrag konnte nicht bestätigt werden. Der laufende Dienst wurde nicht beendet.",
                    new AggregateException(original, recovery));
            }
            // Rethrows the original exception with its stack once the configuration restore has
            // succeeded.
            throw;
        }
        await ops.Commit();
    }

    public static int Tests()
    {
        var count = 0;
        void Check(bool ok)
        {
            if (!ok)
            {
                throw new IOException("Deferred update policy failed");
            }
            ++count;
        }
        foreach (var failure in new[]
                 {
                     "none", "busy", "became-busy", "unpaired", "stage", "changed", "configure", "identity", "commit",
                     "restore"
                 })
        {
            var ops = new Fake(failure);
            var threw = false;
            try
            {
                // GetResult rethrows the task's exception without wrapping it, so the IOException
                // catch below sees it.
                Run(ops).GetAwaiter().GetResult();
            }
            catch (IOException)
            {
                threw = true;
            }
            Check(threw == (failure is "stage" or "changed" or "configure" or "identity" or "commit" or "restore"));
            // Restore runs only when configure or the later identity check fails; a failed commit
            // happens after the try block and leaves the configuration as it is.
            Check(ops.Events.Contains("restore-config") == (failure is "configure" or "identity" or "restore"));
            if (failure is "none" or "busy" or "became-busy" or "unpaired")
            {
                Check(ops.Events.SequenceEqual(["capture", "stage", "capture", "configure", "capture", "commit"]));
            }
            if (failure == "changed")
            {
                Check(!ops.Events.Contains("configure"));
            }
        }
        Console.WriteLine($"PASS {count} deferred update, busy, unpaired and configuration-only recovery cases; no stop/start operation exists in this path.");
        return 0;
    }

    private sealed class Fake : IDeferredUpgrade237
    {
        private string failure;
        public readonly List<string> Events = [];
        private int captures;
        public Fake(string failure) => this.failure = failure;
        private Task Step(string name)
        {
            Events.Add(name);
            // The "restore" case fails both configure and restore-config, which drives Run into
            // the combined recovery exception.
            if (failure == name || (failure == "configure" && name == "configure") || (failure == "restore" && name is "configure" or "restore-config"))
            {
                throw new IOException("synthetic " + name);
            }
            return Task.CompletedTask;
        }
        public Task<UpgradeState234> Capture()
        {
            Events.Add("capture");
            ++captures;
            return Task.FromResult(new UpgradeState234(
                failure == "unpaired" ? "" : failure == "changed" && captures == 2 || failure == "identity" && captures == 3 ? new string('b', 32) : new string('a', 32),
                failure == "unpaired" ? "" : new string('c', 32), failure == "busy" || (failure == "became-busy" && captures > 1)));
        }
        public Task Stage() => Step("stage");
        public Task ConfigureNextStart() => Step("configure");
        public Task RestoreConfiguration() => Step("restore-config");
        public Task Commit() => Step("commit");
    }
}
