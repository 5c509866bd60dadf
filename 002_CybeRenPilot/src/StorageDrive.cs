/*
 * Maps each storage lease's WebDAV UNC path to a Windows drive letter and keeps Explorer's view of
 * it current. Map finds or creates the connection and records it in owned by lease id. It then
 * queues a drive rename on a single STA thread and may start the cache agent. Refresh uses owned
 * and revisions to invalidate cached WebDAV URLs and notify the shell only when a folder revision
 * changes. Reconcile disconnects and forgets leases that are no longer active.
 */
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.ComponentModel;
using System.Threading;
using Microsoft.Win32;
namespace CybeRen.Pilot;
public static class StorageDrive {
 /// <summary>
 /// Sequential Unicode layout so the struct can be passed by reference to the W variants of the
 /// mpr.dll functions; field order must not change.
 /// </summary>
 [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] struct Resource{public uint Scope,Type,DisplayType,Usage;public string? LocalName,RemoteName,Comment,Provider;}
 [DllImport("mpr.dll",CharSet=CharSet.Unicode)] static extern uint WNetAddConnection2W(ref Resource resource,string? password,string? username,uint flags);
 [DllImport("mpr.dll",CharSet=CharSet.Unicode)] static extern uint WNetGetConnectionW(string name,System.Text.StringBuilder remote,ref uint length);
 [DllImport("mpr.dll",CharSet=CharSet.Unicode)] static extern uint WNetCancelConnection2W(string name,uint flags,bool force);
 [DllImport("davclnt.dll",CharSet=CharSet.Unicode)] static extern uint DavInvalidateCache(string url);
 [DllImport("shell32.dll",CharSet=CharSet.Unicode)] static extern void SHChangeNotify(uint change,uint flags,string? item,nint unused);
 /// <summary>
 /// Last FolderRevision that Refresh acted on for each lease id.
 /// </summary>
 static readonly Dictionary<string,long> revisions=new();
 /// <summary>
 /// Lease id mapped to the drive name (for example "Z:") and the UNC path it was connected to;
 /// filled by Map and cleared by Reconcile.
 /// </summary>
 static readonly Dictionary<string,(string Drive,string Unc)> owned=new();
 /// <summary>
 /// Capacity 1, so only one Map call scans and claims letters at a time.
 /// </summary>
 static readonly SemaphoreSlim mapping=new(1);
 static readonly Dictionary<string,DateTimeOffset> labelChecks=new();
 static readonly object labelGate=new();
 /// <summary>
 /// Text of the most recent shell-thread or label failure; each failure overwrites the previous
 /// one.
 /// </summary>
 internal static string LabelError="";
 static readonly BlockingCollection<Action> shellWork=new();
 /// <summary>
 /// Created on first use as one background STA thread that runs queued actions in order; an
 /// exception is recorded in LabelError and the loop keeps going.
 /// </summary>
 static readonly Lazy<Thread> shellThread=new(()=>{var t=new Thread(()=>{foreach(var action in shellWork.GetConsumingEnumerable()) try{action();}catch(Exception e){LabelError=e.GetType().Name+": "+e.Message;}}){IsBackground=true};t.SetApartmentState(ApartmentState.STA);t.Start();return t;});
 /// <summary>Liest die aktuelle Windows-Grenze, ohne sie eigenmächtig zu verändern.</summary>
 public static uint FileLimit=>(uint)(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\WebClient\Parameters","FileSizeLimitInBytes",50_000_000)is int value?value:50_000_000);
 /// <summary>Invalidates a cached WebDAV URI.</summary>
 public static bool Invalidate(StorageEndpoint endpoint,string path){endpoint.Validate();StorageFiles.Segments(path);string url=$"http://127.0.0.1:{endpoint.Port}/{endpoint.Token}/"+string.Join('/',path.Split('/').Select(Uri.EscapeDataString));return DavInvalidateCache(url)==0;}
 /// <summary>
 /// Pending cache paths are invalidated on every call. Directories are refreshed only while the
 /// lease's drive still points at endpoint.Unc and the revision has changed. For example, with 7
 /// stored and 7 received it returns; with 8 it stores 8 and handles at most 512 directories. Null
 /// Directories means the root "".
 /// </summary>
 public static void Refresh(StorageEndpoint endpoint){foreach(string path in endpoint.PendingCache??Array.Empty<string>())Invalidate(endpoint,path);if(!owned.TryGetValue(endpoint.LeaseId,out var drive)||!Remote(drive.Drive).Equals(endpoint.Unc,StringComparison.OrdinalIgnoreCase))return;if(revisions.TryGetValue(endpoint.LeaseId,out var revision)&&revision==endpoint.FolderRevision)return;revisions[endpoint.LeaseId]=endpoint.FolderRevision;foreach(string path in(endpoint.Directories??new[]{string.Empty}).Take(512)){StorageFiles.Segments(path);Invalidate(endpoint,path);SHChangeNotify(0x1000,0x3005,drive.Drive+"\\"+path.Replace('/','\\'),0);}}
 /// <summary>
 /// Returns "" on any nonzero result, so callers can compare against a UNC without a null check.
 /// </summary>
 static string Remote(string drive){var b=new System.Text.StringBuilder(2048);uint n=(uint)b.Capacity;return WNetGetConnectionW(drive,b,ref n)==0?b.ToString():"";}
 /// <summary>Stellt sicher, dass der native WebDAV-Client vorhanden ist.</summary>
 public static void EnsureAvailable(bool start=false){try{using var service=new System.ServiceProcess.ServiceController("WebClient");if(service.StartType==System.ServiceProcess.ServiceStartMode.Disabled)throw new IOException("Windows-Dateizugriff ist deaktiviert. Bitte den WebClient-Dienst durch die Rechnerverwaltung freigeben lassen.");if(start&&service.Status!=System.ServiceProcess.ServiceControllerStatus.Running){service.Start();service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running,TimeSpan.FromSeconds(15));}else if(!start&&service.Status!=System.ServiceProcess.ServiceControllerStatus.Running)throw new IOException("Der Windows-Dateidienst läuft noch nicht. Bitte die Dateiverbindung über USB Connect herstellen.");}catch(InvalidOperationException){throw new IOException("Auf diesem Ziel fehlt die Windows-Komponente WebDAV-Redirector. Der gemeinsame Dateizugriff benötigt diese Komponente; Dongles funktionieren weiterhin ohne sie.");}}
 /// <summary>Reserves a letter for this pilot and returns the explorer-compatible root.</summary>
 public static async Task<string> Map(StorageEndpoint endpoint,bool startCacheAgent=true){endpoint.Validate();EnsureAvailable();await mapping.WaitAsync();string drive;try{drive=await Task.Run(()=>{
    // First pass, scanning Z down to D, reuses a letter already connected to this UNC.
    foreach(char letter in Enumerable.Range('D','Z'-'D'+1).Select(x=>(char)x).Reverse()){string name=letter+":";if(Remote(name).Equals(endpoint.Unc,StringComparison.OrdinalIgnoreCase)){owned[endpoint.LeaseId]=(name,endpoint.Unc);return name+"\\";}}
    var used=DriveInfo.GetDrives().Select(d=>char.ToUpperInvariant(d.Name[0])).ToHashSet();
    // Free letters are tried from Z downward; result 85 moves on to the next letter, while any
    // other failure aborts with the Win32 message.
    foreach(char letter in Enumerable.Range('D','Z'-'D'+1).Select(x=>(char)x).Reverse())if(!used.Contains(letter)){Resource resource=new(){Type=1,LocalName=letter+":",RemoteName=endpoint.Unc};uint r=WNetAddConnection2W(ref resource,null,null,0);if(r==0){owned[endpoint.LeaseId]=(letter+":",endpoint.Unc);return letter+":\\";}if(r!=85)throw new IOException("Das gemeinsame Laufwerk konnte nicht geöffnet werden: "+new Win32Exception((int)r).Message);}
    throw new IOException("Kein freier Laufwerksbuchstabe verfügbar.");
 });}finally{mapping.Release();}Label(endpoint,drive);if(startCacheAgent)StorageCacheAgent.Start();return drive;}
 /// <summary>
 /// Reading Value starts the thread before the first action is queued.
 /// </summary>
 static void OnShell(Action action){_=shellThread.Value;shellWork.Add(action);}
 static void Label(StorageEndpoint endpoint,string drive){
  // The 5-second deadline is stored before the rename runs, so a failed attempt is also throttled.
  lock(labelGate){if(labelChecks.TryGetValue(endpoint.LeaseId,out var due)&&due>DateTimeOffset.UtcNow)return;labelChecks[endpoint.LeaseId]=DateTimeOffset.UtcNow.AddSeconds(5);}
  // Drops control and path-reserved characters and caps the label at 48 characters, using a
  // fallback when nothing remains.
  string name=new(endpoint.Label.Where(c=>!char.IsControl(c)&&!"\\/:*?\"<>|".Contains(c)).Take(48).ToArray());if(name.Length==0)name="USB-Speicher";
  // The mapping is rechecked on the shell thread, because Reconcile may have removed it since it
  // was queued.
  OnShell(()=>{object? shell=null,space=null,item=null;try{if(!Remote(drive.TrimEnd('\\')).Equals(endpoint.Unc,StringComparison.OrdinalIgnoreCase))return;shell=Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application")!)!;space=((dynamic)shell).NameSpace(17);item=((dynamic)space).ParseName(drive.TrimEnd('\\'));if(!ShortLabel((string)((dynamic)item).Name,name)){((dynamic)item).Name=name;SHChangeNotify(0x2000,0x3005,drive,0);}}catch(Exception error){LabelError=error.GetType().Name+": "+error.Message;}});
 }
 /// <summary>
 /// Accepts the desired name exactly or with a " (" suffix up to 8 extra characters. For example,
 /// desired "Stick" and actual "Stick (Z:)" gives 10 ≤ 13, so it is accepted. Any name containing a
 /// backslash or DavWWWRoot is rejected.
 /// </summary>
 internal static bool ShortLabel(string actual,string desired)=>actual.Length<=desired.Length+8&&!actual.Contains('\\')&&!actual.Contains("DavWWWRoot",StringComparison.OrdinalIgnoreCase)&&(actual.Equals(desired,StringComparison.Ordinal)||actual.StartsWith(desired+" (",StringComparison.Ordinal));
 internal static string DisplayLabel(string drive){
  // Asynchronous continuations keep awaiting code off the STA thread that completes the task.
  var result=new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
  OnShell(()=>{object?shell=null,space=null,item=null;try{shell=Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application")!)!;space=((dynamic)shell).NameSpace(17);item=((dynamic)space).ParseName(drive.TrimEnd('\\'));result.TrySetResult((string)((dynamic)item).Name);}catch(Exception error){LabelError=error.GetType().Name+": "+error.Message;result.TrySetResult("");}});
  // Blocks up to 3 seconds and returns "" on timeout or shell failure.
  return result.Task.Wait(3000)?result.Task.Result:"";
 }
 /// <summary>
 /// Map reuses an existing connection, so repeated opens do not take new letters.
 /// </summary>
 public static async Task Open(StorageEndpoint endpoint){string drive=await Map(endpoint);Process.Start(new ProcessStartInfo("explorer.exe"){UseShellExecute=true,ArgumentList={drive}});}
 /// <summary>
 /// Entries still pointing at their UNC are disconnected without force. If disconnecting fails, the
 /// entry stays and is retried on the next call. Entries whose letter no longer points at their UNC
 /// are simply forgotten.
 /// </summary>
 public static void Reconcile(IEnumerable<string> active){var ids=active.ToHashSet();foreach(var pair in owned.Where(p=>!ids.Contains(p.Key)).ToArray()){if(!Remote(pair.Value.Drive).Equals(pair.Value.Unc,StringComparison.OrdinalIgnoreCase)||WNetCancelConnection2W(pair.Value.Drive,0,false)==0){owned.Remove(pair.Key);revisions.Remove(pair.Key);lock(labelGate)labelChecks.Remove(pair.Key);}}}
}
