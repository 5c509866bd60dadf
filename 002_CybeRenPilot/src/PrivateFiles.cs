using System.Security.Cryptography;
using System.Text;
namespace CybeRen.Pilot;
/// <summary>
/// Private JSON records as "name.dpapi" files under Root, protected with DPAPI for the running account.
/// </summary>
public sealed class PrivateFiles
{
    public PrivateFiles(string root)=>Root=Path.GetFullPath(root);
    public string Root{get;}
    string File(string name)=>Path.Combine(Root,name+".dpapi");
    public bool Exists(string name)=>System.IO.File.Exists(File(name));
    public T Read<T>(string name)
    {
        byte[] plain=ProtectedData.Unprotect(System.IO.File.ReadAllBytes(File(name)),null,DataProtectionScope.CurrentUser);
        try{return Wire.Parse<T>(Encoding.UTF8.GetString(plain));}finally{CryptographicOperations.ZeroMemory(plain);}
    }
    public void Save<T>(string name,T value)
    {
        Directory.CreateDirectory(Root);
        byte[] plain=Encoding.UTF8.GetBytes(Wire.Serialize(value));
        try
        {
            // Written beside the target and then swapped in, so a crash leaves the old or the new record.
            string target=File(name),temp=target+"."+Guid.NewGuid().ToString("N")+".tmp";
            System.IO.File.WriteAllBytes(temp,ProtectedData.Protect(plain,null,DataProtectionScope.CurrentUser));
            try{if(System.IO.File.Exists(target))System.IO.File.Replace(temp,target,null);else System.IO.File.Move(temp,target);}
            catch{System.IO.File.Delete(temp);throw;}
        }
        finally{CryptographicOperations.ZeroMemory(plain);}
    }
    public void Remove(string name)=>System.IO.File.Delete(File(name));
}
