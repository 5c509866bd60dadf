/*
 * Checks remote-admin setup rules and provides the framing, capture-retry and clipboard parts of a
 * remote help session. A self-check run asserts which owner SIDs, paired registrations,
 * entitlements and stored bindings RemoteAdminSetup347 accepts or rejects. It then renders that
 * class's preview form to a PNG and writes a JSON summary. Administrator messages travel as a
 * four-byte big-endian length followed by UTF-8 text. Clipboard requests go from
 * RemoteClipboard303 through a one-slot channel, and the reply is matched back by request id;
 * RemoteClipboardErrors312 turns failures into short codes for the wire and back into messages,
 * while RemoteClipboardHost303 does the Windows clipboard work on the owner control's UI thread.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace CybeRen.Pilot;

internal static class RemoteAdminSetupTests347
{
    /// <summary>
    /// Returns 0 only when every check passes. Any failed check throws instead, so the caller sees
    /// a failure as an exception that carries the check's name, and the count of passed checks
    /// appears only in the JSON file.
    /// </summary>
    internal static int Run(string folder)
    {
        Directory.CreateDirectory(folder);
        int checks = 0;
        // Local assertion: a false value throws an IOException named after the check, which stops
        // the run at the first failure. Only checks that pass are counted.
        void ok(bool value, string name)
        {
            if (!value) throw new IOException(name);
            checks++;
        }
        string owner = "S-1-5-21-1-2-3-1001";
        string other = "S-1-5-21-1-2-3-1002";
        // Rejection is signalled by throwing, so returning at all proves acceptance. The ok(true,
        // ...) that follows only counts it.
        RemoteAdminSetup347.RequireOwner(owner, owner);
        ok(true, "Original owner accepted without a machine-name restriction");
        // Rejected counts only IOException or UnauthorizedAccessException; any other exception
        // escapes the whole run.
        ok(Rejected(() => RemoteAdminSetup347.RequireOwner(owner, other)), "Other Windows user rejected");
        ok(Rejected(() => RemoteAdminSetup347.RequireOwner("invalid", owner)), "Malformed owner rejected");
        DateTimeOffset now = DateTimeOffset.UtcNow;
        Registration registration = new Registration(Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"),
            "https://relay-test.example/usb-product-control-test");
        // The host reuses the registration's HostId, so the board holds exactly one matching host.
        RemoteHost host = new RemoteHost(registration.HostId, "Any customer computer", "", now,
            new System.Collections.Generic.List<DeviceReport>(), "", default, null);
        Board board = new Board(registration.HostId, 3, new System.Collections.Generic.List<RemoteHost> { host }, new System.Collections.Generic.List<Lease>());
        RemoteHelpProductInfo info = new RemoteHelpProductInfo("test-issuer", "test", now.AddHours(1), null, null);
        RemoteAdminSetup347.RequireAccount(registration, board, info, now);
        ok(true, "A valid paired customer computer is accepted");
        // Only the host's display name changes between calls, and each call must succeed.
        foreach (string name in new[] { "NORDPC-01", "Customer-AVD-17", "OtherCompany-PC" })
        {
            RemoteAdminSetup347.RequireAccount(registration, board with { Hosts = new System.Collections.Generic.List<RemoteHost> { host with { Name = name } } }, info, now);
            ok(true, "Names do not grant or restrict access");
        }
        ok(Rejected(() => RemoteAdminSetup347.RequireAccount(registration with { HostId = "invalid" }, board, info, now)), "Invalid host rejected");
        ok(Rejected(() => RemoteAdminSetup347.RequireAccount(registration with { TenantId = "invalid" }, board, info, now)), "Invalid tenant rejected");
        ok(Rejected(() => RemoteAdminSetup347.RequireAccount(registration, board with { SelfId = Guid.NewGuid().ToString("N") }, info, now)), "Wrong board owner rejected");
        ok(Rejected(() => RemoteAdminSetup347.RequireAccount(registration, board with { Hosts = new System.Collections.Generic.List<RemoteHost>() }, info, now)), "Missing paired host rejected");
        // The same host listed twice must fail, so the HostId match is expected to be unique and
        // not merely present.
        ok(Rejected(() => RemoteAdminSetup347.RequireAccount(registration, board with { Hosts = new System.Collections.Generic.List<RemoteHost> { host, host } }, info, now)), "Ambiguous host rejected");
        // ValidUntil equal to now is already rejected, so an entitlement counts as expired at its
        // exact end time.
        ok(Rejected(() => RemoteAdminSetup347.RequireAccount(registration, board, info with { ValidUntil = now }, now)), "Expired remote entitlement rejected");
        ok(Rejected(() => RemoteAdminSetup347.RequireAccount(registration, board, info with { AvailabilityError = "unavailable" }, now)), "Unavailable remote entitlement rejected");
        ok(Rejected(() => RemoteAdminSetup347.RequireAccount(registration, board, info with { IssuerPublicKey = "" }, now)), "Missing signed authority rejected");
        RemoteAdminConfig303 config = new RemoteAdminConfig303(owner, registration.TenantId, registration.HostId, new string('A', 64), "test-issuer");
        RemoteAdminSetup347.RequireBinding(config, config);
        ok(true, "Existing matching binding retained");
        // Each copy differs from the stored binding in exactly one field, and every one must be
        // refused.
        foreach (RemoteAdminConfig303 changed in new[] {
            config with { OwnerSid = other }, config with { TenantId = Guid.NewGuid().ToString("N") },
            config with { HostId = Guid.NewGuid().ToString("N") }, config with { HostCertificateSha256 = new string('B', 64) },
            config with { IssuerPublicKey = "other-issuer" }})
            ok(Rejected(() => RemoteAdminSetup347.RequireBinding(config, changed)), "Changed binding cannot overwrite the existing helper");
        // Hashes the embedded resource and compares it with a fixed value, so any changed byte
        // fails this check.
        ok(ClientUpdate279.Hash(ProductSetup.Resource("RemoteAdmin104")) == "079C56D319C0C8E997A0BD14A0B487ECAA1C2911DE6158FBAB8A6D2CC4107FA2", "Embedded helper is byte-identical to the reviewed104build");
        // Show plus DoEvents lets the form lay out before its controls are inspected and drawn.
        using (Form review = RemoteAdminSetup347.Review(true))
        {
            review.Show(); Application.DoEvents();
            // Walks from the form's single FlowLayoutPanel to its single inner panel, then to the
            // buttons. Single throws InvalidOperationException if the layout has a different
            // number of panels, and that escapes as an unnamed failure.
            ok(review.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().All(b => !b.Enabled), "Preview cannot install or remove services");
            using Bitmap bitmap = new Bitmap(review.Width, review.Height); review.DrawToBitmap(bitmap, new Rectangle(Point.Empty, review.Size));
            bitmap.Save(Path.Combine(folder, "admin-setup347.png"));
            review.Close();
        }
        // Every flag except Checks is a fixed literal.
        File.WriteAllText(Path.Combine(folder, "admin-setup347.json"), Wire.Serialize(new { Passed = true, Checks = checks, NoInstallationOrServiceOrSecurityChanges = true, Helper104Unchanged = true, LiveUacTestPassed = false }));
        return 0;
    }

    internal static bool Rejected(Action action)
    {
        try { action(); return false; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return true; }
    }
}

/// <summary>Four-byte big-endian length-prefixed local Administrator framing.</summary>
public static class RemoteAdminWire303
{
    /// <summary>
    /// Payload limit in bytes, shared by Write and Read, so a reader allocates at most this much
    /// per message whatever the header claims.
    /// </summary>
    public const int Maximum = 2_100_000;

    /// <summary>Writes one complete length-prefixed Administrator message.</summary>
    public static async Task Write(Stream stream, string text, CancellationToken ct)
    {
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
        // The limit applies to the encoded bytes, not the string length. Empty text is refused, so
        // a zero header is never written.
        if (bytes.Length < 1 || bytes.Length > Maximum) throw new IOException("Admin-Nachricht zu groß.");
        // Example: a five-byte payload gets the header 00 00 00 05.
        byte[] header = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(header, bytes.Length);
        await stream.WriteAsync(header, ct).ConfigureAwait(false);
        await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Reads one bounded length-prefixed Administrator message.</summary>
    public static async Task<string> Read(Stream stream, CancellationToken ct)
    {
        // ReadExactlyAsync waits for all four bytes and throws EndOfStreamException if the stream
        // ends first.
        byte[] header = new byte[4]; await stream.ReadExactlyAsync(header, ct).ConfigureAwait(false);
        int length = BinaryPrimitives.ReadInt32BigEndian(header);
        // A header with its top bit set reads as negative and fails the < 1 test, as zero does.
        // The check runs before the buffer is allocated.
        if (length < 1 || length > Maximum) throw new IOException("Admin-Nachricht ungültig.");
        byte[] bytes = new byte[length]; await stream.ReadExactlyAsync(bytes, ct).ConfigureAwait(false);
        return System.Text.Encoding.UTF8.GetString(bytes);
    }
}

internal static class RemoteCaptureTransition310
{
    /// <summary>
    /// Retries until current() confirms the captured image, giving up about 1500 clock units after
    /// the first call. Each rejected image goes to discard, refresh runs between attempts, and
    /// pause waits before the next try. By default the clock is Environment.TickCount64 in
    /// milliseconds and the pause is a 25 ms sleep.
    /// </summary>
    internal static T Capture<T>(Func<T> capture, Func<bool> current, Action refresh, Action<T> discard, Func<long> clock = null, Action pause = null)
    {
        clock ??= () => Environment.TickCount64;
        pause ??= () => Thread.Sleep(25);
        long deadline = clock() + 1500;
        while (true)
        {
            T image = default; bool captured = false, valid = false;
            // A Win32Exception is swallowed only if current() reports the state has changed; while
            // current() still holds, it propagates. The finally discards every captured image that
            // is not returned, including when current() itself throws.
            try
            {
                image = capture(); captured = true; valid = current();
                if (valid) return image;
            }
            catch (Win32Exception) when (!current()) { }
            finally { if (captured && !valid) discard(image); }
            // Exceptions from refresh propagate unchanged and end the loop at once.
            refresh();
            // The deadline is checked after refresh and before pause. With the clock at 0, 500,
            // 1000 and 1500, the fourth attempt throws, with its Data tagged for diagnosis.
            if (clock() >= deadline) throw new IOException("Windows-Bildschirmwechsel nicht abgeschlossen.") { Data = { ["NativeStep"] = "capture-transition-timeout" } };
            pause();
        }
    }

    internal static void Test()
    {
        long time = 0; int images = 0, discarded = 0, refreshes = 0; bool valid = false;
        // Trace: at time 0 image 1 is invalid and discarded, and refresh sets valid. The pause
        // moves time to 25, and image 2 is returned, giving one discard and one refresh.
        if (Capture(() => ++images, () => valid, () => { refreshes++; valid = true; }, _ => discarded++, () => time, () => time += 25) != 2 || discarded != 1 || refreshes != 1)
            throw new IOException("Stale capture retry failed");
        foreach (string reason in new[] { "locked", "expired", "stop", "unknown" })
        {
            bool terminal = false;
            // A refresh that throws must end the capture with that same exception type for every
            // reason string.
            try { Capture(() => 1, () => false, () => throw new UnauthorizedAccessException(reason), _ => { }, () => 0, () => { }); }
            catch (UnauthorizedAccessException) { terminal = true; }
            if (!terminal) throw new IOException("Terminal capture guard ignored");
        }
        time = 0; bool limited = false;
        // Each pause adds 500, so the timeout must fire exactly when the clock reads 1500.
        try { Capture(() => 1, () => false, () => { }, _ => { }, () => time, () => time += 500); }
        catch (IOException) { limited = true; }
        if (!limited || time != 1500) throw new IOException("Capture retry was unbounded");
        bool rethrown = false;
        // The native failure happens while current() is true, so it must be rethrown rather than
        // retried.
        try { Capture<int>(() => throw new Win32Exception(5), () => true, () => { }, _ => { }); }
        catch (Win32Exception) { rethrown = true; }
        if (!rethrown) throw new IOException("Unrelated native failure swallowed");
    }
}

/// <summary>One strict, bounded UTF-8 clipboard text check.</summary>
public static class RemoteClipboardText303
{
    /// <summary>
    /// Also used as a cap on UTF-16 length before the more costly UTF-8 count.
    /// </summary>
    public const int MaximumBytes = 65_536;

    /// <summary>Validates client-, wire- and controller-supplied clipboard text.</summary>
    public static string Validate(string text)
    {
        if (text == null || text.Length > MaximumBytes || text.Contains('\0') ||
            Encoding.UTF8.GetByteCount(text) > MaximumBytes ||
            JsonSerializer.Serialize(text).Length > 170_000)
            throw new IOException("Zwischenablage: höchstens 64 KiB Text ohne Nullzeichen.");
        // Returns the same instance, so callers can validate inline.
        return text;
    }
}

/// <summary>Clipboard request channel, usable only while explicitly enabled.</summary>
public sealed class RemoteClipboard303 : IDisposable
{
    /// <summary>
    /// Capacity one. Request uses TryWrite, which fails rather than waits while the slot is
    /// occupied.
    /// </summary>
    private readonly Channel<RemoteHelpPacket> requests = Channel.CreateBounded<RemoteHelpPacket>(
        new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.Wait });
    private readonly object gate = new object();
    /// <summary>
    /// pending and requestId describe the single transfer in flight; all fields are read and
    /// written under gate.
    /// </summary>
    private TaskCompletionSource<string> pending; private string requestId; private bool enabled; private bool filesEnabled; private bool disposed;

    public ChannelReader<RemoteHelpPacket> Requests => requests.Reader;
    /// <summary>
    /// Stays false after Dispose even if SetEnabled later passes true.
    /// </summary>
    public bool Enabled { get { lock (gate) return enabled && !disposed; } }
    /// <summary>True only while enabled, file copy is allowed and the channel is not disposed.</summary>
    public bool FilesEnabled { get { lock (gate) return enabled && filesEnabled && !disposed; } }
    /// <summary>
    /// Every call resets the file flag, so SetEnabled(true) alone turns file copy off.
    /// </summary>
    public void SetEnabled(bool value, bool files = false) { lock (gate) { enabled = value; filesEnabled = files; } }

    public Task<string> Transfer(bool send, string text, CancellationToken ct)
    {
        // A get sends null text. A set is validated before queuing, so oversized text never
        // reaches the channel.
        return Request(send ? "clipboard-set" : "clipboard-get", send ? RemoteClipboardText303.Validate(text) : null, ct);
    }

    /// <summary>File copy request for the frame shown at epoch; the host answers with a FileReply311 as text.</summary>
    public async Task<FileReply311> Files(FileRequest311 request, long epoch, CancellationToken ct)
    {
        // Request checks only enabled, so the file permission is checked here. The serialized
        // request must also fit the clipboard text limits.
        if (!FilesEnabled) throw new IOException("Dateikopieren nicht vereinbart.");
        return Wire.Parse<FileReply311>(await Request("clipboard-files", RemoteClipboardText303.Validate(Wire.Serialize(request)), ct, epoch));
    }

    private async Task<string> Request(string kind, string text, CancellationToken ct, long epoch = 0)
    {
        string id = Guid.NewGuid().ToString("N");
        TaskCompletionSource<string> result;
        lock (gate)
        {
            if (!enabled || disposed) throw new IOException("Zwischenablage ist in dieser Sitzung nicht verfügbar.");
            // Only one transfer at a time; a second caller gets an IOException instead of queuing.
            if (pending != null) throw new IOException("Eine Übertragung läuft bereits.");
            // RunContinuationsAsynchronously keeps the awaiting code from running inline while
            // Reply or Dispose hold the lock.
            result = pending = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            requestId = id;
            // A failed TryWrite clears pending and the id before throwing, so the next request is
            // not blocked.
            if (!requests.Writer.TryWrite(new RemoteHelpPacket(kind, "", null, null, null, 0, null, 0, 0, 0, 0, text, id, false, false, epoch, false)))
            { pending = null; requestId = null; throw new IOException("Übertragung gerade nicht verfügbar."); }
        }
        // A 30-second timeout surfaces as TimeoutException and cancellation as
        // OperationCanceledException, not IOException. The finally clears the slot only if it
        // still holds this request's source.
        try { return await result.Task.WaitAsync(TimeSpan.FromSeconds(30), ct); }
        finally { lock (gate) if (pending == result) { pending = null; requestId = null; } }
    }

    public void Reply(RemoteHelpPacket packet)
    {
        // Replies after disposal, with no transfer pending or with another id, are ignored.
        lock (gate) { if (disposed || pending == null || packet.RequestId != requestId) return;
            // An error reply carries a code, which Message turns back into text. Any other reply
            // must pass the text limits.
            if (packet.Kind == "clipboard-error") pending.TrySetException(new IOException(RemoteClipboardErrors312.Message(packet.Text)));
            else pending.TrySetResult(RemoteClipboardText303.Validate(packet.Text));
        }
    }

    public void Dispose()
    {
        // Fails any pending transfer and completes the writer, so readers of Requests finish;
        // later requests throw.
        lock (gate) { disposed = true; enabled = false; pending?.TrySetException(new IOException("Fernzugriff beendet.")); requests.Writer.TryComplete(); }
    }
}

/// <summary>Maps copy failures to short codes and codes back to messages.</summary>
public static class RemoteClipboardErrors312
{
    /// <summary>
    /// The order is part of the wire format, because "copy-known:N" carries an index into this
    /// table. Both ends need the same list, and reordering it changes what codes mean.
    /// </summary>
    private static readonly string[] Known = {
        "Bitte Text oder einzelne Dateien kopieren.", "Höchstens16 Dateien je Kopiervorgang.", "Dateiliste ungültig oder doppelte Dateinamen.", "Höchstens256 MB je Kopiervorgang.",
        "Dateikopieren abgelaufen. Bitte erneut kopieren.", "Zwischenablage auf diesem Bildschirm gesperrt.", "Kopieren nicht verfügbar.", "Zwischenablage gesperrt.",
        "Kopieren hat keine neuen Texte oder Dateien geliefert. Bitte die Auswahl prüfen.", "Bitte1 bis16 einzelne Dateien kopieren; Ordner werden noch nicht unterstützt.", "Bitte einzelne lokale Dateien kopieren.",
        "Die Dateiablage ist voll. Bitte empfangene Dateien prüfen.", "Dateiablage bitte prüfen.", "Dateiempfang fehlt.", "Datei noch nicht vollständig.", "Dateiprüfsumme stimmt nicht.",
        "Dateireihenfolge ungültig.", "Datei bereits vollständig.", "Dateipaket zu groß.", "Dateipaket ungültig.", "Dateipaket überschreitet die angekündigte Größe.", "Dateiauftrag ungültig.", "Dateiauftrag unlesbar.",
        "Dateien konnten nicht in die Zwischenablage übernommen werden.", "Dateiauswahl nicht bestätigt.", "Dateiempfang nicht bestätigt.", "Dateikopieren angehalten. Fernwartungsfenster bitte aktiv lassen.",
        "Dateipaket fehlt.", "Fernzugriff-Gegenstelle passt nicht zur Freigabe.", "Bitte auf beiden Rechnern dieselbe neue Fernzugriff-Testfassung öffnen.", "Admin-Fernzugriff benötigt die neue Gegenstelle.",
        "Fernzugriff-Anfrage nicht bestätigt.", "Fernzugriff am Zielrechner abgelehnt.", "Freigabe inzwischen geändert.", "Fremde Sitzung.", "Zwischenablage nicht freigegeben.", "Zu viele Eingaben.",
        "Dateikopieren nicht vereinbart.", "Kopieren benötigt ein aktuelles Bild.", "Kopieren nicht freigegeben.", "Sitzung beendet.", "Zu viele Zwischenablage-Anfragen.", "Ansichtsstatus fehlt oder ist veraltet.",
        "Freigabe beendet.", "Zu viele Fernzugriff-Eingaben.", "Fernsteuerung angehalten: Eingabe ungültig.", "Unbekannte Fernzugriff-Nachricht.", "Fernzugriff-Lizenz oder Verbindung beendet.", "Berechtigung geändert; erneut freigeben.",
        "Fernzugriff-Freigabe beendet.", "Die Bildschirmaufnahme ist weiterhin nicht verfügbar. Bitte RDP sichtbar lassen und neu freigeben.", "Zielrechner hat nicht freigegeben.", "Fremde Bildschirmnachricht.",
        "Zwischenablage nicht vereinbart.", "Windows-Bildschirmkennung ungültig.", "Unerwartete Stop-Bestätigung.", "Bildschirmnachricht ungültig.", "Lizenz geändert; Fernzugriff beendet."
    };
    /// <summary>
    /// Tests run in order and the first match wins.
    /// </summary>
    public static string Code(Exception error)
    {
        if (error.Message == Known[4]) return "copy-expired";
        if (error.Message == Known[11] || error.Message == Known[12]) return "copy-storage-full";
        if (error.Message == Known[15]) return "copy-hash";
        if (error.Message == Known[14]) return "copy-incomplete";
        // Must come before the "Zwischenablage" prefix test below, since this message also starts
        // with that word.
        if (error.Message == "Zwischenablage: höchstens 64 KiB Text ohne Nullzeichen.") return "copy-packet-limit";
        // Also covers the host's "Zwischenablage gesperrt." messages and "Kopieren benötigt ein
        // aktuelles Bild.".
        if (error.Message.StartsWith("Zwischenablage") || error.Message.StartsWith("Kopieren benötigt") || error.Message == Known[39]) return "copy-screen-unavailable";
        if (error is UnauthorizedAccessException) return "copy-access-denied";
        if (error is ExternalException) return "copy-clipboard-busy";
        int index = Array.IndexOf(Known, error.Message);
        // Example: HResult -2147024891 viewed as uint is 0x80070005, giving "copy-os:80070005".
        return index >= 0 ? "copy-known:" + index : "copy-os:" + unchecked((uint)error.HResult).ToString("X8");
    }
    public static string Message(string code)
    {
        // "copy-known:" is 11 characters long. A non-numeric or out-of-range index falls through
        // to the generic message.
        if (code != null && code.StartsWith("copy-known:") && int.TryParse(code.AsSpan()[11..], out int index) && index >= 0 && index < Known.Length) return Known[index];
        // Requires exactly eight uppercase hex digits, as X8 produces; code[8..] skips "copy-os:".
        if (code != null && Regex.IsMatch(code, @"\Acopy-os:[A-F0-9]{8}\z")) return "Dateikopieren am Ziel fehlgeschlagen (Windows-Code 0x" + code[8..] + ").";
        // Unknown codes and null end at the generic message.
        return code switch { "copy-packet-limit" => "Dateipaket überschreitet die erlaubte Übertragungsgröße.", "copy-expired" => "Dateikopie nach längerer Unterbrechung abgelaufen. Bitte erneut kopieren.",
            "copy-storage-full" => "Die Dateiablage am Ziel ist voll. Bitte empfangene Dateien prüfen.", "copy-hash" => "Dateiprüfsumme am Ziel stimmt nicht. Bitte erneut kopieren.",
            "copy-incomplete" => "Datei am Ziel noch nicht vollständig angekommen.",
            "copy-screen-unavailable" => "Zwischenablage am Ziel derzeit gesperrt oder Bildschirm nicht bereit.", "copy-access-denied" => "Dateizugriff am Ziel verweigert.",
            "copy-clipboard-busy" => "Windows-Zwischenablage am Ziel gerade belegt. Bitte erneut versuchen.",
            _ => "Dateikopieren am Ziel fehlgeschlagen. Bitte Auswahl und Dateizugriff prüfen." };
    }
}

/// <summary>System clipboard host that runs text and file clipboard work on the owner's UI thread while access is allowed.</summary>
public sealed class RemoteClipboardHost303(Control owner, Func<bool> allowed) : IRemoteClipboardHost303, IRemoteFiles311, IDisposable
{
    /// <summary>
    /// Owned by this host and disposed with it.
    /// </summary>
    private readonly RemoteFiles311 files = RemoteFiles311.Native();
    public string ExecuteFiles(string request, Func<bool> authorized, Action copy)
    {
        // Combines the host's allowed() with the caller's check, so the file handler's own checks
        // see both.
        return OnUi(() => files.ExecuteJson(request, () => allowed() && authorized(), copy), authorized);
    }
    public void Dispose() => files.Dispose();
    private T OnUi<T>(Func<T> action, Func<bool> authorized)
    {
        // Checked before marshaling and again on the UI thread, because access may end while
        // Invoke waits. Both messages start with "Zwischenablage", so Code maps them to
        // copy-screen-unavailable.
        if (!allowed() || !authorized()) throw new IOException("Zwischenablage auf diesem Bildschirm gesperrt.");
        // Invoke rethrows exceptions from the delegate on the calling thread. When already on the
        // UI thread, the action runs directly after the first check.
        return owner.InvokeRequired ? (T)owner.Invoke(() => { if (!allowed() || !authorized()) throw new IOException("Zwischenablage gesperrt."); return action(); }) : action();
    }
    /// <summary>
    /// Reads as empty text when the clipboard holds no Unicode text, and larger content is refused
    /// by Validate.
    /// </summary>
    public string Read(Func<bool> authorized) => OnUi(() => RemoteClipboardText303.Validate(Clipboard.ContainsText(TextDataFormat.UnicodeText) ? Clipboard.GetText(TextDataFormat.UnicodeText) : ""), authorized);
    /// <summary>
    /// Empty text clears the clipboard instead of setting it. The true return only fits OnUi's
    /// Func&lt;T&gt;.
    /// </summary>
    public void Write(string text, Func<bool> authorized) => OnUi(() => { RemoteClipboardText303.Validate(text); if (text.Length == 0) Clipboard.Clear(); else Clipboard.SetText(text, TextDataFormat.UnicodeText); return true; }, authorized);
}
