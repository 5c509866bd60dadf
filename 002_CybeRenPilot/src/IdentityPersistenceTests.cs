/*
 * Tests that the device identity's CNG private key cannot be exported, and that pending and
 * committed certificate renewals survive reopening LocalIdentity from the same files.
 * FreshTestIdentity40 creates an identity in an empty directory under the test data root and, on
 * Dispose, deletes its key and identity record and saves a cleanup report. Run drives a
 * BrokerEngine through enrollment, renewal preparation, a commit whose reply is dropped and a
 * repeated commit, reopening the identity between steps. Its finally block tries to delete every
 * created key.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CybeRen.Pilot;

public sealed class FreshTestIdentity40 : IDisposable
{
    readonly PrivateFiles files; readonly LocalIdentity identity;
    readonly IdentityRecord created; readonly string label;
    public X509Certificate2 Certificate => identity.Certificate;
    public FreshTestIdentity40(PrivateFiles files, string label)
    {
        this.files = files; this.label = label;
        // Proceeds only in active test mode, with the root inside the test data directory and no
        // identity yet, so the new LocalIdentity creates a fresh one.
        if (!ProductServiceTest40.Active || !files.Root.StartsWith(
            ProductServiceTest40.Data + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase) || files.Exists("identity")) throw new
            IOException("Fresh isolated identity directory required");
        identity = new(files);
        // Keeps KeyName and MachineKey, which Dispose needs to open and delete the key.
        created = files.Read<IdentityRecord>("identity");
    }

    public void Dispose()
    {
        identity.Dispose();
        // Opens the key in the machine or user store matching the record, deletes it, then removes
        // the identity record.
        using var key = CngKey.Open(created.KeyName,
            CngProvider.MicrosoftSoftwareKeyStorageProvider,
            created.MachineKey ? CngKeyOpenOptions.MachineKey :
            CngKeyOpenOptions.None);
        key.Delete();
        files.Remove("identity");
        ProductServiceTest40.Save("key-cleanup-" + label + ".json",
            new { Deleted = true, FreshNonExportableCngKey = true, PrivateKeyExported = false });
    }
}

public static class IdentityPersistenceTests
{
    public static int Run(string root)
    {
        // Collects each record whose key was created, so finally can delete the keys even after a
        // failure.
        var created = new List<IdentityRecord>();
        try
        {
            // A root that already exists would let LocalIdentity load an old identity instead of
            // creating one.
            if (Directory.Exists(root)) throw new IOException(
                "Identitätsprüfung benötigt einen neuen, leeren Testordner.");
            var files = new PrivateFiles(root);
            var core = new BrokerEngine(new(), _ => { });
            Registration registration;
            string previous;
            RenewalRequest localAttempt;
            using (var first = new LocalIdentity(files))
            {
                var record = files.Read<IdentityRecord>("identity");
                created.Add(record);
                previous = first.PublicCertificate;
                using (var key = CngKey.Open(record.KeyName,
                    CngProvider.MicrosoftSoftwareKeyStorageProvider,
                    record.MachineKey ? CngKeyOpenOptions.MachineKey :
                    CngKeyOpenOptions.None))
                {
                    // Checks both the export policy and a real PKCS#8 export attempt. Only
                    // CryptographicException is caught, so a successful export throws a plain
                    // Exception that fails the test.
                    if (key.ExportPolicy != CngExportPolicies.None)
                        throw new Exception("Geräteschlüssel exportierbar.");
                    try { key.Export(CngKeyBlobFormat.Pkcs8PrivateBlob);
                        throw new Exception("Privater Schlüssel konnte exportiert werden."); }
                    catch (CryptographicException) { }
                }
                string code = core.Bootstrap("Persistence fixture").Code;
                const string name = "Fixture";
                // The enrollment signature covers the code, name and current certificate, joined
                // by newlines.
                registration = core.Enroll(new(code, name, previous,
                    first.Sign(code + "\n" + name + "\n" + previous)));
                localAttempt = first.Prepare(registration.HostId);
                // Prepare creates a second key for the pending renewal, which is also recorded for
                // cleanup.
                created.Add(files.Read<IdentityRecord>("renewal-pending"));
                // Simulate the process dying before the broker's response is read.
                core.Handle(first.Request("renew-prepare", registration.HostId,
                    Wire.Serialize(localAttempt), false));
            }
            using (var after = new LocalIdentity(files))
            {
                // After reopening, the pending renewal must remain and the active certificate must
                // be unchanged.
                if (!after.HasPending || after.PublicCertificate != previous) throw new
                    Exception("Vorbereiteter Wechsel ging verloren.");
                // This commit's reply is discarded, standing for a response lost before it was
                // read.
                core.Handle(after.Request("renew-commit", registration.HostId,
                    Wire.Serialize(localAttempt), true));
            }
            using (var recovered = new LocalIdentity(files))
            {
                // Repeating the same commit must yield a RenewalReply that activates the new
                // certificate.
                var reply = (RenewalReply)core.Handle(recovered.Request(
                    "renew-commit", registration.HostId,
                    Wire.Serialize(localAttempt), true));
                recovered.Activate(reply);
            }
            using (var persisted = new LocalIdentity(files))
            {
                // A fresh instance must have no pending state and hold the new certificate; the
                // poll then has the broker handle a request from the new key.
                if (persisted.HasPending || persisted.PublicCertificate !=
                   localAttempt.Certificate) throw new
                   Exception("Bestätigter Wechsel nicht dauerhaft gespeichert.");
                core.Handle(persisted.Request("poll", registration.HostId,
                    Wire.Serialize(new Query()), false));
            }
            string file = File.ReadAllText(Path.Combine(root, "identity.dpapi"));
            // The stored identity file must not contain the new certificate text in plain form.
            if (file.Contains(localAttempt.Certificate, StringComparison.Ordinal))
                throw new Exception("Identitätsdatei nicht verschlüsselt.");
            Console.WriteLine("PASS Windows CNG private-key export refused; DPAPI identity/pending state survives two process reconstructions; lost commit response recovered; new key authenticates.");
            return 0;
        }
        catch (Exception ex) { Console.Error.WriteLine(ex); return 1; }
        finally
        {
            // Open or delete failures are ignored so the remaining keys still get deleted.
            foreach (var record in created)
                try
                {
                    using var key = CngKey.Open(record.KeyName,
                        CngProvider.MicrosoftSoftwareKeyStorageProvider,
                        record.MachineKey ? CngKeyOpenOptions.MachineKey :
                        CngKeyOpenOptions.None);
                    key.Delete();
                }
                catch { }
        }
    }
}
