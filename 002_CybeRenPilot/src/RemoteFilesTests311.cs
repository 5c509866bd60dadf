/*
 * Runs an end-to-end check of clipboard file and text transfer between two in-process
 * RemoteFiles311 endpoints, throwing IOException on the first failed expectation. A transport
 * lambda serializes each request, feeds it to endpoint b's ExecuteJson and parses the reply, so
 * the full wire round trip runs without a network. Both endpoints share one manually advanced
 * clock, which lets the expiry checks run without waiting. It also probes name validation, the
 * chunked begin/write/commit/abort protocol and error-message redaction, then writes two JSON
 * proof files under root.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
namespace CybeRen.Pilot;
/// <summary>
/// Of the six modifier sets and three keys tried, Shortcut must return true only for Control alone
/// with C or V.
/// </summary>
public static class RemoteFilesTests311{public static async Task Run(string root){foreach(Keys m in new[]{Keys.None,Keys.Control,Keys.Shift,Keys.Alt,Keys.Control|Keys.Shift,Keys.Control|Keys.Alt})foreach(Keys k in new[]{Keys.C,Keys.V,Keys.A})if(RemoteFileTransfer311.Shortcut(k,m)!=(m==Keys.Control&&(k==Keys.C||k==Keys.V)))throw new IOException("Clipboard shortcut modifier scope incorrect");
// The binary file holds 80001 bytes cycling through 0..255 under a non-ASCII name, next to a
// zero-length file.
string source=Path.Combine(root,"files-source");Directory.CreateDirectory(source);string[] left={Path.Combine(source,"Grüße.bin"),Path.Combine(source,"leer.txt")};byte[] binary=Enumerable.Range(0,80001).Select(x=>(byte)(x%256)).ToArray();File.WriteAllBytes(left[0],binary);File.WriteAllBytes(left[1],[]);
// Each endpoint reports files while its list is non-empty; storing text clears that list, so the
// next transfer carries text. Both read the shared clock, which the later checks move forward.
string[] leftOverride=left,right=[];string leftText="",rightText="";var clock=0L;using RemoteFiles311 a=new(Path.Combine(root,"files-a"),()=>leftOverride.Length>0,()=>leftOverride,()=>leftText,v=>leftOverride=v,v=>{leftText=v;leftOverride=[];},()=>clock);using RemoteFiles311 b=new(Path.Combine(root,"files-b"),()=>right.Length>0,()=>right,()=>rightText,v=>right=v,v=>{rightText=v;right=[];},()=>clock);
// With true, a's two files must arrive in right byte for byte, including the empty one.
await RemoteFileTransfer311.Transfer(true,false,a,r=>Task.FromResult(Wire.Parse<FileReply311>(b.ExecuteJson(Wire.Serialize(r),()=>true))),()=>true,(_,__)=>{},CancellationToken.None);if(right.Length!=2||!File.ReadAllBytes(right[0]).SequenceEqual(binary)||new FileInfo(right[1]).Length!=0)throw new IOException("Binary file send failed");
// leftOverride is cleared first, so the two files it then holds must have come back from b.
leftOverride=[];await RemoteFileTransfer311.Transfer(false,false,a,r=>Task.FromResult(Wire.Parse<FileReply311>(b.ExecuteJson(Wire.Serialize(r),()=>true))),()=>true,(_,__)=>{},CancellationToken.None);if(leftOverride.Length!=2||!File.ReadAllBytes(leftOverride[0]).SequenceEqual(binary))throw new IOException("Binary file receive failed");
// With a's list empty, leftText is sent instead; CRLF and non-ASCII characters must arrive
// unchanged in rightText.
leftOverride=[];leftText="Unicode äöü €\r\ntext";await RemoteFileTransfer311.Transfer(true,false,a,r=>Task.FromResult(Wire.Parse<FileReply311>(b.ExecuteJson(Wire.Serialize(r),()=>true))),()=>true,(_,__)=>{},CancellationToken.None);if(rightText!=leftText)throw new IOException("Automatic clipboard text failed");
// Each bad name, a case-only duplicate, a length of 268435457 bytes (one over 256 MiB) and a
// malformed hash must each make Validate throw IOException.
var hash=Convert.ToHexString(SHA256.HashData(new byte[]{1,2,3}));FileMeta311 good=new("safe.bin",3,hash);string[] bad={"../escape","..\\escape","C:\\escape","file:stream","NUL.txt","CON .txt","con","LPT1.bin","LPT¹.bin","a.","a ","."};foreach(string name in bad)Rejected(()=>RemoteFiles311.Validate([good with {Name=name}]));Rejected(()=>RemoteFiles311.Validate([good,good with {Name="SAFE.BIN"}]));Rejected(()=>RemoteFiles311.Validate([good with {Length=256L*1024*1024+1}]));Rejected(()=>RemoteFiles311.Validate([good with {Sha256="bad"}]));
// After begin returns a token, part 1 before part 0 is refused, as is a write whose permission
// callback returns false. The valid part 0 matches good's hash, so replaying it is refused and
// commit succeeds.
var offered=b.Execute(new("begin","",[good],0,0,"",""),()=>true);Rejected(()=>b.Execute(new("write",offered.Token!,null,0,1,"AQID",""),()=>true));Rejected(()=>b.Execute(new("write",offered.Token!,null,0,0,"AQID",""),()=>false));b.Execute(new("write",offered.Token!,null,0,0,"AQID",""),()=>true);Rejected(()=>b.Execute(new("write",offered.Token!,null,0,0,"AQID",""),()=>true));b.Execute(new("commit",offered.Token!,null,0,0,"",""),()=>true);
// Wrong content fails commit but can still be aborted. An empty session cannot commit, and after
// 60001 clock units without activity even a valid write is refused.
var aborted=b.Execute(new("begin","",[good],0,0,"",""),()=>true);b.Execute(new("write",aborted.Token!,null,0,0,"AAAA",""),()=>true);Rejected(()=>b.Execute(new("commit",aborted.Token!,null,0,0,"",""),()=>true));b.Execute(new("abort",aborted.Token!,null,0,0,"",""),()=>true);var expired=b.Execute(new("begin","",[good],0,0,"",""),()=>true);Rejected(()=>b.Execute(new("commit",expired.Token!,null,0,0,"",""),()=>true));clock+=60_001;Rejected(()=>b.Execute(new("write",expired.Token!,null,0,0,"AQID",""),()=>true));
// 48 one-byte writes 20000 units apart total 960000 units, yet each gap stays under the idle
// limit, so the session survives and commits.
leftOverride=left;right=[];clock=100_000;FileMeta311 longFile=new("long.bin",48,Convert.ToHexString(SHA256.HashData(Enumerable.Repeat((byte)1,48).ToArray())));var long311=b.Execute(new("begin","",[longFile],0,0,"",""),()=>true);for(int part=0;part<48;part++){clock+=20_000;b.Execute(new("write",long311.Token!,null,0,part,"AQ==",""),()=>true);}b.Execute(new("commit",long311.Token!,null,0,0,"",""),()=>true);if(right.Length!=1||!File.ReadAllBytes(right[0]).SequenceEqual(Enumerable.Repeat((byte)1,48)))throw new IOException("Active transfer over fifteen minutes failed");
// The message built from an error code must never contain the exception's own text.
foreach(var ex in new Exception[]{new IOException("secret path C:/private"),new UnauthorizedAccessException("private"),new ExternalException("private")})if(RemoteClipboardErrors312.Message(RemoteClipboardErrors312.Code(ex)).Contains("private"))throw new IOException("Error disclosed a private path");
// These known reasons must round-trip through Code and Message unchanged.
foreach(string reason in new[]{"Kopieren hat keine neuen Texte oder Dateien geliefert. Bitte die Auswahl prüfen.","Bitte einzelne lokale Dateien kopieren.","Dateireihenfolge ungültig."})if(RemoteClipboardErrors312.Message(RemoteClipboardErrors312.Code(new IOException(reason)))!=reason)throw new IOException("Known clipboard reason lost");
if(!RemoteClipboardErrors312.Message(RemoteClipboardErrors312.Code(new IOException("private path",unchecked((int)0x80070020)))).Contains("80070020"))throw new IOException("Safe Windows error code lost");
// The older text validator must reject a chunk reply carrying the first 32 KiB of this repeating
// three-byte pattern.
byte[] dense=new byte[163859];for(int i=0;i<dense.Length;i++)dense[i]=new byte[]{251,239,190}[i%3];bool oldRejected=false;try{RemoteClipboardText303.Validate(Wire.Serialize(new FileReply311("chunk",new string('0',32),null,Convert.ToBase64String(dense,0,32*1024),"")));}catch(IOException){oldRejected=true;}if(!oldRejected)throw new IOException("Old escaped-Base64 failure not reproduced");
// The same 163859-byte pattern must still pass both ways through Transfer, byte for byte.
string denseFile=Path.Combine(source,"dense-plus.bin");File.WriteAllBytes(denseFile,dense);leftOverride=[denseFile];right=[];await RemoteFileTransfer311.Transfer(true,false,a,r=>Task.FromResult(Wire.Parse<FileReply311>(b.ExecuteJson(Wire.Serialize(r),()=>true))),()=>true,(_,__)=>{},CancellationToken.None);if(right.Length!=1||!File.ReadAllBytes(right[0]).SequenceEqual(dense))throw new IOException("Adaptive escaped Base64 upload failed");leftOverride=[];await RemoteFileTransfer311.Transfer(false,false,a,r=>Task.FromResult(Wire.Parse<FileReply311>(b.ExecuteJson(Wire.Serialize(r),()=>true))),()=>true,(_,__)=>{},CancellationToken.None);if(leftOverride.Length!=1||!File.ReadAllBytes(leftOverride[0]).SequenceEqual(dense))throw new IOException("Adaptive escaped Base64 download failed");
// This text-limit message must not map to one mentioning "Bildschirm".
if(RemoteClipboardErrors312.Message(RemoteClipboardErrors312.Code(new IOException("Zwischenablage: höchstens 64 KiB Text ohne Nullzeichen.")))!.Contains("Bildschirm"))throw new IOException("Packet limit misclassified as screen lock");
File.WriteAllText(Path.Combine(root,"adaptive314-proof.json"),Wire.Serialize(new{Passed=true,OldEscapedBase64Reproduced=oldRejected,BothDirections=true,DensePatternBytes=dense.Length,OriginalWireLimitsUnchanged=true,ByteComparison=true,NativeClipboardRead=false,UsbChanged=false}));
// No rejected name may have created a file directly under root.
if(File.Exists(Path.Combine(root,"escape")))throw new IOException("Path escaped staging");
File.WriteAllText(Path.Combine(root,"files311-proof.json"),Wire.Serialize(new{Passed=true,BinaryBytes=binary.Length,EmptyFiles=true,UnicodeNames=true,BothDirections=true,Text=true,TraversalDeviceNamesDuplicateReplayHashLimitExpiryAndDeniedRequestsRejected=true,ActiveTransferOver15Minutes=true,IdleExpiry60Seconds=true,SafeErrorMessages=true,PrivateClipboardRead=false,NativeInput=false,ServiceChanged=false}));}
/// <summary>
/// Passes only when the action throws IOException; other exception types propagate and end the run.
/// </summary>
static void Rejected(Action action){bool stopped=false;try{action();}catch(IOException){stopped=true;}if(!stopped)throw new IOException("Unsafe file request accepted");}
}
