/*
 * Lists removable USB storage on Windows and prepares the WebClient service's file size setting.
 * StorageWindows.Read runs a PowerShell query for qualifying volumes, then groups them into
 * StorageDevice entries by a key derived from each disk's USB ancestor in the device tree. Each
 * volume gets an Id built from its volume path and serial. StorageWindowsLimit.Configure records
 * the existing WebClient FileSizeLimitInBytes value once under a backup key, then sets the limit
 * to -1. The closing record holds policy data that nothing else here uses.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace CybeRen.Pilot;
public sealed record StorageVolume(string Id, string Root, string Label, uint Serial);
public sealed record StorageDevice(string DeviceId, List<StorageVolume> Volumes);

public static class StorageWindows
{
    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Locate_DevNodeW", CharSet = CharSet.Unicode)]
    static extern uint CM_Locate_DevNodeW(out uint node, string id, uint flags);
    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Parent")]
    static extern uint CM_Get_Parent(out uint parent, uint node, uint flags);
    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_IDW", CharSet = CharSet.Unicode)]
    static extern uint CM_Get_Device_IDW(uint node, System.Text.StringBuilder id, uint length, uint flags);
    [DllImport("kernel32.dll", EntryPoint = "GetVolumeInformationW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool GetVolumeInformationW(string root, System.Text.StringBuilder label, uint size, out uint serial, out uint maxComponent, out uint flags, System.Text.StringBuilder system, uint systemSize);
    /// <summary>
    /// Throws IOException when the volume information cannot be read, which Read uses to skip that
    /// volume.
    /// </summary>
    public static uint Serial(string root)
    {
        if (!GetVolumeInformationW(root, null, 0, out uint serial, out _, out _, null, 0)) throw new IOException("Speicher nicht mehr verfügbar oder gesperrt.");
        return serial;
    }
    /// <summary>
    /// Walks up from the disk's device node, at most 20 levels, to the first node whose ID looks
    /// like USB\VID_xxxx&amp;PID_xxxx\… and returns a hash of that ID in upper case. Volumes on the
    /// same physical USB device therefore share one key. Any lookup failure, or no match, gives an
    /// empty string.
    /// </summary>
    static string UsbAncestor(string pnp)
    {
        if (CM_Locate_DevNodeW(out uint node, pnp, 0) != 0) return "";
        for (int depth = 0; depth < 20; depth++)
        {
            var text = new System.Text.StringBuilder(2048);
            if (CM_Get_Device_IDW(node, text, (uint)text.Capacity, 0) != 0) return "";
            string id = text.ToString();
            if (System.Text.RegularExpressions.Regex.IsMatch(id, @"\AUSB\\VID_[0-9A-F]{4}&PID_[0-9A-F]{4}\\", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                return Wire.Hash(id.ToUpperInvariant());
            if (CM_Get_Parent(out uint parent, node, 0) != 0) break;
            node = parent;
        }
        return "";
    }
    public static async Task<List<StorageDevice>> Read(CancellationToken ct)
    {
        // The script keeps only disks on the USB bus that are not boot, system or offline, and
        // only NTFS, FAT, FAT32 or exFAT volumes with a path. @() plus -InputObject makes a single
        // match still come back as a JSON array.
        const string Script = "$ErrorActionPreference='Stop'\r\n[Console]::OutputEncoding=[Text.UTF8Encoding]::new($false)\r\n$rows=@(Get-CimInstance Win32_DiskDrive | ForEach-Object {\r\n  $hw=$_; $disk=Get-Disk -Number $hw.Index -ErrorAction Stop\r\n  if($disk.BusType -eq 'USB' -and -not $disk.IsBoot -and -not $disk.IsSystem -and -not $disk.IsOffline){\r\n    foreach($part in @(Get-Partition -DiskNumber $disk.Number)){\r\n      $volume=$part | Get-Volume -ErrorAction SilentlyContinue\r\n      if($volume -and $volume.FileSystemType -in @('NTFS','FAT','FAT32','exFAT') -and $volume.Path){\r\n        [pscustomobject]@{Pnp=$hw.PNPDeviceID;Root=$volume.Path;Label=$volume.FileSystemLabel}\r\n      }\r\n    }\r\n  }\r\n})\r\nConvertTo-Json -InputObject $rows -Compress";
        string powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell\\v1.0\\powershell.exe");
        // -EncodedCommand takes Base64 of UTF-16LE text, hence Encoding.Unicode. The call has a
        // 20-second timeout.
        var rows = Wire.Parse<List<Row>>(await NativeInventory.Run(powershell, ["-NoLogo", "-NoProfile", "-NonInteractive", "-EncodedCommand", Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(Script))], TimeSpan.FromSeconds(20), ct));
        if (rows.Count > 64) throw new IOException("Zu viele Speichervolumes.");
        var map = new Dictionary<string, List<StorageVolume>>();
        foreach (var row in rows)
        {
            // Only exact volume GUID paths such as \\?\Volume{<36 chars>}\ are accepted; drive
            // letters and other forms are skipped.
            if (!System.Text.RegularExpressions.Regex.IsMatch(row.Root, @"\A\\\\\?\\Volume\{[0-9a-fA-F-]{36}\}\\\z")) continue;
            string binding = UsbAncestor(row.Pnp);
            // Drops the empty result from UsbAncestor; only keys exactly 64 characters long are
            // used.
            if (binding.Length != 64) continue;
            uint serial;
            try { serial = Serial(row.Root); } catch (IOException) { continue; }
            if (!map.TryGetValue(binding, out var volumes)) map.Add(binding, volumes = []);
            // For example, root \\?\Volume{…}\ with serial 305419896 hashes
            // "\\?\VOLUME{…}\:305419896", and the first 24 characters become the Id. A reformatted
            // volume gets a new serial and so a new Id.
            string id = Wire.Hash(row.Root.ToUpperInvariant() + ":" + serial).Substring(0, 24);
            string label = row.Label ?? "";
            if (label.Length == 0) label = "USB-Speicher";
            // Duplicate Ids on one device are ignored, and labels are cut to 80 characters.
            if (!volumes.Any(v => v.Id == id)) volumes.Add(new(id, row.Root, label.Length > 80 ? label[..80] : label, serial));
        }
        return map.Select(p => new StorageDevice(p.Key, p.Value)).ToList();
    }

    private sealed record Row(string Pnp, string Root, string Label);
}

public static class StorageWindowsLimit
{
    const string Parameters = @"SYSTEM\CurrentControlSet\Services\WebClient\Parameters";
    const string Backup = @"SOFTWARE\NorneVel\USBConnect\WebClientLimit";
    /// <summary>
    /// Needs admin rights. Returns false when the WebClient service key is absent or the limit is
    /// already -1; otherwise it returns whether the service is in any state other than Stopped.
    /// </summary>
    public static bool Configure()
    {
        if (!ServicePaths.Admin) throw new UnauthorizedAccessException();
        using var service = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\WebClient");
        if (service == null) return false;
        using var parameters = Registry.LocalMachine.CreateSubKey(Parameters)!;
        object? previous = parameters.GetValue("FileSizeLimitInBytes");
        if (previous is int current && current == -1) return false;
        using (var backup = Registry.LocalMachine.CreateSubKey(Backup)!)
        {
            // The Recorded flag means only the first call saves the earlier state, so later calls
            // never overwrite it with -1. Existed notes whether a value was present. A value that
            // is not a DWORD stops the change with IOException.
            if (backup.GetValue("Recorded") == null)
            {
                backup.SetValue("Existed", previous == null ? 0 : 1, RegistryValueKind.DWord);
                if (previous != null)
                {
                    if (previous is not int) throw new IOException("Windows-Dateigrößeneinstellung hat ein unerwartetes Format.");
                    backup.SetValue("Previous", previous, RegistryValueKind.DWord);
                }
                backup.SetValue("Recorded", 1, RegistryValueKind.DWord);
            }
        }
        // Written as a DWORD, so -1 is stored as 0xFFFFFFFF.
        parameters.SetValue("FileSizeLimitInBytes", -1, RegistryValueKind.DWord);
        using var controller = new System.ServiceProcess.ServiceController("WebClient");
        return controller.Status != System.ServiceProcess.ServiceControllerStatus.Stopped;
    }
}

/// <summary>
/// ServerRevision229 defaults to 0 when it is not given.
/// </summary>
public sealed record TrustedRemotePolicy224(int Version, string WindowsSid, string TenantId, string HostId, string HostKey, string ViewerId, string ViewerKey, DateTimeOffset ConfiguredAt, long ServerRevision229 = 0);
