/*
 * Repoints two per-user launch entries in one account's registry hive to a new executable path. An
 * entry changes only when it already has the quoted-path-plus-suffix shape and its executable is
 * accepted by UpgradeProfile234.Select. Tests only runs Retarget on sample strings.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace CybeRen.Pilot;

public static class UserLaunch237
{
    /// <summary>
    /// Rewrites an entry only when it is a quoted executable followed exactly by suffix and that
    /// executable passes UpgradeProfile234.Select, whose result is unused. An IOException leaves
    /// the entry alone. "\"…\\v0.4.69\\BrameRixConnect.exe\" --trusted-start" becomes the quoted
    /// target followed by " --trusted-start".
    /// </summary>
    internal static string? Retarget(string? value, string suffix, InstalledUpgrade234 profile, string target)
    {
        if (value == null || !value.StartsWith('"') || !value.EndsWith("\"" + suffix, StringComparison.Ordinal)) return null;
        string? exe;
        // The slice drops the opening quote and the closing quote plus suffix: for "C:\a.exe" --x
        // with suffix " --x" it keeps C:\a.exe. Only IOException is caught, so other exceptions
        // reach the caller.
        try { exe = value[1..^(suffix.Length + 1)]; UpgradeProfile234.Select(new Dictionary<string, string> { [profile.Name] = "\"" + exe + "\" --service" }, Path.GetDirectoryName(profile.Bin)!, Path.GetDirectoryName(profile.Data)!, new Version(ProductSetup.Version)); } catch (IOException) { return null; }
        return "\"" + target + "\"" + suffix;
    }
    public static void Apply(string owner, InstalledUpgrade234 profile)
    {
        // The owner is validated before it is used to build key paths under HKEY_USERS.
        ProductSetup.ValidateOwner(owner);
        // The entries are the Run value and the default value of the osusbconnect open command,
        // and each key is opened writable. A missing key or a non-string value is left as it is,
        // and a value is written only when Retarget returns a string.
        foreach (var (path, valueName, suffix) in new[] { ("Software\\Microsoft\\Windows\\CurrentVersion\\Run", "BrameRixConnectTrustedRemote", " --trusted-start"), ("Software\\Classes\\osusbconnect\\shell\\open\\command", "", " --portal-open \"%1\"") })
        using (var key = Registry.Users.OpenSubKey(owner + "\\" + path, true)) if (key != null && Retarget(key.GetValue(valueName) as string, suffix, profile, ProductSetup.ApplicationFile) is { } n) key.SetValue(valueName, n);
    }
    public static int Tests()
    {
        // Each passing check increments count, and the first failing one throws.
        int count = 0; void Check(bool ok){ if(!ok)throw new IOException("User launch preservation failed"); count++; }
        var p = UpgradeProfile234.Select(new Dictionary<string, string> { ["TorraRixCustomer"] = "\"C:\\Program Files\\TorraRixCustomer\\v0.4.69\\TorraRix.exe\" --service" }, "C:\\Program Files", "C:\\ProgramData", new Version(0, 4, 71, 0));
        var target = "C:\\Program Files\\TorraRixCustomer\\v0.4.71\\TorraRix.exe";
        foreach (var suffix in new[] { " --trusted-start", " --portal-open \"%1\"" })
        {
            // For each suffix the profile's own executable is rewritten, while null and another
            // executable are expected to give null. A different suffix fails the shape check,
            // making eight checks in all.
            Check(Retarget("\"" + p.Exe + "\"" + suffix, suffix, p, target) == "\"" + target + "\"" + suffix);
            Check(Retarget(null, suffix, p, target) == null);
            Check(Retarget("\"C:\\Other\\app.exe\"" + suffix, suffix, p, target) == null);
            Check(Retarget("\"" + p.Exe + "\" --other", suffix, p, target) == null);
        }
        Console.WriteLine("PASS " + count + " existing owner launch-entry cases; no real user registry changed.");
        return 0;
    }
}
