/*
 * Identifies the installed TorraRix service and turns it into an InstalledUpgrade234 profile with
 * its paths, pipe names and version. Read collects the ImagePath of each registered known service
 * and refuses when a matching Broker service exists. It also notes leftover data folders and
 * unknown TorraRix-prefixed services. It then hands the leftovers to RetainedRecovery362 or
 * delegates to UnifiedSetup237 through DecideCurrent. Select accepts exactly one known service
 * whose quoted image points to a versioned TorraRix.exe under Program Files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using Microsoft.Win32;

namespace CybeRen.Pilot;

public sealed record InstalledUpgrade234(
    string Name,
    string Bin,
    string Data,
    string Pipe,
    string RemotePipe,
    string ImagePath,
    string Exe,
    Version Version,
    bool IsFresh = false,
    bool IsRecovery = false);

public static class UpgradeProfile234
{
    public static readonly string[] Names =
        ["TorraRix", "TorraRixPair65", "TorraRixCustomer"];
    /// <summary>
    /// Lazy runs Read once per process, so registry changes made later are not seen. With this
    /// constructor, an exception thrown by Read is cached and rethrown on each access to Current.
    /// </summary>
    private static readonly Lazy<InstalledUpgrade234> current =
        new(Read);
    public static InstalledUpgrade234 Current => current.Value;

    public static InstalledUpgrade234 Select(
        IReadOnlyDictionary<string, string> services,
        string programFiles,
        string programData,
        Version update)
    {
        // Checking Count first keeps the Single call from throwing. An empty map, two services or
        // an unlisted name all end here.
        if (services.Count != 1 ||
            !Names.Contains(services.Keys.Single(), StringComparer.Ordinal))
            throw new IOException(
                "Es muss genau eine bekannte USB-Connect-Installation vorhanden sein. " +
                "Keine Installation wird automatisch ersetzt oder zusammengeführt.");

        var name = services.Keys.Single();
        var image = services[name];
        var expectedBase = Path.Combine(programFiles, name);
        var expectedData = Path.Combine(programData, name);
        // Only the exact form "<path>" --service passes. An unquoted path, extra arguments or a
        // different switch is rejected.
        if (!image.StartsWith('"') || !image.EndsWith("\" --service", StringComparison.Ordinal))
            throw new IOException("Der vorhandene Dienstauftrag ist nicht eindeutig.");

        // Strips the leading quote and the trailing quote plus " --service". For example,
        // "C:\Program Files\TorraRix\v0.4\TorraRix.exe" --service becomes C:\Program
        // Files\TorraRix\v0.4\TorraRix.exe.
        var exe = image[1..^"\" --service".Length];
        // A null directory becomes "", whose file name is empty and fails the leading v check
        // below.
        var dir = Path.GetDirectoryName(exe) ?? "";
        var versionText = Path.GetFileName(dir);
        // The path must be <programFiles>\<name>\v<version>\TorraRix.exe. The GetFullPath
        // comparison rejects relative paths and ".." segments. The version must lie between 0.3
        // and the update version, inclusive.
        if (!string.Equals(Path.GetFileName(exe), "TorraRix.exe", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetDirectoryName(dir), expectedBase, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetFullPath(exe), exe, StringComparison.OrdinalIgnoreCase) ||
            !versionText.StartsWith('v') ||
            !Version.TryParse(versionText[1..], out var v) ||
            v < new Version(0, 3) || v > update)
            throw new IOException(
                "Der vorhandene Dienstpfad oder seine Version ist nicht als kompatibles " +
                "USB-Connect-Profil bestätigt. Es wird nichts überschrieben.");

        // The default arm can only be TorraRixCustomer, because the name was already checked
        // against Names.
        var pipe = name switch
        {
            "TorraRix" => "NorneVel.Usb.Agent.v1",
            "TorraRixPair65" => "NorneVel.Usb.Pair65.Agent",
            _ => "NorneVel.Usb.Customer.Agent"
        };
        var remote = name switch
        {
            "TorraRix" => "NorneVel.Usb.RemoteDesktop",
            "TorraRixPair65" => "NorneVel.Usb.Pair65.RemoteDesktop",
            _ => "NorneVel.Usb.Customer.RemoteDesktop"
        };
        // Bin and Data are the expected per-name folders rather than values taken from the image
        // path. IsFresh and IsRecovery keep their false defaults.
        return new(name, expectedBase, expectedData, pipe, remote, image, exe, v);
    }

    /// <summary>
    /// Passes the running product version as the upper version bound, together with the remnant and
    /// unknown flags gathered by Read.
    /// </summary>
    internal static InstalledUpgrade234 DecideCurrent(
        IReadOnlyDictionary<string, string> services,
        string programs,
        string data,
        bool remnants,
        bool unknown) =>
        UnifiedSetup237.Decide(
            services,
            programs,
            data,
            new Version(ProductSetup.Version),
            remnants,
            unknown);

    internal static InstalledUpgrade234 Read()
    {
        var services = new Dictionary<string, string>();
        foreach (var n in Names)
        {
            // A missing service key is skipped, and a key without ImagePath is recorded as an
            // empty string.
            using (var k = Registry.LocalMachine.OpenSubKey(
                $@"SYSTEM\CurrentControlSet\Services\{n}"))
                if (k is not null)
                    services.Add(n, Convert.ToString(k.GetValue("ImagePath")) ?? "");
            using var b = Registry.LocalMachine.OpenSubKey(
                $@"SYSTEM\CurrentControlSet\Services\{n}Broker");
            // A Broker key stops the read for any known name, even one whose own service key is
            // absent.
            if (b is not null)
                throw new IOException(
                    "Eine lokale Betreiberverwaltung ist vorhanden. Dieses Update " +
                    "verändert sie nicht; der Bestand muss getrennt geprüft werden.");
        }
        var programs = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var data = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var remnants = new List<string>();
        var remnant = false;
        // Leftover data is only looked for when no known service is registered, so remnant is
        // false whenever services has entries.
        if (services.Count == 0)
            foreach (var n in Names)
            {
                // GetAttributes succeeds for a file or a directory, so either counts as a remnant.
                // Errors other than not-found, such as access denied, propagate out of Read.
                try { File.GetAttributes(Path.Combine(data, n)); remnant = true; remnants.Add(n); }
                catch (FileNotFoundException) { }
                catch (DirectoryNotFoundException) { }
            }
        // The null-forgiving operator assumes the Services key exists.
        using var service = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Services");
        // Any other service key starting with TorraRix in any case counts as unknown, including a
        // known name spelled with different case.
        var unknown = service!.GetSubKeyNames().Any(n =>
            n.StartsWith("TorraRix", StringComparison.OrdinalIgnoreCase) &&
            !Names.Contains(n, StringComparer.Ordinal));
        // Recovery is taken only with no service, some leftover data and no unknown TorraRix
        // services.
        if (services.Count == 0 && remnant && !unknown)
            return RetainedRecovery362.SelectProfile(remnants, programs, data);
        return DecideCurrent(services, programs, data, remnant, unknown);
    }
}
