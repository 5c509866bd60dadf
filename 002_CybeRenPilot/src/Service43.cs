/*
 * Runs an isolated acceptance test of the product as a Windows service, in a fixed order of steps.
 * Stage runs unelevated: it checks a job file and splits it into a selection file and a bootstrap
 * credential file. Install runs elevated: it checks the selection again, records sc.exe snapshots,
 * locks down a per-run data folder, moves the bootstrap file into it, then creates and starts the
 * service. Inside the service, PrepareClient takes in the credentials and enrolls, Presence keeps
 * polling, and Cleanup and DeleteOwnIdentity remove what was created. Selection, Active and access
 * are shared static state, so Initialize must run before Data, RequirePath or token calls.
 */
using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;
using Microsoft.Azure.Relay;
using Microsoft.Win32.SafeHandles;

namespace CybeRen.Pilot;

/// <summary>
/// Stage accepts a job only if Code is exactly 40 characters and SendToken starts with
/// "SharedAccessSignature ".
/// </summary>
public sealed record ServiceJob43(string Role, string Machine, string RunId, DateTimeOffset Until, string Code,
    string SendToken);

public static class ServiceAcceptance43
{
    /// <summary>
    /// Install refuses to run if a service named ServiceName already exists; Initialize copies the
    /// two pipe names into ServicePaths.
    /// </summary>
    public const string ServiceName = "TorraRixProductTest43", ControlPipe = "NorneVel.Usb.ProductTest43.Control",
        ImagePipe = "NorneVel.Usb.ProductTest43.Image";
    /// <summary>
    /// Set only by PrepareClient; while it is null, SendProvider throws for an active run.
    /// </summary>
    private static ServiceAccess43? access;
    public static string Root => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
    /// <summary>
    /// Null until Initialize runs, so reading Data before that fails.
    /// </summary>
    public static ServiceSelection43 Selection { get; private set; } = null!;
    public static bool Active { get; private set; }
    public static string Data => Path.Combine(Root, "service-data43", Selection.RunId);
    public static int Stage()
    {
        // Refusing an elevated caller means the SID captured below belongs to the normal user, and
        // Install later stores it as the owner.
        if(ServicePaths.Admin)throw new IOException("Test zunächst als normalen Benutzer öffnen.");
        ServiceJob43 job=Wire.Parse<ServiceJob43>(File.ReadAllText(Path.Combine(Root,"job43.json")));
        // Machine is compared with the upper-cased machine name. Until must lie in the future and
        // at most 51 minutes ahead, so a job made at 10:00 with Until 10:55 is refused.
        if(job.Machine!=Environment.MachineName.ToUpperInvariant()
            || job.Role is not("host" or "viewer")
            || job.Until<=DateTimeOffset.UtcNow
            ||job.Until>DateTimeOffset.UtcNow.AddMinutes(51)
            ||job.Code.Length!=40
            || !job.SendToken.StartsWith("SharedAccessSignature "))
            throw new IOException("Ungültiger eigener Testauftrag.");
        // RunId is not checked here; Initialize later requires it to be a 32-hex-digit GUID in "N"
        // format.
        ServiceSelection43 selection = new(job.Role, job.Machine, WindowsIdentity.GetCurrent().User!.Value,
            job.RunId, job.Until);
        File.WriteAllText(Path.Combine(Root,"selection43.json"), Wire.Serialize(selection));
        File.WriteAllText(Path.Combine(Root,"bootstrap43.json"),
            Wire.Serialize(new ServiceAccess43(job.Code, job.SendToken)));
        // The job file is deleted only after both output files are written, so a failed write
        // leaves it in place.
        File.Delete(Path.Combine(Root,"job43.json"));
        return 0;
    }
    /// <summary>
    /// allowExpired skips both Until checks so Cleanup still works after the window has closed; all
    /// other checks still apply.
    /// </summary>
    public static void Initialize(bool allowExpired = false)
    {
        Selection=Wire.Parse<ServiceSelection43>(File.ReadAllText(Path.Combine(Root,"selection43.json")));
        if(Selection.Machine!=Environment.MachineName.ToUpperInvariant()
            || Selection.Role is not("host" or "viewer")
            || !Guid.TryParseExact(Selection.RunId,"N",out _)
            ||(!allowExpired&&Selection.Until<=DateTimeOffset.UtcNow)
            ||(!allowExpired&&Selection.Until>DateTimeOffset.UtcNow.AddMinutes(51)))
            throw new IOException("Nur frischer isolierter Produktdiensttest43 erlaubt.");
        Active=true;
        ServicePaths.ControlName=ControlPipe;
        ServicePaths.ImageName=ImagePipe;
        ServicePaths.ProductTestSystem=true;
    }
    /// <summary>
    /// Accepts Data itself or anything below it. The appended separator stops a sibling name such
    /// as Data plus "x" from passing the prefix test.
    /// </summary>
    public static void RequirePath(string path)
    {
        string full=Path.GetFullPath(path);
        if(!full.Equals(Data,StringComparison.OrdinalIgnoreCase)
            &&!full.StartsWith(Data+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("Outside own43 data");
        // A path that is not an existing file is treated as a directory. The walk then checks it
        // and every parent up to the root; missing entries are skipped.
        FileSystemInfo item=File.Exists(full)?new FileInfo(full):new DirectoryInfo(full);
        // Any existing reparse point is refused unless ProductServiceTest40.CloudTag accepts its
        // tag.
        for(;item!=null;item=item is FileInfo info?info.Directory:((DirectoryInfo)item).Parent)
            if(item.Exists&&(item.Attributes&FileAttributes.ReparsePoint)!=0
                &&(!ProductServiceTest40.CloudTag(File.GetAttributes(item.FullName).HasFlag(FileAttributes.ReparsePoint)
                    ?ReadTag(item.FullName):0)))throw new IOException("Redirecting test path refused");
    }
    [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string path, uint access, uint share,
        nint security, uint creation, uint flags, nint template);
    [DllImport("kernel32.dll",SetLastError=true)]
    private static extern bool GetFileInformationByHandleEx(SafeFileHandle h,int kind,out TagInfo info,uint size);
    [StructLayout(LayoutKind.Sequential)]
    private struct TagInfo{public uint Attributes;public uint Tag;}
    /// <summary>
    /// Returns the Tag field filled by GetFileInformationByHandleEx, and throws IOException when
    /// the handle cannot be opened or the query fails.
    /// </summary>
    static uint ReadTag(string path)
    {
        using SafeFileHandle h=CreateFileW(path,0,7,0,3,0x02200000,0);
        if(h.IsInvalid||!GetFileInformationByHandleEx(h,9,out TagInfo info,8))throw new IOException("Test path cannot be checked");
        return info.Tag;
    }
    /// <summary>
    /// Reports go to reports43 under Root, not the per-run folder, so a repeated name overwrites
    /// the earlier report.
    /// </summary>
    public static void Record(string name, object value)
    {
        string folder = Path.Combine(Root, "reports43");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, name + ".json"), Wire.Serialize(value));
    }
    /// <summary>
    /// Each argument is added separately through ArgumentList, so values such as the quoted binPath
    /// need no extra escaping. A nonzero exit code becomes an IOException that carries the code.
    /// </summary>
    static string Sc(params string[] args)
    {
        ProcessStartInfo start=new("sc.exe"){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
        foreach(string arg in args)start.ArgumentList.Add(arg);
        using Process process=Process.Start(start)!;
        string output=process.StandardOutput.ReadToEnd();process.WaitForExit();
        if(process.ExitCode!=0)throw new IOException($"Own service operation failed: {process.ExitCode}");
        return output;
    }
    /// <summary>
    /// Raw sc.exe output for existing services, taken before install and after cleanup so the two
    /// reports can be compared.
    /// </summary>
    public static object UsbSnapshot()=>new{Status=Read("queryex","TorraRix"),Config=Read("qc","TorraRix"),Driver=Read("queryex","usbipd")};
    static string Read(string action,string name)
    {
        ProcessStartInfo start=new("sc.exe"){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true};
        start.ArgumentList.Add(action);start.ArgumentList.Add(name);
        using Process process=Process.Start(start)!;string output=process.StandardOutput.ReadToEnd();process.WaitForExit();
        if(process.ExitCode!=0)throw new IOException("Existing USB snapshot unavailable");return output;
    }
    /// <summary>
    /// Order matters: admin check and Initialize first, the duplicate-service check, path
    /// validation before the folder is created, and the snapshot before any change.
    /// </summary>
    public static int Install()
    {
        if(!ServicePaths.Admin)throw new UnauthorizedAccessException();Initialize();
        if(ServiceController.GetServices().Any(x=>x.ServiceName==ServiceName))throw new IOException("Own test service already exists; no overwrite");
        RequirePath(Data);Directory.CreateDirectory(Data);Directory.CreateDirectory(Path.Combine(Root,"reports43"));
        Record("usb-before-install",UsbSnapshot());
        File.WriteAllText(Path.Combine(Data,"machine.json"),Wire.Serialize(new MachineSettings(Selection.OwnerSid)));
        // Inheritance is cut without copying old rules, so only SYSTEM and Administrators keep
        // full control of the folder and, through inheritance, of the files created under it.
        DirectorySecurity security=new();security.SetAccessRuleProtection(true,false);foreach(WellKnownSidType sid in new[]{WellKnownSidType.LocalSystemSid,WellKnownSidType.BuiltinAdministratorsSid})
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid,null),FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
        new DirectoryInfo(Data).SetAccessControl(security);
        string source=Path.Combine(Root,"bootstrap43.json"),target=Path.Combine(Data,"bootstrap43.json");
        // Copy without overwrite fails if a target exists; the source is deleted only after a
        // successful copy.
        File.Copy(source,target,false);File.Delete(source);
        // Quoting the process path keeps paths with spaces intact; the service runs this same
        // executable with --product-service43.
        string binary=$"\"{Environment.ProcessPath}\" --product-service43";
        Sc("create",ServiceName,"binPath=",binary,"start=","demand","DisplayName=","USB Connect isolated product acceptance43");
        // If starting fails, the just-created service is deleted. Errors from that delete are
        // swallowed so the original exception is rethrown.
        try{Sc("start",ServiceName);Record("install",new{Installed=true,Service=ServiceName,ProductiveUsbChanged=false});return 0;}
        catch{try{Sc("delete",ServiceName);}catch{}throw;}
    }
    public static int Cleanup()
    {
        if(!ServicePaths.Admin)throw new UnauthorizedAccessException();Initialize(true);
        using ServiceController controller=new(ServiceName);
        // WaitForStatus throws if the service has not stopped within 35 seconds, so the delete and
        // reports are not reached in that case.
        if(controller.Status!=ServiceControllerStatus.Stopped){controller.Stop();controller.WaitForStatus(ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(35));}
        Sc("delete",ServiceName);Record("usb-after-cleanup",UsbSnapshot());Record("cleanup",new{OwnServiceRemoved=true,Service=ServiceName});return 0;
    }
    /// <summary>
    /// Runs only as SYSTEM. On first start the bootstrap file is moved into the client's private
    /// store; later starts read the stored copy.
    /// </summary>
    public static async Task PrepareClient(PilotClient client, CancellationToken ct)
    {
        if(!WindowsIdentity.GetCurrent().IsSystem)throw new UnauthorizedAccessException();
        string bootstrap=Path.Combine(Data,"bootstrap43.json");
        if(File.Exists(bootstrap)){access=Wire.Parse<ServiceAccess43>(File.ReadAllText(bootstrap));
            client.Files.Save("test-access43",access);File.Delete(bootstrap);}
        else access=client.Files.Read<ServiceAccess43>("test-access43");
        // Enrolls only when no registration exists, so restarts reuse the existing identity.
        if(client.Registration==null)await client.Enroll(access.Code,"Produktdienst43 · "+Environment.MachineName,ct);
        IdentityRecord identity=client.Files.Read<IdentityRecord>("identity");
        using System.Security.Cryptography.CngKey key=System.Security.Cryptography.CngKey.Open(identity.KeyName,
            System.Security.Cryptography.CngProvider.MicrosoftSoftwareKeyStorageProvider,
            System.Security.Cryptography.CngKeyOpenOptions.MachineKey);
        // The identity must be a machine key whose export policy is None; otherwise preparation
        // stops.
        if(!identity.MachineKey||key.ExportPolicy!=System.Security.Cryptography.CngExportPolicies.None)
            throw new IOException("Service-held nonexportable fresh machine key required");
        // The single poll checks the envelope: PollEnvelopeUnwrapped is true when the board's
        // SelfId equals the registration's HostId.
        PollResult poll=await client.Call<PollResult>("poll",new(),ct);
        Record("service-ready",new
        {
            Machine=Environment.MachineName,Selection.Role,ServicePid=Environment.ProcessId,
            Session=Process.GetCurrentProcess().SessionId,ActualProductServiceRuntime=true,
            Backend="PilotRemoteHelpServiceBackend",Client="PilotClient",UsbAgentStarted=false,
            client.Registration,IdentitySha256=Wire.Hash(identity.Certificate),MachineKey=true,
            PrivateKeyExportable=false,PollEnvelopeUnwrapped=poll.Board.SelfId==client.Registration.HostId
        });
    }
    /// <summary>
    /// Polls every 5 seconds until cancelled. IOException and ApiError are recorded by type name
    /// only, always overwriting the same report; any other exception ends the loop.
    /// </summary>
    public static async Task Presence(PilotClient client, CancellationToken ct)
    {
        using PeriodicTimer timer=new(TimeSpan.FromSeconds(5));
        while(await timer.WaitForNextTickAsync(ct))
            try{await client.Call<PollResult>("poll",new(),ct);}
            catch(Exception ex)when(ex is IOException or ApiError)
            {Record("presence-error",new{Type=ex.GetType().Name});}
    }
    /// <summary>
    /// Returns null outside an active run, and throws if the run is active but PrepareClient has
    /// not loaded access.
    /// </summary>
    public static TokenProvider? SendProvider()=>!Active?null
        :TokenProvider.CreateSharedAccessSignatureTokenProvider(
            (access??throw new IOException("Service-only access not initialized")).SendToken);
    public static async Task<string> HttpToken(CancellationToken ct)
    {
        // The token lifetime is the time left until Selection.Until, so a token stops at the run's
        // end.
        SecurityToken token=await SendProvider()!.GetTokenAsync
            ("https://usb-relay.example/usb-product-control-test",
                Selection.Until-DateTimeOffset.UtcNow);
        return token.TokenString;
    }


