/*
 * Dispatches one storage request by its Op. The "read" and "put" ops work on the stream held by
 * the instance from an earlier "read-open" or "put-open", so the order is read-open, then reads,
 * or put-open, then puts, then put-commit. Path ops first resolve the path, adding the flat
 * volume, and get a guard from Guard; a null guard stands for the volume list. They then act by
 * name relative to guard.Parent. Status codes 201, 204, 405 and 412 report the outcome. The
 * finally block disposes the guard unless put-open kept it as writeParent until commit or Abort.
 */
using System.Globalization;
using Microsoft.Win32.SafeHandles;
namespace CybeRen.Pilot;
public sealed partial class StorageFiles
{
    /// <summary>
    /// ShareAll lets other handles read, write and delete the entry while it is open here.
    /// </summary>
    const uint GenericRead=0x80000000,GenericWrite=0x40000000,Delete=0x10000,ListDirectory=1,WriteAttributes=0x100,ShareAll=StorageNative.FileShareRead|StorageNative.FileShareWrite|StorageNative.FileShareDelete;
    /// <summary>
    /// One storage operation. Paths are "volume/a/b" (without the volume in flat mode); an upload
    /// is staged in a ".bramerix-upload-" file beside its target and renamed over it on commit
    /// while the original stays open without write sharing.
    /// </summary>
    internal StorageReply Execute(StorageRequest request)
    {
        switch(request.Op)
        {
            case "hello":return new(Data:"folder-changes-v1");
            // validate is called on each volume before the empty reply.
            case "check":foreach(var v in volumes.Values)validate(v);return new();
            // Interlocked.Read reads the 64-bit revision in one piece, and invariant culture keeps
            // the number free of culture formatting.
            case "changes":foreach(var v in volumes.Values)validate(v);return new(Data:Interlocked.Read(ref revision).ToString(CultureInfo.InvariantCulture));
            case "abort":Abort();return new();
            case "read":
            {
                // Count must lie between 1 and Chunk.
                if(request.Count is<1 or>Chunk)throw new ArgumentException("Blockgröße ungültig.");
                if(read is null)throw new IOException("Keine Datei zum Lesen geöffnet.");
                var buffer=new byte[request.Count];int n=0,k;
                while(n<buffer.Length&&(k=read.Read(buffer,n,buffer.Length-n))>0)n+=k;
                return new(Data:Convert.ToBase64String(buffer,0,n),End:read.Position>=read.Length);
            }
            case "put":
            {
                var bytes=Convert.FromBase64String(request.Data);
                // The size limit applies to the decoded bytes.
                if(bytes.Length>Chunk)throw new ArgumentException("Blockgröße ungültig.");
                if(write is null)throw new IOException("Kein Hochladen begonnen.");
                write.Write(bytes,0,bytes.Length);return new();
            }
            // These ops leave the switch and go on to the path handling below.
            case "stat" or "list" or "read-open" or "put-open" or "put-commit" or "mkdir" or "delete" or "move" or "metadata":break;
            default:return new(405);
        }
        // Flat mode example: flatVolume "V" and path "a/b" give "V/a/b", and an empty path gives
        // "V".
        string path=flatVolume is null?request.Path:request.Path.Length==0?flatVolume:flatVolume+"/"+request.Path;
        StoragePathGuard? guard=Guard(path);
        try
        {
            // With a null guard, stat returns a synthetic folder entry, list pages through the
            // volumes, and every other op is refused.
            if(guard is null)return request.Op switch
            {
                "stat"=>new(Entry:new("",true,0,DateTimeOffset.UnixEpoch,"\"volumes\"")),
                "list"=>Page(volumes.Values.Select(volume),request),
                _=>throw new UnauthorizedAccessException()
            };
            // name is the last path segment, looked up under guard.Parent.
            string[] parts=Segments(path);string name=parts[^1];
            if(request.Op=="stat")return new(Entry:Stat(guard,path));
            // Entries whose names Segments rejects are left out of the listing.
            if(request.Op=="list"){using var folder=Open(guard,path,ListDirectory,StorageNative.FileShareRead|StorageNative.FileShareWrite,true);return Page(StorageNative.List(folder).Where(e=>Valid(e.Name)),request);}
            if(request.Op=="move")
            {
                // The target is resolved like the source path.
                string target=flatVolume is null?request.Other:request.Other.Length==0?flatVolume:flatVolume+"/"+request.Other;
                using var into=Guard(target);string[] to=Segments(target);
                // A volume root is neither moved nor replaced.
                if(parts.Length<2||into is null||to.Length<2)throw new UnauthorizedAccessException();
                // The rename is asked not to replace, so an existing target yields 412.
                using var entry=StorageNative.Open(guard.Parent,name,Delete,ShareAll,StorageNative.FileOpen,null,true);
                return StorageNative.Rename(entry,into.Parent,to[^1],false)?new(201):new(412);
            }
            // From here on, an op aimed at a volume root is refused.
            if(parts.Length<2)throw new UnauthorizedAccessException();
            switch(request.Op)
            {
                case "read-open":
                {
                    // Abort closes any transfer still open before a new one starts.
                    Abort();
                    var file=StorageNative.Open(guard.Parent,name,GenericRead,StorageNative.FileShareRead|StorageNative.FileShareWrite,StorageNative.FileOpen,false,false);
                    var stream=new FileStream(file,FileAccess.Read,1,false);
                    var entry=StorageNative.Entry(file,name);
                    // A given ETag that differs from the file's returns 412; the stream is
                    // disposed because it is not kept.
                    if(request.ETag.Length>0&&request.ETag!=entry.ETag){stream.Dispose();return new(412);}
                    if(request.Offset<0||request.Offset>stream.Length){stream.Dispose();throw new ArgumentException("Leseposition ungültig.");}
                    // The kept stream starts at Offset, so a later read continues from that point.
                    stream.Position=request.Offset;read=stream;return new(Entry:entry);
                }
                case "put-open":
                {
                    Abort();
                    SafeFileHandle? existing=null;
                    // A missing file is a normal case. An existing file is opened with read and
                    // delete sharing but no write sharing and stays open for the whole upload.
                    try{existing=StorageNative.Open(guard.Parent,name,GenericRead,StorageNative.FileShareRead|StorageNative.FileShareDelete,StorageNative.FileOpen,false,false);}catch(FileNotFoundException){}
                    string? current=existing is null?null:StorageNative.Entry(existing,name).ETag;
                    // "*" creates only; any other tag must match the current file.
                    if(request.ETag=="*"?existing is not null:request.ETag.Length>0&&request.ETag!=current){existing?.Dispose();return new(412);}
                    try
                    {
                        // Share mode 0 keeps the staging file exclusive to this handle.
                        var staged=StorageNative.Open(guard.Parent,".bramerix-upload-"+Guid.NewGuid().ToString("N"),GenericWrite|Delete,0,StorageNative.FileCreate,false,false);
                        write=new FileStream(staged,FileAccess.Write,1,false);
                    }
                    catch{existing?.Dispose();throw;}
                    // original keeps the existing file's handle until commit.
                    original=existing is null?null:new FileStream(existing,FileAccess.Read,1,false);
                    // Storing the guard in writeParent makes the finally block skip disposing it.
                    writeParent=guard;destination=path;destinationTag=current??"";
                    return new();
                }
                case "put-commit":
                {
                    // Commit must name the same path that put-open did.
                    if(write is null||writeParent is null||path!=destination)throw new IOException("Kein passendes Hochladen begonnen.");
                    // Flush(true) pushes the staged data to disk before the rename.
                    write.Flush(true);
                    // The original's handle is closed first so the rename can replace it; replace
                    // is true only if the file existed at put-open.
                    bool replace=original is not null;original?.Dispose();original=null;
                    // A failed rename aborts the upload and returns 412.
                    if(!StorageNative.Rename(write.SafeFileHandle,writeParent.Parent,name,replace)){Abort();return new(412);}
                    var entry=StorageNative.Entry(write.SafeFileHandle,name);
                    // Clearing the state makes any later put or commit fail until a new put-open.
                    write.Dispose();write=null;writeParent.Dispose();writeParent=null;destination="";destinationTag="";
                    return new(201,entry);
                }
                case "mkdir":
                {
                    // FileCreate is used to create the folder.
                    using var folder=StorageNative.Open(guard.Parent,name,ListDirectory,StorageNative.FileShareRead|StorageNative.FileShareWrite,StorageNative.FileCreate,true,false);
                    return new(201);
                }
                case "delete":
                {
                    using var entry=StorageNative.Open(guard.Parent,name,Delete,ShareAll,StorageNative.FileOpen,null,true);
                    // An empty tag or "*" deletes without comparing tags.
                    if(request.ETag.Length>0&&request.ETag!="*"&&StorageNative.Entry(entry,name).ETag!=request.ETag)return new(412);
                    StorageNative.Delete(entry);return new(204);
                }
                default:
                {
                    // The new metadata arrives as JSON in Data.
                    var metadata=Wire.Parse<StorageMetadata>(request.Data);
                    using var entry=StorageNative.Open(guard.Parent,name,WriteAttributes,ShareAll,StorageNative.FileOpen,null,false);
                    StorageNative.SetMetadata(entry,metadata);
                    return new(Entry:StorageNative.Entry(entry,name));
                }
            }
        }
        finally{if(guard!=writeParent)guard?.Dispose();}
    }
    /// <summary>
    /// A name counts as valid when Segments accepts it without throwing
    /// UnauthorizedAccessException.
    /// </summary>
    static bool Valid(string name){try{Segments(name);return true;}catch(UnauthorizedAccessException){return false;}}
    static StorageReply Page(IEnumerable<StorageEntry> entries,StorageRequest request)
    {
        // Offset must be at least 0 and Count between 1 and 1024. Offsets beyond int range are
        // clamped.
        if(request.Offset<0||request.Count is<1 or>1024)throw new ArgumentException("Seitenangabe ungültig.");
        // One extra entry is taken to detect the end. Example: offset 0, count 2 and 3 entries
        // returns 2 entries with End false.
        var page=entries.Skip((int)Math.Min(request.Offset,int.MaxValue)).Take(request.Count+1).ToList();
        return new(Entries:page.Take(request.Count).ToList(),End:page.Count<=request.Count);
    }
}
