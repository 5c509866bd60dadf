/*
 * Runs a Windows service that, once a minute, finds a single paired installation through the
 * registry, reads its DPAPI-protected registration and identity files, checks a second admin
 * service's install state and posts an RSA-PSS-signed status report to a fixed HTTPS address.
 * Program either runs self-checks of the image-path and endpoint rules or, only when started with
 * the service flag as SYSTEM on Windows, hands control to ServiceBase. OnStart launches Loop,
 * which calls Send, and Send calls Profile, Read, State and the StatusPolicy351 helpers in that
 * order. Any exception other than cancellation only skips that round.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text.Json;
using Microsoft.Win32;
using UsbAdminStatus;

internal class Program {
    private static int Main(string[] args) {
        // The self-check path needs exactly this one argument, and it works on path and endpoint
        // strings alone, never on the registry or key store.
        if (args.SequenceEqual(new[] { "--worker-tests351" })) {
            // Mono gives an empty Program Files folder; the root stands in for it there.
            string programFiles = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + Path.DirectorySeparatorChar);
            var bin = Path.Combine(programFiles, "TorraRixPair65");
            // The image string has the exact shape CheckImage accepts: a quoted path to
            // TorraRix.exe inside a "v"-prefixed version folder under the install folder,
            // followed by --service.
            string image = "\"" + Path.Combine(bin, "v0.4.118", "TorraRix.exe") + "\" --service";
            // The well-formed image must pass, because CheckImage throws IOException on any
            // rejection and that would end the run unhandled.
            StatusService351.CheckImage(image, bin);
            int checks = 1;
            // Each decoy breaks one rule: text after --service, a different switch, a different
            // exe name, an install folder other than bin, and a version folder without the v
            // prefix.
            foreach (string decoy in new[] {
                image + " extra", image.Replace("--service", "--broker-service"),
                image.Replace("TorraRix.exe", "other.exe"),
                image.Replace("TorraRixPair65", "Other"),
                image.Replace("v0.4.118", "other")
            }) {
                bool rejected = false;
                try { StatusService351.CheckImage(decoy, bin); }
                catch (IOException) { rejected = true; }
                // A single decoy that CheckImage lets through fails the whole run.
                if (!rejected) throw new IOException("Scope test.");
                checks++;
            }
            foreach (string endpoint in new[] {
                "https://bus-one.example/usb-product-control-test",
                "https://bus-two.example/usb-product-control-test"
            }) {
                if (!StatusService351.AllowedEndpoint(endpoint)) throw new IOException("Migration endpoint denied");
                checks++;
            }
            // Only exact string matches pass, so an added query, a different host or plain http is
            // rejected.
            foreach (string endpoint in new[] {
                "https://other.invalid/",
                "https://bus-one.example/usb-product-control-test?x",
                "http://bus-two.example/usb-product-control-test"
            }) {
                if (StatusService351.AllowedEndpoint(endpoint)) throw new IOException("Foreign endpoint accepted");
                checks++;
            }
            // checks ends at 11: one valid image, five decoys, two allowed endpoints and three
            // foreign ones.
            Console.WriteLine("PASS " + checks + " worker source-path and pinned migration cases; no pairing, key or registry read.");
            return 0;
        }
        // Any other argument list, or a caller that is not SYSTEM on Windows, returns exit code 2
        // without starting the service.
        if (args.SequenceEqual(new[] { "--status-service351" }) &&
            OperatingSystem.IsWindows() &&
            System.Security.Principal.WindowsIdentity.GetCurrent().IsSystem) {
            ServiceBase.Run(new StatusService351());
            return 0;
        }
        return 2;
    }
}

internal sealed record Pair351(string HostId, string TenantId, string Endpoint);

internal sealed record Removed351(string HostId);

/// <summary>
/// MachineKey chooses in Send whether the CNG key opens from the machine store or from the running
/// account's store.
/// </summary>
internal sealed record Identity351(string KeyName, string Certificate, bool MachineKey = false);

internal sealed class StatusService351 : ServiceBase {
    /// <summary>
    /// OnStart creates both fields and OnStop reads them; they stay null if a stop comes before a
    /// start, hence the null-conditional calls.
    /// </summary>
    private CancellationTokenSource? stop;
    private Task? task;

    public StatusService351() { ServiceName = "NorneVelAdminStatus351"; AutoLog = false; }
    protected override void OnStart(string[] args) {
        stop = new CancellationTokenSource();
        task = Task.Run(() => Loop(stop.Token));
    }
    protected override void OnStop() {
        stop?.Cancel();
        // Waits at most three seconds for Loop to see cancellation, and exceptions from the task
        // are swallowed so a faulted loop cannot block stopping.
        try { task?.Wait(3000); } catch { }
        stop?.Dispose();
    }
    /// <summary>
    /// Case-insensitive names let the decrypted JSON use any casing for the record properties.
    /// </summary>
    private static readonly JsonSerializerOptions json = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// A missing registry value becomes an empty string instead of null.
    /// </summary>
    private static string Text(RegistryKey key, string name) => Convert.ToString(key.GetValue(name)) ?? "";
    /// <summary>
    /// Rejects links and junctions, which carry the reparse-point attribute; with directory set it
    /// also requires an existing directory, and GetAttributes already throws on a missing path.
    /// </summary>
    private static void Plain(string path, bool directory = false) {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked status source.");
        if (directory && !Directory.Exists(path)) throw new IOException("Missing source.");
    }
    private static T Read<T>(string file) {
        Plain(file);
        // Caps the encrypted input at 32 KiB before any decryption.
        if (new FileInfo(file).Length > 32 * 1024) throw new IOException("Source too large.");
        // CurrentUser scope with no extra entropy means the file must have been protected under
        // the account the service runs as.
        byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser);
        // A JSON null throws, and the decrypted bytes are zeroed whether deserialization succeeds
        // or fails.
        try { return JsonSerializer.Deserialize<T>(plain, json) ?? throw new IOException("Missing source."); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
    private static (string DataRoot, string BinRoot) Profile() {
        string? name = null;
        string? image = null;
        // Exactly one of the three service names may be registered: a second match throws as
        // ambiguous and none throws as unpaired. The matched name also names the Program Files and
        // ProgramData folders.
        foreach (string candidate in new[] { "TorraRix", "TorraRixPair65", "TorraRixCustomer" }) {
            using var service = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + candidate);
            if (service == null) continue;
            if (name != null) throw new IOException("Ambiguous source.");
            name = candidate;
            image = Text(service, "ImagePath");
        }
        if (name == null) throw new IOException("No paired installation.");
        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var bin = Path.Combine(programFiles, name);
        var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), name);
        // The registered ImagePath must point into bin before any folder is checked.
        CheckImage(image, bin);
        Plain(bin, true);
        Plain(data, true);
        Plain(Path.Combine(data, "Agent"), true);
        return (data, bin);
    }
    /// <summary>
    /// Ordinal equality with no normalization, so a trailing slash, a query or a change of case
    /// fails.
    /// </summary>
    internal static bool AllowedEndpoint(string endpoint) => endpoint == "https://bus-one.example/usb-product-control-test" || endpoint == "https://bus-two.example/usb-product-control-test";
    internal static void CheckImage(string? image, string bin) {
        if (image == null || !image.StartsWith('"') || !image.EndsWith("\" --service", StringComparison.Ordinal))
            throw new IOException("Unconfirmed source.");
        // Drops the leading quote and the trailing `" --service`. For `"C:\Program
        // Files\TorraRixPair65\v0.4.118\TorraRix.exe" --service` this leaves the bare
        // exe path, whose grandparent must equal bin.
        string executable = image[1..^"\" --service".Length];
        string version = Path.GetDirectoryName(executable) ?? "";
        // Besides the grandparent check, the executable must already be a full, normalized path,
        // so relative segments fail, and the version folder must be v followed by a parsable
        // version such as 0.4.118.
        if (!string.Equals(Path.GetDirectoryName(version), bin, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetFullPath(executable), executable, StringComparison.OrdinalIgnoreCase) ||
            Path.GetFileName(executable) != "TorraRix.exe" ||
            !Path.GetFileName(version).StartsWith('v') || !System.Version.TryParse(Path.GetFileName(version)[1..], out _))
            throw new IOException("Unconfirmed source.");
    }
    /// <summary>
    /// Hashes the whole file with SHA-256 as uppercase hex, the format of the constant State
    /// compares against.
    /// </summary>
    private static string FileHash(string path) { using var f=File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(f)); }
    /// <summary>
    /// Returns not_installed when the admin service key is absent, mismatch when its image, binary
    /// hash, config size or config fields differ, error on any exception, and otherwise installed
    /// or stopped from the live service status.
    /// </summary>
    private static string State(string data, Pair351 pair, string certificate) {
        using var service = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\NorneVelUsbRemoteAdmin303");
        if (service == null) return "not_installed";
        try {
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var bin = Path.Combine(programFiles, "O-S-COMPUTER Remote Admin", "v0.4.104");
            var exe = Path.Combine(bin, "BrameRixConnect.exe");
            var conf = Path.Combine(bin, "admin.json");
            Plain(bin, true); Plain(exe); Plain(conf);
            // ImagePath must equal the quoted exe followed by exactly the --admin-service303
            // switch.
            if (Text(service, "ImagePath") != "\"" + exe + "\" --admin-service303" || FileHash(exe) != "079C56D319C0C8E997A0BD14A0B487ECAA1C2911DE6158FBAB8A6D2CC4107FA2") return "mismatch";
            if (new FileInfo(conf).Length > 32768) return "mismatch";
            using var a = JsonDocument.Parse(File.ReadAllText(conf));
            using var b = JsonDocument.Parse(File.ReadAllText(Path.Combine(data, "machine.json")));
            var root = a.RootElement;
            // OwnerSid must match machine.json in the data root, tenant and host must match the
            // registration, and a missing property throws, so it yields error.
            if (root.GetProperty("OwnerSid").GetString() != b.RootElement.GetProperty("OwnerSid").GetString() ||
                root.GetProperty("TenantId").GetString() != pair.TenantId ||
                root.GetProperty("HostId").GetString() != pair.HostId ||
                root.GetProperty("HostCertificateSha256").GetString() != UsbAdminStatus.StatusPolicy351.Hash(certificate) ||
                string.IsNullOrWhiteSpace(root.GetProperty("IssuerPublicKey").GetString())) return "mismatch";
            using var controller = new ServiceController("NorneVelUsbRemoteAdmin303");
            return controller.Status == ServiceControllerStatus.Running ? "installed" : "stopped";
        } catch { return "error"; }
    }
    private static async Task Send(CancellationToken ct) {
        var (dataRoot, _) = Profile();
        var agent = Path.Combine(dataRoot, "Agent");
        var pair = Read<Pair351>(Path.Combine(agent, "registration.dpapi"));
        var removed = Path.Combine(agent, "registration-removed.dpapi");
        // A removal marker for the same host stops reporting, while a marker for another host is
        // ignored.
        if (File.Exists(removed) && Read<Removed351>(removed).HostId == pair.HostId) return;
        // Invalid ids or an unlisted endpoint end the round without an exception.
        if (!UsbAdminStatus.StatusPolicy351.IsValidId(pair.TenantId) || !UsbAdminStatus.StatusPolicy351.IsValidId(pair.HostId) ||
            !AllowedEndpoint(pair.Endpoint)) return;
        var identity = Read<Identity351>(Path.Combine(agent, "identity.dpapi"));
        using var key = CngKey.Open(identity.KeyName, CngProvider.MicrosoftSoftwareKeyStorageProvider, identity.MachineKey ? CngKeyOpenOptions.MachineKey : CngKeyOpenOptions.None);
        // Signing goes ahead only if the key allows no export at all.
        if (key.ExportPolicy != CngExportPolicies.None) throw new IOException("Identity protection changed.");
        using var rsa = new RSACng(key);
        // The millisecond timestamp and a fresh 32-digit hex nonce make each report distinct.
        var report = new StatusReport351(pair.TenantId, pair.HostId, State(dataRoot, pair, identity.Certificate), "0.4.119",
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Guid.NewGuid().ToString("N"));
        // The signature is computed over the Canonical form of the unsigned report and stored as
        // Base64 in a copy made with with.
        report = report with { Signature = Convert.ToBase64String(rsa.SignData(System.Text.Encoding.UTF8.GetBytes(UsbAdminStatus.StatusPolicy351.Canonical(report)), HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) };
        // Redirects are not followed, and a request gives up after 15 seconds.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(15) };
        using var response = await http.PostAsync("https://admin-status.example/api/device-admin-status351", new StringContent(JsonSerializer.Serialize(report), System.Text.Encoding.UTF8, "application/json"), ct);
        // A non-success reply throws, and Loop drops it before waiting for the next round.
        if (!response.IsSuccessStatusCode) throw new IOException("Status not confirmed.");
    }
    private static async Task Loop(CancellationToken ct) {
        // Each round runs Send and then waits 60 seconds, so one failed round never stops the
        // service.
        while (!ct.IsCancellationRequested) {
            try { await Send(ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch { }
            // Cancellation during the delay exits at once instead of waiting out the minute.
            try { await Task.Delay(TimeSpan.FromSeconds(60), ct); }
            catch (OperationCanceledException) { break; }
        }
    }
}
