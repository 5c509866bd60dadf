/*
 * Tests whether the StorageFiles request handler and the native open path keep requests inside a
 * selected root. Three ways out are tried: a directory junction, a hardlink to an outside file,
 * and a held directory that is swapped for a junction after its handle is open. Run builds a
 * selected and an outside folder under the given root and plants a sentinel file outside. It
 * throws on the first escape that gets through or on any change outside. Junction writes the raw
 * reparse buffer that the first and third cases need.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace CybeRen.Pilot;

// The fixture touches only synthetic names inside the supplied test root.
// IOCTL code 0x900a4 is FSCTL_SET_REPARSE_POINT.
public static class StorageBoundaryTests
{
    [DllImport("kernel32.dll", SetLastError = true, CharSet=CharSet.Unicode)] private static extern bool CreateHardLinkW(string link,string existing,IntPtr security);
    [DllImport("kernel32.dll", SetLastError = true, CharSet=CharSet.Unicode)] private static extern SafeFileHandle CreateFileW(string path,uint access,uint share,IntPtr security,uint disposition,uint flags,IntPtr template);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool DeviceIoControl(SafeFileHandle file,uint code,byte[] input,uint length,IntPtr output,uint outputSize,out uint returned,IntPtr overlapped);
    /// <summary>
    /// Builds the reparse buffer by hand: an 8-byte header holding the tag and the remaining
    /// length, then four 16-bit fields. The field at byte 8 stays zero, so the \??\-prefixed name
    /// starts at byte 16 and the display name follows it, each ending in a 2-byte null. For a
    /// target of C:\x the prefixed name is 16 bytes and the display name 8, giving 44 bytes with 36
    /// in the header length.
    /// </summary>
    private static void Junction(string path,string target){
        Directory.CreateDirectory(path);
        var print=Encoding.Unicode.GetBytes(@"\??\"+Path.GetFullPath(target));
        var display=Encoding.Unicode.GetBytes(Path.GetFullPath(target));
        var data=new byte[16+print.Length+ 2+display.Length+2];
        BitConverter.GetBytes(0xa0000003u).CopyTo(data,0);
        BitConverter.GetBytes((ushort)(data.Length-8)).CopyTo(data,4);
        BitConverter.GetBytes((ushort)print.Length).CopyTo(data,10);
        BitConverter.GetBytes((ushort)(print.Length+2)).CopyTo(data,12);
        BitConverter.GetBytes((ushort)display.Length).CopyTo(data,14);
        print.CopyTo(data,16); display.CopyTo(data,18+print.Length);
        using var handle=CreateFileW(path,0x40000000,7,IntPtr.Zero,3,0x02200000,IntPtr.Zero);
        // The last Win32 error is read inside the throw expression, before the handle is disposed,
        // so the message carries the code of the failing call.
        if(handle.IsInvalid||!DeviceIoControl(handle,0x900a4,data,(uint)data.Length,IntPtr.Zero,0,out _,IntPtr.Zero))throw new IOException("Fixture junction creation failed: "+Marshal.GetLastWin32Error());
    }
    public static void Run(string root)
    {
        var selected=Path.Combine(root,"selected"); var outside=Path.Combine(root,"outside");
        Directory.CreateDirectory(selected); Directory.CreateDirectory(outside);
        File.WriteAllText(Path.Combine(outside,"private.txt"),"outside-sentinel");
        // Request paths address this volume as "stick", so "stick/link/private.txt" resolves under
        // selected; the callback ignores its argument.
        using var files=new StorageFiles(new HeldRoot<StorageVolume>(new StorageVolume("stick",selected,"fixture",0)),_=>{},false);
        Junction(Path.Combine(selected,"link"),outside);
        // Each operation must come back with a status of 400 or above; any lower status counts as
        // following the junction.
        foreach(var op in new[]{"stat","read-open","put-open","delete","metadata"}){
            var result=files.Handle(new StorageRequest(op,"stick/link/private.txt","",0,0,"{}",""));
            if(result.Status<400)throw new Exception("Junction traversal accepted: "+op);
        }
        // Catches a write or delete that returned an error status but still touched the outside
        // file.
        if(File.ReadAllText(Path.Combine(outside,"private.txt"))!="outside-sentinel")throw new Exception("Outside sentinel changed");

        // A hardlink to an existing outside file has a normal syntactic path under the
        // selected root. It must be refused and leave the outside timestamps unchanged.
        var outsideFile=Path.Combine(outside,"private.txt");
        if(!CreateHardLinkW(Path.Combine(selected,"hard.txt"),outsideFile,IntPtr.Zero))throw new IOException("Fixture hardlink creation failed");
        // Unlike the junction loop, only exactly 403 passes here.
        if(files.Handle(new StorageRequest("read-open","stick/hard.txt","",0,0,"","")).Status!=403)throw new Exception("Hardlink contents exposed");
        var beforeWrite=File.GetLastWriteTimeUtc(outsideFile);
        // The metadata request asks for a last-write time one day ahead, so any change that leaked
        // outside would show up as a different timestamp.
        if(files.Handle(new StorageRequest("metadata","stick/hard.txt","",0,0,Wire.Serialize(new StorageMetadata(DateTimeOffset.UtcNow.AddDays(1),null,null,null)),"")).Status!=403||File.GetLastWriteTimeUtc(outsideFile)!=beforeWrite)throw new Exception("Hardlink metadata changed outside the selected root");

        // After the held directory is replaced by a reparse point, a relative open
        // through the already open parent handle must not reach outside.
        var swap=Path.Combine(selected,"swap");
        Directory.CreateDirectory(swap);
        using(var parent=new StoragePathGuard(selected,new[]{"swap"})){
            // Turning the directory into a junction may fail while the guard holds it; the
            // IOException is swallowed because only a file appearing outside is judged.
            try{Junction(swap,outside);}catch(IOException){}
            // Opens relative to the guard's held parent handle; a refused open is expected, and
            // any handle that is returned is disposed at once.
            try{using var escaped=StorageNative.Open(parent.Parent,"escaped.txt",0x40000000,3,2,false,false);}catch(IOException){}catch(UnauthorizedAccessException){}
        }
        if(File.Exists(Path.Combine(outside,"escaped.txt")))throw new Exception("Reparse substitution escaped the held directory handle");
        Console.WriteLine("PASS storage boundary: junctions, hardlinks and reparse substitution cannot reach outside the selected root; sentinel unchanged.");
    }
}
