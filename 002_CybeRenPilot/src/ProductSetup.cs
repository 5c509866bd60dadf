/*
 * Installs, checks and removes a Windows background service together with its two embedded driver
 * packages. Install wraps one of three install routes in UnifiedSetup237.GuardedInstall and adds a
 * portal status step for the non-broker service. The fresh route validates the owner SID and
 * creates locked-down Bin and Data folders. For the non-broker service it also sets a firewall
 * block, verifies the packages by SHA-256 and runs their silent installers through Tool. It then
 * copies the running executable into a versioned folder, registers the service with sc.exe, and
 * writes an uninstall entry and shortcuts. Uninstall undoes the services, shortcuts and uninstall
 * entry, and the class keeps no state of its own beyond files and registry.
 */
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using Microsoft.Win32;

namespace CybeRen.Pilot;

public static class ProductSetup
{
    /// <summary>
    /// Uppercase hex SHA-256 digests that VerifyResource compares ordinally against the embedded
    /// "DriverServer" and "DriverClient" resources, so they must stay in the uppercase form that
    /// Convert.ToHexString produces.
    /// </summary>
    public const string ServerHash = "1C984914AEC944DE19B64EFF232421439629699F8138E3DDC29301175BC6D938";
    public const string ClientHash = "38CAD6D4432B52D5BB9409D9AD03B72FDFFC4ADA4CD3A48FBECA1A2752A8518A";
    public static string Version => typeof(ProductSetup).Assembly.GetName().Version!.ToString(3);
    /// <summary>
    /// Each version gets its own folder, for example Bin\v1.4.2\, and VerifyOwnedService relies on
    /// this "\v" prefix.
    /// </summary>
    public static string ApplicationFile => Path.Combine(ServicePaths.Bin, "v" + Version, "TorraRix.exe");

    /// <summary>
    /// A service counts as present only when its registry key has an ImagePath value.
    /// </summary>
    public static bool Exists(bool broker) => Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\" + ServicePaths.Name(broker), "ImagePath", null) != null;

    /// <summary>
    /// Runs three checks in turn and throws the same IOException for each failure. For example,
    /// "S-1-5-21-1-2-3-1001" passes because it has a 5-21 or 12-1 prefix followed by exactly four
    /// numeric parts.
    /// </summary>
    public static void ValidateOwner(string ownerSid)
    {
        if (ownerSid is null || ownerSid.Length > 200 ||
            !System.Text.RegularExpressions.Regex.IsMatch(ownerSid, @"\AS-1-(?:5-21|12-1)-[0-9]+-[0-9]+-[0-9]+-[0-9]+\z"))
            throw new IOException("Einrichtender Windows-Benutzer ungültig.");
        // The regex allows any digit count, so this rejects parts beyond the uint range:
        // "S-1-5-21-1-2-3-4294967296" matches the regex, but its last part overflows uint.
        if (ownerSid.Split('-').Skip(1).Any(part => !uint.TryParse(part, out _)))
            throw new IOException("Einrichtender Windows-Benutzer ungültig.");
        // As a final check a SecurityIdentifier is constructed, and any exception from it becomes
        // the same IOException.
        try { _ = new SecurityIdentifier(ownerSid); }
        catch { throw new IOException("Einrichtender Windows-Benutzer ungültig."); }
    }

    /// <summary>
    /// Reads the whole embedded resource into memory; a missing resource throws with its name in
    /// the message.
    /// </summary>
    public static byte[] Resource(string name)
    {
        using var input = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
            ?? throw new IOException("Installationsbestand unvollständig: " + name);
        using var output = new MemoryStream(); input.CopyTo(output); return output.ToArray();
    }
    public static void VerifyResource(string name, string hash)
    {
        // The hash covers every resource byte, and a mismatch throws before any of that content is
        // written to disk.
        if (!Convert.ToHexString(SHA256.HashData(Resource(name))).Equals(hash, StringComparison.Ordinal))
            throw new IOException("Treiberpaket stimmt nicht mit dem geprüften Original überein.");
    }

