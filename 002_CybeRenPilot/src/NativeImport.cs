/*
 * Drives the vendored usbip client to detach the device imported for a lease, without dropping a
 * port that cannot be tied to that lease's record. Every Run first re-verifies the vendor folder
 * against a SHA-256 list. Detach loads the stored ImportRecord and hands it to DetachRecord.
 * DetachRecord reads the port list, ParsePorts splits it into one block per port, and DetachPort
 * picks the single port to drop. The record is saved and archived only if no step throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CybeRen.Pilot;

public sealed record ImportRecord(string LeaseId, string BusId, string VendorProduct, int LocalPort, int Port, string Phase);
public sealed record PortRecord(int Number, string Block)
{
    public bool Matches(ImportRecord r)
        => Regex.IsMatch(Block, @"(?im)^\s*-> usbip://127\.0\.0\.1:" + r.LocalPort + "/" + Regex.Escape(r.BusId) + @"\s*$")
        && Regex.Matches(Block, @"(?im)^\s*-> usbip://").Count == 1
        && Block.Contains("(" + r.VendorProduct + ")", StringComparison.OrdinalIgnoreCase)
        && Regex.IsMatch(Block, @"\APort\s+\d+: device in use at ");
}

public static class NativeImport
{
    public static string Vendor => Path.Combine(ServicePaths.Bin, "Vendor");

    private static string CheckClient()
    {
        var manifest = Path.Combine(ServicePaths.Bin, "vendor.sha256");
        // Both the list and the folder must exist, and a folder that is a reparse point is refused
        // before any file in it is hashed.
        if (!File.Exists(manifest) || !Directory.Exists(Vendor)) throw new IOException("USB-Importtreiber fehlt oder benötigt Administratorrechte. Programmeinrichtung abschließen.");
        if ((File.GetAttributes(Vendor)&FileAttributes.ReparsePoint)!=0) throw new IOException("Verknüpfter USB-Programmordner nicht erlaubt.");
        var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Every line, a blank one included, must be "<64 hex digits>|<name>.exe" or ".dll". A
        // repeated name, a missing file, a file that is a reparse point, or a hash that differs
        // from the listed one stops the check.
        foreach (var raw in File.ReadAllLines(manifest)){ var p=raw.Trim().Split('|'); if(p.Length!=2||!Regex.IsMatch(p[0],@"\A[0-9A-Fa-f]{64}\z")||!Regex.IsMatch(p[1],@"\A[A-Za-z0-9_.-]+\.(exe|dll)\z")) throw new IOException("USB-Prüfliste ungültig."); var file=Path.Combine(Vendor,p[1]); if(!names.Add(p[1])||!File.Exists(file)||(File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0||!Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))).Equals(p[0],StringComparison.OrdinalIgnoreCase)) throw new IOException("USB-Programmdateien weichen vom geprüften Bestand ab."); }
        // The list must name usbip.exe plus at least one other file, and the folder may hold no
        // top-level file that the list does not name.
        if(!names.Contains("usbip.exe")||names.Count<2||Directory.GetFiles(Vendor).Any(x=>!names.Contains(Path.GetFileName(x)))) throw new IOException("USB-Programmdateien unvollständig.");
        return Path.Combine(Vendor, "usbip.exe");
    }

    /// <summary>
    /// The client is re-verified on every call, so a changed file fails the next command; each
    /// command gets a 45-second limit.
    /// </summary>
    public static async Task<string> Run(IEnumerable<string> args, CancellationToken ct = default)
        => await NativeInventory.Run(CheckClient(), args, TimeSpan.FromSeconds(45), ct);

    public static List<PortRecord> ParsePorts(string? text)
    {
        // Empty or whitespace output is read as no imported ports.
        if (string.IsNullOrWhiteSpace(text)) return [];
        var s = text.Replace("\r\n", "\n").Trim();
        const string head = "Imported USB devices\n====================\n";
        // After line endings are normalised and the text trimmed, it must begin with this exact
        // two-line header.
        if (!s.StartsWith(head, StringComparison.Ordinal)) throw new IOException("USB-Portzustand ist nicht eindeutig.");
        var all = Regex.Matches(s, @"(?m)^Port ([0-9]{1,3}):");
        // Every line starting with the word Port must be a "Port N:" line with one to three
        // digits, so an unfamiliar Port line fails instead of being skipped.
        if (all.Count == 0 || Regex.Matches(s, @"(?m)^Port\b").Count != all.Count) throw new IOException("Unbekannte USB-Portliste.");
        var res = new List<PortRecord>();
        // Numbers must be 1 to 255 and unique. Each block runs from its Port line to the next one
        // or to the end: with ports 1 and 3, the block of port 1 ends where "Port 03:" begins.
        for (int i = 0; i < all.Count; i++) { int n = int.Parse(all[i].Groups[1].Value); if (n < 1 || n > 255 || res.Any(x => x.Number == n)) throw new IOException("USB-Portliste mehrdeutig."); int end = i + 1 < all.Count ? all[i + 1].Index : s.Length; res.Add(new PortRecord(n, s.Substring(all[i].Index, end - all[i].Index))); }
        return res;
    }

    internal static bool EndpointPresent89(ImportRecord record,IReadOnlyList<PortRecord> ports)
    {
        // Looser than Matches: any block that names the record's local endpoint counts, whatever
        // its port number or bus id.
        return ports.Any(p=>p.Block.Contains("127.0.0.1:"+record.LocalPort+"/",StringComparison.OrdinalIgnoreCase));
    }

    internal static int? DetachPort(ImportRecord record, IReadOnlyList<PortRecord> ports)
    {
        // A failed import never yields a port to detach; it passes only if its endpoint appears in
        // no block.
        if(record.Phase=="Failed"){
            PairingRecovery.Validate(record.LeaseId,record);
            if(EndpointPresent89(record,ports))throw new IOException("Eigener fehlgeschlagener Import ist noch nicht nachweislich abwesend. Kein Port wird getrennt.");
            return null;
        }
        // With no imported ports at all there is nothing to detach, even for a record whose port
        // was never stored.
        if (ports.Count == 0) return null;
        // With ports present, a stored port of 0 cannot be tied to any of them and stops the
        // detach.
        if (record.Port == 0) throw new IOException("Ein früherer Importversuch ist ungeklärt. Kein fremder Port wird getrennt.");
        var p = ports.SingleOrDefault(x => x.Number == record.Port);
        // A stored port that is no longer listed counts as already detached.
        if (p == null) return null;
        // A listed port that fails Matches throws instead of dropping another connection's device.
        if (!p.Matches(record)) throw new IOException("Gespeicherter Port gehört nicht mehr zu dieser Verbindung.");
        return p.Number;
    }

    internal static async Task DetachRecord(ImportRecord record, Func<CancellationToken, Task<string>> readPorts, Func<int, CancellationToken, Task> detach, Action<ImportRecord> save, CancellationToken ct = default)
    {
        // Validate a complete provider snapshot BEFORE calling usbip detach.
        if (record.Phase == "Detached") return;
        var before = ParsePorts(await readPorts(ct));
        var target = DetachPort(record, before);
        if (target != null)
        {
            await detach(target.Value, ct);
            // The list is read again and the detach counts only if the port number is gone;
            // otherwise save is never reached and the record keeps its phase.
            if (ParsePorts(await readPorts(ct)).Any(x => x.Number == target.Value)) throw new IOException("USB-Trennung nicht bestätigt.");
        }
        // A failed record stays Failed; any other phase becomes Detached.
        save(record with { Phase = record.Phase == "Failed" ? "Failed" : "Detached" });
    }

    public static async Task Detach(PrivateFiles files, string lease, CancellationToken ct)
    {
        // Without a stored record for the lease nothing happens, and ArchiveDetached is not
        // called.
        var name = "import-" + lease; if (!files.Exists(name)) return;
        var r = files.Read<ImportRecord>(name);
        // readPorts runs "usbip port" and detach runs "usbip detach --port N", both through the
        // verified Run.
        await DetachRecord(r, t => Run(["port"], t), async (p, t) => await Run(["detach", "--port", p.ToString()], t), v => files.Save(name, v), ct);
        await PairingRecovery.ArchiveDetached(files, lease, ct);
    }
}
