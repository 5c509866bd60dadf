/*
 * Recovers a retained customer install by re-registering its Windows service around existing
 * pairing data, without replacing that data. Install checks that the caller is elevated and the
 * recovery profile is active, then checks that the data folders and files pass Trusted's ownership
 * and write-permission rules. It then holds every pairing file open for reading and records its
 * SHA-256 hash. The verify closure re-hashes these held streams before and after each stage.
 * Service creation, confirmation and cleanup run through Transaction, so a failed start or
 * readiness check deletes the service it created. Tests exercises profile selection, owner
 * matching, the transaction order and share locking without touching a real service.
 */
using System.IO.Pipes;
using System.ServiceProcess;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;

namespace CybeRen.Pilot;
public static class RetainedRecovery362 {
    public static InstalledUpgrade234 SelectProfile(IReadOnlyCollection<string> retained,string programs,string data){
        // Only a single retained profile named TorraRixCustomer is accepted. Empty, multiple or
        // other names throw.
        if(retained.Count!=1||retained.Single()!="TorraRixCustomer")throw new IOException("Mehrdeutige oder ältere Wiederherstellungsdaten benötigen eine getrennte Prüfung. Es wird nichts überschrieben.");
        // The program and data paths are the fixed name joined to each root, so data
        // C:\ProgramData gives C:\ProgramData\TorraRixCustomer, as Tests asserts.
        return new InstalledUpgrade234("TorraRixCustomer",Path.Combine(programs,"TorraRixCustomer"),Path.Combine(data,"TorraRixCustomer"),"NorneVel.Usb.Customer.Agent","NorneVel.Usb.Customer.RemoteDesktop","","",new Version(0,0),false,true);
    }
    /// <summary>
    /// The expected SID is validated first, so a malformed owner fails even when both values are
    /// equal and identity data is present.
    /// </summary>
    internal static void RequireOwner(string expected,string actual,bool hasIdentity){ProductSetup.ValidateOwner(expected);if(actual!=expected||!hasIdentity)throw new IOException("Wiederherstellung nur durch den bisherigen Einrichter mit vollständiger geschützter Identität möglich.");}
    /// <summary>
    /// Checks a retained folder or file: its parent or itself must pass RegularDirectory, it must
    /// not be a reparse point, and its kind must match the directory flag.
    /// </summary>
    static void Trusted(string path,string owner,bool directory){
        ServicePaths.RegularDirectory(directory?path:Path.GetDirectoryName(path)!);
        var attributes=File.GetAttributes(path);
        if((attributes&FileAttributes.ReparsePoint)!=0||directory!=((attributes&FileAttributes.Directory)!=0))throw new IOException("Verknüpfter oder falscher Wiederherstellungsbestand.");
        FileSystemSecurity acl=directory?new DirectoryInfo(path).GetAccessControl():new FileInfo(path).GetAccessControl();
        // The owner may be LocalSystem, the Administrators group or the given owner SID. Any other
        // owner is rejected.
        string[] trusted=["S-1-5-18","S-1-5-32-544"];var actual=(acl.GetOwner(typeof(SecurityIdentifier))??throw new IOException("Dateibesitzer fehlt.")).Value;
        if(!trusted.Contains(actual)&&actual!=owner)throw new IOException("Besitzer der Wiederherstellungsdaten nicht bestätigt.");
        // Inherited and explicit Allow rules both count, and Deny rules are ignored. Any write,
        // delete, permission or ownership right held by a SID other than the two trusted ones
        // throws, and that includes the owner SID.
        foreach(FileSystemAccessRule rule in acl.GetAccessRules(true,true,typeof(SecurityIdentifier)))if(rule.AccessControlType==AccessControlType.Allow&&(rule.FileSystemRights&(FileSystemRights.WriteData|FileSystemRights.AppendData|FileSystemRights.WriteExtendedAttributes|FileSystemRights.DeleteSubdirectoriesAndFiles|FileSystemRights.WriteAttributes|FileSystemRights.Delete|FileSystemRights.ChangePermissions|FileSystemRights.TakeOwnership))!=0&&!trusted.Contains(rule.IdentityReference.Value))
            throw new IOException("Wiederherstellungsdaten sind nicht ausreichend vor Änderungen geschützt.");
    }
    /// <summary>
    /// Runs activate and then confirm. If either fails, rollback runs and the original exception is
    /// rethrown. If rollback also fails, both errors are wrapped together in one IOException.
    /// </summary>
    internal static async Task Transaction(Func<Task> activate,Func<Task> confirm,Func<Task> rollback){
        try{await activate();await confirm();}
        catch(Exception original){
            try{await rollback();}catch(Exception cleanup){throw new IOException("Wiederherstellung angehalten; Dienstbereinigung bitte prüfen. Kopplungsdateien wurden nicht ersetzt.",new AggregateException(original,cleanup));}
            throw;
        }
    }
    /// <summary>
    /// Returns false on success. Every refusal is raised as an exception.
    /// </summary>
    public static async Task<bool> Install(string owner,bool broker,Action<string> progress,CancellationToken ct){
        if(broker||!ServicePaths.Admin||!UpgradeProfile234.Current.IsRecovery)throw new IOException("Geschützte Wiederherstellung benötigt die Windows-Bestätigung.");
        var profile=UpgradeProfile234.Current;if(profile.Name!="TorraRixCustomer"||ProductSetup.Exists(false))throw new IOException("Der Dienstbestand hat sich geändert. Setup erneut öffnen.");
        ProductSetup.ValidateOwner(owner);Trusted(profile.Data,owner,true);var agent=Path.Combine(profile.Data,"Agent");Trusted(agent,owner,true);
        // The list is machine.json and identity.dpapi plus every .dpapi file in Agent, with
        // duplicates removed without regard to case.
        var machine=Path.Combine(profile.Data,"machine.json");var identity=Path.Combine(agent,"identity.dpapi");var files=new[]{machine,identity}.Concat(Directory.GetFiles(agent,"*.dpapi")).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var held=new Dictionary<string,FileStream>(StringComparer.OrdinalIgnoreCase);var hashes=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);var created=false;
        try{
            // Each stream stays open with FileShare.Read until the finally block, so other writers
            // are blocked. Files must hold 1 to 2,000,000 bytes, and the position is rewound after
            // hashing so the file can be read again.
            foreach(var file in files){Trusted(file,owner,false);var stream=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read);held.Add(file,stream);if(stream.Length==0||stream.Length>2_000_000)throw new IOException("Wiederherstellungsdatei unvollständig.");hashes.Add(file,Convert.ToHexString(SHA256.HashData(stream)));stream.Position=0;}
            // leaveOpen keeps machine.json's stream in held, so later verify calls can still
            // re-hash it.
            using(var reader=new StreamReader(held[machine],System.Text.Encoding.UTF8,true,1024,leaveOpen:true))RequireOwner(owner,Wire.Parse<MachineSettings>(reader.ReadToEnd()).OwnerSid,held.ContainsKey(identity));
            // registered records whether registration.dpapi existed at enumeration. verify fails
            // if any hash, that file's presence, or service existence differs from what is
            // expected, and created tracks the last of these.
            var registered=held.ContainsKey(Path.Combine(agent,"registration.dpapi"));void verify(){foreach(var pair in held){pair.Value.Position=0;if(Convert.ToHexString(SHA256.HashData(pair.Value))!=hashes[pair.Key])throw new IOException("Kopplungsdaten wurden verändert.");}if(File.Exists(Path.Combine(agent,"registration.dpapi"))!=registered||ProductSetup.Exists(false)!=created)throw new IOException("Wiederherstellungsbestand hat sich geändert.");}
            progress("Vorhandene Kopplung geprüft · Hintergrunddienst wird wiederhergestellt …");
            verify();
            // A new executable is copied under a unique staged name and hash-checked before the
            // move, so a partial copy never takes the target name. An existing target must already
            // match the running executable's hash.
            var source=Environment.ProcessPath!;var target=ProductSetup.ApplicationFile;ProductSetup.PrivateDirectory(Path.GetDirectoryName(target)!,true);var hash=PendingPortal239.Hash(source);if(File.Exists(target)){if((File.GetAttributes(target)&FileAttributes.ReparsePoint)!=0||PendingPortal239.Hash(target)!=hash)throw new IOException("Andere Programmdatei dieser Version vorhanden.");}else{var staged=target+"."+Guid.NewGuid().ToString("N")+".new";File.Copy(source,staged);if(PendingPortal239.Hash(staged)!=hash)throw new IOException("Programmdatei nicht vollständig.");File.Move(staged,target);}
            // created is set right after create, so a failure in the later sc calls still lets
            // rollback delete the service. The failure policy restarts the service after 5, 15 and
            // 60 seconds and resets after 86400 seconds.
            async Task activate(){verify();await ProductSetup.Sc(["create",profile.Name,"binPath=","\""+target+"\" --service","start=","delayed-auto","obj=","LocalSystem","DisplayName=","NORNEVEL USB · Verbindungen"],ct);created=true;await ProductSetup.Sc(["failure",profile.Name,"reset=","86400","actions=","restart/5000/restart/15000/restart/60000"],ct);await ProductSetup.Sc(["failureflag",profile.Name,"1"],ct);await ProductSetup.Sc(["start",profile.Name],ct);}
            // Polls status every 500 ms for up to 45 seconds, and an IOException from the call
            // means the service is not ready yet. Readiness means no registration when none was
            // retained; otherwise the board's SelfId must equal the registration's HostId.
            async Task confirm(){using var ready=CancellationTokenSource.CreateLinkedTokenSource(ct);ready.CancelAfter(TimeSpan.FromSeconds(45));while(true){ready.Token.ThrowIfCancellationRequested();verify();AgentSnapshot state;try{state=await LocalServiceClient.Call<AgentSnapshot>("status",new{},false,ready.Token);}catch(IOException){await Task.Delay(500,ready.Token);continue;}if(!registered&&state.Registration is null||registered&&state.Registration is not null&&state.Board is not null&&state.Board.SelfId==state.Registration.HostId)break;await Task.Delay(500,ready.Token);}verify();}
            // Cleanup uses its own 45-second token instead of ct, so a cancelled install still
            // deletes the service. The stop wait is limited to 30 seconds.
            async Task rollback(){if(!created)return;using var cleanup=new CancellationTokenSource(TimeSpan.FromSeconds(45));using var service=new ServiceController(profile.Name);service.Refresh();if(service.Status!=ServiceControllerStatus.Stopped){service.Stop();service.WaitForStatus(ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(30));}await ProductSetup.Sc(["delete",profile.Name],cleanup.Token);created=false;}
            await Transaction(activate,confirm,rollback);
            // These steps run only after confirm succeeded and the transaction completed.
            ProductSetup.CreateShortcuts(false);UserLaunch237.Apply(owner,profile);
            using(var uninstall=Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\"+profile.Name)){uninstall.SetValue("DisplayName","NORNEVEL USB Connect");uninstall.SetValue("DisplayVersion",ProductSetup.Version);uninstall.SetValue("Publisher","NORNEVEL");uninstall.SetValue("InstallLocation",profile.Bin);uninstall.SetValue("DisplayIcon",target);uninstall.SetValue("UninstallString","\""+target+"\" --uninstall");uninstall.SetValue("NoModify",1);uninstall.SetValue("NoRepair",1);}
            verify();progress("Hintergrunddienst wiederhergestellt · vorhandene Kopplung und Identität bestätigt.");
            return false;
        }finally{foreach(var stream in held.Values)stream.Dispose();}
    }
    public static int Tests(){
        // Assert counts passing checks for the summary line. Reject treats only an IOException as
        // a rejection.
        int count=0;void Assert(bool ok){if(!ok)throw new IOException("Recovery regression failed");count++;}
        bool Reject(Action action){try{action();return false;}catch(IOException){return true;}}
        var selected=SelectProfile(["TorraRixCustomer"],@"C:\Program Files",@"C:\ProgramData");Assert(selected.IsRecovery&&!selected.IsFresh&&selected.Name=="TorraRixCustomer");Assert(selected.Data==@"C:\ProgramData\TorraRixCustomer");
        foreach(var names in new[]{Array.Empty<string>(),new[]{"TorraRix"},new[]{"TorraRixPair65"},new[]{"TorraRixCustomer","TorraRix"},new[]{"Other"}})Assert(Reject(()=>SelectProfile(names,@"C:\Program Files",@"C:\ProgramData")));
        var owner="S-1-5-21-1-2-3-1001";RequireOwner(owner,owner,true);Assert(true);Assert(Reject(()=>RequireOwner(owner,"S-1-5-21-1-2-3-1002",true)));Assert(Reject(()=>RequireOwner(owner,owner,false)));
        // In the "rollback" case, confirm throws first and then rollback throws, which exercises
        // the wrapped IOException path. In the "none" case, only activate and confirm may run.
        foreach(var failure in new[]{"none","activate","confirm","rollback"}){var events=new List<string>();Func<Task> step(string name)=>()=>{events.Add(name);if(name==failure||failure=="rollback"&&name=="confirm")throw new IOException("fixture");return Task.CompletedTask;};bool rejected=false;try{Transaction(step("activate"),step("confirm"),step("rollback")).GetAwaiter().GetResult();}catch(IOException){rejected=true;}Assert(rejected==(failure!="none"));Assert(events.Contains("rollback")==(failure!="none"));if(failure=="none")Assert(events.SequenceEqual(new[]{"activate","confirm"}));}
        var fixture=Path.Combine(Path.GetTempPath(),"UsbRecovery362-"+Guid.NewGuid().ToString("N")+".bin");
        try{
            File.WriteAllBytes(fixture,[1,2,3,4]);var before=File.ReadAllBytes(fixture);
            // While the read handle is held, overwriting must fail, and hashing through the handle
            // must still match the original bytes.
            using(var stream=new FileStream(fixture,FileMode.Open,FileAccess.Read,FileShare.Read)){bool changed=false;try{File.WriteAllBytes(fixture,[9]);}catch(IOException){changed=true;}Assert(changed);Assert(SHA256.HashData(before).SequenceEqual(SHA256.HashData(stream)));}
            Assert(File.ReadAllBytes(fixture).SequenceEqual(before));
            // The temp-folder fixture, owned by the current user, must fail Trusted.
            string sid=WindowsIdentity.GetCurrent().User!.Value;Assert(Reject(()=>Trusted(fixture,sid,false)));
        }finally{if(File.Exists(fixture))File.Delete(fixture);}
        Console.WriteLine($"PASS {count} retained-profile, owner, identity and failure-cleanup cases; no real service changed.");return 0;
    }
}
