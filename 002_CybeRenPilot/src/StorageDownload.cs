/*
 * Browses a WebDAV folder tree served on a loopback port and saves one chosen file to disk.
 * StorageEndpoint carries the port and token, and it is validated before the dialog uses them.
 * Browse sends a depth-1 PROPFIND, keeps only the direct children of the requested folder, and
 * lists folders first. Save asks for a destination and passes the download to Copy, which writes a
 * temporary file beside the target and moves it into place only after the byte count matches. One
 * busy flag and a shared cancellation source make Browse and Save refuse to start while either is
 * running, and let closing the form stop a transfer.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;

namespace CybeRen.Pilot;

public sealed record StorageEndpoint(string LeaseId, int Port, string Token,
    string[]? PendingCache = null, string Label = "USB-Speicher",
    long FolderRevision = 0, string[]? Directories = null)
{
    public string Unc => $@"\\127.0.0.1@{Port}\DavWWWRoot\{Token}";
    public void Validate()
    {
        // LeaseId must be a 32-digit hex GUID without hyphens. The port must be 1024–65535, and
        // the token must be exactly 64 lowercase hex characters; \A and \z reject even a trailing
        // newline.
        if (!Guid.TryParseExact(LeaseId, "N", out _) || Port is < 1024 or > 65535 ||
            !Regex.IsMatch(Token, @"\A[a-f0-9]{64}\z"))
            throw new IOException("Dateiverbindung ungültig.");
    }
}
public sealed class StorageDownload : Form
{
    /// <summary>
    /// Proxies are bypassed so loopback requests go direct, and with no timeout a transfer ends
    /// only on completion, error or cancellation through stop.
    /// </summary>
    private readonly StorageEndpoint endpoint; private readonly HttpClient http = new(new HttpClientHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };
    private readonly ListView list = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false };
    private readonly Label status = new() { Dock = DockStyle.Bottom, Height = 45 };
    private readonly Button up = new() { Text = "Übergeordneter Ordner", Dock = DockStyle.Top, Height = 36 };
    private readonly Button save = new() { Text = "Ausgewählte Datei speichern …", Dock = DockStyle.Bottom, Height = 42 };
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// directory is the current folder as a slash-separated relative path, with "" as the root.
    /// </summary>
    private string directory = ""; private bool busy;
    public StorageDownload(StorageEndpoint endpoint)
    {
        endpoint.Validate(); this.endpoint = endpoint;
        Text = "Datei vom USB-Speicher speichern"; Size = new(760, 540); MinimumSize = new(540, 380);
        StartPosition = FormStartPosition.CenterParent; Font = Style.Font(10);
        list.Columns.Add("Datei / Ordner", 460); list.Columns.Add("Größe", 160);
        Controls.Add(list); Controls.Add(up); Controls.Add(status); Controls.Add(save);
        // "a/b" goes up to "a", and "a" goes up to the root because LastIndexOf returns -1.
        up.Click += async (_, _) => { int cut = directory.LastIndexOf('/'); await Browse(cut < 0 ? "" : directory[..cut]); };
        list.DoubleClick += async (_, _) =>
        { if (list.SelectedItems.Count == 1 && list.SelectedItems[0].Tag is Item i) { if (i.Directory) await Browse(i.Path); else await Save(i); } };
        save.Click += async (_, _) => { if (list.SelectedItems.Count == 1 && list.SelectedItems[0].Tag is Item i && !i.Directory) await Save(i); };
        Shown += async (_, _) => await Browse("");
        // While busy, closing only cancels the transfer and keeps the form open, so the user
        // closes it again afterwards.
        FormClosing += (_, e) => { if (busy) { stop.Cancel(); e.Cancel = true; status.Text = "Übertragung wird abgebrochen. Bitte danach schließen."; } };
        FormClosed += (_, _) => { stop.Cancel(); http.Dispose(); stop.Dispose(); };
    }
    /// <summary>
    /// Each segment is escaped separately so slashes stay separators: "My Docs/x#y" becomes
    /// "My%20Docs/x%23y", and "" yields the root URL ending in "/".
    /// </summary>
    private string Url(string path) => $"http://127.0.0.1:{endpoint.Port}/{endpoint.Token}/" + string.Join('/', path.Split('/').Select(Uri.EscapeDataString));
    private async Task Browse(string path)
    {
        if (busy) return;
        busy = true; up.Enabled = save.Enabled = list.Enabled = false;
        try
        {
            StorageFiles.Segments(path);
            using var request = new HttpRequestMessage(new HttpMethod("PROPFIND"), Url(path)); request.Headers.Add("Depth", "1");
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stop.Token);
            // Any status other than 207 Multi-Status counts as a failure.
            if (response.StatusCode != HttpStatusCode.MultiStatus) throw new IOException("Ordner konnte nicht gelesen werden.");
            using var input = await response.Content.ReadAsStreamAsync(stop.Token);
            // Prohibiting DTDs, using no resolver and capping input at 16 M characters bound what
            // the parser will process.
            using var reader = XmlReader.Create(input, new XmlReaderSettings { Async = true, DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 16 * 1024 * 1024 });
            XDocument document = await XDocument.LoadAsync(reader, LoadOptions.None, stop.Token);
            XNamespace ns = "DAV:"; var entries = new List<(string, Item)>();
            foreach (XElement row in document.Root!.Elements(ns + "response"))
            {
                // Only path-form hrefs under this token are used; absolute URLs with a host fail
                // the prefix test.
                string href = row.Element(ns + "href")?.Value ?? ""; string prefix = "/" + endpoint.Token + "/"; if (!href.StartsWith(prefix, StringComparison.Ordinal)) continue;
                // With path "a", the href "/tok/a/b%20c/" becomes "a/b c", whose parent is "a", so
                // it is kept. "a" itself and deeper entries are skipped.
                string item = Uri.UnescapeDataString(href[prefix.Length..]).TrimEnd('/'); StorageFiles.Segments(item); if (item == path || (item.Contains('/') ? item[..item.LastIndexOf('/')] : "") != path) continue;
                // First throws if a response has no prop, and the catch below reports it.
                XElement prop = row.Descendants(ns + "prop").First(); bool directory = prop.Element(ns + "resourcetype")?.Element(ns + "collection") != null;
                // A missing or unparsable length leaves 0.
                long.TryParse(prop.Element(ns + "getcontentlength")?.Value, out long length); entries.Add((item.Split('/').Last(), new(item, directory, length)));
            }
            list.Items.Clear();
            foreach ((_, Item i) in entries.OrderByDescending(r => r.Item2.Directory).ThenBy(r => r.Item1, StringComparer.CurrentCultureIgnoreCase))
            { var row = new ListViewItem(i.Path.Split('/').Last()) { Tag = i }; row.SubItems.Add(i.Directory ? "Ordner" : $"{i.Length / 1000000.0:N1} MB"); list.Items.Add(row); }
            // directory changes only after a successful listing, so a failure keeps the previous
            // folder.
            directory = path; status.Text = path.Length == 0 ? "USB-Speicher · Doppelklick öffnet einen Ordner." : path;
        }
        catch (Exception exception) { status.Text = "Dateizugriff: " + exception.Message; }
        finally { busy = false; up.Enabled = save.Enabled = list.Enabled = true; up.Enabled = directory.Length > 0; }
    }
    private async Task Save(Item item)
    {
        if (busy) return;
        // The dialog opens before busy is set, so cancelling it changes no state.
        using var dialog = new SaveFileDialog { FileName = item.Path.Split('/').Last(), OverwritePrompt = true, CheckPathExists = true };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        busy = true; save.Enabled = up.Enabled = list.Enabled = false;
        try { status.Text = "Datei wird gespeichert …"; await Copy(http, new(Url(item.Path)), dialog.FileName, stop.Token); status.Text = "Gespeichert: " + dialog.FileName; }
        catch (OperationCanceledException) { status.Text = "Übertragung abgebrochen. Vorhandene Zieldatei bleibt erhalten."; }
        catch (Exception exception) { status.Text = "Speichern fehlgeschlagen: " + exception.Message; }
        finally { busy = false; save.Enabled = list.Enabled = true; up.Enabled = directory.Length > 0; }
    }
    internal static async Task Copy(HttpClient http, Uri source, string destination, CancellationToken ct)
    {
        // The temporary file sits in the target's folder, so the final move stays on one volume.
        string path = Path.GetFullPath(destination), temporary = Path.Combine(Path.GetDirectoryName(path)!, ".bramerix-download-" + Guid.NewGuid().ToString("N"));
        try
        {
            using var response = await http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, ct); response.EnsureSuccessStatusCode();
            // Without a Content-Length the download fails before any file is created.
            long expected = response.Content.Headers.ContentLength ?? throw new IOException("Dateigröße wurde nicht bestätigt.");
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous))
            { await response.Content.CopyToAsync(output, ct); if (output.Length != expected) throw new IOException("Übertragung unvollständig."); await output.FlushAsync(ct); }
            // A late cancellation is caught before the move, which leaves an existing target
            // untouched. On any failure the finally block deletes the temporary file, and after a
            // successful move it no longer exists.
            ct.ThrowIfCancellationRequested(); File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    private record Item(string Path, bool Directory, long Length);
}
