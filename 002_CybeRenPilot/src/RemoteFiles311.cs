/*
 * Moves clipboard text or up to 16 files between two RemoteFiles311 instances through Execute, one
 * request at a time. A session starts with "offer" on the sending side, which hashes and opens the
 * local files, or with "begin" on the receiving side, which creates a staging folder under root.
 * Each later request must carry that session's token and stay within 60 seconds of the previous
 * request. Chunks move in strict order, with "read" on the sender and "write" on the receiver.
 * "commit" re-hashes the staged files and puts their paths on the clipboard.
 * RemoteFileTransfer311.Transfer drives this sequence across both sides.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace CybeRen.Pilot;

public sealed record FileReply311(string Kind, string Token = "", FileMeta311[]? Files = null, string Data = "", string Text = "");

public sealed class RemoteFiles311 : IDisposable
{
    /// <summary>
    /// Largest raw chunk per request. Base64 turns 32768 bytes into 43692 characters, which fits
    /// the 44000-character limit that "write" accepts.
    /// </summary>
    public const int Chunk = 32768;
    public const int MaximumFiles = 16;
    public const long MaximumBytes = 256L * 1024 * 1024;
    public static string Storage => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorraRix", "Clipboard311");
    /// <summary>
    /// The clipboard is reached only through these delegates, so tests can pass in fakes. clock
    /// defaults to Environment.TickCount64, which counts milliseconds.
    /// </summary>
    private readonly string root; private readonly Func<string[]> readFiles; private readonly Func<string> readText; private readonly Action<string[]> writeFiles; private readonly Action<string> writeText; private readonly Func<bool> hasFiles; private readonly Func<long> clock;
    /// <summary>
    /// Holds one session at a time. streams, metadata and offsets are parallel arrays indexed by
    /// file. offsets[i] is the next byte position expected for file i. partial is the staging
    /// folder of a receiving session. last is the clock value of the most recent accepted request.
    /// </summary>
    private FileStream[] streams = Array.Empty<FileStream>(); private FileMeta311[] metadata = Array.Empty<FileMeta311>(); private string token = ""; private string partial = ""; private long[] offsets = Array.Empty<long>(); private long last; private bool receiving, disposed;
    [DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();
    public RemoteFiles311(string root, Func<bool> hasFiles, Func<string[]> readFiles, Func<string> readText, Action<string[]> writeFiles, Action<string> writeText, Func<long>? clock = null) { this.root = Path.GetFullPath(root); this.hasFiles = hasFiles; this.readFiles = readFiles; this.readText = readText; this.writeFiles = writeFiles; this.writeText = writeText; this.clock = clock ?? (() => Environment.TickCount64); }
    public static RemoteFiles311 Native() => new(Storage, System.Windows.Forms.Clipboard.ContainsFileDropList, () => System.Windows.Forms.Clipboard.GetFileDropList().Cast<string>().ToArray(),
        () => System.Windows.Forms.Clipboard.ContainsText(System.Windows.Forms.TextDataFormat.UnicodeText) ? System.Windows.Forms.Clipboard.GetText(System.Windows.Forms.TextDataFormat.UnicodeText) : throw new IOException("Bitte Text oder einzelne Dateien kopieren."),
        paths => { var list = new System.Collections.Specialized.StringCollection(); list.AddRange(paths); System.Windows.Forms.Clipboard.SetFileDropList(list); },
        value => { if (value.Length == 0) System.Windows.Forms.Clipboard.Clear(); else System.Windows.Forms.Clipboard.SetText(value, System.Windows.Forms.TextDataFormat.UnicodeText); });
    /// <summary>
    /// Checks a file list, whether from a local offer or sent by the peer. The list must hold 1 to
    /// 16 entries with names unique ignoring case. Each name must be a plain file name of up to 180
    /// characters with no invalid characters. It must not end in a dot or space and must not be a
    /// reserved device name; the part before the first dot is checked, so "nul.txt" fails. Each
    /// hash must be 64 uppercase hex digits, which matches Convert.ToHexString output. The running
    /// byte total must stay at or below 256 MiB.
    /// </summary>
    public static FileMeta311[] Validate(FileMeta311[]? files)
    {
        if (files is null || files.Length is < 1 or > MaximumFiles) throw new IOException("Höchstens " + MaximumFiles + " Dateien je Kopiervorgang."); var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long bytes = 0;
        foreach (var f in files)
        {
            if (f is null || string.IsNullOrWhiteSpace(f.Name) || f.Name.Length > 180 || f.Name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || f.Name.EndsWith('.') || f.Name.EndsWith(' ') ||
                f.Name is "." or ".." || Path.GetFileName(f.Name) != f.Name || Regex.IsMatch(f.Name.Split('.')[0].TrimEnd(' '), "^(CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³])$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) || !names.Add(f.Name) || f.Length < 0 || f.Length > MaximumBytes || f.Sha256 is null || !Regex.IsMatch(f.Sha256, "^[A-F0-9]{64}$"))
                throw new IOException("Dateiliste ungültig oder doppelte Dateinamen.");
            if ((bytes += f.Length) > MaximumBytes) throw new IOException("Höchstens " + (MaximumBytes / (1024 * 1024)) + " MB je Kopiervorgang.");
        }
        return files;
    }
    /// <summary>
    /// Closes all streams and resets the session. The staging folder is deleted file by file, and
    /// only when its parent is exactly root. Commit blanks partial first, so the delivered files
    /// survive this step.
    /// </summary>
    private void Clear()
    {
        foreach (var s in streams) s.Dispose(); streams = Array.Empty<FileStream>();
        if (partial.Length > 0) try { if (Path.GetDirectoryName(partial) == root) { ServicePaths.RegularDirectory(partial); foreach (var f in metadata) File.Delete(Path.Combine(partial, f.Name)); Directory.Delete(partial); } } catch (IOException) { } catch (UnauthorizedAccessException) { }
        partial = ""; metadata = Array.Empty<FileMeta311>(); offsets = Array.Empty<long>(); token = "";
    }
    /// <summary>
    /// Any token mismatch, or a gap of more than 60000 clock units since the last request, ends the
    /// session by calling Clear before it throws.
    /// </summary>
    private void Fresh(string supplied) { if (token.Length == 0 || supplied != token || clock() - last > 60000) { Clear(); throw new IOException("Dateikopieren abgelaufen. Bitte erneut kopieren."); } last = clock(); }
    /// <summary>
    /// Each new session drops whatever was pending, so an instance never holds more than one
    /// transfer.
    /// </summary>
    private void Begin() { Clear(); token = Guid.NewGuid().ToString("N"); last = clock(); }
    public FileReply311 Execute(FileRequest311 request, Func<bool> authorized, Action? copy = null)
    {
        if (disposed || !authorized()) throw new IOException("Zwischenablage auf diesem Bildschirm gesperrt.");
        // Records the clipboard sequence number, then runs the copy action. For up to 2000 ms it
        // polls every 20 ms until the number changes and text or files are present, then answers
        // as an "offer".
        if (request.Action == "copy")
        {
            if (copy is null) throw new IOException("Kopieren nicht verfügbar."); uint before = GetClipboardSequenceNumber(); copy();
            for (long end = clock() + 2000; clock() < end; Thread.Sleep(20))
            {
                if (!authorized()) throw new IOException("Zwischenablage gesperrt.");
                if (GetClipboardSequenceNumber() != before && (System.Windows.Forms.Clipboard.ContainsFileDropList() || System.Windows.Forms.Clipboard.ContainsText(System.Windows.Forms.TextDataFormat.UnicodeText))) return Execute(new FileRequest311("offer"), authorized);
            }
            throw new IOException("Kopieren hat keine neuen Texte oder Dateien geliefert. Bitte die Auswahl prüfen.");
        }
        if (request.Action == "set-text") { RemoteClipboardText303.Validate(request.Text); if (!authorized()) throw new IOException("Zwischenablage gesperrt."); writeText(request.Text); return new("ok"); }
        if (request.Action == "offer")
        {
            // receiving = false marks this instance as the sender, so only "read" is accepted for
            // it later.
            Begin(); receiving = false;
            if (!hasFiles()) return new("text", "", null, "", RemoteClipboardText303.Validate(readText()));
            // Every stream is opened with FileShare.Read and stays open until the session ends. On
            // any failure the catch closes every opened stream.
            var paths = readFiles(); if (paths.Length is < 1 or > MaximumFiles) throw new IOException("Bitte 1 bis " + MaximumFiles + " einzelne Dateien kopieren; Ordner werden noch nicht unterstützt."); var opened = new List<FileStream>(); var meta = new List<FileMeta311>();
            try
            {
                long bytes = 0;
                foreach (var path in paths)
                {
                    // Rejects relative paths, UNC paths starting with two backslashes, folders and
                    // reparse points.
                    if (!Path.IsPathFullyQualified(path) || path.StartsWith(@"\\") || (File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) throw new IOException("Bitte einzelne lokale Dateien kopieren.");
                    ServicePaths.RegularDirectory(Path.GetDirectoryName(path)!);
                    var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); opened.Add(stream); bytes += stream.Length;
                    if (bytes > MaximumBytes) throw new IOException("Höchstens " + (MaximumBytes / (1024 * 1024)) + " MB je Kopiervorgang.");
                    // Hashing reads the stream to its end, so Position is reset to 0 for the first
                    // "read" chunk.
                    string sum = Convert.ToHexString(SHA256.HashData(stream)); stream.Position = 0; meta.Add(new(Path.GetFileName(path), stream.Length, sum));
                    if (!authorized()) throw new IOException("Zwischenablage gesperrt.");
                }
                metadata = Validate(meta.ToArray()); streams = opened.ToArray(); offsets = new long[streams.Length]; return new("files", token, metadata);
            }
            catch { foreach (var s in opened) s.Dispose(); Clear(); throw; }
        }
        if (request.Action == "begin")
        {
            // Taking 257 folders is enough to tell whether more than 256 already exist without
            // listing them all. The scan then allows at most 4096 stored files and no reparse
            // points. Stored bytes plus incoming bytes must not exceed 1 GiB.
            var meta = Validate(request.Files); Begin(); receiving = true; metadata = meta; ServicePaths.RegularDirectory(root); Directory.CreateDirectory(root); var roots = Directory.EnumerateDirectories(root).Take(257).ToArray(); long existing = 0; int scanned = 0;
            if (roots.Length > 256) throw new IOException("Die Dateiablage ist voll. Bitte empfangene Dateien prüfen.");
            foreach (string folder in roots)
            {
                ServicePaths.RegularDirectory(folder);
                foreach (string file in Directory.EnumerateFiles(folder))
                {
                    if (++scanned > 4096 || (File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new IOException("Dateiablage bitte prüfen.");
                    existing += new FileInfo(file).Length;
                }
            }
            if (existing + meta.Sum(x => x.Length) > (long)1024 * 1024 * 1024) throw new IOException("Die Dateiablage ist voll. Bitte empfangene Dateien prüfen.");
            partial = Path.Combine(root, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(partial); ServicePaths.RegularDirectory(partial); var opened = new List<FileStream>();
            // FileMode.CreateNew makes creation fail if a name already exists in the new staging
            // folder.
            try { foreach (var f in meta) opened.Add(new(Path.Combine(partial, f.Name), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None)); streams = opened.ToArray(); offsets = new long[streams.Length]; return new("ok", token); }
            catch { foreach (var s in opened) s.Dispose(); Clear(); throw; }
        }
        // Every action below this point needs a valid, unexpired token.
        Fresh(request.Token);
        if (request.Action == "abort") { Clear(); return new("ok"); }
        if (request.Action == "commit")
        {
            if (!receiving) throw new IOException("Dateiempfang fehlt.");
            // Each file must have received exactly its declared length. It is then flushed,
            // rewound and hashed again, and the result must equal the announced SHA-256.
            for (int i = 0; i < streams.Length; i++) { var s = streams[i]; if (offsets[i] != metadata[i].Length) throw new IOException("Datei noch nicht vollständig."); s.Flush(); s.Position = 0; if (Convert.ToHexString(SHA256.HashData(s)) != metadata[i].Sha256) throw new IOException("Dateiprüfsumme stimmt nicht."); }
            if (!authorized()) throw new IOException("Zwischenablage gesperrt.");
            // Streams are closed before writeFiles so the files are released when placed on the
            // clipboard. partial is blanked before Clear so the committed folder is kept.
            foreach (var s in streams) s.Dispose(); streams = Array.Empty<FileStream>(); string folder = partial; var paths = metadata.Select(f => Path.Combine(folder, f.Name)).ToArray(); writeFiles(paths); partial = ""; Clear(); return new("ok");
        }
        // The request offset must equal the expected position of that file, which forces chunks to
        // arrive in order with no gaps or repeats.
        int n = request.Index; if (n < 0 || n >= streams.Length || request.Offset != offsets[n]) throw new IOException("Dateireihenfolge ungültig."); var files = streams[n]; long remain = metadata[n].Length - offsets[n];
        if (request.Action == "read" && !receiving)
        {
            // A full chunk is read first. If either the serialized reply or the matching "write"
            // request fails RemoteClipboardText303.Validate, the chunk size is halved while it is
            // above 1024 bytes. Example: 32768 becomes 16384, the stream moves back 16384 bytes,
            // and the offset advances by 16384.
            int bytes = (int)Math.Min(Chunk, remain); if (bytes < 1) throw new IOException("Datei bereits vollständig."); byte[] buffer = new byte[bytes]; files.ReadExactly(buffer); int read = bytes;
            for (var reply = new FileReply311("");; )
            {
                string text = Convert.ToBase64String(buffer, 0, bytes); reply = new("chunk", token, null, text);
                try { RemoteClipboardText303.Validate(Wire.Serialize(reply)); RemoteClipboardText303.Validate(Wire.Serialize(new FileRequest311("write", token, null, n, request.Offset, text))); }
                catch (IOException) when (bytes > 1024) { bytes /= 2; continue; }
                files.Position -= read - bytes; offsets[n] += bytes; return reply;
            }
        }
        if (request.Action == "write" && receiving)
        {
            // Rejects data before decoding if the Base64 text is longer than 44000 characters.
            // After decoding, the chunk must hold 1 to 32768 bytes and must not go past the file's
            // declared length.
            if (request.Data is null || request.Data.Length > 44000) throw new IOException("Dateipaket zu groß."); byte[] bytes;
            try { bytes = Convert.FromBase64String(request.Data); } catch (FormatException ex) { throw new IOException("Dateipaket ungültig.", ex); }
            if (bytes.Length is < 1 or > Chunk || bytes.Length > remain) throw new IOException("Dateipaket überschreitet die angekündigte Größe."); files.Write(bytes); offsets[n] += bytes.Length; return new("ok", token);
        }
        throw new IOException("Dateiauftrag ungültig.");
    }
    /// <summary>
    /// Validates both the incoming JSON and the serialized reply. JSON errors and
    /// ArgumentException, such as from a failing clipboard write, are turned into IOException.
    /// </summary>
    public string ExecuteJson(string json, Func<bool> authorized, Action? copy = null)
    {
        RemoteClipboardText303.Validate(json);
        try { return RemoteClipboardText303.Validate(Wire.Serialize(Execute(Wire.Parse<FileRequest311>(json), authorized, copy))); }
        catch (System.Text.Json.JsonException ex) { throw new IOException("Dateiauftrag unlesbar.", ex); }
        catch (ArgumentException ex) { throw new IOException("Dateien konnten nicht in die Zwischenablage übernommen werden.", ex); }
    }
    public void Dispose() { if (!disposed) { disposed = true; Clear(); } }
}

public static class RemoteFileTransfer311
{
    /// <summary>
    /// True only for Ctrl with no other modifier, together with C or V.
    /// </summary>
    public static bool Shortcut(System.Windows.Forms.Keys key, System.Windows.Forms.Keys modifiers) => modifiers == System.Windows.Forms.Keys.Control && key is System.Windows.Forms.Keys.C or System.Windows.Forms.Keys.V;
    /// <summary>
    /// When send is true the local instance is the source and remote is the target; otherwise the
    /// roles swap. copy asks the remote side to copy its selection first. Text is placed on the
    /// target's clipboard directly. Files are read and written chunk by chunk using offsets from
    /// the source's replies. The offset advances by the decoded length, so chunks the source made
    /// smaller still line up with the target.
    /// </summary>
    public static async Task Transfer(bool send, bool copy, RemoteFiles311 local, Func<FileRequest311, Task<FileReply311>> remote, Func<bool> authorized, Action<long, long> progress, CancellationToken ct)
    {
        var offer = send ? local.Execute(new("offer"), authorized) : await remote(new(copy ? "copy" : "offer"));
        if (offer.Kind == "text") { if (send) await remote(new("set-text", Text: offer.Text)); else local.Execute(new("set-text", Text: offer.Text), authorized); return; }
        // Tokens must be 32-digit GUIDs in "N" format.
        if (offer.Kind != "files" || !Guid.TryParseExact(offer.Token, "N", out _)) throw new IOException("Dateiauswahl nicht bestätigt.");
        var files = RemoteFiles311.Validate(offer.Files);
        var target = send ? await remote(new("begin", Files: files)) : local.Execute(new("begin", Files: files), authorized);
        if (target.Kind != "ok" || !Guid.TryParseExact(target.Token, "N", out _)) throw new IOException("Dateiempfang nicht bestätigt.");
        long total = files.Sum(x => x.Length), done = 0; bool committed = false;
        try
        {
            for (int i = 0; i < files.Length; i++)
            {
                for (long offset = 0; offset < files[i].Length; )
                {
                    ct.ThrowIfCancellationRequested();
                    if (!authorized()) throw new IOException("Dateikopieren angehalten. Fernwartungsfenster bitte aktiv lassen.");
                    var part = send ? local.Execute(new("read", offer.Token, null, i, offset), authorized) : await remote(new("read", offer.Token, null, i, offset));
                    if (part.Kind != "chunk") throw new IOException("Dateipaket fehlt.");
                    if (send) await remote(new("write", target.Token, null, i, offset, part.Data));
                    else local.Execute(new("write", target.Token, null, i, offset, part.Data), authorized);
                    int length = Convert.FromBase64String(part.Data).Length; offset += length; done += length; progress(done, total); await Task.Delay(10, ct);
                }
            }
            if (send) await remote(new("commit", target.Token)); else local.Execute(new("commit", target.Token), authorized);
            committed = true;
        }
        finally
        {
            // The source session is always aborted so its read streams close. The target is
            // aborted only when commit did not finish, so its staging folder is removed. Local
            // aborts pass an authorization that always returns true so cleanup still runs after
            // access is lost. Errors during cleanup are ignored.
            try { if (send) local.Execute(new("abort", offer.Token), () => true); else await remote(new("abort", offer.Token)); } catch (IOException) { } catch (OperationCanceledException) { } catch (TimeoutException) { }
            if (!committed) try { if (send) await remote(new("abort", target.Token)); else local.Execute(new("abort", target.Token), () => true); } catch (IOException) { } catch (OperationCanceledException) { } catch (TimeoutException) { }
        }
    }
}
