/*
 * Runs a WebDAV server on the loopback address and turns each HTTP request into calls on a
 * StorageRpc. Run accepts requests and starts Handle for each one, with at most eight in flight.
 * Handle checks where the request came from, maps the token-prefixed URL to a storage path, and
 * holds the serial semaphore for its whole exchange, so multi-call sequences such as read-open
 * then read, or put-open, put and put-commit, never interleave. Each exchange ends with an "abort"
 * call. Heartbeat polls the storage under the same semaphore, and CachePulse hands paths that GET
 * has read to StorageDrive.Invalidate. An unexpected failure in any of these disposes the whole
 * instance.
 */
using System.Net;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace CybeRen.Pilot;

public sealed class StorageWebDav:IDisposable
{
    static readonly XNamespace D="DAV:";
    readonly StorageRpc rpc;
    readonly CancellationTokenSource stop;
    readonly HttpListener listener=new();
    /// <summary>
    /// serial is held by one request or one heartbeat check at a time. pending caps requests being
    /// handled at eight; when all eight slots are taken, Run answers 503 without calling Handle.
    /// </summary>
    readonly SemaphoreSlim serial=new(1),pending=new(8);
    /// <summary>
    /// Maps a path to its lock token and expiry, compared case-insensitively. Expired entries are
    /// only purged inside RequireLock.
    /// </summary>
    readonly Dictionary<string,(string Token,DateTimeOffset Expiry)> locks=new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the last ETag seen for a path from GET, PUT or PROPPATCH. A PUT that sends no
    /// precondition uses it as If-Match, so the overwrite depends on the version this server last
    /// handed out.
    /// </summary>
    readonly Dictionary<string,string> readVersions=new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Rolling log of "method rootKind status" lines, trimmed to 32 entries at the end of each
    /// request.
    /// </summary>
    public readonly ConcurrentQueue<string> Diagnostics=new();
    /// <summary>
    /// Maps a path read by GET to the cacheVersion stamped when that read finished. RefreshCache
    /// removes an entry only if its stamp is unchanged.
    /// </summary>
    readonly ConcurrentDictionary<string,long> pendingCache=new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// folderRevision is bumped by Heartbeat and published through CacheEndpoint.
    /// </summary>
    long cacheVersion;long folderRevision;
    /// <summary>
    /// The Data value of the last "changes" reply, compared on each heartbeat when change tracking
    /// is on.
    /// </summary>
    string sourceRevision="";
    readonly bool changeTracking;
    /// <summary>
    /// Paths that PROPFIND has seen as directories, with the root "" seeded by the constructor. New
    /// entries stop once the count reaches 512.
    /// </summary>
    readonly ConcurrentDictionary<string,byte> directories=new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Flag that Dispose switches from 0 to 1 with Interlocked.Exchange.
    /// </summary>
    int disposed;
    public StorageEndpoint Endpoint{get;}
    public Task Completion{get;}
    /// <summary>
    /// Builds a fresh copy of Endpoint on each access, carrying the first 32 pending paths, the
    /// current folder revision and all known directories.
    /// </summary>
    public StorageEndpoint CacheEndpoint=>Endpoint with
    {
        PendingCache=pendingCache.Keys.Take(32).ToArray(),
        FolderRevision=Interlocked.Read(ref folderRevision),
        Directories=directories.Keys.ToArray()
    };
    /// <summary>
    /// Finds a free loopback port by binding a TcpListener to port 0 and reading the port it was
    /// given. Builds a 64-character access token from two 32-character GUIDs, and every URL path
    /// must begin with this token. Cancelling ct stops everything through the linked stop source.
    /// </summary>
    public StorageWebDav(string lease,StorageRpc rpc,CancellationToken ct,bool changeTracking=false,string label="USB-Speicher")
    {
        this.rpc=rpc;this.changeTracking=changeTracking;stop=CancellationTokenSource.CreateLinkedTokenSource(ct);
        directories.TryAdd("",0);
        var probe=new System.Net.Sockets.TcpListener(IPAddress.Loopback,0);probe.Start();
        int port=((IPEndPoint)probe.LocalEndpoint).Port;probe.Stop();
        string token=Guid.NewGuid().ToString("N")+Guid.NewGuid().ToString("N");
        Endpoint=new StorageEndpoint(lease,port,token,null,label,0,null);
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");listener.Start();
        // Heartbeat and CachePulse run fire-and-forget; only Run's task is exposed as Completion.
        Completion=Run();_=Heartbeat();_=CachePulse();
    }
    /// <summary>
    /// Handles at most 64 entries per call. The KeyValuePair overload of TryRemove removes an entry
    /// only if its value still equals the version read here. Example: a path stamped 5 is
    /// invalidated while a new GET restamps it to 7; the removal fails and the path is retried on
    /// the next pulse.
    /// </summary>
    public void RefreshCache()
    {
        foreach(var(path,version)in pendingCache.Take(64))
            if(StorageDrive.Invalidate(Endpoint,path))pendingCache.TryRemove(new KeyValuePair<string,long>(path,version));
    }
    /// <summary>
    /// Refreshes every 250 ms. Cancellation ends the loop quietly, and any other exception disposes
    /// the server.
    /// </summary>
    async Task CachePulse()
    {
        try
        {
            while(!stop.IsCancellationRequested)
            {
                await Task.Delay(250,stop.Token);
                RefreshCache();
            }
        }
        catch(OperationCanceledException){}
        catch{Dispose();}
    }
    /// <summary>
    /// Every two seconds, WaitAsync(0) tries the semaphore without waiting, so a check never queues
    /// behind a long transfer; the tick is simply skipped. Each check has a 15-second limit. A
    /// non-200 reply throws and disposes the server. With change tracking, folderRevision rises
    /// only when the reply's Data differs from sourceRevision; without it, every successful "check"
    /// raises it.
    /// </summary>
    async Task Heartbeat()
    {
        try
        {
            while(!stop.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(2),stop.Token);
                if(!await serial.WaitAsync(0,stop.Token))continue;
                try
                {
                    using var deadline=CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                    deadline.CancelAfter(TimeSpan.FromSeconds(15));
                    var reply=await rpc.Call(new(changeTracking?"changes":"check","","",0,0,"",""),deadline.Token);
                    if(reply.Status!=200)throw new IOException("Speicher nicht verfügbar.");
                    if(!changeTracking||reply.Data!=sourceRevision)
                    {
                        sourceRevision=reply.Data;
                        Interlocked.Increment(ref folderRevision);
                    }
                }
                finally{serial.Release();}
            }
        }
        catch{Dispose();}
    }
    /// <summary>
    /// Cancelling stop closes the listener through the registration, which makes the pending
    /// GetContextAsync throw. That exception is swallowed only when stop was cancelled; any other
    /// exception faults Completion. Handle releases the pending slot taken here.
    /// </summary>
    async Task Run()
    {
        using var registration=stop.Token.Register(()=>listener.Close());
        try
        {
            while(!stop.IsCancellationRequested)
            {
                var context=await listener.GetContextAsync();
                if(!pending.Wait(0))
                {
                    context.Response.StatusCode=503;
                    context.Response.Close();
                    continue;
                }
                _=Handle(context);
            }
        }
        catch(Exception) when(stop.IsCancellationRequested){}
    }
    /// <summary>
    /// Escapes each segment separately so the slashes between them survive. A trailing slash is
    /// added for directories other than the root. Example: prefix "/T/", path "a b/c", directory →
    /// "/T/a%20b/c/".
    /// </summary>
    static string Href(string prefix,string path,bool directory)=>prefix+string.Join('/',path.Split('/').Select(Uri.EscapeDataString))+(directory&&path.Length>0?"/":"");
    /// <summary>
    /// Maps "/token" to the root "" and "/token/a%20b/" to "a b". Any URL not under the token,
    /// compared case-sensitively, throws UnauthorizedAccessException, which Handle answers with
    /// 403.
    /// </summary>
    string PathOf(string escapedPath)
    {
        string ownPrefix="/"+Endpoint.Token+"/";
        if(escapedPath=="/"+Endpoint.Token)return "";
        if(!escapedPath.StartsWith(ownPrefix,StringComparison.Ordinal))throw new UnauthorizedAccessException();
        string path=Uri.UnescapeDataString(escapedPath[ownPrefix.Length..]).TrimEnd('/');
        // The result of Segments is discarded.
        StorageFiles.Segments(path);return path;
    }
    /// <summary>
    /// Turns any storage status of 400 or above into a DavFailure, which Handle sends back as the
    /// HTTP status with an empty body.
    /// </summary>
    async Task<StorageReply> Call(StorageRequest request,CancellationToken ct)
    {
        var reply=await rpc.Call(request,ct);
        if(reply.Status>=400)throw new DavFailure(reply.Status);
        return reply;
    }
    /// <summary>
    /// If-Match takes priority, then If-None-Match "*" gives "*". Otherwise the first bracketed
    /// ETag in the If header is used, quotes included: (["x1"]) gives "x1" with its quotes. With
    /// none of these the result is empty.
    /// </summary>
    string Tag(HttpListenerRequest request)
    {
        string? value=request.Headers["If-Match"]??(request.Headers["If-None-Match"]=="*"?"*":null);
        return value??Regex.Match(request.Headers["If"]??"","\\[(\"[^\"]+\")\\]").Groups[1].Value;
    }
    /// <summary>
    /// Purges expired locks first. Then every live lock on the path itself or on an ancestor folder
    /// must have its token somewhere in the If header; otherwise the request fails with 423.
    /// </summary>
    void RequireLock(HttpListenerRequest request,string path)
    {
        foreach(var lockPath in locks.Where(p=>p.Value.Expiry<=DateTimeOffset.UtcNow).ToArray())locks.Remove(lockPath.Key);
        foreach(var protectedPath in locks.Where(p=>path.Equals(p.Key,StringComparison.OrdinalIgnoreCase)||path.StartsWith(p.Key+"/",StringComparison.OrdinalIgnoreCase)))
            if(!(request.Headers["If"]??"").Contains(protectedPath.Value.Token,StringComparison.Ordinal))throw new DavFailure(423);
    }
    async Task Handle(HttpListenerContext c)
    {
        // readPath is set only by a GET that passes its size limits. completed marks that serial
        // is held. poison makes the finally block dispose the server.
        string? readPath=null;bool completed=false,poison=false;
        using var requestDeadline=CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        // Caps any single request, uploads and downloads included, at two hours.
        requestDeadline.CancelAfter(TimeSpan.FromHours(2));
        var ct=requestDeadline.Token;
        try
        {
            try
            {
                if(c.Request.RemoteEndPoint is null||!IPAddress.IsLoopback(c.Request.RemoteEndPoint.Address)||c.Request.Url?.Host!="127.0.0.1"||c.Request.Url.Port!=Endpoint.Port||c.Request.Headers["Origin"]is not null||c.Request.Url.Query.Length>0)throw new DavFailure(403);
                // An OPTIONS request on the bare "/" is answered without the token and without
                // taking serial. completed stays false, so no "abort" is sent.
                if(c.Request.HttpMethod=="OPTIONS"&&c.Request.RawUrl=="/")
                {
                    c.Response.Headers["DAV"]="1, 2";
                    c.Response.Headers["MS-Author-Via"]="DAV";
                    c.Response.Headers["Allow"]="OPTIONS, PROPFIND, GET, HEAD, PUT, MKCOL, DELETE, MOVE, LOCK, UNLOCK";
                    c.Response.StatusCode=200;
                    return;
                }
                string path=PathOf(c.Request.RawUrl?.Split('?')[0]??"");
                // completed is set right after the semaphore is acquired, so the finally block
                // releases serial exactly once and only when it is held.
                await serial.WaitAsync(ct);
                completed=true;
                var response=c.Response;
                response.Headers["Cache-Control"]="no-store";
                response.Headers["X-Content-Type-Options"]="nosniff";
                switch(c.Request.HttpMethod)
                {
                    case "OPTIONS":
                        response.Headers["DAV"]="1, 2";
                        response.Headers["MS-Author-Via"]="DAV";
                        response.Headers["Allow"]="OPTIONS, PROPFIND, GET, HEAD, PUT, MKCOL, DELETE, MOVE, LOCK, UNLOCK";
                        response.StatusCode=200;
                        break;
                    case "PROPFIND":
                        // A missing Depth header means infinity and is refused with 403. Depth 1
                        // lists children in pages of 128. The 507 limit allows offsets up to 9984,
                        // which is 79 pages or 10112 entries.
                        var depthValue=c.Request.Headers["Depth"]??"infinity";
                        if(depthValue is not("0"or"1"))throw new DavFailure(403);
                        bool recursive=depthValue=="1";
                        var root=await Call(new("stat",path,"",0,0,"",""),ct);
                        var rows=new List<(string Path,StorageEntry Entry)>{(path,root.Entry)};
                        if(root.Entry.Directory&&directories.Count<512)directories.TryAdd(path,0);
                        if(recursive&&root.Entry.Directory)for(int offset=0;;offset+=128)
                        {
                            if(offset>=10_000)throw new DavFailure(507);
                            var page=await Call(new("list",path,"",offset,128,"",""),ct);
                            // Children of the root get no leading slash, for example "a" rather
                            // than "/a".
                            rows.AddRange(page.Entries.Select(e=>(path.Length==0?e.Name:path+"/"+e.Name,e)));
                            if(page.End)break;
                        }
                        string prefix="/"+Endpoint.Token+"/";
                        var document=new XDocument(new XElement(D+"multistatus",rows.Select(row=>new XElement(D+"response",
                            new XElement(D+"href",Href(prefix,row.Path,row.Entry.Directory)),
                            new XElement(D+"propstat",new XElement(D+"prop",
                                new XElement(D+"displayname",row.Entry.Name),
                                new XElement(D+"resourcetype",row.Entry.Directory?new XElement(D+"collection"):null),
                                new XElement(D+"getcontentlength",row.Entry.Length),
                                new XElement(D+"getlastmodified",row.Entry.Modified.UtcDateTime.ToString("R")),
                                new XElement(D+"getetag",row.Entry.ETag),
                                new XElement(D+"supportedlock",new XElement(D+"lockentry",
                                    new XElement(D+"lockscope",new XElement(D+"exclusive")),
                                    new XElement(D+"locktype",new XElement(D+"write"))))
                            ),new XElement(D+"status","HTTP/1.1 200 OK"))))));
                        // Serialized without formatting so that ContentLength64 matches the bytes
                        // written exactly.
                        var bytes=System.Text.Encoding.UTF8.GetBytes(document.ToString(SaveOptions.DisableFormatting));
                        response.StatusCode=207;response.ContentType="application/xml; charset=utf-8";response.ContentLength64=bytes.Length;
                        await response.OutputStream.WriteAsync(bytes,ct);break;
                    case "GET":
                    case "HEAD":
                        var entry=(await Call(new("stat",path,"",0,0,"",""),ct)).Entry;
                        if(entry.Directory)throw new DavFailure(405);
                        response.ContentType="application/octet-stream";response.Headers["ETag"]=entry.ETag;
                        response.Headers["Last-Modified"]=entry.Modified.UtcDateTime.ToString("R");response.Headers["Accept-Ranges"]="bytes";
                        // Defaults to the whole file. For an empty file end is -1, and total is
                        // forced to 0 further down.
                        long start=0,end=entry.Length-1;
                        string? range=c.Request.Headers["Range"];
                        if(range is not null)
                        {
                            // Accepts only "bytes=start-" or "bytes=start-end"; suffix and
                            // multi-range forms get 416. Example: for a length of 1000,
                            // "bytes=900-2000" clips end to 999 and sends "bytes 900-999/1000",
                            // which is 100 bytes. Any Range on an empty file fails, because start
                            // 0 is not less than 0.
                            var match=Regex.Match(range,"\\Abytes=([0-9]+)-([0-9]*)\\z");
                            if(!match.Success||!long.TryParse(match.Groups[1].Value,out start)||start>=entry.Length||match.Groups[2].Length>0&&!long.TryParse(match.Groups[2].Value,out end))throw new DavFailure(416);
                            end=Math.Min(end,entry.Length-1);if(end<start)throw new DavFailure(416);
                            response.StatusCode=206;response.Headers["Content-Range"]=$"bytes {start}-{end}/{entry.Length}";
                        }
                        long total=entry.Length==0?0:end-start+1;response.ContentLength64=total;
                        // HEAD returns before any read call and is not recorded in readVersions or
                        // pendingCache.
                        if(c.Request.HttpMethod=="HEAD")break;
                        // Once these tables are full, only paths already in them can be read; a
                        // new path gets 507.
                        if(readVersions.Count>=16_384&&!readVersions.ContainsKey(path))throw new DavFailure(507);
                        if(pendingCache.Count>=4096&&!pendingCache.ContainsKey(path))throw new DavFailure(507);
                        readPath=path;
                        // The ETag is both remembered for later PUTs and passed to read-open.
                        readVersions[path!]=entry.ETag;
                        await Call(new("read-open",path!,"",start,0,"",entry.ETag),ct);
                        while(total>0)
                        {
                            // Each call asks for at most 49152 bytes, which is exactly 65536
                            // base64 characters. An empty chunk throws, which leads to 503 and
                            // disposal. A client disconnect just ends the loop.
                            var reply=await Call(new("read","","",0,(int)Math.Min(49_152,total),"",""),ct);
                            var buffer=Convert.FromBase64String(reply.Data);
                            if(buffer.Length==0)throw new IOException("Unvollständige Datei.");
                            try{await response.OutputStream.WriteAsync(buffer,ct);total-=buffer.Length;}
                            catch(Exception e) when(e is HttpListenerException or IOException){break;}
                        }
                        break;
                    case "PUT":
                        RequireLock(c.Request,path!);
                        string ifMatch=Tag(c.Request);
                        // Falls back to the ETag this server last recorded for the path.
                        if(ifMatch.Length==0&&readVersions.TryGetValue(path!,out var previous))ifMatch=previous;
                        await Call(new("put-open",path!,"",0,0,"",ifMatch),ct);
                        {
                            // The body streams as 49152-byte base64 "put" calls. When the length
                            // is unknown (-1) the size check is skipped. On a mismatch the 400
                            // skips put-commit, and the finally block sends "abort".
                            var buffer=new byte[49_152];long uploaded=0;int n;
                            while((n=await c.Request.InputStream.ReadAsync(buffer,ct))>0)
                            {uploaded+=n;await Call(new("put","","",0,0,Convert.ToBase64String(buffer,0,n),""),ct);}
                            if(c.Request.ContentLength64>=0&&uploaded!=c.Request.ContentLength64)throw new DavFailure(400);
                            // The commit's own status becomes the HTTP status, and its new ETag is
                            // remembered.
                            var result=await Call(new("put-commit",path!,"",0,0,"",""),ct);
                            readVersions[path!]=result.Entry.ETag;response.StatusCode=result.Status;
                            response.Headers["ETag"]=result.Entry.ETag;
                        }
                        break;
                    case "MKCOL":
                        RequireLock(c.Request,path!);
                        var made=await Call(new("mkdir",path!,"",0,0,"",""),ct);response.StatusCode=made.Status;
                        break;
                    case "DELETE":
                        RequireLock(c.Request,path!);
                        // The precondition from Tag is passed along, so a conditional DELETE is
                        // left to the storage to check.
                        var deleted=await Call(new("delete",path!,"",0,0,"",Tag(c.Request)),ct);response.StatusCode=deleted.Status;
                        break;
                    case "MOVE":
                        RequireLock(c.Request,path!);
                        // Destination must be an absolute http URL with the same host and port,
                        // and no query or user info. Its path must pass the token check in PathOf,
                        // and both the source and the target are checked for locks.
                        if(!Uri.TryCreate(c.Request.Headers["Destination"],UriKind.Absolute,out var destination)||destination.Scheme!="http"||destination.Host!="127.0.0.1"||destination.Port!=Endpoint.Port||destination.Query.Length>0||destination.UserInfo.Length>0)throw new DavFailure(403);
                        string target=PathOf(destination.AbsolutePath);
                        RequireLock(c.Request,target);
                        var moved=await Call(new("move",path!,target,0,0,"",""),ct);response.StatusCode=moved.Status;
                        break;
                    case "LOCK":
                        // Only Depth 0 is accepted. A missing path is created as an empty file
                        // through put-open with "*" and put-commit, and answered with 201. Locking
                        // the same path again keeps its token and resets the expiry to five
                        // minutes, which matches the fixed Second-300 timeout in the reply.
                        RequireLock(c.Request,path);
                        if((c.Request.Headers["Depth"]??"0")!="0")throw new DavFailure(403);
                        var locked=await rpc.Call(new("stat",path,"",0,0,"",""),ct);
                        bool created=false;
                        if(locked.Status==404)
                        {
                            await Call(new("put-open",path,"",0,0,"","*"),ct);
                            locked=await Call(new("put-commit",path,"",0,0,"",""),ct);
                            created=true;
                        }
                        else if(locked.Status>=400)throw new DavFailure(locked.Status);
                        if(locked.Entry.Directory)throw new DavFailure(405);
                        if(created)response.StatusCode=201;
                        string lockToken=locks.TryGetValue(path,out var existing)?existing.Token:"opaquelocktoken:"+Guid.NewGuid();
                        locks[path]=(lockToken,DateTimeOffset.UtcNow.AddMinutes(5));
                        response.Headers["Lock-Token"]="<"+lockToken+">";
                        var lock_=new XElement(D+"prop",
                            new XElement(D+"lockdiscovery",new XElement(D+"activelock",
                                new XElement(D+"lockscope",new XElement(D+"exclusive")),
                                new XElement(D+"locktype",new XElement(D+"write")),
                                new XElement(D+"depth","0"),
                                new XElement(D+"timeout","Second-300"),
                                new XElement(D+"locktoken",new XElement(D+"href",lockToken)))));
                        // The lock body's root is D:prop, written with default formatting.
                        var lockBytes=System.Text.Encoding.UTF8.GetBytes(lock_.ToString());response.ContentType="application/xml; charset=utf-8";
                        response.ContentLength64=lockBytes.Length;await response.OutputStream.WriteAsync(lockBytes,ct);break;
                    case "UNLOCK":
                        // Requires the exact "<token>" in the Lock-Token header, otherwise 409.
                        // The If header is not consulted here.
                        if(!locks.TryGetValue(path,out var current)||c.Request.Headers["Lock-Token"]!="<"+current.Token+">")throw new DavFailure(409);
                        locks.Remove(path);response.StatusCode=204;break;
                    case "PROPPATCH":
                        RequireLock(c.Request,path);
                        // A body of unknown length (-1) or over 8192 bytes is refused with 413
                        // before it is read. The copied size is checked again because the declared
                        // length need not match.
                        long contentLength=c.Request.ContentLength64;
                        if(contentLength is<0 or>8192)throw new DavFailure(413);
                        using(var bodyStream=new MemoryStream())
                        {
                            await c.Request.InputStream.CopyToAsync(bodyStream,ct);
                            if(bodyStream.Length>8192)throw new DavFailure(413);
                            // DTDs are prohibited and no resolver is set, so only the inline XML
                            // is parsed.
                            using var reader=XmlReader.Create(new MemoryStream(bodyStream.ToArray()),new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=8192});
                            XDocument request;
                            try{request=XDocument.Load(reader);}
                            catch(XmlException){throw new DavFailure(400);}
                            // Only children of D:set/D:prop count; D:remove is ignored. Between
                            // one and eight properties are accepted.
                            var properties=request.Descendants(D+"set").Elements(D+"prop").Elements().ToArray();
                            if(properties.Length is<1 or>8)throw new DavFailure(400);
                            // Fields that no property sets keep their default.
                            StorageMetadata metadata=new(default,default,default,default);
                            foreach(var property in properties)
                            {
                                switch(property.Name.LocalName)
                                {
                                    case "Win32FileAttributes":
                                        if(!uint.TryParse(property.Value,System.Globalization.NumberStyles.HexNumber,System.Globalization.CultureInfo.InvariantCulture,out var attributes))throw new DavFailure(400);
                                        const uint allowedAttributes=
                                            0x1u|0x2u|0x4u|0x10u|0x20u|0x80u|0x100u;
                                        // The mask keeps bits 0x1B7. Example: "23" gives 0x23,
                                        // which is kept; "40" gives 0, which is stored as 128.
                                        uint filtered=attributes&allowedAttributes;
                                        metadata=metadata with{Attributes=filtered==0?128u:filtered};
                                        break;
                                    default:
                                        // Properties are matched by local name in any namespace.
                                        // The value is parsed as a date before the name is
                                        // checked, and a later duplicate overrides an earlier one.
                                        if(!DateTimeOffset.TryParse(property.Value,System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.AssumeUniversal,out var timestamp))throw new DavFailure(409);
                                        metadata=property.Name.LocalName switch
                                        {
                                            "getlastmodified" or "Win32LastModifiedTime"=>metadata with{Modified=timestamp},
                                            "creationdate" or "Win32CreationTime"=>metadata with{Created=timestamp},
                                            "Win32LastAccessTime"=>metadata with{Accessed=timestamp},
                                            _=>throw new DavFailure(403)
                                        };
                                        break;
                                }
                            }
                            // The metadata is serialized with Wire, and the resulting ETag is
                            // remembered for later PUTs.
                            var changed=await Call(new("metadata",path!,"",0,0,Wire.Serialize(metadata),""),ct);
                            readVersions[path!]=changed.Entry.ETag;
                            // Echoes each requested property name, empty, under a single 200
                            // status.
                            var result=new XElement(D+"multistatus",new XElement(D+"response",
                                new XElement(D+"href",Href("/"+Endpoint.Token+"/",path!,changed.Entry.Directory)),
                                new XElement(D+"propstat",new XElement(D+"prop",properties.Select(p=>new XElement(p.Name))),
                                    new XElement(D+"status","HTTP/1.1 200 OK"))));
                            var patchBytes=System.Text.Encoding.UTF8.GetBytes(result.ToString());
                            response.StatusCode=207;response.ContentType="application/xml; charset=utf-8";response.ContentLength64=patchBytes.Length;
                            await response.OutputStream.WriteAsync(patchBytes,ct);
                        }
                        break;
                    // Other methods get 405, even after serial is taken and the path is checked.
                    default:response.StatusCode=405;break;
                }
            }
            catch(DavFailure failure){try{c.Response.StatusCode=failure.Status;c.Response.ContentLength64=0;}catch{}}
            catch(UnauthorizedAccessException){try{c.Response.StatusCode=403;c.Response.ContentLength64=0;}catch{}}
            catch{poison=true;try{c.Response.StatusCode=503;}catch{}}
        }
        finally
        {
            // Restamped with a new global version even if the read stopped partway, so the next
            // pulse invalidates this path again.
            if(readPath is not null)
                pendingCache[readPath]=Interlocked.Increment(ref cacheVersion);
            // Only the kind of root is logged, never the path or the token.
            string rootKind=c.Request.RawUrl=="/"?"discovery-root":c.Request.RawUrl?.StartsWith("/"+Endpoint.Token,StringComparison.Ordinal)??false?"authorized-root":"other-root";
            Diagnostics.Enqueue($"{c.Request.HttpMethod} {rootKind} {c.Response.StatusCode}");
            while(Diagnostics.Count>32)Diagnostics.TryDequeue(out _);
            // "abort" closes any read or put session left open. Its 5-second deadline is not
            // linked to stop, so it still runs during shutdown. If it fails, the server is
            // poisoned.
            if(completed)
            {
                try
                {
                    using var cleanupDeadline=new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    await rpc.Call(new("abort","","",0,0,"",""),cleanupDeadline.Token);
                }
                catch{poison=true;}
                serial.Release();
            }
            try{c.Response.Close();}catch{}
            // Frees the slot that Run reserved for this request.
            pending.Release();if(poison)Dispose();
        }
    }
    /// <summary>
    /// The atomic exchange makes repeated or concurrent calls do nothing after the first.
    /// Cancelling stop ends all three loops.
    /// </summary>
    public void Dispose()
    {
        if(Interlocked.Exchange(ref disposed,1)!=0)return;
        stop.Cancel();listener.Close();rpc.Dispose();
    }
    /// <summary>
    /// Carries the HTTP status to send. Handle answers it with an empty body.
    /// </summary>
    sealed class DavFailure(int status):Exception
    {
        public int Status{get;}=status;
    }
}
