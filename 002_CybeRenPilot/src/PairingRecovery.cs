/*
 * Keeps per-lease import journals in a private store and retires them once the imported USB port
 * is gone from this host. Read loads every "import-<lease>" file and checks it against its own
 * name; Archive saves a retired copy with a reason and timestamp, then removes the active journal.
 * ArchiveDetached retires a single journal whose phase is Detached or Failed. PrepareReset retires
 * all journals after a confirmed removal, once no command is running, every transfer id has a
 * journal and no journal's port is still present. Any inconsistency throws IOException and leaves
 * the journals in place.
 */
using System.Text.RegularExpressions;

namespace CybeRen.Pilot;

public sealed record RetiredImport(ImportRecord Original, string Reason, DateTimeOffset ImportAbsenceConfirmedAtUtc);

public static class PairingRecovery
{
	public static void Validate(string fileId, ImportRecord record)
	{
		// The file id must be 32 hex digits without hyphens (Guid format "N") and equal LeaseId; a
		// Failed record must carry port 0, so Phase "Failed" with Port 3 is rejected, and BusId
		// looks like "1-4" and VendorProduct like "abcd:1234".
		bool valid = Guid.TryParseExact(fileId, "N", out _) && record.LeaseId == fileId &&
			record.LocalPort is >= 1 and <= 65535 && record.Port is >= 0 and <= 255 &&
			record.Phase is "Pending" or "Connected" or "Detached" or "Failed" &&
			(record.Phase != "Failed" || record.Port == 0) &&
			Regex.IsMatch(record.BusId, @"\A[0-9]+-[0-9]+\z") &&
			Regex.IsMatch(record.VendorProduct, @"\A[0-9A-Fa-f]{4}:[0-9A-Fa-f]{4}\z");
		if (!valid) throw new IOException("USB-Wiederherstellungsdaten sind nicht eindeutig. Die Kopplung bleibt geschützt.");
	}

	public static void RequireAbsent(ImportRecord record, IReadOnlyList<PortRecord> ports)
	{
		// A port that still matches the record, or one that could still be
		// detached for it, keeps the journal in place.
		if (ports.Any(p => p.Matches(record)) || NativeImport.DetachPort(record, ports) is not null)
			throw new IOException("Auf diesem Rechner ist noch eine eigene USB-Verbindung aktiv. Bitte zuerst kontrolliert trennen.");
	}

	public static List<(string Name, ImportRecord Record)> Read(PrivateFiles files)
	{
		var result = new List<(string, ImportRecord)>();
		foreach (var file in Directory.GetFiles(files.Root, "import-*.dpapi"))
		{
			var name = Path.GetFileNameWithoutExtension(file);
			// The file pattern can also match names this stricter check rejects, and one such name
			// aborts the whole read rather than being skipped.
			if (!Regex.IsMatch(name, @"\Aimport-[a-f0-9]{32}\z"))
				throw new IOException("USB-Wiederherstellungsdatei nicht eindeutig.");
			var record = files.Read<ImportRecord>(name);
			// Slicing from 7 drops the "import-" prefix, leaving the lease id that Validate
			// compares with LeaseId.
			Validate(name[7..], record);
			result.Add((name, record));
		}
		return result;
	}

	public static void Archive(PrivateFiles files, string name, ImportRecord record, string reason)
	{
		Validate(name[7..], record);
		// Keep evidence that this machine once imported the device,
		// without preserving an obsolete connection journal in the active area.
		files.Save("retired-" + name + "-" + Guid.NewGuid().ToString("N"), new RetiredImport(record, reason, DateTimeOffset.UtcNow));
		files.Remove(name);
	}
	public static async Task ArchiveDetached(PrivateFiles files, string lease, CancellationToken ct)
	{
		string name = "import-" + lease;
		// A journal that is already gone counts as done, so calling this again returns without
		// error.
		if (!files.Exists(name)) return;
		var record = files.Read<ImportRecord>(name);
		Validate(lease, record);
		if (record.Phase != "Detached" && record.Phase != "Failed")
			throw new IOException("USB-Trennung wurde nicht bestätigt.");
		var ports = NativeImport.ParsePorts(await NativeImport.Run(["port"], ct));
		RequireAbsent(record, ports);
		Archive(files, name, record, "Kontrollierte USB-Trennung");
	}
	// After a confirmed registration removal, import journals are archived only
	// when none of their ports is still present on this host.
	public static async Task<List<string>> PrepareReset(PrivateFiles files, bool removalConfirmed,
		IEnumerable<string> transferIds, bool commandRunning, Func<CancellationToken, Task<string>> readPorts, CancellationToken ct = default)
	{
		if (!removalConfirmed)
			throw new IOException("Die Verwaltung hat keine entfernte Kopplung bestätigt.");
		if (commandRunning)
			throw new IOException("Ein USB-Auftrag wird noch abgeschlossen. Bitte kurz warten.");
		var records = Read(files);
		var transfers = transferIds.ToHashSet();
		// A transfer id with no matching journal stops the reset before any ports are read or
		// files touched.
		if (transfers.Except(records.Select(r => r.Record.LeaseId)).Any())
			throw new IOException("Eine laufende Quellverbindung ist noch nicht geklärt. Wiederherstellungsdaten bleiben erhalten.");
		if (records.Count == 0) return [];
		var ports = NativeImport.ParsePorts(await readPorts(ct));
		// Every record is checked before any is archived, so a single present port leaves all
		// journals untouched.
		foreach (var item in records) RequireAbsent(item.Record, ports);
		foreach (var item in records)
			Archive(files, item.Name, item.Record, "Neue Kopplung nach bestätigter Entfernung");
		// The result holds the distinct transfer ids, which all had journals by the check above.
		return [.. transfers];
	}
}
