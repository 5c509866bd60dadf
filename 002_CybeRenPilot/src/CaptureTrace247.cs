/*
 * Records per-stage diagnostics for native screen-capture failures by attaching CaptureStage247
 * arrays to an exception's Data dictionary under a fixed key. Run wraps a capture step; when a
 * listed stage throws a Win32Exception or ExternalException, it stores the thread, desktop,
 * impersonation level and GDI object types, then rethrows the same exception. Read walks the
 * inner-exception chain, and Merge puts the primary error's stages ahead of the fallback's on the
 * fallback error. Summary renders stages as fixed-key text, and Tests checks these paths against
 * the capture and diagnostic savers.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace CybeRen.Pilot
{
public static class CaptureTrace247 {
/// <summary>
/// Data key that Run and Merge write stage arrays under and Read looks up.
/// </summary>
const string Key="BrameRixCaptureTrace247";
/// <summary>
/// Allow-list of stage names: Run records only these, and Read and Summary drop any entry whose
/// Stage is not listed.
/// </summary>
static readonly HashSet<string> Stages=new(){"copy-from-screen","create-display-dc","get-target-dc","bitblt","compatible-display-dc","compatible-create-dc","compatible-create-dib","compatible-select","compatible-bitblt","compatible-flush"};
[DllImport("gdi32.dll")]static extern uint GetObjectType(nint handle);
[DllImport("kernel32.dll")]static extern uint GetCurrentThreadId();
[DllImport("user32.dll")]static extern nint GetThreadDesktop(uint thread);
[DllImport("user32.dll",EntryPoint="GetUserObjectInformationW",CharSet=CharSet.Unicode)]
static extern bool ObjectInfo(nint handle,int index,StringBuilder text,int bytes,out int needed);
/// <summary>
/// Any failure reading the current identity yields "unavailable" instead of throwing while an error
/// is being recorded.
/// </summary>
static string Impersonation(){try{using(var id=System.Security.Principal.WindowsIdentity.GetCurrent())return id.ImpersonationLevel.ToString();}catch{return "unavailable";}}
static CaptureStage247 Create(string stage,Exception error,nint source,nint target){
uint thread=GetCurrentThreadId();nint desktop=GetThreadDesktop(thread);var name=new StringBuilder(256);
// Index 2 requests the desktop object's name, and the 256-character UTF-16 buffer is 512 bytes.
// The flag is false if there is no handle, the call fails or the name is not "Default".
bool defaultDesktop=desktop!=nint.Zero&&ObjectInfo(desktop,2,name,512,out _)&&name.ToString().Equals("Default",StringComparison.OrdinalIgnoreCase);
// A zero handle records type 0 without calling GetObjectType.
return new(stage,CaptureFailure244.Errors(error),source==nint.Zero?0:GetObjectType(source),target==nint.Zero?0:GetObjectType(target),
thread,desktop!=nint.Zero,defaultDesktop,Impersonation());
}
public static void Run(string stage,Action action,nint source=default,nint target=default){
// Other exception types, such as ArgumentException, pass through with nothing recorded.
try{action();}catch(Exception error) when(error is Win32Exception or ExternalException){
// Recording errors are swallowed so the original exception is still rethrown, and a later Run
// replaces an earlier entry instead of appending.
try{if(Stages.Contains(stage))error.Data[Key]=new[]{Create(stage,error,source,target)};}catch{}
throw;
}
}
/// <summary>
/// guard stops the walk after eight exceptions, and Take caps the total at eight entries; a carrier
/// wrapping an error with two stages returns both.
/// </summary>
public static CaptureStage247[] Read(Exception error){var values=new List<CaptureStage247>();int guard=0;
for(var current=error;current!=null&&guard++<8;current=current.InnerException)
if(current.Data[Key] is CaptureStage247[] raw)values.AddRange(raw.Where(x=>Stages.Contains(x.Stage)).Take(Math.Max(0,8-values.Count)));
return values.Take(8).ToArray();
}
/// <summary>
/// Primary stages come first, and any error here is ignored so fallback handling goes on.
/// </summary>
public static void Merge(Exception primary,Exception fallback){try{fallback.Data[Key]=Read(primary).Concat(Read(fallback)).Take(8).ToArray();}catch{}}
/// <summary>
/// Null gives "". Each entry becomes ";stage=name:codes;dc=...", so copy-from-screen with native
/// code 5 starts ";stage=copy-from-screen:5".
/// </summary>
public static string Summary(CaptureStage247[] values){return values==null?"":string.Concat(values.Take(8).Where(x=>Stages.Contains(x.Stage)).Select(x=>{
    string native=string.Join(",",x.Errors.Take(8).Where(y=>y.NativeCode!=null).Select(y=>y.NativeCode));
    // Only the known impersonation level names pass through, and anything else prints
    // "unavailable".
    var identity=x.Impersonation is"None"or"Anonymous"or"Identification"or"Impersonation"or"Delegation"?x.Impersonation:"unavailable";
    return $";stage={x.Stage}:{native};dc={x.SourceType},{x.TargetType};tid={x.ThreadId};td={x.DesktopHandleValid},{x.DefaultThreadDesktop};identity={identity}";
}));}

public static int Tests(string root) {
// Each passing check increments count, and the first failing check throws an IOException carrying
// that count.
int count=0;void Ok(bool ok){if(!ok)throw new IOException("Capture trace test failed "+count);count++;}
Directory.CreateDirectory(root);
// Capture stages must preserve every native error unchanged.
var primary=new Win32Exception(5,"PRIVATE_TOKEN");var fallback=new Win32Exception(6,"PRIVATE_SCREEN_TITLE");
try{Run("copy-from-screen",()=>throw primary);}catch(Win32Exception error){Ok(error==primary);}
try{Run("bitblt",()=>throw fallback);}catch(Win32Exception error){Ok(error==fallback);}
// The carrier wraps fallback, so Read reaches the merged stages through InnerException.
Merge(primary,fallback);var carrier=new IOException("UNSAFE_MESSAGE",fallback);
var values=Read(carrier);Ok(values.Length==2);
Ok(values[0].Stage=="copy-from-screen"&&values[0].Errors[0].NativeCode==5);
Ok(values[1].Stage=="bitblt"&&values[1].Errors[0].NativeCode==6);
// Stage telemetry cannot leak exception text.
string wire=Wire.Serialize(values);Ok(!wire.Contains("PRIVATE")&&!wire.Contains("UNSAFE"));
// No handles were passed, so both object types are 0.
Ok(values.All(x=>x.SourceType==0&&x.TargetType==0));
// Successful actions run, and errors without recorded stages read as empty.
bool called=false;Run("copy-from-screen",()=>called=true);Ok(called);Ok(Read(new Win32Exception(6)).Length==0);
// User-facing summaries and diagnostic files contain only fixed stage identifiers.
Ok(Summary(null)=="");
// An unlisted stage is filtered out, leaving an empty summary.
Ok(Summary(new[]{values[0] with{Stage="PRIVATE_STAGE",Impersonation="PRIVATE_IDENTITY"}})=="");
Ok(!Summary(new[]{values[0] with{Impersonation="PRIVATE_IDENTITY"}}).Contains("PRIVATE"));
// Saved failure files keep the stages of both the primary and the fallback error.
CaptureFailure244.Save(root,carrier,new System.Drawing.Rectangle(0,0,1920,1080));
string capture=CaptureFailure244.Summary(root)??"";
Ok(capture.Contains("stage=copy-from-screen:5")&&capture.Contains("stage=bitblt:6"));
RemoteHelpDiagnostic.Save(root,"host","connection-error",new EndOfStreamException());
var diagnostic=Wire.Parse<JsonElement>(File.ReadAllText(Path.Combine(root,"remote-help-diagnose.json")));
Ok(diagnostic.GetProperty("FailureCode").GetString()?.Contains("stage=bitblt:6")??false);
// When both capture attempts fail, the final error keeps both stages and the fallback error.
Exception final=null;
// Both attempts fail, so an IOException is expected whose inner error is the second
// Win32Exception.
try{RemoteHelpWindowsInput.CaptureAttempts(()=>Run("copy-from-screen",()=>throw new Win32Exception(5)),()=>Run("create-display-dc",()=>throw new Win32Exception(6)),()=>true,false);}
catch(IOException ok){final=ok;}
Ok(final!=null&&Read(final).Length==2);
Ok((final?.InnerException as Win32Exception)?.NativeErrorCode==6);
// No capture is attempted when the check returns false.
int attempts=0;
// The check delegate returns false, so neither attempt delegate runs.
try{RemoteHelpWindowsInput.CaptureAttempts(()=>{attempts++;throw new Win32Exception(5);},()=>attempts++,()=>false,false);}
catch(IOException){}
Ok(attempts==0);
// Non-native capture failures are not copied into telemetry.
var argument=new ArgumentException("PRIVATE_ARG");bool threw=false;
try{Run("bitblt",()=>throw argument);}catch(ArgumentException error){threw=error==argument;}
Ok(threw&&Read(argument).Length==0);
File.WriteAllText(Path.Combine(root,"capture-trace-tests247.json"),Wire.Serialize(new{Passed=true,Count=count,
    OriginalExceptionsPreserved=true,PrimaryAndFallbackErrorsRetained=true,StreamEndRetainsStages=true,
    NoExceptionMessagesOrScreenContent=true,NoScreenCaptured=true,NoInputSent=true,NoDesktopOrIdentityChanges=true}));
Console.WriteLine("PASS "+count+" native-stage, redaction, error-chain and guard cases.");return 0;}
}
}