    /// <summary>
    /// Gives the folder a fixed access list: SYSTEM and Administrators get full control, and when
    /// program is true Users also get read and execute so the installed program can be run.
    /// </summary>
    internal static void PrivateDirectory(string path, bool program)
    {
        ServicePaths.RegularDirectory(path);
        Directory.CreateDirectory(path);
        var rules = new DirectorySecurity();
        // Blocks inheritance from the parent and drops inherited entries instead of copying them,
        // so only the rules added below apply.
        rules.SetAccessRuleProtection(true, false);
        // The inheritance flags pass each rule on to files and subfolders created later.
        foreach (WellKnownSidType sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            rules.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        if (program)
            rules.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                FileSystemRights.ReadAndExecute, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
        // The rule set is written even when the folder already existed.
        new DirectoryInfo(path).SetAccessControl(rules);
    }
    private static void Write(string path, byte[] content)
    {
        ServicePaths.RegularDirectory(Path.GetDirectoryName(path)!);
        // Refuses to write through an existing file that is a reparse point; a file that does not
        // exist yet is simply created.
        if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Verknüpfte Programmdatei nicht erlaubt.");
        File.WriteAllBytes(path, content);
    }
    /// <summary>
    /// Runs exe without a shell, captures its output and returns the exit code when it is in
    /// allowed. With allowed set to 0 and 3010, an exit of 3010 is returned to the caller, while
    /// 1603 throws.
    /// </summary>
    private static async Task<int> Tool(string exe, IEnumerable<string> args, CancellationToken ct, params int[] allowed)
    {
        var start=new ProcessStartInfo(exe){UseShellExecute=false,CreateNoWindow=true,
            RedirectStandardOutput=true,RedirectStandardError=true};
        // ArgumentList quotes each element separately, so paths containing spaces stay one
        // argument.
        foreach(var a in args) start.ArgumentList.Add(a);
        var p=Process.Start(start)??throw new IOException("Windows-Einrichtung konnte nicht gestartet werden.");
        Task<string> output,error;
        // Both streams start reading before the wait; otherwise a child that fills a redirected
        // pipe would block and never exit.
        try{output=p.StandardOutput.ReadToEndAsync(ct);error=p.StandardError.ReadToEndAsync(ct);
            // On cancellation or a failed wait the whole process tree is killed, kill errors are
            // ignored and the original exception is rethrown.
            try{await p.WaitForExitAsync(ct);}catch{try{p.Kill(true);}catch{}throw;}
            // The text is discarded, but awaiting makes sure both reads have finished and surfaces
            // any read error.
            await output;await error;
            if (!allowed.Contains(p.ExitCode)) throw new IOException(Path.GetFileName(exe)+" meldet Fehler "+p.ExitCode+". Vorhandene Treiber und Verbindungen bleiben erhalten.");
            return p.ExitCode;
        }finally{p.Dispose();}
    }
    private static string SystemTool(string name) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), name);
    /// <summary>
    /// Uses sc.exe from the System folder and accepts only exit code 0.
    /// </summary>
    internal static async Task Sc(IEnumerable<string> args, CancellationToken ct) => await Tool(SystemTool("sc.exe"), args, ct, 0);
    private static void ProtectUsbBackend()
    {
        var type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2") ?? throw new IOException("Windows-Firewall nicht erreichbar.");
        dynamic policy = Activator.CreateInstance(type)!;
        // The values 1, 2 and 4 are the firewall API's domain, private and public profiles; a
        // disabled profile stops setup because the block rule would not apply there.
        foreach (int profile in new[] { 1, 2, 4 })
            if (!(bool)policy.FirewallEnabled[profile]) throw new IOException("USB-Freigabe benötigt die aktive Windows-Firewall in allen Profilen.");
        // With AllowLocalPolicyMerge set to 0 by policy, locally added rules are ignored. A
        // missing value defaults to 1 and passes.
        foreach (string profile in new[] { "DomainProfile", "StandardProfile", "PublicProfile" })
            if (Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\WindowsFirewall\" + profile,
                "AllowLocalPolicyMerge", 1) is int zentral && zentral == 0)
                throw new IOException("Die Firmenrichtlinie muss den USB-Netzwerkschutz zentral erlauben. Einrichtung angehalten.");
        dynamic rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule")!)!;
        rule.Name = "TorraRix-BlockExternal-USBIP";
        rule.Description = "USB-Backend ausschließlich für lokale, geschützte USB-Connect-Verbindungen";
        rule.Protocol = 6; rule.LocalPorts = "3240"; rule.RemoteAddresses = "0.0.0.0-126.255.255.255,128.0.0.0-255.255.255.255,::2-ffff:ffff:ffff:ffff:ffff:ffff:ffff:ffff";
        // Direction 1 is inbound, Action 0 is block, and Profiles 7 is 1|2|4, meaning all three
        // profiles.
        rule.Direction = 1; rule.Action = 0; rule.Profiles = 7; rule.Enabled = true;
        bool matching = false;
        // Every rule with the same name, compared case-insensitively, must match each checked
        // property; the description is not compared. Any difference throws instead of editing the
        // rule.
        foreach (dynamic existing in policy.Rules)
        {
            if (!string.Equals((string)existing.Name, (string)rule.Name, StringComparison.OrdinalIgnoreCase)) continue;
            matching = true;
            if ((int)existing.Action == 0 && (int)existing.Protocol == 6 && (string)existing.LocalPorts == "3240" &&
                (string)existing.RemoteAddresses == (string)rule.RemoteAddresses && (int)existing.Direction == 1 &&
                (int)existing.Profiles == 7 && (bool)existing.Enabled) continue;
            throw new IOException("Vorhandener USB-Netzwerkschutz weicht ab. Bitte prüfen lassen.");
        }
        // The rule is added only when no rule of that name exists, so rerunning setup does not
        // duplicate it.
        if (!matching) policy.Rules.Add(rule);
    }
    private static void VerifyOwnedService(bool broker)
    {
        // A missing ImagePath becomes "", which then fails the check below.
        string image=Convert.ToString(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\"+
            ServicePaths.Name(broker),"ImagePath",""))??"";
        // The image path must start with a quote, Bin and "\v", compared case-insensitively. It
        // must end with the program file name, a closing quote and --service, or --broker-service
        // for the broker, compared ordinally.
        if(!image.StartsWith("\""+ServicePaths.Bin+"\\v",StringComparison.OrdinalIgnoreCase)||
            !image.EndsWith(broker?"\\TorraRix.exe\" --broker-service":
            "\\TorraRix.exe\" --service",StringComparison.Ordinal))
            throw new IOException("Der vorhandene Dienst gehört nicht eindeutig zu dieser Installation.");
    }

    public static Task<bool> Install(string ownerSid, bool broker, Action<string> progress, CancellationToken ct)
    {
        return UnifiedSetup237.GuardedInstall(async () =>
        {
            // IsRecovery is checked before IsFresh, and the chosen route's bool is returned
            // unchanged after the status step.
            bool result = await (UpgradeProfile234.Current.IsRecovery
                ? RetainedRecovery362.Install(ownerSid, broker, progress, ct)
                : UpgradeProfile234.Current.IsFresh
                    ? InstallFresh237(ownerSid, broker, progress, ct)
                    : ExistingUpgrade234.Install(ownerSid, broker, progress, ct));
            // For the non-broker service, the status step runs after whichever route was taken.
            if (!broker)
            {
                progress("Getrennte Statusmeldung fürs Portal wird eingerichtet · USB-Dienst läuft weiter …");
                await AdminStatusSetup351.Install(ct);
            }
            return result;
        });
    }

    /// <summary>
    /// Returns true when a driver installer reported that a reboot is required; in that case the
    /// service is not started.
    /// </summary>
    private static async Task<bool> InstallFresh237(
        string ownerSid, bool broker, Action<string> progress, CancellationToken ct)
    {
        Package50.RequireRelease();
        if (broker) throw new IOException("Die Betreiberverwaltung wird nicht lokal installiert.");
        if (!ServicePaths.Admin) throw new UnauthorizedAccessException("Die Installation benötigt einmalig Administratorrechte.");
        ValidateOwner(ownerSid);
        // Checked before any folder or file is created, so an existing service stops setup without
        // changes.
        if (Exists(broker)) throw new IOException("Inzwischen wurde ein Hintergrunddienst eingerichtet. Bitte das Setup erneut öffnen; vorhandene Dienste werden bei der Neuinstallation nicht beendet.");
        progress("Programm und Windows-Bestand werden geprüft …");
        // Bin is readable by Users, while Data stays limited to SYSTEM and Administrators.
        PrivateDirectory(ServicePaths.Bin, true); PrivateDirectory(ServicePaths.Data, false);
        if (!File.Exists(ServicePaths.Settings))
            Write(ServicePaths.Settings, System.Text.Encoding.UTF8.GetBytes(Wire.Serialize(new MachineSettings(ownerSid))));
        else
        {
            if ((File.GetAttributes(ServicePaths.Settings) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Einrichtungsdatei nicht eindeutig.");
            // An existing settings file is kept and parsed only as a check; the result is
            // discarded.
            Wire.Parse<MachineSettings>(File.ReadAllText(ServicePaths.Settings));
        }
        string stage = Path.Combine(ServicePaths.Data, "Setup");
        PrivateDirectory(stage, false);
        bool restart = false;
        if (!broker)
        {
            progress("USB-Netzwerkschutz wird vorbereitet …");
            // The firewall block is set before the server package is installed.
            ProtectUsbBackend();
            VerifyResource("DriverServer", ServerHash); VerifyResource("DriverClient", ClientHash);
            // The package is installed only when its executable is missing; the version check
            // below applies to both new and existing installs.
            if (!File.Exists(NativeInventory.Usbipd))
            {
                var server = Path.Combine(stage, "usbipd-win_5.3.0_x64.msi"); Write(server, Resource("DriverServer"));
                progress("Windows richtet den USB-Freigabetreiber ein …");
                var code = await Tool(SystemTool("msiexec.exe"), ["/i", server, "/qn", "/norestart", "/l*v", Path.Combine(stage, "server-install.log")], ct, 0, 3010);
                // Exit 3010 means success with a reboot pending; restart accumulates over both
                // installers.
                restart |= code == 3010;
            }
            // The version query may take up to 15 seconds, and its output must contain the
            // expected version text.
            if (!(await NativeInventory.Run(NativeInventory.Usbipd, ["--version"], TimeSpan.FromSeconds(15), ct)).Contains("5.3.0", StringComparison.Ordinal))
                throw new IOException("Vorhandene USB-Freigabetreiberversion benötigt eine getrennte Kompatibilitätsprüfung.");
            var clientFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "USBip");
            var clientExe = Path.Combine(clientFolder, "usbip.exe");
            if (!File.Exists(clientExe))
            {
                var client = Path.Combine(stage, "USBip-0.9.8.1-x64.exe"); Write(client, Resource("DriverClient"));
                progress("Windows richtet den USB-Empfangstreiber ein …");
                var code = await Tool(client, ["/VERYSILENT", "/SUPPRESSMSGBOXES", "/NORESTART", "/TYPE=custom", "/COMPONENTS=main,client", "/TASKS=vcredist", "/DIR=" + clientFolder, "/LOG=" + Path.Combine(stage, "client-install.log")], ct, 0, 3010);
                restart |= code == 3010;
            }
            ServicePaths.RegularDirectory(clientFolder);
            if (!(await NativeInventory.Run(clientExe, ["--version"], TimeSpan.FromSeconds(15), ct)).Contains("0.9.8.1", StringComparison.Ordinal))
                throw new IOException("Vorhandener USB-Empfangstreiber benötigt eine getrennte Kompatibilitätsprüfung.");
            PrivateDirectory(NativeImport.Vendor, true);
            // Copies usbip.exe and every DLL from the client folder into the vendor folder,
            // refusing reparse points.
            foreach (var file in Directory.GetFiles(clientFolder).Where(f => Path.GetFileName(f).Equals("usbip.exe", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(f).Equals(".dll", StringComparison.OrdinalIgnoreCase)))
            {
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new IOException("Verknüpfte Treiberdatei nicht erlaubt.");
                Write(Path.Combine(NativeImport.Vendor, Path.GetFileName(file)), File.ReadAllBytes(file));
            }
            // Manifest lines have the form "HEX|filename" joined by "\n", covering every file now
            // in the vendor folder.
            Write(Path.Combine(ServicePaths.Bin, "vendor.sha256"), System.Text.Encoding.ASCII.GetBytes(string.Join("\n", Directory.GetFiles(NativeImport.Vendor).Select(f => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(f))) + "|" + Path.GetFileName(f)))));
        }
        progress("Programm und Hintergrunddienst werden eingerichtet …");
        PrivateDirectory(Path.GetDirectoryName(ApplicationFile)!, true);
        var source = Environment.ProcessPath ?? throw new IOException("Programmdatei nicht eindeutig.");
        // Under the dotnet host, ProcessPath would be dotnet.exe, which is rejected here.
        if (!Path.GetFileName(source).EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(source).Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase)) throw new IOException("Bitte das vollständige Installationsprogramm starten.");
        // Checked again after the long driver steps, so a service created in the meantime stops
        // setup.
        if (Exists(broker)) throw new IOException("Der Installationsbestand wurde inzwischen geändert. Vorhandener Dienst bleibt unverändert.");
        // The copy is skipped when running from the installed file; otherwise the file is written
        // only when missing or when its hash differs.
        if (!source.Equals(ApplicationFile, StringComparison.OrdinalIgnoreCase))
        {
            var content = File.ReadAllBytes(source);
            if (!File.Exists(ApplicationFile) || !SHA256.HashData(content).AsSpan().SequenceEqual(SHA256.HashData(File.ReadAllBytes(ApplicationFile)))) Write(ApplicationFile, content);
        }
        // The third-party notices stay beside the installed product files.
        var thirdPartyFolder = Path.Combine(ServicePaths.Bin, "ThirdParty");
        PrivateDirectory(thirdPartyFolder, true);
        // Names without a dot get ".txt": "LicenseServer" becomes "LicenseServer.txt", while
        // "SourceServer.zip" keeps its name.
        foreach (var name in new[] { "LicenseServer", "LicenseClient", "SourceServer.zip", "SourceClient.zip", "LicenseWebView", "NoticeWebView" })
            Write(Path.Combine(thirdPartyFolder, name.Contains('.') ? name : name + ".txt"), Resource(name));
        // The path is quoted so that spaces in Bin do not split it.
        var image = "\"" + ApplicationFile + "\" " + (broker ? "--broker-service" : "--service");
        // sc.exe expects each "key=" and its value as separate arguments; the service starts
        // delayed at boot and runs as LocalSystem.
        if (!Exists(broker)) await Sc(["create", ServicePaths.Name(broker), "binPath=", image, "start=", "delayed-auto", "obj=", "LocalSystem", "DisplayName=", broker ? "NORNEVEL USB · Verwaltung" : "NORNEVEL USB · Verbindungen"], ct);
        else throw new IOException("Ein inzwischen eingerichteter Dienst wird nicht ersetzt.");
        // Restarts after 5, 15 and 60 seconds, and the failure count resets after 86400 seconds,
        // which is one day.
        await Sc(["failure", ServicePaths.Name(broker), "reset=", "86400", "actions=", "restart/5000/restart/15000/restart/60000"], ct);
        // Failure flag 1 makes the recovery actions also apply when the service stops with an
        // error code.
        await Sc(["failureflag", ServicePaths.Name(broker), "1"], ct);
        await Sc(["description", ServicePaths.Name(broker), "USB-Verbindungen, automatischer Wiederanlauf und geschützte Zertifikatserneuerung. Läuft auch ohne Benutzeranmeldung."], ct);
        // CreateSubKey opens or creates the key, so a rerun overwrites the values.
        using (var uninstall = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + ServicePaths.AgentName))
        {
            uninstall.SetValue("DisplayName", "NORNEVEL USB Connect");
            uninstall.SetValue("DisplayVersion", Version);
            uninstall.SetValue("Publisher", "NORNEVEL");
            uninstall.SetValue("InstallLocation", ServicePaths.Bin);
            uninstall.SetValue("DisplayIcon", ApplicationFile);
            uninstall.SetValue("UninstallString", "\"" + ApplicationFile + "\" --uninstall");
            uninstall.SetValue("NoModify", 1);
            uninstall.SetValue("NoRepair", 1);
        }
        CreateShortcuts(broker);
        bool storageNeedsSignOut = false;
        if (!broker)
        {
            progress("Windows-Dateigrößengrenze wird auf knapp 4 GB angehoben …");
            // The returned flag only changes the final message.
            storageNeedsSignOut = StorageWindowsLimit.Configure();
        }
        // The service is started only when no reboot is pending; WaitForStatus throws if it is not
        // running within 30 seconds.
        if (!restart) { using var service = new ServiceController(ServicePaths.Name(broker)); service.Start(); service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30)); }
        progress(restart
            ? "Installiert. Windows muss vor der ersten Verbindung neu gestartet werden."
            : storageNeedsSignOut
                ? "Bereit. Die höhere Explorer-Dateigrenze gilt nach Windows-Neustart; ‚Datei speichern‘ funktioniert sofort."
                : "Installiert. Dein Rechner ist bereit zum Koppeln.");
        return restart;
    }

    /// <summary>
    /// Creates or overwrites links on the all-users desktop and in the all-users Start menu, and
    /// the broker link passes --operator.
    /// </summary>
    internal static void CreateShortcuts(bool broker)
    {
        var type = Type.GetTypeFromProgID("WScript.Shell")!;
        dynamic shell = Activator.CreateInstance(type)!;
        foreach (var folder in new[] { Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms) })
        {
            string path = Path.Combine(folder, broker ? "NORNEVEL USB Verwaltung.lnk" : "NORNEVEL USB Connect.lnk");
            dynamic link = shell.CreateShortcut(path);
            link.TargetPath = ApplicationFile;
            link.Arguments = broker ? "--operator" : "";
            link.WorkingDirectory = Path.GetDirectoryName(ApplicationFile);
            // ",0" selects the first icon in the executable.
            link.IconLocation = ApplicationFile + ",0";
            link.Description = "Geräte sicher verbinden · NORNEVEL";
            link.Save();
        }
    }

    public static async Task Uninstall(CancellationToken ct)
    {
        // Status and remote-admin parts are removed first, then services, shortcuts and finally
        // the uninstall entry.
        Package50.RequireRelease();
        if (!ServicePaths.Admin) throw new UnauthorizedAccessException();
        await AdminStatusSetup351.Remove(ct);
        RemoteAdminSetup347.Remove(true);
        // The non-broker service is handled before the broker, and each service's ownership is
        // verified before it is stopped. A foreign service under the same name therefore throws
        // untouched, while a service already deleted stays deleted.
        foreach (bool broker in new[] { false, true })
            if (Exists(broker))
            {
                VerifyOwnedService(broker);
                using var service = new ServiceController(ServicePaths.Name(broker));
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    service.Stop();
                    // Waits up to 35 seconds and throws if the service has not stopped, so delete
                    // is not reached.
                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(35));
                }
                await Sc(["delete", ServicePaths.Name(broker)], ct);
            }
        foreach (var folder in new[] { Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms) })
            foreach (string link in new[] { "NORNEVEL USB Verwaltung.lnk", "NORNEVEL USB Connect.lnk" })
            {
                var path = Path.Combine(folder, link);
                // Both link names are tried in both folders, and reparse-point entries are left in
                // place.
                if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0) File.Delete(path);
            }
        // With false, a missing key raises no exception, so repeated uninstalls work.
        Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + ServicePaths.AgentName, false);
    }
}
