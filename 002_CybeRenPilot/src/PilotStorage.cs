/*
 * Serves a set of storage volumes to a peer over a framed stream. StorageRpc.Serve reads one
 * request, passes it to StorageFiles.Handle and writes back one reply, in strict alternation.
 * Handle turns exceptions into HTTP-style status codes and clears any open read or write transfer
 * through Abort. Paths are checked by Segments, whose first segment picks the volume, and Guard
 * then validates that volume before anything is opened. File system watchers on each volume bump a
 * shared revision counter on every change except to temporary upload files.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Microsoft.Win32.SafeHandles;
namespace CybeRen.Pilot;

public sealed record StorageRequest(string Op, string Path = "", string Other = "", long Offset = 0, int Count = 0, string Data = "", string ETag = "");
/// <summary>
/// Status defaults to 200, so error replies set only the code and success replies only their
/// payload.
/// </summary>
public sealed record StorageReply(int Status = 200, StorageEntry? Entry = null, List<StorageEntry>? Entries = null, string Data = "", bool End = false);
public sealed record StorageMetadata(DateTimeOffset? Modified = null, DateTimeOffset? Created = null, DateTimeOffset? Accessed = null, uint? Attributes = null);
public sealed partial class StorageFiles : IDisposable
{
    /// <summary>
    /// Keyed case-insensitively, so "d" and "D" select the same volume.
    /// </summary>
    readonly Dictionary<string, StorageVolume> volumes;
    /// <summary>
    /// Runs before every path is resolved; the default throws IOException when the root's serial no
    /// longer matches, which Handle reports as 409.
    /// </summary>
    readonly Action<StorageVolume> validate;
    /// <summary>
    /// Holds the single volume's Id only when flattening is requested and exactly one volume
    /// exists, otherwise null.
    /// </summary>
    readonly string? flatVolume;
    readonly List<FileSystemWatcher> watchers = [];
    /// <summary>
    /// Bumped from watcher threads, hence Interlocked.
    /// </summary>
    long revision;
    /// <summary>
    /// Transfer state kept between requests and released together by Abort.
    /// </summary>
    FileStream? read, write, original;
    string destination = "", destinationTag = "";
    StoragePathGuard? writeParent;

    public StorageFiles(IEnumerable<StorageVolume> volumes, Action<StorageVolume>? validate = null, bool flattenSingle = false)
    {
        this.volumes = volumes.ToDictionary(v => v.Id, StringComparer.OrdinalIgnoreCase);
        this.validate = validate ?? (v => { if (StorageWindows.Serial(v.Root) != v.Serial) throw new IOException("Datenträger wurde gewechselt."); });
        flatVolume = flattenSingle && this.volumes.Count == 1 ? this.volumes.Keys.Single() : null;
        foreach (StorageVolume volume in this.volumes.Values)
        {
            try
            {
                // A root that cannot be watched is skipped without error, so it is still served
                // but never bumps revision.
                FileSystemWatcher watcher = new(volume.Root) { IncludeSubdirectories = true, NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite, InternalBufferSize = 16384 };
                watcher.Changed += Changed; watcher.Created += Changed; watcher.Deleted += Changed; watcher.Renamed += Changed;
                // Errors such as buffer overflow lose events, so they count as a change.
                watcher.Error += (_, _) => Interlocked.Increment(ref revision);
                watcher.EnableRaisingEvents = true;
                watchers.Add(watcher);
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { }
        }
    }

    void Changed(object sender, FileSystemEventArgs args)
    {
        string name = Path.GetFileName(args.FullPath);
        // Excludes in-progress upload files so writing one does not bump revision.
        if (!name.StartsWith(".bramerix-upload-", StringComparison.OrdinalIgnoreCase)) Interlocked.Increment(ref revision);
    }

    public static string[] Segments(string path)
    {
        if (path.Length > 2048 || path.StartsWith('/') || path.Contains('\\') || path.Contains(':') || path.Contains('\0')) throw new UnauthorizedAccessException();
        // A trailing slash is dropped, so "vol/a/" gives ["vol","a"]; "vol//a" yields an empty
        // segment and is rejected.
        var segments = path.TrimEnd('/').Length == 0 ? [] : path.TrimEnd('/').Split('/');
        // The reserved-name regex needs a dot or end after the name, so "con.txt" is rejected but
        // "console" passes.
        foreach (var segment in segments)
            if (segment.Length is < 1 or > 255 || segment is "." or ".." || segment.EndsWith('.') || segment.EndsWith(' ') || segment.Any(c => c < ' ' || "<>\"|?*".Contains(c)) || Regex.IsMatch(segment, @"\A(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(\.|\z)", RegexOptions.IgnoreCase) || segment.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase) || segment.Equals("$RECYCLE.BIN", StringComparison.OrdinalIgnoreCase) || segment.StartsWith(".bramerix-upload-", StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException();
        return segments;
    }

    StoragePathGuard? Guard(string path)
    {
        string[] parts = Segments(path);
        // An empty path addresses the volume list itself, which has no guard.
        if (parts.Length == 0) return null;
        if (!volumes.TryGetValue(parts[0], out StorageVolume? volume)) throw new FileNotFoundException();
        // For "vol/a/b/c.txt" the guard covers root plus ["a","b"]; the last segment is opened
        // later by Open.
        validate(volume); return new StoragePathGuard(volume.Root, parts.Skip(1).SkipLast(1).ToArray());
    }

    /// <summary>
    /// A one-segment path is the volume itself, so the guard's parent handle is reopened instead.
    /// </summary>
    static SafeFileHandle Open(StoragePathGuard guard, string path, uint access = 128u, uint share = StorageNative.FileShareRead | StorageNative.FileShareWrite, bool? directory = null)
    { string[] parts = Segments(path); return parts.Length == 1 ? StorageNative.Reopen(guard.Parent, access, share) : StorageNative.Open(guard.Parent, parts[^1], access, share, StorageNative.FileOpen, directory, false); }

    static StorageEntry Stat(StoragePathGuard guard, string path)
    { using SafeFileHandle file = Open(guard, path); string[] parts = Segments(path); return StorageNative.Entry(file, parts[^1]); }

    public StorageReply Handle(StorageRequest request)
    {
        // FileNotFound and DirectoryNotFound derive from IOException and must be caught before it,
        // or they would map to 409; every mapped error also aborts the transfer.
        try { return Execute(request); }
        catch (UnauthorizedAccessException) { Abort(); return new(403); }
        catch (FileNotFoundException) { Abort(); return new(404); }
        catch (DirectoryNotFoundException) { Abort(); return new(404); }
        catch (IOException) { Abort(); return new(409); }
        catch (ArgumentException) { Abort(); return new(400); }
        catch (System.Text.Json.JsonException) { Abort(); return new(400); }
    }

    void Abort()
    {
        read?.Dispose(); read = null;
        // The partial upload is deleted through its open handle; failures are ignored so the
        // handle still closes.
        if (write is not null) { try { StorageNative.Delete(write.SafeFileHandle); } catch { } write.Dispose(); write = null; }
        original?.Dispose(); original = null; writeParent?.Dispose(); writeParent = null; destination = "";
    }
    /// <summary>
    /// Watchers go first so no events arrive during teardown.
    /// </summary>
    public void Dispose() { foreach (var watcher in watchers) watcher.Dispose(); Abort(); }
    StorageEntry volume(StorageVolume v) { validate(v); return new(v.Id, true, 0, DateTimeOffset.UnixEpoch, "\"volume\""); }
    /// <summary>
    /// 48 × 1024 bytes.
    /// </summary>
    const int Chunk = 49152;
}

public sealed class StorageRpc(Stream stream) : IDisposable
{
    public async Task<StorageReply> Call(StorageRequest request, CancellationToken ct)
    { await Frames.Write(stream, Wire.Serialize(request), ct); return Wire.Parse<StorageReply>(await Frames.Read(stream, ct)); }
    public void Dispose() => stream.Dispose();
    public static async Task Serve(Stream stream, StorageFiles files, CancellationToken ct)
    { using (files) while (!ct.IsCancellationRequested) { StorageRequest request = Wire.Parse<StorageRequest>(await Frames.Read(stream, ct)); StorageReply reply; try { reply = files.Handle(request); } catch (FormatException) { reply = new(400); } await Frames.Write(stream, Wire.Serialize(reply), ct); } }
}
