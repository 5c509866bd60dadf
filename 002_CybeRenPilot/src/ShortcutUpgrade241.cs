/*
 * Moves known legacy product shortcuts in the desktop and Programs folders to a new executable,
 * and self-tests that logic. Common and Personal each pick two shell folders and pass them to
 * Repair. Repair opens each named .lnk through the WScript.Shell COM object and asks Eligible
 * whether it qualifies. If so, it rewrites the target, working directory and icon, then reopens
 * the link to confirm the save. Eligible needs a listed file name, empty arguments, and both the
 * old and new targets accepted by InstalledPath for the profile and current product version. Tests
 * runs Eligible cases per profile name plus a real .lnk round trip in its own directory.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
namespace CybeRen.Pilot;
public static class ShortcutUpgrade241
{
    /// <summary>
    /// Only shortcuts with one of these file names are ever touched, and the match ignores case.
    /// </summary>
    static readonly string[] Names = [
        "NORNEVEL USB Connect.lnk",
        "USB Connect Notebook.lnk",
        "USB Connect.lnk"];
    /// <summary>
    /// Shortcuts with any arguments, such as --service or --setup, are rejected, so only plain
    /// launch shortcuts are moved.
    /// </summary>
    internal static bool Eligible(string name, string path, string arguments, InstalledUpgrade234? profile, string target)
        => Names.Contains(name, StringComparer.OrdinalIgnoreCase)
            && string.IsNullOrWhiteSpace(arguments)
            && PendingPortal239.InstalledPath(path, profile, new Version(ProductSetup.Version))
            && PendingPortal239.InstalledPath(target, profile, new Version(ProductSetup.Version));
    internal static ShortcutResult241 Repair(IEnumerable<string> directories, InstalledUpgrade234? profile, string target)
    {
        int changed = 0, skipped = 0;
        // Blank entries and case-insensitive duplicates are dropped, so a folder listed twice is
        // processed and counted once.
        foreach (var directory in directories.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(directory)) continue;
            // An IOException from RegularDirectory counts the whole folder as one skip, and none
            // of its links are opened.
            try { ServicePaths.RegularDirectory(directory); }
            catch (IOException) { skipped++; continue; }
            foreach (var name in Names)
            {
                var link = Path.Combine(directory, name);
                if (!File.Exists(link)) continue;
                try
                {
                    // Links that are reparse points are counted as skipped instead of being read
                    // or rewritten.
                    if ((File.GetAttributes(link) & FileAttributes.ReparsePoint) != 0) { skipped++; continue; }
                    dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!);
                    dynamic shortcut = shell!.CreateShortcut(link);
                    var old = (string)shortcut.TargetPath!;
                    var arguments = (string)shortcut.Arguments!;
                    // An ineligible link is neither changed nor skipped, so it adds to neither
                    // counter.
                    if (!Eligible(name, old, arguments, profile, target)) continue;
                    // A link already pointing at target is not saved again, which is why a second
                    // Repair over the same folder reports zero changes.
                    if (string.Equals((string)shortcut.TargetPath!, target, StringComparison.OrdinalIgnoreCase))
                        continue;
                    shortcut.TargetPath = target;
                    shortcut.WorkingDirectory = Path.GetDirectoryName(target);
                    // Takes the icon at index 0 of the new executable.
                    shortcut.IconLocation = target + ",0";
                    shortcut.Save();
                    // A fresh shortcut object reads the saved file back; a target mismatch becomes
                    // an IOException and is counted as skipped.
                    dynamic verify = shell!.CreateShortcut(link);
                    if (!string.Equals((string)verify.TargetPath!, target, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Startverknüpfung wurde nicht bestätigt.");
                    changed++;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or COMException) { skipped++; }
            }
        }
        return new(changed, skipped);
    }
    public static ShortcutResult241 Common(InstalledUpgrade234 profile, string target)
    {
        // Writing the all-users folders is refused without admin rights instead of failing link by
        // link.
        if (!ServicePaths.Admin) throw new UnauthorizedAccessException("Gemeinsame Startverknüpfungen benötigen die Windows-Bestätigung.");
        return Repair([Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms)], profile, target);
    }
    public static ShortcutResult241 Personal(string owner, InstalledUpgrade234 profile, string target)
    {
        // Runs only when the current process user's SID equals owner, because the personal folders
        // belong to whoever runs the process; otherwise it returns zero changed and zero skipped.
        if (WindowsIdentity.GetCurrent().User?.Value != owner) return new(0, 0);
        return Repair([Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.Programs)], profile, target);
    }
    public static int Tests(string directory)
    {
        Directory.CreateDirectory(directory);
        int count = 0;
        // count tallies passed checks and also identifies the failing check in the exception
        // message.
        void Check(bool ok) { if (!ok) throw new IOException("Shortcut upgrade test failed at " + count); count++; }
        // Each profile name yields eight checks: one per listed name, then --service, --setup, an
        // unknown name, another profile folder and another version.
        foreach (var id in UpgradeProfile234.Names)
        {
            const string pf = @"C:\Program Files", pd = @"C:\ProgramData";
            var old = Path.Combine(pf, id, "v0.4.67", "TorraRix.exe");
            var target = Path.Combine(pf, id, 'v' + ProductSetup.Version, "TorraRix.exe");
            var profile = UpgradeProfile234.Select(new Dictionary<string, string> { [id] = '"' + old + "\" --service" }, pf, pd, new(ProductSetup.Version));
            foreach (var name in Names)
                Check(Eligible(name, old, "", profile, target));
            Check(!Eligible(Names[0], old, "--service", profile, target));
            Check(!Eligible(Names[1], old, "--setup", profile, target));
            Check(!Eligible("Other.lnk", old, "", profile, target));
            Check(!Eligible(Names[0], old.Replace(id, "OtherProfile"), "", profile, target));
            Check(!Eligible(Names[0], old.Replace("v0.4.67", "v9.9.9"), "", profile, target));
        }
        var links = Path.Combine(directory, "real-links");
        Directory.CreateDirectory(links);
        var real = UpgradeProfile234.Select(new Dictionary<string, string> { ["TorraRixCustomer"] = "\"C:\\Program Files\\TorraRixCustomer\\v0.4.71\\TorraRix.exe\" --service" },
            @"C:\Program Files", @"C:\ProgramData", new(ProductSetup.Version));
        var expected = Path.Combine(real.Bin!, 'v' + ProductSetup.Version, "TorraRix.exe");
        dynamic creator = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
        foreach (var name in Names)
        {
            dynamic shortcut = creator.CreateShortcut(Path.Combine(links, name));
            shortcut.TargetPath = real.Exe;
            // USB Connect.lnk gets --setup, so only two of the three links are eligible.
            shortcut.Arguments = name == "USB Connect.lnk" ? "--setup" : "";
            shortcut.Save();
        }
        var fixedResult = Repair([links], real, expected);
        // Expects Changed 2 and Skipped 0, because the --setup link is ignored rather than
        // skipped.
        Check(fixedResult is { Changed: 2, Skipped: 0 });
        dynamic first = creator.CreateShortcut(Path.Combine(links, Names[1]));
        Check((string)first.TargetPath == expected);
        dynamic second = creator.CreateShortcut(Path.Combine(links, Names[2]));
        // The link with arguments must still point at the old executable.
        Check((string)second.TargetPath == real.Exe);
        // A second pass must change nothing, confirming that repair is idempotent.
        Check(Repair([links], real, expected).Changed == 0);
        File.WriteAllText(Path.Combine(directory, "shortcut-tests241.json"), Wire.Serialize(new { Passed = true, Count = count, RealLnkRoundTrip = true, OnlyOwnTestDirectoryWritten = true, NoServiceOrConnectionChange = true }));
        Console.WriteLine("PASS " + count + " legacy shortcut/profile/argument and real .lnk round-trip cases.");
        return 0;
    }
}
