using System.Collections;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
namespace CybeRen.Pilot;
/// <summary>
/// Opens storage entries relative to an already open directory handle (NtCreateFile with
/// RootDirectory), so a folder swapped for a link after it was opened cannot redirect the open.
/// Links are opened as themselves and refused unless allowLink is set.
/// </summary>
public static class StorageNative
{
    public const uint FileShareRead=1,FileShareWrite=2,FileShareDelete=4,FileOpen=1,FileCreate=2;
    const uint ReadAttributes=0x80,Synchronize=0x100000,DirectoryFile=1,SynchronousIo=0x20,NonDirectoryFile=0x40,OpenReparsePoint=0x200000;
    public static SafeFileHandle Open(SafeFileHandle parent,string name,uint access,uint share,uint disposition,bool? directory,bool allowLink)
    {
        var file=Create(parent,name,access|ReadAttributes|Synchronize,share,disposition,SynchronousIo|OpenReparsePoint|(directory==true?DirectoryFile:directory==false?NonDirectoryFile:0));
        try
        {
            var info=Info(file);
            // A reparse point or a file with more than one name (hardlink) may lead outside the selected root.
            if(!allowLink&&((info.Attributes&0x400)!=0||(info.Attributes&0x10)==0&&info.Links>1))throw new UnauthorizedAccessException();
            return file;
        }
        catch{file.Dispose();throw;}
    }
    /// <summary>Opens the same object again with other access.</summary>
    public static SafeFileHandle Reopen(SafeFileHandle handle,uint access,uint share)=>Create(handle,"",access|ReadAttributes|Synchronize,share,FileOpen,SynchronousIo|OpenReparsePoint);
    /// <summary>The selected root folder itself, opened by path.</summary>
    public static SafeFileHandle Folder(string path)=>Create(null,@"\??\"+Path.GetFullPath(path),0x21|ReadAttributes|Synchronize,FileShareRead|FileShareWrite,FileOpen,SynchronousIo|DirectoryFile);
    public static StorageEntry Entry(SafeFileHandle file,string name)
    {
        var info=Info(file);bool directory=(info.Attributes&0x10)!=0;
        return Make(name,directory,directory?0:(long)info.SizeHigh<<32|info.SizeLow,(long)info.WrittenHigh<<32|info.WrittenLow);
    }
    public static List<StorageEntry> List(SafeFileHandle directory)
    {
        var result=new List<StorageEntry>();var buffer=new byte[65536];
        // FileFullDirectoryRestartInfo first, then FileFullDirectoryInfo until ERROR_NO_MORE_FILES.
        for(int kind=15;;kind=14)
        {
            if(!GetFileInformationByHandleEx(directory,kind,buffer,buffer.Length)){int error=Marshal.GetLastWin32Error();if(error==18)return result;throw Error(error);}
            for(int at=0;;)
            {
                string name=Encoding.Unicode.GetString(buffer,at+68,BitConverter.ToInt32(buffer,at+60));
                bool folder=(BitConverter.ToUInt32(buffer,at+56)&0x10)!=0;
                if(name is not("." or ".."))result.Add(Make(name,folder,folder?0:BitConverter.ToInt64(buffer,at+40),BitConverter.ToInt64(buffer,at+24)));
                int next=BitConverter.ToInt32(buffer,at);if(next==0)break;at+=next;
            }
        }
    }
    public static void Delete(SafeFileHandle file){int status=Set(file,13,[1]);if(status<0)throw Error(RtlNtStatusToDosError(status));}
    /// <summary>Renames the open entry into parent; false when the name is taken and replace is off.</summary>
    public static bool Rename(SafeFileHandle file,SafeFileHandle parent,string name,bool replace)
    {
        bool added=false;
        try
        {
            parent.DangerousAddRef(ref added);
            // FILE_RENAME_INFORMATION: ReplaceIfExists, RootDirectory, FileNameLength, FileName.
            int root=IntPtr.Size,length=2*IntPtr.Size;var info=new byte[length+4+name.Length*2+IntPtr.Size];
            info[0]=replace?(byte)1:(byte)0;
            (IntPtr.Size==8?BitConverter.GetBytes(parent.DangerousGetHandle().ToInt64()):BitConverter.GetBytes(parent.DangerousGetHandle().ToInt32())).CopyTo(info,root);
            BitConverter.GetBytes(name.Length*2).CopyTo(info,length);Encoding.Unicode.GetBytes(name).CopyTo(info,length+4);
            int status=Set(file,10,info);
            if(status==unchecked((int)0xC0000035))return false;
            if(status<0)throw Error(RtlNtStatusToDosError(status));
            return true;
        }
        finally{if(added)parent.DangerousRelease();}
    }
    /// <summary>Sets the given times and attributes (FILE_BASIC_INFORMATION); zero leaves a value unchanged.</summary>
    public static void SetMetadata(SafeFileHandle file,StorageMetadata metadata)
    {
        var info=new byte[40];
        BitConverter.GetBytes(metadata.Created?.UtcDateTime.ToFileTimeUtc()??0).CopyTo(info,0);
        BitConverter.GetBytes(metadata.Accessed?.UtcDateTime.ToFileTimeUtc()??0).CopyTo(info,8);
        BitConverter.GetBytes(metadata.Modified?.UtcDateTime.ToFileTimeUtc()??0).CopyTo(info,16);
        BitConverter.GetBytes(metadata.Attributes??0).CopyTo(info,32);
        int status=Set(file,4,info);if(status<0)throw Error(RtlNtStatusToDosError(status));
    }
    static StorageEntry Make(string name,bool directory,long length,long written)=>
        new(name,directory,length,new DateTimeOffset(DateTime.FromFileTimeUtc(written)),$"\"{written:x}-{length:x}\"");
    static SafeFileHandle Create(SafeFileHandle? parent,string name,uint access,uint share,uint disposition,uint options)
    {
        bool added=false;IntPtr text=Marshal.StringToHGlobalUni(name),unicode=IntPtr.Zero;
        try
        {
            parent?.DangerousAddRef(ref added);
            unicode=Marshal.AllocHGlobal(Marshal.SizeOf<UnicodeString>());
            Marshal.StructureToPtr(new UnicodeString{Length=(ushort)(name.Length*2),MaximumLength=(ushort)(name.Length*2),Buffer=text},unicode,false);
            // OBJ_CASE_INSENSITIVE; FILE_ATTRIBUTE_NORMAL for created files.
            var attributes=new ObjectAttributes{Length=Marshal.SizeOf<ObjectAttributes>(),RootDirectory=parent?.DangerousGetHandle()??IntPtr.Zero,ObjectName=unicode,Attributes=0x40};
            int status=NtCreateFile(out var handle,access,ref attributes,out _,IntPtr.Zero,0x80,share,disposition,options,IntPtr.Zero,0);
            if(status<0){handle.Dispose();throw Error(RtlNtStatusToDosError(status));}
            return handle;
        }
        finally{Marshal.FreeHGlobal(text);if(unicode!=IntPtr.Zero)Marshal.FreeHGlobal(unicode);if(added)parent!.DangerousRelease();}
    }
    static FileInformation Info(SafeFileHandle file)=>GetFileInformationByHandle(file,out var info)?info:throw Error(Marshal.GetLastWin32Error());
    static int Set(SafeFileHandle file,int kind,byte[] info)=>NtSetInformationFile(file,out _,info,info.Length,kind);
    static Exception Error(int code)
    {
        string message=new Win32Exception(code).Message;
        return code switch{2=>new FileNotFoundException(message),3=>new DirectoryNotFoundException(message),5=>new UnauthorizedAccessException(message),_=>new IOException(message,code)};
    }
    [StructLayout(LayoutKind.Sequential)]struct UnicodeString{public ushort Length,MaximumLength;public IntPtr Buffer;}
    [StructLayout(LayoutKind.Sequential)]struct ObjectAttributes{public int Length;public IntPtr RootDirectory,ObjectName;public uint Attributes;public IntPtr SecurityDescriptor,SecurityQualityOfService;}
    [StructLayout(LayoutKind.Sequential)]struct IoStatus{public IntPtr Status,Information;}
    [StructLayout(LayoutKind.Sequential)]struct FileInformation{public uint Attributes,CreatedLow,CreatedHigh,AccessedLow,AccessedHigh,WrittenLow,WrittenHigh,Serial,SizeHigh,SizeLow,Links,IndexHigh,IndexLow;}
    [DllImport("ntdll.dll")]static extern int NtCreateFile(out SafeFileHandle handle,uint access,ref ObjectAttributes attributes,out IoStatus status,IntPtr allocation,uint fileAttributes,uint share,uint disposition,uint options,IntPtr ea,uint eaLength);
    [DllImport("ntdll.dll")]static extern int NtSetInformationFile(SafeFileHandle file,out IoStatus status,byte[] info,int length,int kind);
    [DllImport("ntdll.dll")]static extern int RtlNtStatusToDosError(int status);
    [DllImport("kernel32.dll",SetLastError=true)]static extern bool GetFileInformationByHandle(SafeFileHandle file,out FileInformation info);
    [DllImport("kernel32.dll",SetLastError=true)]static extern bool GetFileInformationByHandleEx(SafeFileHandle file,int kind,byte[] buffer,int size);
}
/// <summary>
/// Holds the root and every folder below it open (without delete sharing) down to Parent, so
/// none of them can be renamed or replaced while entries are opened relative to Parent.
/// </summary>
public sealed class StoragePathGuard:IDisposable
{
    readonly List<SafeFileHandle> held=[];
    public StoragePathGuard(string root,string[] folders)
    {
        try
        {
            held.Add(StorageNative.Folder(root));
            // FILE_LIST_DIRECTORY | FILE_TRAVERSE
            foreach(string folder in folders)held.Add(StorageNative.Open(held[^1],folder,0x21,StorageNative.FileShareRead|StorageNative.FileShareWrite,StorageNative.FileOpen,true,false));
        }
        catch{Dispose();throw;}
    }
    public SafeFileHandle Parent=>held[^1];
    public void Dispose(){foreach(var handle in held)handle.Dispose();held.Clear();}
}
/// <summary>One selected item as a sequence, e.g. the single volume of a storage session.</summary>
public sealed class HeldRoot<T>(T item):IEnumerable<T>
{
    public IEnumerator<T> GetEnumerator(){yield return item;}
    IEnumerator IEnumerable.GetEnumerator()=>GetEnumerator();
}
