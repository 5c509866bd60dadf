/*
 * Runs the acceptance steps for an in-place update on one designated test machine, and each step
 * returns 0 on success or 1 after writing the exception type and message to standard error. Update
 * confirms an existing pairing, installs the product and checks that the host and tenant ids
 * survived, then saves them to identity239.json. Status later reads that file and polls the local
 * service until the same identity reports as active, so it depends on Update having passed first.
 * Probe records a binding check for a before or after phase. Every step calls Guard before doing
 * anything else.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Principal;

namespace CybeRen.Pilot;

public static class PendingAcceptance239 {
    static string Root { get { return @"C:\Users\USBInstallTest\Desktop\USBConnect-Update239"; } }

    /// <summary>
    /// Throws unless the machine name, the result folder and the hardware product UUID from WMI all
    /// match; passing admin as true also requires ServicePaths.Admin.
    /// </summary>
    static void Guard(bool admin) {
        if (Environment.MachineName != "USBCTEST102" || (admin && !ServicePaths.Admin) || !Directory.Exists(Root)) { throw new IOException("Prüfung nur auf der freigegebenen Testmaschine."); }
        dynamic locator = Activator.CreateInstance(Type.GetTypeFromProgID("WbemScripting.SWbemLocator"))!;
        dynamic service = locator.ConnectServer(".", @"root\cimv2");
        bool found = false;
        // found holds only the comparison for the last row the query returns.
        foreach (var product in service.ExecQuery("SELECT UUID FROM Win32_ComputerSystemProduct")) { found = string.Equals((string)product.UUID, "8CE7EAEF-5A04-40AD-9688-FFCAA22B5D1E", StringComparison.OrdinalIgnoreCase); }
        if (!found) { throw new IOException("Falsche Testmaschine."); }
    }

    /// <summary>
    /// Host and tenant ids that Update persists and Status reads back to compare.
    /// </summary>
    sealed record PendingIdentity239(string Host, string Tenant);

    public static async Task<int> Update() {
        try {
            Guard(true);
            // Requires an existing, non-fresh profile, so the update runs over an already paired
            // installation rather than a new one.
            if (UpgradeProfile234.Current.Name != "TorraRixCustomer" || UpgradeProfile234.Current.IsFresh) { throw new IOException("Falsches Testprofil."); }
            var before = await LocalServiceClient.Call<AgentSnapshot>("status", new StatusReq(), false);
            if (before.Registration is null) { throw new IOException("Vorhandene Testkopplung fehlt."); }
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            // The install gets two minutes; its return value must be true below, or the step
            // fails.
            var restart = await ProductSetup.Install(WindowsIdentity.GetCurrent().User!.Value, false, _ => { }, timeout.Token);
            var after = await LocalServiceClient.Call<AgentSnapshot>("status", new StatusReq(), false);
            // If after has no registration, its HostId is null and cannot equal before's, so the
            // check throws.
            if (!restart || after.Registration?.HostId != before.Registration.HostId ||
                after.Registration.TenantId != before.Registration.TenantId) { throw new IOException("Bestehende Kopplung oder vorbereiteter Updateweg nicht bestätigt."); }
            // The identity is written only after every check passes, so Status cannot read it
            // unless Update succeeded.
            File.WriteAllText(Path.Combine(Root, "identity239.json"), Wire.Serialize(new PendingIdentity239(before.Registration.HostId, before.Registration.TenantId)));
            File.WriteAllText(Path.Combine(Root, "update239.json"), Wire.Serialize(new { Passed = true, Version = ProductSetup.Version, RestartRequired = restart, NoNewPairing = true }));
            return 0;
        } catch (Exception ex) { Console.Error.WriteLine(ex.GetType().Name + ": " + ex.Message); return 1; }
    }

    public static async Task<int> Probe(string phase) {
        try {
            Guard(false);
            // The phase becomes part of the file name, for example probe-before239.json.
            if (phase is not ("before" or "after")) { throw new IOException("Falsche Prüfphase."); }
            var binding = await PortalLink222.Probe239();
            // Guard(false) allows an unelevated run, and NonElevated records whether this probe
            // actually ran without admin rights.
            File.WriteAllText(Path.Combine(Root, "probe-" + phase + "239.json"), Wire.Serialize(new { Passed = true, binding.ProcessId, binding.Accepted, binding.UsingPendingBinding, NoTargetRequested = true, NoFocusRequested = true, NonElevated = !ServicePaths.Admin, InteractiveSession = Process.GetCurrentProcess().SessionId }));
            return 0;
        } catch (Exception ex) { Console.Error.WriteLine(ex.GetType().Name + ": " + ex.Message); return 1; }
    }

    public static async Task<int> Status() {
        try {
            Guard(true);
            var expected = Wire.Parse<PendingIdentity239>(File.ReadAllText(Path.Combine(Root, "identity239.json")));
            // Fails at once if the running service executable is not the installed application
            // file.
            using var service = Process.GetProcessById(checked((int)LocalServiceClient.ServicePid(false)));
            if (!string.Equals(service.MainModule?.FileName, ProductSetup.ApplicationFile, StringComparison.OrdinalIgnoreCase)) { throw new IOException("Neue Dienstversion noch nicht aktiv."); }
            // The 40-second budget covers every status call and delay; on expiry the cancellation
            // exception is caught and the step returns 1.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(40));
            while (true) {
                var status = await LocalServiceClient.Call<AgentSnapshot>("status", new StatusReq(), false, timeout.Token);
                var self = status.Board?.Hosts.SingleOrDefault(h => h.Id == expected.Host);
                // Passes only when the registration matches, the board names this host as itself,
                // and the host was seen within the last 30 seconds.
                if (status.Registration?.HostId == expected.Host && status.Registration.TenantId == expected.Tenant &&
                    status.Board?.SelfId == expected.Host && self is not null && DateTimeOffset.UtcNow - self.LastSeen < TimeSpan.FromSeconds(30)) {
                    File.WriteAllText(Path.Combine(Root, "status239.json"), Wire.Serialize(new { Passed = true, Version = ProductSetup.Version, OriginalCloudRegistrationConfirmed = true }));
                    return 0;
                }
                // Polling every 500 ms allows about 80 attempts within the budget.
                await Task.Delay(500, timeout.Token);
            }
        } catch (Exception ex) { Console.Error.WriteLine(ex.GetType().Name + ": " + ex.Message); return 1; }
    }
}
