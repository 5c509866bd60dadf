using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
namespace CybeRen.Pilot;
/// <summary>Empty payloads for read-only "status" calls; they serialize as {}.</summary>
public sealed record StatusReq;
public sealed record ReadRequest;
/// <summary>
/// Client side of the service pipe served by ServiceRuntime: one framed LocalRequest per
/// connection, answered by one framed LocalReply.
/// </summary>
public static class LocalServiceClient
{
    public static async Task<T> Call<T>(string action,object? payload=null,bool broker=false,CancellationToken ct=default)
    {
        using var pipe=await Open(ServicePaths.Pipe(broker),ct);
        await Frames.Write(pipe,Wire.Serialize(new LocalRequest(action,Wire.Serialize(payload??new{}))),ct);
        var reply=await PipeProtocol.ReadReply(pipe,ct);
        if(!reply.Ok)throw new IOException(reply.Error);
        return Wire.Parse<T>(reply.Payload);
    }
    /// <summary>
    /// Opens the remote-help data pipe; after the binding reply the pipe carries the session stream.
    /// </summary>
    public static async Task<RemoteHelpPeerStream> RemoteStream(RemoteHelpPipeRequest request,CancellationToken ct)
    {
        var pipe=await Open(ServiceRuntime.RemotePipe,ct);
        try
        {
            await Frames.Write(pipe,Wire.Serialize(request),ct);
            var reply=await PipeProtocol.ReadReply(pipe,ct);
            if(!reply.Ok)throw new IOException(reply.Error);
            return new RemoteHelpPeerStream(pipe,Wire.Parse<RemoteHelpPipeBinding>(reply.Payload),true);
        }
        catch{pipe.Dispose();throw;}
    }
    /// <summary>Process id of the running service, or 0 when it is missing or not running.</summary>
    public static uint ServicePid(bool broker=false)=>Pid(ServicePaths.Name(broker));
    public static uint UpgradePid234()=>Pid(UpgradeProfile234.Current.Name);
    static async Task<NamedPipeClientStream> Open(string name,CancellationToken ct)
    {
        var pipe=new NamedPipeClientStream(".",name,PipeDirection.InOut,PipeOptions.Asynchronous,TokenImpersonationLevel.Identification);
        try{await pipe.ConnectAsync(10000,ct);return pipe;}
        catch(TimeoutException){pipe.Dispose();throw new IOException("Hintergrunddienst nicht erreichbar.");}
        catch{pipe.Dispose();throw;}
    }
    static uint Pid(string service)
    {
        using var manager=OpenSCManagerW(null,null,1);
        if(manager.IsInvalid)throw new System.ComponentModel.Win32Exception();
        using var handle=OpenServiceW(manager,service,4);
        // SERVICE_STATUS_PROCESS: the process id is the eighth DWORD.
        var status=new byte[36];
        return handle.IsInvalid||!QueryServiceStatusEx(handle,0,status,36,out _)?0:BitConverter.ToUInt32(status,28);
    }
    sealed class ServiceHandle():SafeHandleZeroOrMinusOneIsInvalid(true){protected override bool ReleaseHandle()=>CloseServiceHandle(handle);}
    [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)]static extern ServiceHandle OpenSCManagerW(string? machine,string? database,uint access);
    [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)]static extern ServiceHandle OpenServiceW(ServiceHandle manager,string name,uint access);
    [DllImport("advapi32.dll",SetLastError=true)]static extern bool QueryServiceStatusEx(ServiceHandle service,int level,byte[] buffer,int size,out int needed);
    [DllImport("advapi32.dll",SetLastError=true)]static extern bool CloseServiceHandle(IntPtr handle);
}
public static class PipeProtocol
{
    public static Task SendReply(Stream stream,LocalReply reply,CancellationToken ct)=>Frames.Write(stream,Wire.Serialize(reply),ct);
    public static async Task<LocalReply> ReadReply(Stream stream,CancellationToken ct)=>Wire.Parse<LocalReply>(await Frames.Read(stream,ct));
    /// <summary>
    /// Serves alternating success and error replies with large payloads, disconnecting after each
    /// reply as ServiceRuntime does, and checks that every reply arrives whole.
    /// </summary>
    public static async Task Test()
    {
        string name="NorneVel.Usb.PipeTest."+Guid.NewGuid().ToString("N");
        using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(60));var ct=timeout.Token;
        using var server=new NamedPipeServerStream(name,PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous);
        var serving=Task.Run(async()=>
        {
            for(int i=0;i<6;i++)
            {
                await server.WaitForConnectionAsync(ct);
                try{var request=Wire.Parse<LocalRequest>(await Frames.Read(server,ct));await SendReply(server,i%2==0?new(true,request.Payload,""):new(false,"",request.Action),ct);}
                finally{RemoteHelpLocalPipe.Disconnect(server);}
            }
        },ct);
        for(int i=0;i<6;i++)
        {
            string payload=Wire.Serialize(new string((char)('a'+i),150_000));
            using var client=new NamedPipeClientStream(".",name,PipeDirection.InOut,PipeOptions.Asynchronous);
            await client.ConnectAsync(10000,ct);
            await Frames.Write(client,Wire.Serialize(new LocalRequest("case-"+i,payload)),ct);
            var reply=await ReadReply(client,ct);
            if(i%2==0?!reply.Ok||reply.Payload!=payload:reply.Ok||reply.Error!="case-"+i)throw new IOException("Dienstkanal-Antwort unvollständig: "+i);
        }
        await serving;
    }
}
/// <summary>
/// Server and client helpers for local pipes whose peer must be a known process or the owner.
/// </summary>
public static class RemoteHelpLocalPipe
{
    /// <summary>
    /// One instance only, reachable by LocalSystem and the owner, never over the network.
    /// </summary>
    public static NamedPipeServerStream Create(string name,string ownerSid)
    {
        var acl=new PipeSecurity();acl.SetAccessRuleProtection(true,false);
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid,null),PipeAccessRights.FullControl,AccessControlType.Deny));
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),PipeAccessRights.FullControl,AccessControlType.Allow));
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(ownerSid),PipeAccessRights.ReadWrite,AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(name,PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous|PipeOptions.FirstPipeInstance,65536,65536,acl);
    }
    /// <summary>Read before any request bytes: the client's user SID and Windows session.</summary>
    public static RemoteHelpLocalCaller Caller(NamedPipeServerStream pipe)
    {
        string sid="";pipe.RunAsClient(()=>{using var identity=WindowsIdentity.GetCurrent();sid=identity.User?.Value??"";});
        if(!GetNamedPipeClientSessionId(pipe.SafePipeHandle,out uint session))throw new IOException("Windows-Sitzung des Aufrufers nicht lesbar.");
        return new(sid,checked((int)session));
    }
    /// <summary>
    /// Waits until the client has read the reply before disconnecting; Windows drops unread pipe data on disconnect.
    /// Socket-based pipes (Mono) keep written data and cannot drain.
    /// </summary>
    public static void Disconnect(NamedPipeServerStream pipe)
    {
        try{pipe.WaitForPipeDrain();}catch(Exception e)when(e is IOException or PlatformNotSupportedException){}
        pipe.Disconnect();
    }
    public static void RequireServer(NamedPipeClientStream pipe,uint pid)
    {
        if(pid==0||!GetNamedPipeServerProcessId(pipe.SafePipeHandle,out uint server)||server!=pid)throw new IOException("Gegenstelle des Dienstkanals nicht bestätigt.");
    }
    [DllImport("kernel32.dll",SetLastError=true)]static extern bool GetNamedPipeClientSessionId(SafePipeHandle pipe,out uint session);
    [DllImport("kernel32.dll",SetLastError=true)]static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe,out uint process);
}
