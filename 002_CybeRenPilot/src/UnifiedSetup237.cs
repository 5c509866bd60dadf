/*
 * Chooses what a combined installer should do from the services and leftover data it finds, and
 * allows only one setup at a time through a named mutex. Decide rejects unknown installations and
 * data left without a service, hands found services to UpgradeProfile234, and otherwise returns a
 * fresh customer install. GuardedInstall takes the machine-wide mutex and re-reads the install
 * state before running the install action. Tests checks these cases, including a blocked second
 * caller, without touching any real installation.
 */
namespace CybeRen.Pilot;

// Policy and mutex for one combined installer.  It does not change any
// installation itself.
public static class UnifiedSetup237
{
    public static InstalledUpgrade234 Decide(IReadOnlyDictionary<string, string> services, string programs, string data, Version version, bool remnants, bool unknown)
    {
        // Unknown installations are checked first, so they block both an upgrade and a fresh
        // install.
        if (unknown) throw new IOException("Eine weitere oder unbekannte USB-Connect-Installation ist vorhanden. Es wird nichts überschrieben.");
        // Once a service is found, the remnants flag is not checked; the tests expect an upgrade
        // even with remnants set.
        if (services.Count > 0) return UpgradeProfile234.Select(services, programs, data, version);
        // Data without a service stops the setup instead of creating a new identity over it.
        if (remnants) throw new IOException("Vorhandene USB-Connect-Daten ohne zugehörigen Dienst gefunden. Zum Schutz deiner Kopplung wird keine neue Identität angelegt. Dieser Bestand benötigt zuerst eine Wiederherstellungsprüfung.");
        // Without an existing installation a fresh side-by-side customer
        // install is chosen.
        const string name = "TorraRixCustomer";
        // For a fresh install, the program and data folders are named after the service name, for
        // example C:\ProgramData\TorraRixCustomer.
        return new InstalledUpgrade234(name, Path.Combine(programs, name), Path.Combine(data, name),
            "NorneVel.Usb.Customer.Agent", "NorneVel.Usb.Customer.RemoteDesktop", "", "", new Version(0, 0), true, false);
    }

    public static Task<bool> GuardedInstall(Func<Task<bool>> action)
        => Exclusive("Global\\TorraRix.Setup237", async () =>
        {
            // The state read now under the mutex must equal UpgradeProfile234.Current, or the
            // install is refused because the state has changed.
            var decided = UpgradeProfile234.Current;
            var rechecked = UpgradeProfile234.Read();
            if (decided != rechecked)
                throw new IOException("Der Installationsbestand wurde inzwischen geändert. Bitte dieses Setupfenster schließen und erneut öffnen.");
            return await action();
        });

    internal static Task<bool> Exclusive(string name, Func<Task<bool>> action)
        => Task.Run(() =>
        {
            // Mutex ownership belongs to one thread, so the action is awaited by blocking on this
            // thread pool thread, and the release happens on the thread that took the mutex.
            using var mutex = new Mutex(false, name);
            bool owned = false;
            try
            {
                // A timeout of 0 means a second caller fails at once instead of waiting; an
                // abandoned mutex is taken over as owned.
                try { owned = mutex.WaitOne(0); }
                catch (AbandonedMutexException) { owned = true; }
                if (!owned)
                    throw new IOException("Ein USB-Connect-Setup läuft bereits. Bitte dessen Abschluss abwarten.");
                return action().GetAwaiter().GetResult();
            }
            finally { if (owned) mutex.ReleaseMutex(); }
        });

    public static int Tests()
    {
        int count = 0;
        void Ok(bool ok)
        {
            if (!ok) throw new IOException("Combined setup policy failed");
            count++;
        }
        bool Reject(Func<object> action)
        {
            // Counts as rejected only when an IOException is thrown; any other exception escapes
            // and ends the tests.
            try { action(); return false; }
            catch (IOException) { return true; }
        }
        string programs = @"C:\Program Files", data = @"C:\ProgramData";
        var version = new Version(0, 4, 79, 0);
        var fresh = Decide(new Dictionary<string, string>(), programs, data, version, false, false);
        Ok(fresh.IsFresh && fresh.Name == "TorraRixCustomer");
        Ok(fresh.Data == Path.Combine(data, "TorraRixCustomer"));
        Ok(Reject(() => Decide(new Dictionary<string, string>(), programs, data, version, true, false)));
        Ok(Reject(() => Decide(new Dictionary<string, string>(), programs, data, version, false, true)));

        foreach (var name in UpgradeProfile234.Names)
        {
            var service = new Dictionary<string, string> { [name] = $"\"{programs}\\{name}\\v0.4.69\\TorraRix.exe\" --service" };
            // Each known service name must be chosen as an upgrade and keep its own data folder,
            // even when remnants is true.
            var detected = Decide(service, programs, data, version, true, false);
            Ok(!detected.IsFresh && detected.Name == name);
            Ok(detected.Data == Path.Combine(data, name));
            // A known service with unknown remains must still be rejected.
            Ok(Reject(() => Decide(service, programs, data, version, false, true)));
        }
        // Two services found together must be rejected.
        Ok(Reject(() => Decide(new Dictionary<string, string> { ["TorraRix"] = "x", ["TorraRixCustomer"] = "y" }, programs, data, version, true, false)));

        // A random session-local name keeps this test apart from the real setup mutex and from
        // earlier runs.
        string mutex = @"Local\UsbConnectCombinedTest." + Guid.NewGuid().ToString("N");
        var entered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var release = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var first = Exclusive(mutex, async () => { entered.SetResult(); await release.Task; return true; });
        // Waits until the first caller holds the mutex, so the second call is sure to meet it as
        // taken.
        entered.Task.GetAwaiter().GetResult();
        bool blocked = false;
        try { Exclusive(mutex, () => Task.FromResult(true)).GetAwaiter().GetResult(); }
        catch (IOException) { blocked = true; }
        finally { release.SetResult(); }
        Ok(blocked);
        Ok(first.GetAwaiter().GetResult());
        // After the first caller has released it, the same mutex can be taken again.
        Ok(Exclusive(mutex, () => Task.FromResult(true)).GetAwaiter().GetResult());
        Console.WriteLine("PASS " + count + " combined fresh/update/remnant/concurrent installer cases; no real installation.");
        return 0;
    }
}
