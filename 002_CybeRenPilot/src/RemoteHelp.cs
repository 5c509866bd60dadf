/*
 * Declares Windows-only remote-help contracts: a service backend and a session control that make
 * calls, fetch signed permits and open peer streams. Input, clipboard, file, desktop-capture and
 * upgrade abstractions come with them, along with enums for session phases and end reasons.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Channels;
using System.Text.RegularExpressions;
using IO = System.IO.Path;
namespace CybeRen.Pilot;
/// <summary>
/// Call is generic over the reply type, so each caller chooses the type the action's response is
/// read as.
/// </summary>
[SupportedOSPlatform("windows")]public interface IRemoteHelpServiceBackend:IDisposable{Registration Registration{get;}X509Certificate2 Certificate{get;}Task<T> Call<T>(string action,object? payload,CancellationToken ct);Task<Stream> RemoteData(string session,CancellationToken ct);}
[SupportedOSPlatform("windows")]
public interface IRemoteHelpControl:IDisposable{string Root{get;}string OwnId{get;}string OtherId{get;}string TenantId{get;}string IssuerPublicKey{get;}RemoteHelpPerformance Performance{get;set;}Task<T> Call<T>(string action,object? payload,CancellationToken ct);Task<RemoteHelpSignedPermit> Permit(string session,CancellationToken ct);void PrepareHost();Task<RemoteHelpPeerStream> Connect(string session,bool host,CancellationToken ct);}
public interface IRemoteHelpInput { void Apply(RemoteHelpInput value); void ReleaseAll(); }
/// <summary>
/// Authorization is passed as a callback, which an implementation can evaluate at the moment of
/// access rather than once beforehand.
/// </summary>
public interface IRemoteClipboardHost303{string Read(Func<bool> authorized);void Write(string text,Func<bool> authorized);}
public interface IRemoteFiles311{string ExecuteFiles(string request,Func<bool> authorized,Action copy);}
/// <summary>
/// Combines input injection with screen capture; Epoch and Acknowledge exchange a numeric counter,
/// and Renew takes a fresh signed permit.
/// </summary>
public interface IRemoteAdminDesktop303:IRemoteHelpInput,IDisposable{long Epoch{get;}Bitmap Capture();void Renew(RemoteHelpSignedPermit permit);void Acknowledge(long epoch);}
public interface IUpgradeOperations234{Task<UpgradeState234> Capture();Task Stage();Task Stop();Task Activate();Task Start();Task Commit();Task Restore();}
/// <summary>
/// None is the zero value, so a default or unset phase reads as None.
/// </summary>
public enum RemoteHelpPhase266{None,HostReceive,HostPermissions,HostGuard,HostImages,ViewerImages,ViewerInputs,ViewerHeartbeats,ViewerPermissions}
public enum RemoteHelpEndReason266{UserStop,WindowClosed,EscapeKey,InputGateStop,HostCompleted,WindowsSessionSwitch,StopHotkey,SetupFailure,DesktopUnavailable,CaptureFailure,TransportError,UiTransportError}