    /// <summary>
    /// Does nothing without an identity, and deletes only machine keys whose name has the pilot
    /// prefix. The key is deleted before the records are removed.
    /// </summary>
    public static void DeleteOwnIdentity(PrivateFiles files)
    {
        if(!files.Exists("identity"))return;IdentityRecord identity=files.Read<IdentityRecord>("identity");
        if(!identity.MachineKey||!identity.KeyName.StartsWith("NorneVelUsbPilot-"))
            throw new IOException("Own machine key required");
        using(System.Security.Cryptography.CngKey key=System.Security.Cryptography.CngKey.Open(identity.KeyName,
            System.Security.Cryptography.CngProvider.MicrosoftSoftwareKeyStorageProvider,
            System.Security.Cryptography.CngKeyOpenOptions.MachineKey))key.Delete();
        files.Remove("identity");files.Remove("test-access43");Record("key-cleanup",new{OwnKeyDeleted=true,MachineKey=true});
    }
    /// <summary>
    /// Accepts only the two action flags. The runas verb asks for elevation; the call returns
    /// without waiting for the elevated process.
    /// </summary>
    public static void Elevate(string action)
    {
        if(action is not("--install43"or"--cleanup43"))throw new IOException();
        Process.Start(new ProcessStartInfo(Environment.ProcessPath!,action){UseShellExecute=true,Verb="runas",WindowStyle=ProcessWindowStyle.Hidden});
    }
}



/// <summary>
/// Defaults describe a stage that is unfinished, needs no restart and has no error.
/// </summary>
public sealed record SetupNotice(string Stage, bool Done = false, bool Restart = false, string Error = "");
