/*
 * Prepares an in-place upgrade of an installed, running background service without changing its
 * owner or creating a new device identity. Install checks the caller and owner and validates the
 * existing pairing files. It fingerprints those files with SHA-256, confirms the service is
 * running and records its process id, then hands a WindowsUpgrade to DeferredUpgrade237.Run, which
 * drives the steps. Capture, Stage and ConfigureNextStart call Unchanged, so an edited pairing
 * file, a swap to a reparse point or a change in registration presence since Install aborts them.
 * ConfigureNextStart only rewrites the service image path through sc.exe; RestoreConfiguration
 * writes the profile's original path back.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.ServiceProcess;
using Win32 = Microsoft.Win32;

namespace CybeRen.Pilot;

public static class ExistingUpgrade234
{
    public static async Task<bool> Install(
        string owner,
        bool broker,
        Action<string> progress,
        CancellationToken ct)
    {
        // Refuses to run when broker is true or ServicePaths.Admin is false.
        if (broker || !ServicePaths.Admin) throw new
            IOException("Das Bestandsupdate benötigt die Windows-Bestätigung und " +
            "verändert keine Betreiberverwaltung.");
        Release107.RequireTarget();
        ProductSetup.ValidateOwner(owner);
        var profile = UpgradeProfile234.Current;
        var settings = Wire.Parse<MachineSettings>(
            File.ReadAllText(ServicePaths.Settings));
        // The caller must match the owner SID already stored in the machine settings, so the
        // upgrade never reassigns ownership.
        if (settings.OwnerSid != owner) throw new IOException(
            "Das Update muss vom bisherigen Einrichter gestartet werden. " +
            "Der Besitzer wird nicht geändert.");
        var registration = Path.Combine(profile.Data, "Agent", "registration.dpapi");
        // registration.dpapi is optional. An unregistered machine pairs only the settings and
        // identity files. The presence recorded here is checked again by Unchanged.
        bool registered = File.Exists(registration);
        string[] paired = registered
            ? [ServicePaths.Settings,
               Path.Combine(profile.Data, "Agent", "identity.dpapi"),
               registration]
            : [ServicePaths.Settings,
               Path.Combine(profile.Data, "Agent", "identity.dpapi")];
        // Every paired file must exist in a directory accepted by RegularDirectory and must not be
        // a reparse point; a missing identity aborts, because this path never creates one.
        foreach (string f in paired)
        {
            ServicePaths.RegularDirectory(Path.GetDirectoryName(f)!);
            if (!File.Exists(f) ||
                (File.GetAttributes(f) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Vorhandene Kopplung nicht eindeutig. Dieses " +
                    "Update legt keine neue Geräteidentität an.");
        }
        // Fingerprints are keyed by path; Unchanged and Commit compare later hashes against them.
        var fingerprints = paired.ToDictionary(x => x, Hash);
        using var service = new ServiceController(profile.Name);
        service.Refresh();
        if (service.Status != ServiceControllerStatus.Running) throw new
            IOException("Der vorhandene Hintergrunddienst muss für die sichere " +
            "Updateprüfung laufen.");
        // This pid is compared in Capture to detect a restarted or replaced service process.
        uint originalPid = LocalServiceClient.UpgradePid234();
        await DeferredUpgrade237.Run(new WindowsUpgrade(
            profile, service, paired, fingerprints,
            registered, originalPid, progress, ct));
        return true;
    }

    /// <summary>
    /// Uppercase hex SHA-256 of the whole file, read fully into memory.
    /// </summary>
    static string Hash(string path) => Convert.ToHexString(
        SHA256.HashData(File.ReadAllBytes(path)));

    sealed class WindowsUpgrade(
        InstalledUpgrade234 profile,
        ServiceController service,
        string[] paired,
        Dictionary<string, string> fingerprints,
        bool registered,
        uint originalPid,
        Action<string> progress,
        CancellationToken ct) : IDeferredUpgrade237
    {
        /// <summary>
        /// Set by each status query in Capture; Commit requires it, so Commit only succeeds after a
        /// Capture that got a snapshot.
        /// </summary>
        AgentSnapshot? last;
        string Target => ProductSetup.ApplicationFile;

        /// <summary>
        /// Throws if any paired file became a reparse point, its hash no longer matches the Install
        /// fingerprint, or registration.dpapi appeared or vanished; for example, registered false
        /// with the file now present throws.
        /// </summary>
        void Unchanged()
        {
            foreach (string f in paired)
                if ((File.GetAttributes(f) & FileAttributes.ReparsePoint) != 0 ||
                    Hash(f) != fingerprints[f]) throw new
                    IOException("Die Kopplungsdaten wurden inzwischen geändert. " +
                    "Es wird nichts überschrieben.");
            if (File.Exists(Path.Combine(profile.Data, "Agent", "registration.dpapi"))
                != registered)
                throw new IOException("Die Kopplung wurde während der Prüfung geändert.");
        }

        public async Task<UpgradeState234> Capture()
        {
            using var ready = CancellationTokenSource.
                CreateLinkedTokenSource(ct);
            // The linked token fires after 35 seconds or when ct cancels, ending the loop through
            // ThrowIfCancellationRequested or Task.Delay.
            ready.CancelAfter(TimeSpan.FromSeconds(35));
            while (true)
            {
                ready.Token.ThrowIfCancellationRequested();
                Unchanged();
                service.Refresh();
                // The service must still run under the pid captured in Install, otherwise the
                // snapshot would describe another process.
                if (service.Status != ServiceControllerStatus.Running ||
                    LocalServiceClient.UpgradePid234() != originalPid)
                    throw new IOException("Der laufende Dienst wurde inzwischen " +
                        "gewechselt. Vorbereitung angehalten.");
                last = await LocalServiceClient.Call<AgentSnapshot>(
                    "status", new Query(), false, ready.Token);
                var registration = last.Registration;
                // Unregistered on disk and in the service means nothing to carry over: empty host
                // and tenant ids and false.
                if (!registered && registration is null) return new("", "", false);
                // A reported registration must point at the one expected endpoint.
                if (registration is not null && registration.Endpoint !=
                    "https://relay.example/usb-product-control-test") throw new IOException(
                    "Die vorhandene Kopplung gehört nicht zur bestätigten Zentrale.");
                // When registered, this waits for a board snapshot whose SelfId matches the host;
                // a missing registration, board or fresh host entry falls through to the 500 ms
                // retry.
                if (registration is not null && last.Board is not null)
                {
                    if (last.Board.SelfId != registration.HostId)
                        throw new IOException("Die Kopplung wurde inzwischen geändert.");
                    var self = last.Board.Hosts.SingleOrDefault(
                        h => h.Id == registration.HostId);
                    // LastSeen must be under 30 seconds old and at most 5 seconds ahead: 12 s ago
                    // passes, while 40 s ago or 10 s ahead retries.
                    if (self is not null && DateTimeOffset.UtcNow -
                        self.LastSeen < TimeSpan.FromSeconds(30) &&
                        self.LastSeen < DateTimeOffset.UtcNow.AddSeconds(5))
                        return new(registration.HostId, registration.TenantId,
                            last.Board.Connections.Any(x =>
                            x.SourceId == registration.HostId ||
                            x.TargetId == registration.HostId));
                }
                await Task.Delay(500, ready.Token);
            }
        }

        public Task Stage()
        {
            progress("Vorhandenes Profil geprüft · Programmdatei wird bereitgelegt …");
            Unchanged();
            ServicePaths.RegularDirectory(profile.Bin);
            string dir = Path.GetDirectoryName(Target)!;
            ProductSetup.PrivateDirectory(dir, true);
            // The executable of this updater process becomes the new program file.
            string source = Environment.ProcessPath ?? throw new
                IOException("Updateprogramm fehlt.");
            string hash = Hash(source);
            // An existing target is accepted only as a regular file with identical contents, so
            // repeating Stage passes and different contents abort.
            if (File.Exists(Target))
            {
                if ((File.GetAttributes(Target) & FileAttributes.ReparsePoint) != 0 ||
                    Hash(Target) != hash)
                    throw new IOException("Eine andere Datei dieser Version ist schon " +
                        "vorhanden. Update angehalten.");
            }
            else
            {
                // Copying to a random .tmp name, checking its hash and then moving it means the
                // target name appears only after a verified copy.
                string temporary = Path.Combine(
                    dir, Guid.NewGuid().ToString("N") + ".tmp");
                File.Copy(source, temporary);
                if (Hash(temporary) != hash) throw new
                    IOException("Programmdatei nicht vollständig übertragen.");
                File.Move(temporary, Target);
            }
            PendingPortal239.Capture(profile, Target, hash, originalPid);
            // Checked again so a pairing change during staging still aborts before the next step.
            Unchanged();
            return Task.CompletedTask;
        }

        public async Task ConfigureNextStart()
        {
            Unchanged();
            progress("Update wird für den nächsten Windows-Neustart vorgemerkt · Verbindung läuft weiter …");
            // Also validated by the registry read-back below: the stored ImagePath must equal the
            // quoted target plus --service, and a missing key reads as an empty string and throws.
            await Config($"\"{Target}\" --service", ct);
            using var key = Win32.Registry.LocalMachine.OpenSubKey(
                "SYSTEM\\CurrentControlSet\\Services\\" + profile.Name);
            if (Convert.ToString(key?.GetValue("ImagePath")) != $"\"{Target}\" --service")
                throw new IOException("Windows hat den neuen Startauftrag nicht bestätigt.");
        }

        public Task Commit()
        {
            // A registered machine's snapshot must still carry a registration.
            if (last is null || registered && last.Registration is null) throw new
                IOException("Updatebestätigung fehlt.");
            // Only the settings hash is rechecked, because the owner SID is read from it again
            // below.
            if (Hash(ServicePaths.Settings) != fingerprints[ServicePaths.Settings])
                throw new IOException("Der ursprüngliche Besitzer konnte nicht bestätigt werden.");
            string[] folders =
            [
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms)
            ];
            // Each shortcut folder must pass RegularDirectory, and an existing shortcut of this
            // name that is a reparse point stops the commit.
            foreach (string folder in folders)
            {
                ServicePaths.RegularDirectory(folder);
                string path = Path.Combine(folder, "NORNEVEL USB Connect.lnk");
                if (File.Exists(path) &&
                    (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new
                    IOException("Verknüpfter Verknüpfungsbestand benötigt eine getrennte Prüfung.");
            }
            ProductSetup.CreateShortcuts(false);
            var shortcuts = ShortcutUpgrade241.Common(profile, Target);
            // Any skipped shortcut throws even though the service was already reconfigured; the
            // message states that the update stays scheduled.
            if (shortcuts.Skipped > 0) throw new IOException(
                "Update vorgemerkt; einzelne Startverknüpfungen konnten nicht aktualisiert werden. Der laufende Dienst bleibt unverändert. Bitte den Verknüpfungsbestand prüfen lassen.");
            progress("Startverknüpfungen aktualisiert · " +
                $"{shortcuts.Changed} alte Zusatzverknüpfungen umgestellt.");
            UserLaunch237.Apply(Wire.Parse<MachineSettings>(
                File.ReadAllText(ServicePaths.Settings)).OwnerSid, profile);
            // Creates or opens the uninstall entry under the service name, pointing its icon and
            // uninstall command at the new target.
            using var uninstall = Win32.Registry.LocalMachine.CreateSubKey(
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" +
                profile.Name)!;
            uninstall.SetValue("DisplayName", "NORNEVEL USB Connect");
            uninstall.SetValue("DisplayVersion", ProductSetup.Version);
            uninstall.SetValue("Publisher", "NORNEVEL");
            uninstall.SetValue("InstallLocation", profile.Bin);
            uninstall.SetValue("DisplayIcon", Target);
            uninstall.SetValue("UninstallString", $"\"{Target}\" --uninstall");
            progress("Update vorbereitet. App und Verbindung laufen weiter. " +
                "Neue Version nach dem nächsten Windows-Neustart.");
            return Task.CompletedTask;
        }

        public async Task RestoreConfiguration()
        {
            // Uses its own 90 second timeout instead of ct, so a cancelled upgrade can still
            // restore the original image path.
            using var recovery = new CancellationTokenSource(TimeSpan.FromSeconds(90));
            try
            {
                progress("Vorbereitung angehalten · bisheriger Startauftrag wird wiederhergestellt …");
            }
            catch (InvalidOperationException) { }
            await Config(profile.ImagePath, recovery.Token);
        }

        async Task Config(string command, CancellationToken token)
        {
            // Runs sc.exe from the system directory as "config <name> binPath= <command>", with
            // each argument added separately.
            var info = new ProcessStartInfo(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.System), "sc.exe"))
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            foreach (string part in new[] { "config", profile.Name, "binPath=", command })
                info.ArgumentList.Add(part);
            using var process = Process.Start(info) ?? throw new
                IOException("Windows-Dienstkonfiguration nicht gestartet.");
            // Both streams are drained while waiting so sc.exe cannot block on a full pipe; any
            // nonzero exit code fails.
            var output = process.StandardOutput.ReadToEndAsync(token);
            var error = process.StandardError.ReadToEndAsync(token);
            await process.WaitForExitAsync(token);
            await output; await error;
            if (process.ExitCode != 0) throw new
                IOException("Windows hat die Dienständerung nicht bestätigt.");
        }
    }
}
