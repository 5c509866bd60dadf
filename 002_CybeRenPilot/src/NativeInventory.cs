/*
 * Runs external command-line tools and turns the usbipd "state" JSON into DeviceReport lists,
 * falling back to WindowsUsbInventory when usbipd.exe is not in Program Files. RunDetailed86
 * starts a process with redirected output, enforces a timeout and a size limit, and sets a static
 * restart flag; Run returns only stdout. Read and ReadForInventory86 choose the source, and
 * ParseState validates and filters entries. SetShared reads the state, runs bind or unbind for the
 * device's bus id, then reads again to confirm.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.ServiceProcess;

namespace CybeRen.Pilot
{
    public static class NativeInventory
    {
        /// <summary>
        /// Set to true by any tool result that reports a restart as required; nothing in this class
        /// resets it.
        /// </summary>
        public static bool RestartWarningActive86 { get; private set; }
        /// <summary>
        /// The existence of this path decides between usbipd and the Windows fallback in every
        /// reader.
        /// </summary>
        public static readonly string Usbipd = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "usbipd-win", "usbipd.exe");
        public static async System.Threading.Tasks.Task<string> Run(string exe, System.Collections.Generic.IEnumerable<string> args,
            TimeSpan timeout, System.Threading.CancellationToken ct = default)
            => (await RunDetailed86(exe, args, timeout, ct)).Output;
        public static async System.Threading.Tasks.Task<NativeToolOutput86> RunDetailed86(string exe,
            System.Collections.Generic.IEnumerable<string> args, TimeSpan timeout, System.Threading.CancellationToken ct = default)
        {
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true };
            // ArgumentList hands each argument to the process separately, so a bus id is never
            // split or merged.
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi) ?? throw new IOException("USB-Werkzeug konnte nicht gestartet werden.");
            // Both streams are drained before the wait, so a full pipe cannot stall the process.
            var output = p.StandardOutput.ReadToEndAsync(ct); var errors = p.StandardError.ReadToEndAsync(ct);
            using var linked = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
            linked.CancelAfter(timeout);
            // A timeout and a caller cancellation both kill the process tree and surface as the
            // same IOException.
            try { await p.WaitForExitAsync(linked.Token); } catch { try { p.Kill(true); } catch { } throw new IOException("USB-Abfrage benötigt zu lange; Zustand zuerst erneut prüfen."); }
            string text = await output, stderr = await errors;
            // The limit is about one million characters per stream.
            if (text.Length > 1024 * 1024 || stderr.Length > 1024 * 1024) throw new IOException("USB-Werkzeugantwort unerwartet groß.");
            if (p.ExitCode != 0) throw new NativeToolFailed86(p.ExitCode, Path.GetFileName(exe));
            var result = new NativeToolOutput86(text, stderr);
            if (result.RestartRequired) RestartWarningActive86 = true;
            return result;
        }
        public static System.Collections.Generic.List<DeviceReport> ParseState(string text)
        {
            using var doc = JsonDocument.Parse(text);
            if (!doc.RootElement.TryGetProperty("Devices", out var root) || root.ValueKind != JsonValueKind.Array)
                throw new IOException("USB-Geräteliste hat ein unbekanntes Format.");
            var devices = new System.Collections.Generic.List<DeviceReport>();
            foreach (var d in root.EnumerateArray())
            {
                // The helper returns "" for missing or non-string properties, so later checks
                // always get a string.
                string instance = String(d, "InstanceId"), bus = String(d, "BusId"), name = String(d, "Description");
                if (instance.Length > 1024 || name.Length > 512) continue;
                if (!instance.StartsWith(@"USB\VID_", StringComparison.OrdinalIgnoreCase)) continue;
                // An id such as USB\VID_12ab&PID_34cd\5 yields "12AB:34CD".
                var m = Regex.Match(instance, "VID_([0-9A-F]{4})&PID_([0-9A-F]{4})", RegexOptions.IgnoreCase);
                if (!m.Success) continue;
                // The bus id must be the whole string of digits-dash-digits, such as "1-4".
                bool valid = Regex.IsMatch(bus, @"\A\d+-\d+\z");
                bool persisted = !string.IsNullOrEmpty(String(d, "PersistedGuid"));
                // A device is shareable only when its bus id is valid and no client address is
                // set.
                bool busy = !string.IsNullOrEmpty(String(d, "ClientIPAddress"));
                string id = Wire.Hash(instance.ToUpperInvariant());
                devices.Add(new(id, name.Length == 0 ? "USB-Gerät" : name,
                    m.Groups[1].Value.ToUpperInvariant() + ":" + m.Groups[2].Value.ToUpperInvariant(),
                    "USB", bus, valid, persisted, busy, valid && !busy, id));
            }
            // Duplicate hashed ids or more than 128 devices reject the whole list rather than
            // trimming it.
            if (devices.GroupBy(x => x.Id).Any(g => g.Count() > 1) || devices.Count > 128) throw new IOException("USB-Geräteliste nicht eindeutig.");
            return devices;
        }
        private static string String(JsonElement d, string name)
            => d.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";
        public static async System.Threading.Tasks.Task<System.Collections.Generic.List<DeviceReport>> Read(
            System.Threading.CancellationToken ct = default)
            => File.Exists(Usbipd) ? ParseState(await Run(Usbipd, ["state"], TimeSpan.FromSeconds(12), ct))
                : await System.Threading.Tasks.Task.Run(ReadWindows, ct);
        public static async System.Threading.Tasks.Task<System.Collections.Generic.List<DeviceReport>> ReadForInventory86(
            System.Threading.CancellationToken ct = default)
        {
            if (!File.Exists(Usbipd)) return await System.Threading.Tasks.Task.Run(ReadWindows, ct);
            string text = await Run(Usbipd, ["state"], TimeSpan.FromSeconds(12), ct);
            var devices = ParseState(text);
            // The same text is parsed again to map each hashed id back to its raw instance id.
            using var doc = JsonDocument.Parse(text);
            var roots = doc.RootElement.GetProperty("Devices").EnumerateArray()
                .Where(d => String(d, "InstanceId").StartsWith(@"USB\VID_", StringComparison.OrdinalIgnoreCase))
                .ToDictionary(d => Wire.Hash(String(d, "InstanceId").ToUpperInvariant()), d => String(d, "InstanceId"));
            // Devices that have no mapping or fail the health check stay in the list but are
            // marked not present and not shareable.
            return [.. devices.Select(d => !roots.TryGetValue(d.Id, out var instance) || !UsbDeviceReady86.Healthy(instance)
                ? d with { Present = false, CanShare = false } : d)];
        }
        private static System.Collections.Generic.List<DeviceReport> ReadWindows()
            => WindowsUsbInventory.Read();
        public static async System.Threading.Tasks.Task SetShared(string deviceId, bool shared, System.Threading.CancellationToken ct)
        {
            if (!File.Exists(Usbipd)) throw new IOException("USB-Freigabetreiber fehlt. Zuerst die Programmeinrichtung abschließen.");
            // ParseState rejects duplicate ids, so at most one device can match.
            var device = (await Read(ct)).SingleOrDefault(x => x.Id == deviceId && x.Present)
                ?? throw new IOException("Das gewählte USB-Gerät ist nicht mehr vorhanden.");
            if (device.Busy) throw new IOException("Gerät wird bereits verwendet und wird nicht übernommen.");
            // An unchanged state returns before the administrator check, so it needs no elevation.
            if (device.Shared == shared) return;
            if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
                throw new IOException("Zum Ändern der USB-Freigabe muss die Programmeinrichtung mit Administratorrechten abgeschlossen sein.");
            await Run(Usbipd, [shared ? "bind" : "unbind", "--busid", device.BusId], TimeSpan.FromSeconds(20), ct);
            // The confirmation read does not require Present; it looks only at the shared state.
            var refreshed = (await Read(ct)).SingleOrDefault(x => x.Id == deviceId);
            if (refreshed is null || refreshed.Shared != shared) throw new IOException("Neue USB-Freigabe konnte nicht bestätigt werden.");
        }
    }
}
