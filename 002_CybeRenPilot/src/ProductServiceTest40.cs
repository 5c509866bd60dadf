/*
 * Runs an isolated test mode that is on only while selection40.json exists in the program's base
 * directory, with data, reports and peer traffic all under that directory. Call and Open send one
 * framed Request40 with the selection token to a loopback TCP peer. The peer's port comes from
 * reports40/peer-ready.json, so that file must exist before any call. RequireTestPath keeps paths
 * inside service-data40 and refuses reparse points on the chain except cloud placeholders.
 * ProductServiceBackend40 registers a fresh identity on first use and sends its calls and data
 * stream through the same peer.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32.SafeHandles;
namespace CybeRen.Pilot;
/// <summary>Written next to the program by the isolated test 40 setup; its presence selects the test mode.</summary>
public sealed record ServiceSelection40(string OwnerSid,int SessionId,string Token);
/// <summary>One framed request to the synthetic loopback peer; Token must equal the selection token.</summary>
public sealed record Request40(string Action,string Payload,string Token);
/// <summary>
/// Isolated product-service test 40: own data folder, reports and a synthetic loopback peer
/// (ProductTestPeer40) instead of the relay.
/// </summary>
public static class ProductServiceTest40
{
    /// <summary>
    /// The file is read at most once. Creating or deleting it later is not seen, and because Lazy
    /// caches exceptions, a parse failure is rethrown on every later access.
    /// </summary>
    static readonly Lazy<ServiceSelection40?> selection=new(()=>File.Exists(SelectionFile)?Wire.Parse<ServiceSelection40>(File.ReadAllText(SelectionFile)):null);
    static string SelectionFile=>Path.Combine(Root,"selection40.json");
    /// <summary>
    /// Trimming the trailing separator gives Data the form that RequireTestPath compares against.
    /// </summary>
    public static string Root=>AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
    public static bool Active=>selection.Value is not null;
    /// <summary>
    /// Open reads the token from here, so every call fails with this IOException while the
    /// selection file is absent.
    /// </summary>
    public static ServiceSelection40 Settings=>selection.Value??throw new IOException("Isolierter Produkttest40 nicht eingerichtet.");
    public static string Data=>Path.Combine(Root,"service-data40");
    public static string PathFor(string name)=>Path.Combine(Root,"reports40",name);
    /// <summary>
    /// Creates the reports folder on each save and overwrites any earlier report with the same
    /// name.
    /// </summary>
    public static void Save(string name,object value){Directory.CreateDirectory(Path.Combine(Root,"reports40"));File.WriteAllText(PathFor(name),Wire.Serialize(value));}
    /// <summary>Cloud-file placeholders (IO_REPARSE_TAG_CLOUD_0..F) are the only reparse points allowed on test paths.</summary>
    public static bool CloudTag(uint tag)=>(tag&0xFFFF0FFFu)==0x9000001Au;
    public static void RequireTestPath(string path)
    {
        // GetFullPath resolves ".." first, so "service-data40\..\x" is compared as its target and
        // rejected.
        string full=Path.GetFullPath(path);
        // Data itself or anything below it passes. The appended separator stops a sibling such as
        // "service-data40x" from matching the prefix.
        if(!full.Equals(Data,StringComparison.OrdinalIgnoreCase)&&!full.StartsWith(Data+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("Outside own40 data");
        // A path that is not an existing file is treated as a directory, even if it does not exist
        // yet.
        FileSystemInfo? item=File.Exists(full)?new FileInfo(full):new DirectoryInfo(full);
        // Walks from the item up to the volume root, so folders above Data are checked too. Parts
        // that do not exist are skipped by the Exists test.
        for(;item!=null;item=item is FileInfo info?info.Directory:((DirectoryInfo)item).Parent)
            if(item.Exists&&(item.Attributes&FileAttributes.ReparsePoint)!=0&&!CloudTag(Tag(item.FullName)))throw new IOException("Redirecting test path refused");
    }
    public static async Task<T> Call<T>(string action,object? payload,CancellationToken ct)
    {
        // The connection is closed once the single reply has been read.
        using var stream=await Open(action,payload,ct);
        var reply=await PipeProtocol.ReadReply(stream,ct);
        if(!reply.Ok)throw new IOException(reply.Error);
        return Wire.Parse<T>(reply.Payload);
    }
    internal static async Task<NetworkStream> Open(string action,object? payload,CancellationToken ct)
    {
        // The port is read again on every call.
        var ready=Wire.Parse<PeerReady40>(File.ReadAllText(PathFor("peer-ready.json")));
        var tcp=new TcpClient();
        try
        {
            await tcp.ConnectAsync(IPAddress.Loopback,ready.Port,ct);
            var stream=tcp.GetStream();
            // The payload is serialized on its own and sent as a JSON string inside the outer
            // request.
            await Frames.Write(stream,Wire.Serialize(new Request40(action,Wire.Serialize(payload),Settings.Token)),ct);
            return stream;
        }
        catch{tcp.Close();throw;}
    }
    [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)]
    static extern SafeFileHandle CreateFileW(string path,uint access,uint share,IntPtr security,uint creation,uint flags,IntPtr template);
    [DllImport("kernel32.dll",SetLastError=true)]
    static extern bool GetFileInformationByHandleEx(SafeFileHandle file,int kind,out TagInfo info,uint size);
    [StructLayout(LayoutKind.Sequential)]struct TagInfo{public uint Attributes;public uint Tag;}
    static uint Tag(string path)
    {
        // Opens the reparse point itself (FILE_FLAG_OPEN_REPARSE_POINT | FILE_FLAG_BACKUP_SEMANTICS).
        using var file=CreateFileW(path,0,7,IntPtr.Zero,3,0x02200000,IntPtr.Zero);
        // An unreadable component throws here, so RequireTestPath refuses the path instead of
        // passing it.
        if(file.IsInvalid||!GetFileInformationByHandleEx(file,9,out var info,8))throw new IOException("Test path cannot be checked");
        return info.Tag;
    }
}
/// <summary>
/// Remote-help backend of the service in test 40: a fresh non-exportable identity registered at
/// the synthetic peer, which answers every call.
/// </summary>
public sealed class ProductServiceBackend40:IRemoteHelpServiceBackend
{
    readonly FreshTestIdentity40 identity;
    readonly Lazy<Registration> registration;
    public ProductServiceBackend40(PrivateFiles files)
    {
        identity=new(files,"service");
        // PublicationOnly caches no failure, so a failed or timed-out registration is tried again
        // on the next access. Concurrent first calls may each register, and the first result is
        // kept.
        registration=new(()=>{using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(30));
            return ProductServiceTest40.Call<Registration>("fixture-register",new{Certificate=Convert.ToBase64String(identity.Certificate.RawData)},timeout.Token).GetAwaiter().GetResult();},LazyThreadSafetyMode.PublicationOnly);
    }
    public Registration Registration=>registration.Value;
    public X509Certificate2 Certificate=>identity.Certificate;
    public Task<T> Call<T>(string action,object? payload,CancellationToken ct)=>ProductServiceTest40.Call<T>(action,payload,ct);
    public async Task<Stream> RemoteData(string session,CancellationToken ct)
    {
        // The session id is the payload. The stream is returned only after the peer sends the
        // single frame "ready", and it is disposed on any other outcome.
        var stream=await ProductServiceTest40.Open("data-viewer",session,ct);
        try{if(await Frames.Read(stream,ct)!="ready")throw new IOException("Testgegenstelle hat den Datenkanal nicht freigegeben.");return stream;}
        catch{stream.Dispose();throw;}
    }
    /// <summary>
    /// Only the identity is released. Streams from RemoteData belong to their callers.
    /// </summary>
    public void Dispose()=>identity.Dispose();
}
