/*
 * Runs one phase of a staged install acceptance test on a single pinned test machine and writes
 * each phase's outcome as a JSON file into an output folder. Run calls Guard first and then
 * branches on the mode. "fresh" and "update" run the product installer and compare the pairing
 * state before and after. "verify" polls the local service until the registration saved by
 * "update" shows up again, and "cleanup" deletes the machine key of the unpaired identity created
 * by "fresh". The phases are linked through files: fresh-proof237.json feeds cleanup, and
 * update-identity237.json feeds verify.
 */
using System.Security.Cryptography;
using Microsoft.Win32;

namespace CybeRen.Pilot;

public static class CombinedAcceptance237
{
    static string Root => @"C:\Users\AcceptanceOperator\Desktop\USBConnect-Combined237";
    static string Data => @"C:\ProgramData\TorraRixCustomer";
    /// <summary>
    /// Requires the expected machine name, admin rights and a matching WMI hardware UUID. The loop
    /// overwrites ok on every row, so only the last row returned decides the result.
    /// </summary>
    static void Guard()
    {
        if (Environment.MachineName != "USBCTEST102" || !ServicePaths.Admin) throw new IOException("Kombinierte Abnahme nur auf dem freigegebenen Testrechner.");
        dynamic l = Activator.CreateInstance(Type.GetTypeFromProgID("WbemScripting.SWbemLocator")!)!;
        dynamic s = l.ConnectServer(".", @"root\cimv2");
        bool ok = false;
        foreach (dynamic o in s.ExecQuery("SELECT UUID FROM Win32_ComputerSystemProduct"))
            ok = string.Equals((string)o.UUID, "8CE7EAEF-5A04-40AD-9688-FFCAA22B5D1E", StringComparison.OrdinalIgnoreCase);
        if (!ok || !Directory.Exists(Root)) throw new IOException("Falscher Abnahmerechner oder Ausgabeordner.");
    }
    /// <summary>
    /// Returns uppercase hex of the file's SHA-256, so it compares exactly against the hash strings
    /// stored in the proof files.
    /// </summary>
    static string Hash(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
    public static async Task<int> Run(string mode)
    {
        try
        {
            Guard();
            if (mode is not ("fresh" or "update" or "cleanup" or "verify")) throw new IOException("Unbekannte Abnahmephase.");
            if (mode == "cleanup")
            {
                // The identity file is decrypted below with CurrentUser DPAPI scope, so cleanup
                // has to run as SYSTEM.
                if (!System.Security.Principal.WindowsIdentity.GetCurrent().IsSystem) throw new IOException("Testschlüssel dürfen nur in ihrem ursprünglichen Systemkontext bereinigt werden.");
                // An existing service key for any name in UpgradeProfile234.Names aborts cleanup,
                // so the key is never deleted while a test service is still installed.
                foreach (var n in UpgradeProfile234.Names)
                    using (var service = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + n)) if (service != null) throw new IOException("Vor Testbereinigung müssen die Testdienste beendet und entfernt sein.");
                var idFile = Path.Combine(Data, "Agent", "identity.dpapi");
                var proof = Wire.Parse<FreshProof237>(File.ReadAllText(Path.Combine(Root, "fresh-proof237.json")));
                var archivedIdentity = @"C:\ProgramData\USBConnect-Combined237-Original\TorraRixCustomer\Agent\identity.dpapi";
                // The current identity must match the fresh proof, the archived original must
                // exist and have a different hash, and no registration file may be present.
                // Together these prove the key belongs to the new, unpaired identity.
                if (!proof.Fresh || Hash(idFile) != proof.IdentitySHA256 || !File.Exists(archivedIdentity) || Hash(archivedIdentity) == proof.IdentitySHA256 ||
                    File.Exists(Path.Combine(Data, "Agent", "registration.dpapi"))) throw new IOException("Es ist nicht eindeutig die neue ungekoppelte Testidentität.");
                ServicePaths.RegularDirectory(Path.GetDirectoryName(idFile)!);
                byte[] b = ProtectedData.Unprotect(File.ReadAllBytes(idFile), null, DataProtectionScope.CurrentUser);
                IdentityRecord id;
                // The decrypted bytes are zeroed even if parsing throws.
                try { id = Wire.Parse<IdentityRecord>(System.Text.Encoding.UTF8.GetString(b)); }
                finally { CryptographicOperations.ZeroMemory(b); }
                // Only a machine-scope key with the expected name prefix and, below, a
                // non-exportable policy is deleted.
                if (!id.MachineKey || !id.KeyName.StartsWith("NorneVelUsbPilot-", StringComparison.Ordinal)) throw new IOException("Unbekannter Testschlüssel.");
                using var k = CngKey.Open(id.KeyName, CngProvider.MicrosoftSoftwareKeyStorageProvider, CngKeyOpenOptions.MachineKey);
                if (k.ExportPolicy != CngExportPolicies.None) throw new IOException("Unerwartete Schlüsseleigenschaft.");
                k.Delete();
                File.WriteAllText(Path.Combine(Root, "cleanup237.json"), Wire.Serialize(new { Passed = true, OnlyFreshUnpairedTestKeyRemoved = true, OriginalEncryptedIdentityKept = true }));
                return 0;
            }
            if (mode == "verify")
            {
                var expected = Wire.Parse<UpdateProof237>(File.ReadAllText(Path.Combine(Root, "update-identity237.json")));
                // After 40 seconds the token cancels the delay or the call, and the resulting
                // exception becomes exit code 1.
                using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(40));
                while (true)
                {
                    var v = await LocalServiceClient.Call<AgentSnapshot>("status", new ReadRequest(), false, deadline.Token);
                    // Passes when host and tenant match the stored update proof and the board's
                    // SelfId equals that host.
                    if (v.Registration?.HostId == expected.Host && v.Registration.TenantId == expected.Tenant && v.Board?.SelfId == expected.Host)
                    { File.WriteAllText(Path.Combine(Root, "verify237.json"), Wire.Serialize(new { Passed = true, OriginalCloudRegistrationConfirmed = true, Version = ProductSetup.Version })); return 0; }
                    await Task.Delay(500, deadline.Token);
                }
            }
            bool fresh = mode == "fresh";
            // The setup profile's own fresh-or-update detection must agree with the requested
            // mode.
            if (UpgradeProfile234.Current.IsFresh != fresh) throw new IOException("Setup hat nicht den erwarteten Weg gewählt.");
            // For an update, the registration is captured before installing so it can be compared
            // with the state afterwards.
            var before = fresh ? null : (await LocalServiceClient.Call<AgentSnapshot>("status", new ReadRequest())).Registration;
            bool restart = await ProductSetup.Install(System.Security.Principal.WindowsIdentity.GetCurrent().User!.Value, false, _ => { }, default);
            // A fresh install must report no restart and an update must report one; any other
            // combination throws.
            if (restart == fresh) throw new IOException("Unerwarteter Aktivierungsweg der Abnahme.");
            var after = await LocalServiceClient.Call<AgentSnapshot>("status", new ReadRequest());
            if (fresh)
            {
                if (after.Registration != null || File.Exists(Path.Combine(Data, "Agent", "registration.dpapi"))) throw new IOException("Neuinstallation darf keine Kopplung erfinden.");
                var identity = Path.Combine(Data, "Agent", "identity.dpapi");
                // Waits up to 40 × 250 ms = 10 seconds for the new identity file to appear.
                for (int i = 0; i < 40 && !File.Exists(identity); i++) await Task.Delay(250);
                if (!File.Exists(identity)) throw new IOException("Neue Systemidentität fehlt.");
                File.WriteAllText(Path.Combine(Root, "fresh-proof237.json"), Wire.Serialize(new FreshProof237(true, Hash(identity))));
            }
            else
            {
                // An update passes only if a registration existed before and its host and tenant
                // are unchanged.
                if (before == null || after.Registration?.HostId != before.HostId || after.Registration?.TenantId != before.TenantId) throw new IOException("Bestehende Kopplung nicht bestätigt.");
                File.WriteAllText(Path.Combine(Root, "update-identity237.json"), Wire.Serialize(new UpdateProof237(before.HostId, before.TenantId)));
            }
            // Only fresh and update reach this point, since cleanup and verify write their own
            // result files and return earlier.
            File.WriteAllText(Path.Combine(Root, mode + "237.json"), Wire.Serialize(new { Passed = true, DetectedMode = mode, Version = ProductSetup.Version, RealWindowsInstallation = true, NewPairingCreated = false, RestartRequired = restart }));
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.GetType().Name);
            return 1;
        }
    }
    /// <summary>
    /// These records define the JSON shape of the proof files passed between phases.
    /// </summary>
    sealed record FreshProof237(bool Fresh, string IdentitySHA256);
    sealed record UpdateProof237(string Host, string Tenant);
}
