using System.ComponentModel;
using System.Runtime.InteropServices;
namespace CybeRen.Pilot;
/// <summary>Fixed install place of the separately reviewed admin helper 0.4.104 and its service.</summary>
public static class RemoteAdminPaths303
{
    public const string Service="NorneVelUsbRemoteAdmin303";
    public static string Directory=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"O-S-COMPUTER Remote Admin","v0.4.104");
    public static string Executable=>Path.Combine(Directory,"BrameRixConnect.exe");
    public static string Config=>Path.Combine(Directory,"admin.json");
    public static uint Pid()=>ReadPid(Service);
    [DllImport("advapi32.dll",EntryPoint="OpenSCManagerW",CharSet=CharSet.Unicode,SetLastError=true)]static extern IntPtr OpenSCManager(string? machine,string? database,uint access);
    [DllImport("advapi32.dll",EntryPoint="OpenServiceW",CharSet=CharSet.Unicode,SetLastError=true)]static extern IntPtr OpenService(IntPtr manager,string name,uint access);
    [DllImport("advapi32.dll",SetLastError=true)]static extern bool QueryServiceStatusEx(IntPtr service,int level,byte[] buffer,int size,out int needed);
    [DllImport("advapi32.dll")]static extern bool CloseServiceHandle(IntPtr handle);
    /// <summary>
    /// Opens the manager with SC_MANAGER_CONNECT and the service with SERVICE_QUERY_STATUS only, so a
    /// standard user can read the PID. SERVICE_STATUS_PROCESS holds dwProcessId at byte 28; a stopped
    /// service reads 0.
    /// </summary>
    public static uint ReadPid(string service)
    {
        var manager=OpenSCManager(null,null,0x0001);
        if(manager==IntPtr.Zero)throw new Win32Exception(Marshal.GetLastWin32Error());
        try{
            var handle=OpenService(manager,service,0x0004);
            if(handle==IntPtr.Zero)throw new Win32Exception(Marshal.GetLastWin32Error());
            try{var status=new byte[36];if(!QueryServiceStatusEx(handle,0,status,status.Length,out _))throw new Win32Exception(Marshal.GetLastWin32Error());return BitConverter.ToUInt32(status,28);}
            finally{CloseServiceHandle(handle);}
        }finally{CloseServiceHandle(manager);}
    }
}
