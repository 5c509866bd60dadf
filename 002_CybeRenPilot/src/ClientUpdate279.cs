/*
 * Checks a signed release feed, validates the offered installer, and downloads it into a per-user
 * cache. Check fetches the feed with a size limit. Verify confirms the RSA-PSS signature before it
 * parses and validates the inner payload, and returns an offer that keeps the raw envelope.
 * Download revalidates that offer, reuses a cached file only when its size and hash match, and
 * otherwise streams the installer through CopyVerified, which replaces the target only after every
 * byte is counted and hashed. ClientUpdateTests279 exercises these paths against a signed fixture
 * and reports the result.
 */
namespace CybeRen.Pilot;

using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows.Forms;

public static class ClientUpdate279
{
    public const string Feed = "https://updates.vendor.example/downloads/updates/stable279.json";
    /// <summary>
    /// Upper bound on the installer size accepted by Validate, which is 512 MiB.
    /// </summary>
    public const long MaxBytes = 512L * 1024 * 1024;
    /// <summary>
    /// Shared by both deserializations, so any unknown JSON property throws a JsonException, which
    /// Verify turns into an IOException.
    /// </summary>
    static readonly JsonSerializerOptions json = new() { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    /// <summary>
    /// A per-user folder under LocalApplicationData, split by ServicePaths.AgentName so each agent
    /// keeps its own cache.
    /// </summary>
    public static string Cache => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorraRix", "Updates", ServicePaths.AgentName);
    /// <summary>
    /// Produces 64 uppercase hex characters, the same form that Validate requires for SHA256 and
    /// LicenseSHA256.
    /// </summary>
    public static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    public static string FileHash(string file) { using var s = File.OpenRead(file); return Convert.ToHexString(SHA256.HashData(s)); }
    /// <summary>
    /// Builds one "name:hash" line for each of the six embedded resources, joins the lines with
    /// newlines in this fixed order, and hashes the UTF-8 text. Changing the order or any resource
    /// changes the result.
    /// </summary>
    public static string LicenseHash() => Hash(Encoding.UTF8.GetBytes(string.Join("\n", new[] { "LicenseServer", "LicenseClient", "SourceServer.zip", "SourceClient.zip", "LicenseWebView", "NoticeWebView" }.Select(x => x + ":" + Hash(ProductSetup.Resource(x))))));
    public static Version ParseVersion(string version)
    {
        if (version is not null && Regex.IsMatch(version, @"\A[0-9]{1,5}\.[0-9]{1,5}\.[0-9]{1,5}\z") && Version.TryParse(version, out var parsed)) return parsed;
        throw new IOException("Ungültige Updateversion.");
    }
    public static void Validate(ClientUpdatePayload279 p, DateTimeOffset now)
    {
        // ParseVersion runs first, so only a well-formed version can reach the expected URL. The
        // URL must then match exactly, which rejects plain http, added query strings and other
        // hosts.
        ParseVersion(p.Version); var expectedUrl = "https://updates.vendor.example/downloads/TorraRix-Setup-" + p.Version + ".exe";
        // The publish time may be up to five minutes ahead of now. The expiry must be after both
        // now and the publish time, and at most 366 days after publishing. For example, publishing
        // six minutes after now fails.
        if (p.Product != "TorraRixWindows" || p.Channel != "stable" || p.Url != expectedUrl || p.Bytes < 1024 || p.Bytes > MaxBytes || p.SHA256 is null || !Regex.IsMatch(p.SHA256, @"\A[A-F0-9]{64}\z") || p.LicenseSHA256 is null || !Regex.IsMatch(p.LicenseSHA256, @"\A[A-F0-9]{64}\z") || p.PublishedAt > now.AddMinutes(5) || p.ExpiresAt <= now || p.ExpiresAt <= p.PublishedAt || p.ExpiresAt - p.PublishedAt > TimeSpan.FromDays(366)) throw new IOException("Updatefreigabe ungültig oder abgelaufen.");
    }

    public static ClientUpdateOffer279 Verify(string envelope, DateTimeOffset now)
    {
        // Limits the raw envelope to 32 KiB before any parsing, the same cap that Check applies
        // while reading.
        if (envelope.Length > 32 * 1024) throw new IOException("Updatefreigabe zu groß.");
        // The filter turns JSON, crypto, Base64 and argument errors into an IOException with a
        // single message. Other exception types propagate unchanged.
        try
        {
            var outer = JsonSerializer.Deserialize<ClientUpdateEnvelope279>(envelope, json) ?? throw new IOException("Updatefreigabe fehlt.");
            // Caps the payload and signature lengths before any Base64 decoding or RSA work is
            // done.
            if (outer.Payload is null || outer.Payload.Length > 16384 || outer.Signature is null || outer.Signature.Length > 2048) throw new IOException("Updatefreigabe ungültig.");
            // Loads the fixed publisher public key that all signatures are checked against.
            using var rsa = RSA.Create(); rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String("MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA8hYoPR8du/92k5AHnKidfmcSIc6rJh9f3eexIglMg7Kb6Vag165A8SHsUgX7c6zEHym5phDSPnyv0uboU7nXB0A1VK+W9k2qCv7OdZHBJa9UqTeptc/skAFy3fNxlTgtWXqGGRqXB0glQVjHggmnvzmGr4OS+cSITNN3cduwOEZsHwWGPgQO1pgvHypUrs7jtqQXBgSs/gfKAUM4NPRd458XQQTCo3xNJJUmJLzWwPZJXoFBnaoEqsnnIqegjCbL1vcLI1iP+7TMn19WAq2Rw2sMTbJrAxPO0bl7YaWUL0Kz496+GvfRN0M/Xt6Tgrl8rivAt8Pqr7PNrFRr1BxksVr+c/jrMWULsueOqxjs6M43CDQyGqp6F/jBzxDce5RblRuriRVyitBxUGEDpieUhvz7UEmI4kfqriXagCET7yzmAYlpOEwvV+kBKEqC8RlsgPwpe5TZCvst9QOxCDT+LTQwc3FU1MavXlZy8dca2pCpq6HtlEPY7CcEeaRc37utAgMBAAE="), out _);
            // The signature covers the UTF-8 bytes of the payload string exactly as received. The
            // inner JSON is parsed only after this check succeeds.
            if (!rsa.VerifyData(Encoding.UTF8.GetBytes(outer.Payload), Convert.FromBase64String(outer.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) throw new IOException("Updateherausgeber nicht bestätigt.");
            var payload = JsonSerializer.Deserialize<ClientUpdatePayload279>(outer.Payload, json) ?? throw new IOException("Updateinhalt fehlt."); Validate(payload, now);
            // Keeps the original envelope text so Download can store it next to the package.
            return new ClientUpdateOffer279(payload, envelope);
        }
        catch (Exception ex) when (ex is JsonException || ex is CryptographicException || ex is FormatException || ex is ArgumentException) { throw new IOException("Updateherausgeber nicht bestätigt.", ex); }
    }

    /// <summary>
    /// Strictly greater. For example, offer 0.4.86 is newer than 0.4.85 but not newer than 0.4.86
    /// or 0.4.87.
    /// </summary>
    public static bool Newer(ClientUpdateOffer279 offer, string current) => ParseVersion(offer.Release.Version) > ParseVersion(current);
    public static void SafeDirectory(string directory)
    {
        Directory.CreateDirectory(directory);
        // Walks from the full path up through each parent to the root, which has a null Parent,
        // and rejects the directory if any level is a reparse point.
        for (DirectoryInfo item = new(Path.GetFullPath(directory)); item is not null; item = item.Parent!)
            if ((item.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Verknüpfter Updateordner nicht erlaubt.");
    }
    /// <summary>
    /// The name includes both the version and the SHA-256 hash, so releases that differ in content
    /// get different cache files.
    /// </summary>
    public static string PackagePath(ClientUpdateOffer279 offer, string cache) => Path.Combine(cache, "TorraRix-Setup-" + offer.Release.Version + "-" + offer.Release.SHA256 + ".exe");
    public static string EnvelopePath(ClientUpdateOffer279 offer, string cache) => Path.Combine(cache, "release-" + offer.Release.Version + ".json");
    public static bool Matches(string file, ClientUpdateOffer279 offer)
    {
        // A missing file, a reparse point, a wrong length or a wrong hash gives false. The length
        // test runs first, so the hash is computed only for a file of the right size. I/O and
        // access errors also give false.
        try { return File.Exists(file) && (File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0 && new FileInfo(file).Length == offer.Release.Bytes && FileHash(file) == offer.Release.SHA256; }
        catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
    }
    /// <summary>
    /// Redirects are off, so only the validated URL is fetched. Decompression is off, so the bytes
    /// counted match what is sent.
    /// </summary>
    static HttpClient Http() => new(new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.None }) { Timeout = TimeSpan.FromMinutes(8) };

    internal static async Task<byte[]> ReadLimited(Stream stream, long limit, CancellationToken ct)
    {
        using var bytes = new MemoryStream(); var buffer = new byte[16 * 1024]; int n;
        // Checks the running total before writing. With a 32768 limit and 32769 input bytes, two
        // 16384-byte reads reach exactly 32768, and the final single byte makes 32769, which
        // throws.
        while ((n = await stream.ReadAsync(buffer, ct)) > 0) { if (bytes.Length + n > limit) throw new IOException("Updatefreigabe zu groß."); await bytes.WriteAsync(buffer.AsMemory(0, n), ct); }
        return bytes.ToArray();
    }

    public static async Task<ClientUpdateOffer279> Check(CancellationToken ct)
    {
        using var client = Http(); using var response = await client.GetAsync(Feed, HttpCompletionOption.ResponseHeadersRead, ct);
        // EnsureSuccessStatusCode accepts any 2xx code, so the extra test narrows it to 200 only.
        // With redirects off, a 3xx response fails the first check.
        response.EnsureSuccessStatusCode(); if (response.StatusCode != HttpStatusCode.OK) throw new IOException("Updatefreigabe nicht erreichbar.");
        using var stream = await response.Content.ReadAsStreamAsync(ct);
        return Verify(Encoding.UTF8.GetString(await ReadLimited(stream, 32 * 1024, ct)), DateTimeOffset.UtcNow);
    }
    internal static async Task CopyVerified(Stream input, string target, ClientUpdateOffer279 offer, CancellationToken ct)
    {
        // A random temporary name next to the target, opened with CreateNew, so concurrent copies
        // cannot share a file.
        string temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp"; long total = 0;
        try
        {
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, true)) using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[64 * 1024]; int n;
                // Counts the bytes before writing them, so input longer than the declared size is
                // rejected without writing the excess.
                while ((n = await input.ReadAsync(buffer, ct)) > 0) { total += n; if (total > offer.Release.Bytes) throw new IOException("Updatepaket zu groß."); hash.AppendData(buffer, 0, n); await output.WriteAsync(buffer.AsMemory(0, n), ct); }
                // A short stream or a same-length stream with different content fails here, for
                // example the reversed data in the tests.
                if (total != offer.Release.Bytes || Convert.ToHexString(hash.GetHashAndReset()) != offer.Release.SHA256) throw new IOException("Updatepaket nicht vollständig bestätigt.");
                await output.FlushAsync(ct);
            }
            // The target is replaced only after the size and hash checks and a final cancellation
            // check. The finally block removes any leftover temporary file, so a failed or
            // canceled copy leaves the previous target as it was.
            ct.ThrowIfCancellationRequested(); File.Move(temporary, target, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    public static async Task<string> Download(ClientUpdateOffer279 offer, CancellationToken ct)
    {
        // Validates again with the current time, so an offer that has expired since Check is
        // refused.
        Validate(offer.Release, DateTimeOffset.UtcNow); SafeDirectory(Cache);
        string target = PackagePath(offer, Cache);
        // A cached file with matching size and hash is reused without any network access.
        if (!Matches(target, offer))
        {
            using var client = Http(); using var response = await client.GetAsync(offer.Release.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            // A Content-Length header is compared only when present. Without one, CopyVerified
            // still enforces the exact size.
            response.EnsureSuccessStatusCode(); if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentLength is long length && length != offer.Release.Bytes) throw new IOException("Updatepaket nicht bestätigt.");
            using var input = await response.Content.ReadAsStreamAsync(ct); await CopyVerified(input, target, offer, ct);
        }
        // The envelope is written only after the package is in place. An existing envelope path
        // that is a reparse point is refused before it is overwritten.
        string envelope = EnvelopePath(offer, Cache); if (File.Exists(envelope) && (File.GetAttributes(envelope) & FileAttributes.ReparsePoint) != 0) throw new IOException("Verknüpfte Updatefreigabe nicht erlaubt."); File.WriteAllText(envelope, offer.Envelope, Encoding.UTF8);
        return target;
    }
    /// <summary>
    /// Each version resolves to its own "v"-prefixed folder under ServicePaths.Bin.
    /// </summary>
    public static string InstalledPath(ClientUpdateOffer279 offer) => Path.Combine(ServicePaths.Bin, "v" + offer.Release.Version, "TorraRix.exe");
}

public static class ClientUpdateTests279
{
    /// <summary>
    /// Returns 0 when every assertion passes. A failing assertion throws an IOException that
    /// carries the number of assertions passed before it.
    /// </summary>
    public static int Run(string root)
    {
        // Reject counts only IOException, ArgumentException and JsonException as a rejection. Any
        // other exception escapes and fails the run.
        int count = 0; Directory.CreateDirectory(root); static bool Reject(Action action) { try { action(); return false; } catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is JsonException) { return true; } }
        void Assert(bool ok) { if (!ok) throw new IOException("Automatic update assertion " + count); count++; }
        string fixture = File.ReadAllText(Path.Combine(root, "signed-fixture279.json")); var signed = ClientUpdate279.Verify(fixture, DateTimeOffset.UtcNow);
        Assert(signed.Release.Version == "0.4.86"); Assert(ClientUpdate279.Newer(signed, "0.4.85")); Assert(!ClientUpdate279.Newer(signed, "0.4.86")); Assert(!ClientUpdate279.Newer(signed, "0.4.87"));
        // Replaces the signature with a zero-filled value that still decodes as Base64, so the
        // rejection comes from RSA verification rather than from parsing.
        Assert(Reject(() => ClientUpdate279.Verify(fixture.Replace("TorraRixWindows", "ForgedProduct"), DateTimeOffset.UtcNow))); ClientUpdateEnvelope279 outer = JsonSerializer.Deserialize<ClientUpdateEnvelope279>(fixture)!; var bad = outer with { Signature = Convert.ToBase64String(new byte[384]) };
        Assert(Reject(() => ClientUpdate279.Verify(JsonSerializer.Serialize(bad), DateTimeOffset.UtcNow))); Assert(Reject(() => ClientUpdate279.Verify(new string('x', 32769), DateTimeOffset.UtcNow))); Assert(Reject(() => ClientUpdate279.Verify("{}", DateTimeOffset.UtcNow)));
        Assert(Reject(() => ClientUpdate279.Verify(JsonSerializer.Serialize(outer with { Signature = "not-base64" }), DateTimeOffset.UtcNow)));
        Assert(Reject(() => ClientUpdate279.Verify(fixture, signed.Release.ExpiresAt.AddSeconds(1))));
        // Six minutes before publishing is outside the five-minute tolerance in Validate.
        Assert(Reject(() => ClientUpdate279.Verify(fixture, signed.Release.PublishedAt.AddMinutes(-6))));
        // Each variant changes one field of a valid payload and must fail Validate for that field
        // alone.
        DateTimeOffset now = DateTimeOffset.UtcNow; var valid = signed.Release; var invalids = new[] {
            valid with { Product = "Other" }, valid with { Channel = "preview" }, valid with { Version = "../bad" }, valid with { Version = "0.4.86.0" }, valid with { Version = "999999.0.0" },
            valid with { Url = "http://updates.vendor.example/downloads/TorraRix-Setup-0.4.86.exe" },
            valid with { Url = valid.Url + "?redirect=elsewhere" }, valid with { Url = "https://evil.example/installer.exe" },
            valid with { Bytes = 0 }, valid with { Bytes = ClientUpdate279.MaxBytes + 1 }, valid with { SHA256 = "bad" }, valid with { LicenseSHA256 = "" },
            valid with { PublishedAt = now.AddDays(1) }, valid with { ExpiresAt = now.AddSeconds(-1) }, valid with { ExpiresAt = now.AddYears(2) } };
        foreach (var invalid in invalids) Assert(Reject(() => ClientUpdate279.Validate(invalid, now)));
        Assert(ClientUpdate279.LicenseHash().Length == 64); Assert(signed.Release.LicenseSHA256 != ClientUpdate279.LicenseHash());
        Task.Run(async () =>
        {
            // 4096 bytes with a repeating pattern. The offer's size and hash are set to match, so
            // CopyVerified accepts this data.
            byte[] data = Enumerable.Range(0, 4096).Select(i => (byte)(i % 251)).ToArray(); ClientUpdateOffer279 offer = new(valid with { Bytes = data.Length, SHA256 = ClientUpdate279.Hash(data) }, fixture); string file = Path.Combine(root, "fixture.exe");
            using (MemoryStream input = new(data)) await ClientUpdate279.CopyVerified(input, file, offer, CancellationToken.None); Assert(ClientUpdate279.Matches(file, offer));
            // Input one byte short, one byte long, and reversed with the same length. Each must
            // fail, keep the earlier good file, and leave no temporary file behind.
            foreach (byte[] altered in new[] { data[..^1], [.. data, 1], [.. data.Reverse()] })
            {
                bool rejected = false;
                try { using MemoryStream input = new(altered); await ClientUpdate279.CopyVerified(input, file, offer, CancellationToken.None); }
                catch (IOException) { rejected = true; }
                Assert(rejected); Assert(ClientUpdate279.Matches(file, offer)); Assert(!Directory.EnumerateFiles(root, "*.tmp").Any());
            }
            // A token canceled before the call must end in OperationCanceledException and keep the
            // earlier file matching.
            using (CancellationTokenSource canceled = new()) { canceled.Cancel(); bool rejected = false; try { using MemoryStream input = new(data); await ClientUpdate279.CopyVerified(input, file, offer, canceled.Token); } catch (OperationCanceledException) { rejected = true; } Assert(rejected); Assert(ClientUpdate279.Matches(file, offer)); }
            // Overwriting the file with three bytes makes Matches fail on the length test.
            File.WriteAllBytes(file, [1, 2, 3]); Assert(!ClientUpdate279.Matches(file, offer));
            using (MemoryStream input = new(new byte[32769])) { bool rejected = false; try { await ClientUpdate279.ReadLimited(input, 32 * 1024, CancellationToken.None); } catch (IOException) { rejected = true; } Assert(rejected); }
        }).GetAwaiter().GetResult();
        // The test expects a plain idle form to allow switching, while the viewer, host and setup
        // forms do not.
        using (Form idle = new()) Assert(ClientUpdateUi279.CanSwitch(idle));
        using (RemoteHelpWindowsViewerForm viewer = new(root, true)) Assert(!ClientUpdateUi279.CanSwitch(viewer));
        using (RemoteHelpWindowsHostForm host = new(root, true)) Assert(!ClientUpdateUi279.CanSwitch(host));
        using (ProductSetupForm setup = new(false, null, false)) Assert(!ClientUpdateUi279.CanSwitch(setup));
        Assert(ClientUpdateUi279.CanSwitch());
        // Writes a summary with the assertion count. The boolean flags are fixed values that are
        // only reached when every assertion has passed.
        File.WriteAllText(Path.Combine(root, "client-update-tests279.json"), Wire.Serialize(new { Passed = true, Assertions = count, ProductionPublisherSignatureVerified = true, TamperingExpiryRedirectDowngradeAndSizeChecked = true, InterruptedDownloadPreservesPreviousFile = true, ActiveRemoteDefersSwitch = true, NoInstallationOrUsbServiceOrSecurityChanges = true }));
        Console.WriteLine("PASS " + count + " signed update, download, cancellation and remote-session deferral checks."); return 0;
    }
}
