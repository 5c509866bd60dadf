/*
 * Lets a remote-help session drive the desktop through a separately installed admin service over
 * local named pipes. Available hands out a client only after checking the service registration,
 * the owner, host, tenant and issuer in its config, and the executable hash. Renew sets up the
 * session pipe through a one-off start pipe. Every later request goes through Call under the gate
 * lock, which tracks the helper's epoch, so input flows only once the viewer has seen the current
 * image. RemoteAdminControl303 renews the client with each new permit.
 */
using System.ComponentModel;using System.Diagnostics;using System.IO.Pipes;using System.Runtime.InteropServices;
namespace CybeRen.Pilot;
/// <summary>
/// Save records up to eight exceptions from the InnerException chain, with their Win32 codes,
/// NativeStep entries and HResults, in a uniquely named JSON file. It does nothing if the proofs
/// folder is absent, and it swallows its own failures.
/// </summary>
public static class RemoteAdminAudit303 {public static void Save(string role,Exception? error=null,object? counts=null){try{var causes=new List<Exception>();for(var c=error;c!=null&&causes.Count<8;c=c.InnerException)causes.Add(c);var dir=Path.Combine(RemoteAdminPaths303.Directory,"proofs");if(!Directory.Exists(dir))return;File.WriteAllText(Path.Combine(dir,role+"-"+DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")+".json"),Wire.Serialize(new{Version=ProductSetup.Version,AtUtc=DateTimeOffset.UtcNow,Role=role,ExceptionTypes=causes.Select(x=>x.GetType().Name).ToArray(),Win32Errors=causes.OfType<Win32Exception>().Select(x=>x.NativeErrorCode).ToArray(),NativeSteps=causes.Select(x=>x.Data["NativeStep"] as string).Where(x=>x!=null).ToArray(),HResults=causes.Select(x=>x.HResult).ToArray(),Counts=counts,ContainsScreenOrClipboardContent=false}));}catch{}}}
public sealed class RemoteAdminClient303:IRemoteAdminDesktop303,IRemoteHelpInput,IDisposable{
 /// <summary>
 /// The gate lock serialises pipe use. epoch is the epoch of the last captured image, currentEpoch
 /// is the latest one any reply reported, acknowledged is the one the viewer confirmed, and
 /// sequence numbers each input.
 /// </summary>
 private readonly object gate=new();private NamedPipeClientStream? pipe;private long epoch,currentEpoch,acknowledged,sequence;private bool disposed;
 public long Epoch=>Interlocked.Read(ref epoch);
 /// <summary>
 /// Returns null when the service is not registered. A config for another user, host, tenant or
 /// issuer, or an executable with a different hash, throws instead.
 /// </summary>
 public static RemoteAdminClient303? Available(IRemoteHelpControl control){if(Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\NorneVelUsbRemoteAdmin303","ImagePath",null)is null)return null;var config=Wire.Parse<RemoteAdminConfig303>(File.ReadAllText(RemoteAdminPaths303.Config));if(config.OwnerSid!=System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value||config.HostId!=control.OwnId||config.TenantId!=control.TenantId||config.IssuerPublicKey!=control.IssuerPublicKey)throw new UnauthorizedAccessException("Admin-Helfer gehört nicht zu diesem Zugang.");ServicePaths.RegularDirectory(RemoteAdminPaths303.Directory);if(PendingPortal239.Hash(RemoteAdminPaths303.Executable)!="079C56D319C0C8E997A0BD14A0B487ECAA1C2911DE6158FBAB8A6D2CC4107FA2")throw new IOException("Admin-Helfer und Oberfläche müssen denselben geprüften Stand haben.");return new RemoteAdminClient303();}
 /// <summary>
 /// The start pipe is used only after its server PID and the registered ImagePath are confirmed.
 /// The reply must name the fixed prefix plus a 32-digit GUID. The new pipe is kept only if its
 /// server PID matches the reply; otherwise it is disposed and pipe stays null, so the next Renew
 /// retries. Every call then sends renew.
 /// </summary>
 public void Renew(RemoteHelpSignedPermit permit){lock(gate){if(disposed)throw new ObjectDisposedException(nameof(RemoteAdminClient303));if(pipe is null){using var client=new NamedPipeClientStream(".","NorneVel.Usb.RemoteAdmin303",PipeDirection.InOut,PipeOptions.Asynchronous,System.Security.Principal.TokenImpersonationLevel.Impersonation);using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(8));client.ConnectAsync(5000,timeout.Token).GetAwaiter().GetResult();var serverPid=RemoteAdminPaths303.Pid();RemoteHelpLocalPipe.RequireServer(client,serverPid);var expected=$"\"{RemoteAdminPaths303.Executable}\" --admin-service303";if(!string.Equals(Convert.ToString(Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\NorneVelUsbRemoteAdmin303","ImagePath","")),expected,StringComparison.OrdinalIgnoreCase))throw new IOException("Admin-Dienstpfad nicht bestätigt.");RemoteAdminWire303.Write(client,Wire.Serialize(new RemoteAdminMessage303("start",permit,null,0)),timeout.Token).GetAwaiter().GetResult();var reply=Wire.Parse<RemoteAdminReply303>(RemoteAdminWire303.Read(client,timeout.Token).GetAwaiter().GetResult());if(!reply.Ok||reply.Pid<1||!reply.Pipe.StartsWith("NorneVel.Usb.RemoteAdmin303.",StringComparison.Ordinal)||!Guid.TryParseExact(reply.Pipe["NorneVel.Usb.RemoteAdmin303.".Length..],"N",out _))throw new IOException("Admin-Helfer nicht verfügbar.");RemoteAdminHandshake308.Received(client,reply,timeout.Token).GetAwaiter().GetResult();var next=new NamedPipeClientStream(".",reply.Pipe,PipeDirection.InOut,PipeOptions.Asynchronous,System.Security.Principal.TokenImpersonationLevel.Impersonation);try{next.ConnectAsync(5000,timeout.Token).GetAwaiter().GetResult();RemoteHelpLocalPipe.RequireServer(next,(uint)reply.Pid);pipe=next;}catch{next.Dispose();throw;}}Call(new RemoteAdminMessage303("renew",permit,null,0));RemoteManagedDesktop309.Register(this);}}
 /// <summary>
 /// A transport or parse failure drops the pipe so that Renew reconnects. A reply that is not Ok,
 /// or that has an epoch below 1, throws but keeps the pipe. Each good reply overwrites
 /// currentEpoch.
 /// </summary>
 private RemoteAdminReply303 Call(RemoteAdminMessage303 message){if(disposed||pipe is null)throw new IOException("Admin-Fernzugriff ist nicht verbunden.");using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(4));RemoteAdminReply303 reply;try{RemoteAdminWire303.Write(pipe,Wire.Serialize(message),timeout.Token).GetAwaiter().GetResult();reply=Wire.Parse<RemoteAdminReply303>(RemoteAdminWire303.Read(pipe,timeout.Token).GetAwaiter().GetResult());}catch{pipe?.Dispose();pipe=null;throw;}if(!reply.Ok||reply.Epoch<1)throw new IOException("Admin-Fernzugriff nicht bestätigt.");Interlocked.Exchange(ref currentEpoch,reply.Epoch);return reply;}
 /// <summary>
 /// Returns false without a call when the client is disposed or disconnected; a failed call throws
 /// instead.
 /// </summary>
 internal bool ConfirmManagedDesktop(){lock(gate)return !disposed&&pipe!=null&&Call(new RemoteAdminMessage303("release",null,null,0)).Epoch>0;}
 /// <summary>
 /// epoch advances only after the image passes the 1.5 MB and 1920×1080 limits. A copy is returned
 /// so that the stream-backed bitmap can be disposed.
 /// </summary>
 public System.Drawing.Bitmap Capture(){lock(gate){var reply=Call(new RemoteAdminMessage303("capture",null,null,0));var data=Convert.FromBase64String(reply.Image);if(data.Length<1||data.Length>1_500_000)throw new IOException("Admin-Bild ungültig.");using var image=new System.Drawing.Bitmap(new MemoryStream(data));if(image.Width<1||image.Width>1920||image.Height<1||image.Height>1080)throw new IOException("Admin-Bildgröße ungültig.");Interlocked.Exchange(ref epoch,reply.Epoch);return new System.Drawing.Bitmap(image);}}
 /// <summary>
 /// For example, a capture at epoch 5 followed by another reply with epoch 6 makes Acknowledge(5) a
 /// no-op, because currentEpoch is now 6.
 /// </summary>
 public void Acknowledge(long value){lock(gate)if(value==epoch&&value==currentEpoch)acknowledged=value;}
 /// <summary>
 /// Input is dropped silently unless the viewer acknowledged the current epoch and the input
 /// carries it. Each input sent takes this client's next sequence, so the viewer's input and the
 /// host's own copy shortcut never repeat one at the helper.
 /// </summary>
 public void Apply(RemoteHelpInput value){lock(gate){if(acknowledged!=currentEpoch||value.DesktopEpoch!=currentEpoch)return;Call(new RemoteAdminMessage303("input",null,value with{Sequence=++sequence},currentEpoch));}}
 /// <summary>
 /// Expected network errors are absorbed by dropping the pipe and marking the client disposed;
 /// other errors propagate.
 /// </summary>
 public void ReleaseAll(){lock(gate){if(pipe is null||disposed)return;try{Call(new RemoteAdminMessage303("release",null,null,0));}catch(Exception error)when(RemoteHelpNetworkRecovery.IsExpected(error)){pipe?.Dispose();pipe=null;disposed=true;}}}
 /// <summary>
 /// ReleaseAll must run before disposed is set, since it returns at once when disposed is true.
 /// </summary>
 public void Dispose(){RemoteManagedDesktop309.Unregister(this);lock(gate){if(disposed)return;ReleaseAll();disposed=true;pipe?.Dispose();pipe=null;}}
}
/// <summary>
/// Forwards everything to inner except Permit, which renews the desktop, and Dispose, which
/// disposes only the desktop.
/// </summary>
public sealed class RemoteAdminControl303:IRemoteHelpControl,IDisposable{
    private readonly IRemoteHelpControl inner;private readonly IRemoteAdminDesktop303 desktop;
    public RemoteAdminControl303(IRemoteHelpControl inner,IRemoteAdminDesktop303 desktop){this.inner=inner;this.desktop=desktop;}
    public string Root=>inner.Root;public string OwnId=>inner.OwnId;public string OtherId=>inner.OtherId;public string TenantId=>inner.TenantId;public string IssuerPublicKey=>inner.IssuerPublicKey;
    public RemoteHelpPerformance Performance{get=>inner.Performance;set=>inner.Performance=value;}
    public Task<T> Call<T>(string action,object payload,CancellationToken ct)=>inner.Call<T>(action,payload,ct);
    /// <summary>
    /// Cancellation is checked again once the permit arrives, so a cancelled session never renews
    /// the helper.
    /// </summary>
    public async Task<RemoteHelpSignedPermit> Permit(string session,CancellationToken ct){var permit=await inner.Permit(session,ct);ct.ThrowIfCancellationRequested();desktop.Renew(permit);return permit;}
    public void PrepareHost()=>inner.PrepareHost();
    public Task<RemoteHelpPeerStream> Connect(string session,bool host,CancellationToken ct)=>inner.Connect(session,host,ct);
    public void Dispose()=>desktop.Dispose();
}
