/*
 * Acceptance check for an update, limited to one prepared test machine. Guard refuses unless the
 * machine name, administrator rights, the result folder and the hardware UUID read through WMI all
 * match. Update reads the service status before and after ProductSetup.Install, then requires a
 * restart flag and an unchanged registration. It runs the common and the personal shortcut passes
 * and writes a JSON result into the folder. Any failure prints the exception type and message and
 * returns 1.
 */
using System.Security.Principal;

namespace CybeRen.Pilot;

/// <summary>Update proof: the pairing stays and the start shortcuts point at the new program file.</summary>
public static class ShortcutAcceptance241
{
    static string Root => @"C:\Users\USBInstallTest\Desktop\USBConnect-Update241";
    static void Guard()
    {
        // The cheap checks run before the WMI query is made.
        if (Environment.MachineName != "USBCTEST102" || !ServicePaths.Admin || !Directory.Exists(Root))
            throw new IOException("Verknüpfungsprüfung nur auf der freigegebenen Testmaschine.");
        // WMI is reached through COM late binding via its ProgID, so these calls are resolved at
        // run time.
        dynamic locator = Activator.CreateInstance(Type.GetTypeFromProgID("WbemScripting.SWbemLocator"))!;
        dynamic service = locator.ConnectServer(".", @"root\cimv2");
        bool found = false;
        // The UUID comparison ignores case.
        foreach (dynamic machine in service.ExecQuery("SELECT UUID FROM Win32_ComputerSystemProduct"))
            found = string.Equals((string)machine.UUID, "8CE7EAEF-5A04-40AD-9688-FFCAA22B5D1E", StringComparison.OrdinalIgnoreCase);
        if (!found) throw new IOException("Falsche Testmaschine.");
    }
    public static async Task<int> Update()
    {
        try
        {
            Guard();
            InstalledUpgrade234 profile = UpgradeProfile234.Current;
            // An update needs an existing installation, so a fresh machine is refused.
            if (profile.IsFresh) throw new IOException("Vorhandene Installation fehlt.");
            string owner = WindowsIdentity.GetCurrent().User!.Value;
            AgentSnapshot before = await LocalServiceClient.Call<AgentSnapshot>("status", new(), false);
            if (before.Registration is null) throw new IOException("Testkopplung fehlt.");
            using CancellationTokenSource timeout = new(TimeSpan.FromMinutes(2));
            // The current user's SID is the owner, broker is off, progress is ignored, and the
            // install is limited to two minutes.
            bool restart = await ProductSetup.Install(owner, false, _ => { }, timeout.Token);
            AgentSnapshot after = await LocalServiceClient.Call<AgentSnapshot>("status", new(), false);
            // The registration read after the install is compared with the one read before it.
            if (!restart || after.Registration != before.Registration)
                throw new IOException("Vorbereiteter Updateweg oder Kopplung nicht bestätigt.");
            // The update has already switched the common shortcuts, so a second pass must find
            // nothing left to change or skip. The personal ones are switched here, as the setup
            // window does after an update.
            ShortcutResult241 common = ShortcutUpgrade241.Common(profile, ProductSetup.ApplicationFile);
            ShortcutResult241 personal = ShortcutUpgrade241.Personal(owner, profile, ProductSetup.ApplicationFile);
            // The common pass must change and skip nothing; the personal pass may change any
            // number of shortcuts but must skip none.
            if (common is not { Changed: 0, Skipped: 0 } || personal.Skipped > 0)
                throw new IOException("Startverknüpfungen nicht vollständig aktualisiert.");
            File.WriteAllText(Path.Combine(Root, "update241.json"), Wire.Serialize(new
            { Passed = true, Version = ProductSetup.Version, RestartRequired = restart,
              CommonShortcutsConfirmed = true, PersonalShortcutsUpdated = personal.Changed, NoNewPairing = true }));
            return 0;
        }
        catch (Exception error)
        {
            // Only the exception type name and message are printed, not the stack trace.
            Console.Error.WriteLine(error.GetType().Name + ": " + error.Message);
            return 1;
        }
    }
}
