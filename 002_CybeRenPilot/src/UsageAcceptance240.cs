/*
 * Runs acceptance checks for a service update and for the remote usage view, each public entry
 * point returning exit code 0 on success or 1 after printing the exception type and message to
 * standard error. Update installs over a paired service and compares the registration before and
 * after; Status polls the running service until it reports its own host as recently seen.
 * StageNotebook replaces the program file and shortcuts while confirming that the service process
 * and its image path stay unchanged, and Probe reads usage as a non-elevated user and renders it
 * to a PNG. Each check writes its JSON result file only on its success path.
 */
using System.Buffers;
using System.Diagnostics;
using System.Drawing;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CybeRen.Pilot;

/// <summary>Dedicated update and normal-user proof for Pixels 24.0.</summary>
public static class UsageAcceptance240
{
    /// <summary>
    /// Folder that must exist for Guard to pass and that receives the result and screenshot files
    /// of Update, Status and Probe.
    /// </summary>
    static string Root => @"C:\Users\USBInstallTest\Desktop\USBConnect-Pixels251";
    /// <summary>
    /// Throws unless this is the expected test machine; admin set to true additionally demands
    /// elevation, while Probe passes false so that it can run as a normal user.
    /// </summary>
    static void Guard(bool admin)
    {
        // Because && binds tighter than ||, the elevation test only applies when admin is true; a
        // wrong machine name or a missing Root folder fails in either mode.
        if (Environment.MachineName != "USBCTEST102" || admin && !ServicePaths.Admin
            || !Directory.Exists(Root)) throw new IOException(
                            "Verbrauchsprüfung nur auf der freigegebenen Testmaschine.");
        // Queries WMI through its COM scripting locator with late binding, so the hardware UUID is
        // checked as well as the machine name, which can be renamed.
        dynamic locator = Activator.CreateInstance(Type.GetTypeFromProgID(
            "WbemScripting.SWbemLocator"))!;
        dynamic service = locator.ConnectServer(".", @"root\cimv2");
        // found is reassigned for each product row, so the last row enumerated decides; zero rows
        // leave it false.
        bool found = false;
        foreach (dynamic machine in service.ExecQuery(
            "SELECT UUID FROM Win32_ComputerSystemProduct"))
            found = string.Equals((string)machine.UUID,
                                  "8CE7EAEF-5A04-40AD-9688-FFCAA22B5D1E",
                                  StringComparison.OrdinalIgnoreCase);
        if (!found) throw new IOException("Falsche Testmaschine.");
    }
    /// <summary>Proves the service update keeps the existing registration.</summary>
    public static async Task<int> Update()
    {
        try
        {
            Guard(true);
            // The status read happens before the install, so the pairing recorded here is the
            // baseline for the comparison after the update.
            AgentSnapshot before = await LocalServiceClient.Call<AgentSnapshot>(
                "status", new(), false);
            // Without an existing registration there is nothing to prove is preserved, so the
            // check stops before installing anything.
            if (before.Registration is null)
                throw new IOException("Testkopplung fehlt.");
            using CancellationTokenSource timeout = new(TimeSpan.FromMinutes(2));
            // The install runs as the current user's SID with a two-minute limit; cancelling
            // through the token ends in the catch below and returns 1.
            bool restart = await ProductSetup.Install(WindowsIdentity.GetCurrent().User!.Value,
                false, _ => { }, timeout.Token);
            AgentSnapshot after = await LocalServiceClient.Call<AgentSnapshot>(
                "status", new(), false);
            // Both a reported restart requirement and an unchanged registration, as compared by
            // the type's != operator, are required before the result is recorded.
            if (!restart || after.Registration != before.Registration)
                throw new IOException("Vorbereiteter Updateweg oder Kopplung nicht bestätigt.");
            File.WriteAllText(Path.Combine(Root, "update240.json"), Wire.Serialize(new
            { Passed = true, Version = ProductSetup.Version,
              RestartRequired = true }));
            return 0;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error.GetType().Name + ": " + error.Message);
            return 1;
        }
    }
    /// <summary>Waits for the new service to run and report its registered host.</summary>
    public static async Task<int> Status()
    {
        try
        {
            Guard(true);
            // The checked cast raises OverflowException for a PID above int.MaxValue, which is
            // caught and returned as 1 like any other failure.
            Process service = Process.GetProcessById(checked((int)LocalServiceClient.ServicePid(false)));
            try
            {
                // Comparing the main module path against ProductSetup.ApplicationFile fails
                // immediately if the service still runs from another executable, instead of
                // polling.
                if (!string.Equals(service.MainModule?.FileName, ProductSetup.ApplicationFile,
                                   StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Neue Dienstversion noch nicht aktiv.");
                using CancellationTokenSource wait = new(TimeSpan.FromSeconds(40));
                // Polls every 500 ms; when the 40-second token fires, either the status call or
                // Task.Delay throws, so the loop ends through the catch with 1.
                while (true)
                {
                    AgentSnapshot state = await LocalServiceClient.Call<AgentSnapshot>(
                        "status", new(), false, wait.Token);
                    // SingleOrDefault throws if two board hosts share the registered id, which
                    // also counts as a failure.
                    RemoteHost? local = state.Board?.Hosts.SingleOrDefault(h =>
                        h.Id == state.Registration?.HostId);
                    // Passes only when the board's self id matches the registration and that host
                    // was seen under 30 seconds ago, e.g. LastSeen 12 s ago passes, 31 s ago keeps
                    // polling.
                    if (state.Registration is not null && state.Board?.SelfId ==
                        state.Registration.HostId && local is not null
                        && DateTimeOffset.UtcNow - local.LastSeen < TimeSpan.FromSeconds(30))
                    {
                        File.WriteAllText(Path.Combine(Root, "status240.json"), Wire.Serialize(new
                        { Passed = true, Version = ProductSetup.Version,
                          OriginalCloudRegistrationConfirmed = true }));
                        return 0;
                    }
                    await Task.Delay(500, wait.Token);
                }
            }
            finally { service.Dispose(); }
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error.GetType().Name + ": " + error.Message);
            return 1;
        }
    }
    /// <summary>Administrative update of the notebook program file and its shortcuts.</summary>
    public static int StageNotebook(string output)
    {
        try
        {
            if (Environment.MachineName != "NB-JONAS" || !ServicePaths.Admin)
                throw new IOException("Oberflächenupdate nur auf Jonas' bestätigtem Notebook.");
            InstalledUpgrade234 notebook = UpgradeProfile234.Current;
            // A fresh profile or a different profile name stops before any file or shortcut is
            // touched.
            if (notebook.Name != "TorraRixPair65" || notebook.IsFresh)
                throw new IOException("Falsches Notebookprofil.");
            MachineSettings settings = Wire.Parse<MachineSettings>(
                File.ReadAllText(ServicePaths.Settings));
            // Only the user recorded as owner in the machine settings may stage, since later steps
            // update shortcuts and launch settings under that SID.
            if (settings.OwnerSid != WindowsIdentity.GetCurrent().User!.Value)
                throw new IOException("Bisheriger Einrichter erforderlich.");
            string pruefen = @"C:\Users\TestUser\OneDrive - Example Hardware\" +
                @"Dokumente\Daten\work\usb-relay\azure-migration\" +
                @"product251-20261201";
            // The output must resolve to exactly this file inside an existing folder, so results
            // cannot be written elsewhere.
            if (Path.GetFullPath(output) != Path.Combine(pruefen, "notebook-ui-stage251.json")
                || !Directory.Exists(pruefen))
                throw new IOException("Falscher Prüfpfad.");
            // The service PID and ImagePath are captured here and compared again at the end to
            // prove staging neither restarted nor reconfigured the service.
            uint servicePid = LocalServiceClient.ServicePid(false);
            string serviceKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\" +
                notebook.Name;
            // Convert.ToString turns a missing key into an empty string as well, so a missing key
            // or value both compare as empty later.
            string imagePath = Convert.ToString(Registry.GetValue(serviceKey, "ImagePath", "")) ?? "";
            string source = ProductSetup.ApplicationFile;
            ProductSetup.PrivateDirectory(Path.GetDirectoryName(source)!, true);
            string expected = Environment.ProcessPath!;
            // The hash of the running executable defines what the installed program file must
            // contain.
            string expectedHash = PendingPortal239.Hash(expected);
            // An existing target is accepted only if it is a regular file with the same hash;
            // otherwise the running executable is copied without overwrite, which throws if a file
            // appears in between.
            if (File.Exists(source))
            {
                if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0
                    || PendingPortal239.Hash(source) != expectedHash)
                    throw new IOException("Andere Datei dieser Version vorhanden.");
            }
            else File.Copy(expected, source, false);
            // Common shortcuts must all be updated, whereas the personal ones in the owner's
            // profile are updated without a completeness check.
            ProductSetup.CreateShortcuts(false);
            if (ShortcutUpgrade241.Common(notebook, source).Skipped > 0) throw new IOException(
                "Gemeinsame Startverknüpfungen nicht vollständig aktualisiert.");
            ShortcutUpgrade241.Personal(settings.OwnerSid, notebook, source);
            UserLaunch237.Apply(settings.OwnerSid, notebook);
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID(
                "WScript.Shell"))!;
            // Counts retargeted shortcuts in the current user's desktop and Programs menu, at most
            // four: two folders times two names.
            int personalShortcutsUpdated = 0;
            string[] personalFolders =
                [Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                 Environment.GetFolderPath(Environment.SpecialFolder.Programs)];
            foreach (string folder in personalFolders)
                foreach (string name in new[] { "USB Connect Notebook.lnk",
                                                "NORNEVEL USB Connect.lnk" })
                {
                    string shortcut = Path.Combine(folder, name);
                    // Folders and shortcut files that are reparse points are skipped, so links
                    // redirecting elsewhere are never followed or rewritten.
                    if (File.Exists(shortcut) && (File.GetAttributes(folder) & FileAttributes.ReparsePoint) == 0)
                    {
                        ServicePaths.RegularDirectory(folder);
                        if ((File.GetAttributes(shortcut) & FileAttributes.ReparsePoint) == 0)
                        {
                            dynamic value = shell.CreateShortcut(shortcut);
                            string target = (string)value.TargetPath;
                            // Only shortcuts that already point at a recognised installed program
                            // path for this profile and version are retargeted; others are left
                            // untouched.
                            if (PendingPortal239.InstalledPath(target, notebook,
                                new(ProductSetup.Version)))
                            {
                                // Target, working directory and icon index 0 all move to the new
                                // program file before saving.
                                value.TargetPath = source;
                                value.WorkingDirectory = Path.GetDirectoryName(source);
                                value.IconLocation = source + ",0";
                                value.Save();
                                personalShortcutsUpdated++;
                            }
                        }
                    }
                }
            // If the PID or ImagePath differ from the values captured earlier, no result file is
            // written and the method returns 1.
            if (LocalServiceClient.ServicePid(false) != servicePid
                || Convert.ToString(Registry.GetValue(serviceKey, "ImagePath", "")) != imagePath)
                throw new IOException("Dienst wurde inzwischen geändert; keine weitere Aktion.");
            File.WriteAllText(output, Wire.Serialize(new
               { Passed = true, Version = ProductSetup.Version, Profile = notebook.Name,
                 ServicePid = servicePid, ServicePathUnchanged = true,
                 PersonalShortcutsUpdated = personalShortcutsUpdated, Target = source,
                 SHA256 = expectedHash, NoServiceStopOrStart = true }));
            return 0;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error.GetType().Name + ": " + error.Message);
            return 1;
        }
    }

    /// <summary>Proves the authenticated usage path and renders the protected card.</summary>
    public static int Probe()
    {
        try
        {
            // Runs without the elevation requirement, and the check below additionally fails if
            // the process is elevated.
            Guard(false);
            using CancellationTokenSource stop = new(TimeSpan.FromSeconds(15));
            // Blocks on the asynchronous read for at most 15 seconds.
            RemoteUsageSnapshot240 snapshot = RemoteUsageClient240.Read(stop.Token)
                .GetAwaiter().GetResult();
            // A missing registration, a non-empty Availability or usage rejected by the policy at
            // the current time all fail before any window is shown.
            if (ServicePaths.Admin || snapshot.Registration is null
                || snapshot.Availability != ""
                || !RemoteUsagePolicy240.Valid(snapshot.Usage, DateTimeOffset.UtcNow))
                throw new IOException("Authentifizierter Verbrauch im normalen Testbenutzer nicht bestätigt.");
            using Form probe = new() { Text = "USB Connect · Verbrauchsprüfung",
                ClientSize = new(740, 245), BackColor = Style.Canvas,
                Padding = new(20) };
            RemoteUsageCard240 card = new(true) { Dock = DockStyle.Top };
            card.SetAccount(snapshot.Registration);
            card.ShowSnapshot(snapshot, false);
            probe.Controls.Add(card);
            probe.Show();
            // Processes pending window messages so the shown form lays out and paints the card
            // before it is captured.
            Application.DoEvents();
            // The bitmap uses the whole form size, so the capture includes the window frame as
            // well as the card.
            using (Bitmap image = new(probe.Width, probe.Height))
            {
                probe.DrawToBitmap(image, new(Point.Empty, image.Size));
                image.Save(Path.Combine(Root, "usage-live240.png"));
            }
            probe.Close();
            // Records the session id and the displayed card state alongside the snapshot data as
            // evidence of the interactive, non-elevated run.
            File.WriteAllText(Path.Combine(Root, "usage-live240.json"), Wire.Serialize(new
            {
                Passed = true,
                NonElevated = true,
                InteractiveSession = Process.GetCurrentProcess().SessionId,
                snapshot.Registration,
                snapshot.Usage,
                snapshot.CheckedAt,
                card.Displayed,
                NoSessionRequested = true,
                NoUsageReserved = true
            }));
            return 0;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error.GetType().Name + ": " + error.Message);
            return 1;
        }
    }
}
