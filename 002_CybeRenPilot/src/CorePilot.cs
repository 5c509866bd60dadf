/*
 * Records which running TorraRix GUI processes belong to an installed version, so that a later
 * updated executable can recognise exactly those processes. Capture runs elevated before the
 * update. It hashes each eligible process image and writes a manifest beside the update target.
 * Prepare runs later from the application itself: it rereads that manifest, validates it against
 * the current profile and target hash, and rechecks each listed process. It returns a
 * PendingBindings239 that admits only those rechecked processes. Any failure yields the empty
 * binding, so nothing is allowed.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace CybeRen.Pilot;

/// <summary>Manifest binding the update target to the installed GUI processes that were running when it was captured.</summary>
public sealed record PendingLaunch239(int Schema, string Profile, string Target, string TargetSHA256, List<PendingWindow239> Windows);
/// <summary>
/// Immutable set of process identities that passed Prepare's live checks; it is the only thing
/// callers query.
/// </summary>
public sealed class PendingBindings239
{
    private readonly List<PendingWindow239> windows;
    internal PendingBindings239(IEnumerable<PendingWindow239> values) { windows = values.ToList(); }
    /// <summary>
    /// Requires exactly one entry with the same PID, start ticks and path, compared
    /// case-insensitively on the path. The start-time match keeps a reused PID from passing.
    /// </summary>
    public bool Allows(uint pid, string path, long started) => windows.Count(w => w.ProcessId == pid && w.StartedUtcTicks == started && string.Equals(w.File, path, StringComparison.OrdinalIgnoreCase)) == 1;
    /// <summary>
    /// Creates a new empty instance on each access; its Allows is always false.
    /// </summary>
    public static PendingBindings239 Empty => new(Array.Empty<PendingWindow239>());
}
public static class PendingPortal239
{
    private static string Manifest(string target) => Path.Combine(Path.GetDirectoryName(target)!, "pending-portal239.json");
    internal static string Hash(string path) { using var stream=File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(stream)); }
    /// <summary>
    /// Accepts only 64 uppercase hex characters, which matches Convert.ToHexString output from
    /// Hash.
    /// </summary>
    private static bool Digest(string value) => value is { Length: 64 } && value.All(static c => char.IsAsciiHexDigitUpper(c));
    /// <summary>
    /// Asks UpgradeProfile234.Select to resolve a service command line built from this path against
    /// the profile's install roots. The path counts as installed only when Select picks it back as
    /// the executable. Per Tests, a sibling version folder under Program Files passes, while a Temp
    /// copy or the v9.9.9 folder fails.
    /// </summary>
    internal static bool InstalledPath(string path, InstalledUpgrade234 profile, Version version)
    {
        try
        {
            var exe = "\"" + path + "\" --service";
            var selected = UpgradeProfile234.Select(new Dictionary<string, string> { [profile.Name] = exe }, Path.GetDirectoryName(profile.Bin)!, Path.GetDirectoryName(profile.Data)!, version);
            return string.Equals(path, selected.Exe, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or NotSupportedException) { return false; }
    }
    /// <summary>
    /// Each clause must hold; a null manifest or null Windows list fails through the pattern
    /// matches. The limit of 16 matches Capture's limit, and distinct PIDs guarantee that Allows
    /// finds at most one entry per PID.
    /// </summary>
    internal static bool Valid(PendingLaunch239? value, InstalledUpgrade234 profile, string target, string targetHash)
    {
        return value is { Schema: 1 } && value.Profile == profile.Name &&
            string.Equals(value.Target, target, StringComparison.OrdinalIgnoreCase) && Digest(value.TargetSHA256) && value.TargetSHA256 == targetHash &&
            value.Windows is { Count: <= 16 } && value.Windows.All(w => w is { ProcessId: > 0, StartedUtcTicks: > 0 } && Digest(w.SHA256) && InstalledPath(w.File, profile, new(ProductSetup.Version))) &&
            value.Windows.Select(w => w.ProcessId).Distinct().Count() == value.Windows.Count;
    }
    public static void Capture(InstalledUpgrade234 profile, string target, string targetHash, uint servicePid)
    {
        // Elevation is required before any process is inspected or the manifest is written.
        if (!ServicePaths.Admin) throw new IOException("Update-Nachweis benötigt die Windows-Bestätigung.");
        var windows = new List<PendingWindow239>();
        foreach (var process in Process.GetProcessesByName("TorraRix"))
            using (process)
            {
                // The current process and the running service are never bound.
                if (process.Id == Environment.ProcessId || process.Id == servicePid) continue;
                try
                {
                    var path = process.MainModule?.FileName;
                    if (path is null || !InstalledPath(path, profile, new(ProductSetup.Version))) continue;
                    ServicePaths.RegularDirectory(Path.GetDirectoryName(path)!);
                    // Processes whose executable is a reparse point are skipped.
                    if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) continue;
                    windows.Add(new(process.Id, process.StartTime.ToUniversalTime().Ticks, path, Hash(path)));
                }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
            }
        // Fails before writing anything, since Valid would reject a manifest with more than 16
        // windows.
        if (windows.Count > 16) throw new IOException("Zu viele geöffnete USB-Connect-Instanzen. Der laufende Dienst bleibt unverändert.");
        var manifest = Manifest(target);
        if (File.Exists(manifest) && (File.GetAttributes(manifest) & FileAttributes.ReparsePoint) != 0) throw new IOException("Verknüpfter Update-Nachweis nicht erlaubt.");
        // Writing to a unique temp file and then moving it over the manifest means readers see
        // either the old file or the complete new one.
        var temporary = manifest + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporary, Wire.Serialize(new PendingLaunch239(1, profile.Name, target, targetHash, windows)));
        File.Move(temporary, manifest, true);
    }
    /// <summary>
    /// Every rejection path returns Empty instead of throwing, so a missing or altered manifest
    /// simply grants nothing.
    /// </summary>
    public static PendingBindings239 Prepare()
    {
        try
        {
            var profile = UpgradeProfile234.Current; var target = ProductSetup.ApplicationFile; var manifest = Manifest(target);
            // A manifest is honoured only when the running profile's executable is this very
            // application file.
            if (!string.Equals(profile.Exe, target, StringComparison.OrdinalIgnoreCase) || !File.Exists(manifest)) return PendingBindings239.Empty;
            ServicePaths.RegularDirectory(Path.GetDirectoryName(manifest)!);
            // Linked manifests or targets and files over 32768 bytes are refused before parsing.
            if ((File.GetAttributes(manifest) & FileAttributes.ReparsePoint) != 0 || (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0 || new FileInfo(manifest).Length > 32768) return PendingBindings239.Empty;
            var value = Wire.Parse<PendingLaunch239>(File.ReadAllText(manifest));
            // Rehashing the live target ties the manifest to these exact bytes; a replaced binary
            // no longer matches TargetSHA256.
            if (!Valid(value, profile, target, Hash(target))) return PendingBindings239.Empty;
            var allowed = new List<PendingWindow239>();
            // Only processes in the caller's own session can be admitted.
            using var self = Process.GetCurrentProcess(); var session = self.SessionId;
            foreach (var wanted in value.Windows)
                try
                {
                    using var process = Process.GetProcessById(wanted.ProcessId);
                    // The start ticks must equal the captured ones; for example, a new process on
                    // PID 123 has a different start time and is skipped.
                    if (process.SessionId != session || process.StartTime.ToUniversalTime().Ticks != wanted.StartedUtcTicks || !string.Equals(process.MainModule?.FileName, wanted.File, StringComparison.OrdinalIgnoreCase)) continue;
                    ServicePaths.RegularDirectory(Path.GetDirectoryName(wanted.File)!);
                    // The image file is rehashed now, so an executable changed since Capture is
                    // dropped.
                    if ((File.GetAttributes(wanted.File) & FileAttributes.ReparsePoint) == 0 && Hash(wanted.File) == wanted.SHA256) allowed.Add(wanted);
                }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or ArgumentException) { }
            return new(allowed);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or ArgumentException) { return PendingBindings239.Empty; }
    }
    /// <summary>
    /// Runs policy checks on in-memory values only; each ok call adds one to n, giving 18 cases per
    /// profile name.
    /// </summary>
    public static int Tests()
    {
        var n = 0; void ok(bool v) { if (!v) throw new IOException("Pending portal binding test failed"); n++; }
        foreach (var name in UpgradeProfile234.Names)
        {
            const string pf = @"C:\Program Files", data = @"C:\ProgramData";
            var target = $@"{pf}\{name}\v{ProductSetup.Version}\TorraRix.exe"; var nested = $@"{pf}\{name}\v0.4.67\TorraRix.exe";
            var profile = UpgradeProfile234.Select(new Dictionary<string,string>{[name]="\""+target+"\" --service"}, pf, data, new Version(ProductSetup.Version));
            var digest = new string('A', 64);
            var one = new PendingWindow239(123, 456, nested, new string('B', 64));
            var value = new PendingLaunch239(1, name, target, digest, new List<PendingWindow239>(1){ one });
            ok(Valid(value, profile, target, digest)); ok(InstalledPath(nested, profile, new(ProductSetup.Version)));
            // Each variant alters one field, covering schema, profile, target, hash, duplicate
            // PID, zero PID or ticks, malformed digest, and foreign or unknown folders; every one
            // must be rejected.
            foreach (var bad in new[]{value with{Schema=2},value with{Profile="Other"},value with{Target=target+".other"},value with{TargetSHA256=new string('C',64)},value with{Windows=new(){one,one}},value with{Windows=new(){one with{ProcessId=0}}},value with{Windows=new(){one with{StartedUtcTicks=0}}},value with{Windows=new(){one with{SHA256="bad"}}},value with{Windows=new(){one with{File=nested.Replace("Program Files","Temp")}}},value with{Windows=new(){one with{File=nested.Replace("v0.4.67","v9.9.9")}}}})ok(!Valid(bad,profile,target,digest));
            var bindings = new PendingBindings239(new[]{one});
            // The uppercase path must still match, confirming that path comparison ignores case.
            ok(bindings.Allows(123,nested,456)); ok(bindings.Allows(123,nested.ToUpperInvariant(),456));
            ok(!bindings.Allows(124,nested,456)); ok(!bindings.Allows(123,nested,457)); ok(!bindings.Allows(123,target,456));
            ok(!PendingBindings239.Empty.Allows(123,nested,456));
        }
        Console.WriteLine($"PASS {n} pending portal process/version/hash/PID-reuse binding policy cases; no real manifest, registry or permission written.");
        return 0;
    }
}
