/*
 * Installs, updates and removes the Windows service that runs UsbAdminStatus.exe with the
 * --status-service351 switch, and self-tests the formats that service shares with this program.
 * Install first makes sure the exe beside the application matches the referenced assembly by hash.
 * It then creates the service, or, when a registration with a different image passes Owned, stops
 * it and points its binPath at the new file; it rewrites the description and waits until the
 * service runs. Remove deletes only a registration that passes Owned, after stopping it. Install
 * and Remove share the Owned check, so neither reconfigures nor deletes a service of this name
 * whose image it does not recognise.
 */
using System.ServiceProcess;
using System.Text.Json;
using Microsoft.Win32;
using UsbAdminStatus;
namespace CybeRen.Pilot;
/// <summary>
/// Sets up the separate status source of 001_UsbAdminStatus (service NorneVelAdminStatus351, LocalSystem,
/// "--status-service351"). Its program file is the UsbAdminStatus.exe this program references; it is
/// placed beside the installed application, which carries the same libraries.
/// </summary>
public static class AdminStatusSetup351
{
    public const string Name="NorneVelAdminStatus351";
    const string Switch="--status-service351";
    /// <summary>
    /// Null when the service key or its ImagePath value is absent, and Install and Remove read that
    /// as no service installed.
    /// </summary>
    static string? ServiceImage=>Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\"+Name,"ImagePath",null) as string;
    static string Executable=>Path.Combine(Path.GetDirectoryName(ProductSetup.ApplicationFile)!,"UsbAdminStatus.exe");
    /// <summary>
    /// Install compares the registered image with this exact string, so a registration whose
    /// quoting or spacing differs is treated as an existing image that must pass Owned.
    /// </summary>
    internal static string Image(string executable)=>"\""+executable+"\" "+Switch;
    /// <summary>Only "BIN\vVERSION\UsbAdminStatus.exe" with the one switch counts as this installation's.</summary>
    internal static bool Owned(string? image,string bin)
    {
        const string tail="\\UsbAdminStatus.exe\" "+Switch;
        string head="\""+bin+"\\v";
        // The length test leaves at least one character between head and tail for the version. The
        // install folder is compared ignoring case; the file name and the switch are compared
        // exactly.
        if(image==null||image.Length<=head.Length+tail.Length||!image.StartsWith(head,StringComparison.OrdinalIgnoreCase)||!image.EndsWith(tail,StringComparison.Ordinal))return false;
        // For bin C:\Program Files\BrameRixConnectPair65 the head ends in \v and the middle here
        // is 0.4.121, which parses as a Version. A middle such as 0.4.121\..\x fails to parse and
        // is refused.
        return Version.TryParse(image.Substring(head.Length,image.Length-head.Length-tail.Length),out _);
    }
    /// <summary>
    /// Only called when ImagePath exists. A pending stop is waited for rather than requested again.
    /// WaitForStatus throws after 10 seconds without reaching Stopped, which stops Install or
    /// Remove before sc runs.
    /// </summary>
    static void Stop()
    {
        using var service=new ServiceController(Name);
        if(service.Status==ServiceControllerStatus.Stopped)return;
        if(service.Status!=ServiceControllerStatus.StopPending)service.Stop();
        service.WaitForStatus(ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(10));
    }
    public static async Task Install(CancellationToken ct)
    {
        var source=typeof(StatusPolicy351).Assembly.Location;
        // Location is empty for an assembly with no file on disk, and setup stops there.
        if(string.IsNullOrEmpty(source)||!File.Exists(source))throw new IOException("Statusmeldung fehlt im Installationsbestand.");
        var target=Executable;
        ServicePaths.RegularDirectory(Path.GetDirectoryName(target)!);
        // If the program already runs from the target path, nothing is copied. Otherwise a target
        // that is a reparse point is refused before File.Copy writes to it, and a file with the
        // same hash is not copied again.
        if(!string.Equals(Path.GetFullPath(source),target,StringComparison.OrdinalIgnoreCase))
        {
            if(File.Exists(target)&&(File.GetAttributes(target)&FileAttributes.ReparsePoint)!=0)throw new IOException("Verknüpfte Programmdatei nicht erlaubt.");
            if(!File.Exists(target)||PendingPortal239.Hash(target)!=PendingPortal239.Hash(source))File.Copy(source,target,true);
        }
        // Runs whether or not a copy happened, so a different file already at the target stops
        // setup before any service is pointed at it.
        if(PendingPortal239.Hash(target)!=PendingPortal239.Hash(source))throw new IOException("Statusmeldung stimmt nicht mit dem Installationsbestand überein.");
        var image=Image(target);var existing=ServiceImage;
        // The status program runs its service only as LocalSystem, so the account is set on
        // creation.
        if(existing==null)await ProductSetup.Sc(["create",Name,"binPath=",image,"start=","delayed-auto","obj=","LocalSystem","DisplayName=","NORNEVEL USB · Portalstatus"],ct);
        else if(existing!=image)
        {
            // An older version of this installation is moved to the new file; a foreign service stays untouched.
            if(!Owned(existing,ServicePaths.Bin))throw new IOException("Der vorhandene Statusdienst gehört nicht eindeutig zu dieser Installation.");
            // The old instance is stopped before its binPath changes; the start below then runs
            // the new file.
            Stop();await ProductSetup.Sc(["config",Name,"binPath=",image],ct);
        }
        await ProductSetup.Sc(["description",Name,"Meldet dem Kundenportal signiert, ob das Adminfenster eingerichtet ist. Liest keine Bildschirm-, Zwischenablage- oder USB-Daten."],ct);
        using var service=new ServiceController(Name);
        // The wait of up to 30 seconds also covers a service that was already running and throws
        // on timeout.
        if(service.Status!=ServiceControllerStatus.Running)service.Start();
        service.WaitForStatus(ServiceControllerStatus.Running,TimeSpan.FromSeconds(30));
    }
    public static async Task Remove(CancellationToken ct)
    {
        // A missing service counts as already removed; a foreign one throws instead of being
        // deleted.
        var existing=ServiceImage;if(existing==null)return;
        if(!Owned(existing,ServicePaths.Bin))throw new IOException("Der vorhandene Statusdienst gehört nicht eindeutig zu dieser Installation.");
        Stop();await ProductSetup.Sc(["delete",Name],ct);
    }
    /// <summary>
    /// Service image, the admin.json binding the status source compares, and the reports it sends.
    /// Reads and changes nothing on this computer.
    /// </summary>
    public static int Tests()
    {
        int checks=0;
        void Ok(bool value,string name){if(!value)throw new IOException("351 setup test: "+name);checks++;}
        // Only an IOException counts as refused; any other exception escapes and fails the whole
        // run.
        static bool Rejected(Action action){try{action();return false;}catch(IOException){return true;}}
        const string bin=@"C:\Program Files\BrameRixConnectPair65";
        var image=Image(bin+@"\v0.4.121\UsbAdminStatus.exe");
        Ok(image=="\"C:\\Program Files\\BrameRixConnectPair65\\v0.4.121\\UsbAdminStatus.exe\" --status-service351","Quoted service image with its one switch");
        Ok(Owned(image,bin),"Own service image recognised");
        // Each decoy breaks one part: a trailing argument, the switch, the file name, the install
        // folder, the version folder, a .. segment after the version, or null.
        foreach(var decoy in new[]{image+" extra",image.Replace(Switch,"--service"),image.Replace("UsbAdminStatus.exe","other.exe"),
            image.Replace("BrameRixConnectPair65","Other"),image.Replace("v0.4.121","other"),image.Replace("v0.4.121",@"v0.4.121\..\x"),null})
            Ok(!Owned(decoy,bin),"Foreign service image refused");
        string tenant=Guid.NewGuid().ToString("N"),host=Guid.NewGuid().ToString("N");
        var certificate=Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("351 fixture certificate"));
        // RemoteHelpPermit.CertificateHash and StatusPolicy351.Hash must produce the same string
        // for the binding check to pass.
        var config=new RemoteAdminConfig303("S-1-5-21-1-2-3-1001",tenant,host,RemoteHelpPermit.CertificateHash(certificate),"issuer");
        using(var document=JsonDocument.Parse(Wire.Serialize(config)))
        {
            var root=document.RootElement;
            Ok(root.GetProperty("OwnerSid").GetString()==config.OwnerSid&&root.GetProperty("TenantId").GetString()==tenant&&root.GetProperty("HostId").GetString()==host&&
                root.GetProperty("HostCertificateSha256").GetString()==StatusPolicy351.Hash(certificate)&&root.GetProperty("IssuerPublicKey").GetString()=="issuer","admin.json carries the names and certificate hash the status source compares");
        }
        Ok(RemoteAdminPaths303.Executable.EndsWith(Path.Combine("O-S-COMPUTER Remote Admin","v0.4.104","BrameRixConnect.exe"),StringComparison.Ordinal)&&
            RemoteAdminPaths303.Config==Path.Combine(RemoteAdminPaths303.Directory,"admin.json"),"Helper and admin.json where the status source looks");
        var now=DateTimeOffset.UtcNow;
        var report=new StatusReport351(tenant,host,"installed","0.4.119",now.ToUnixTimeMilliseconds(),Guid.NewGuid().ToString("N"));
        var canonical=StatusPolicy351.Canonical(report).Split('\n');
        // The canonical text has seven newline-separated lines, starting with the action, tenant,
        // host and state.
        Ok(canonical.Length==7&&canonical[0]==StatusPolicy351.Action&&canonical[1]==tenant&&canonical[2]==host&&canonical[3]=="installed","Canonical report text");
        foreach(var bad in new[]{report with{State="unknown"},report with{Version="0.4.117"},report with{HostId=new string('A',32)},report with{Nonce=""}})
            Ok(Rejected(()=>StatusPolicy351.Shape(bad)),"Malformed report refused");
        var hash=StatusPolicy351.Hash(certificate);var receipt=new StatusReceipt351(report,hash,now);
        // A missing receipt accepts any report. The same report with the same hash is refused. A
        // later time, or a different certificate hash, is accepted again.
        Ok(StatusPolicy351.Newer(null,report,hash)&&!StatusPolicy351.Newer(receipt,report,hash)&&
            StatusPolicy351.Newer(receipt,report with{TimeUnixMs=report.TimeUnixMs+1},hash)&&StatusPolicy351.Newer(receipt,report,new string('0',64)),"Repeated report refused; later report and new certificate accepted");
        Ok(StatusPolicy351.View(tenant,host,certificate,receipt,now)==new StatusView351(host,"installed",now,"0.4.119"),"Fresh status shown");
        Ok(StatusPolicy351.View(tenant,host,certificate,receipt,now.AddMinutes(4)).State=="stale","Old status shown as stale");
        Ok(StatusPolicy351.View(tenant,Guid.NewGuid().ToString("N"),certificate,receipt,now).State=="unconfirmed"&&StatusPolicy351.View(tenant,host,certificate,null,now).State=="unconfirmed","Foreign or missing status unconfirmed");
        // With every check passing, the printed count is 20.
        Console.WriteLine("PASS "+checks+" status service image, admin.json binding and status report cases; no service, registry or file changed.");
        return 0;
    }
}
