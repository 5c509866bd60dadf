/*
 * Supplies, on .NET Framework 4.8 and Mono, .NET 5+ static and instance members through C#
 * extension blocks, so calls keep their modern form and bind here. Most members forward to an
 * older overload, ignoring arguments net48 cannot honour. The key helpers hand-encode DER with
 * AsnWriter: Spki and EcPoint build SubjectPublicKeyInfo, which ReadSpki and EcPublic parse back;
 * PKCS#8 EC keys nest a SEC1 ECPrivateKey. PeriodicTimer and AesGcm are stand-alone classes, the
 * latter running BouncyCastle's GCM.
 */
using System.Formats.Asn1;
using System.IO.Pipes;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Security.AccessControl;
using System.Security.Principal;
namespace CybeRen.Pilot;
// .NET 5+ members the files call that net48 and the Polyfill package lack; each keeps its call as written.
internal static class Net48Polyfill{
// Milliseconds of the system's monotonic clock, split so that the product cannot overflow.
extension(Environment){public static long TickCount64{get{long t=System.Diagnostics.Stopwatch.GetTimestamp(),f=System.Diagnostics.Stopwatch.Frequency;return t/f*1000+t%f*1000/f;}}}
extension(nint){public static nint Zero=>IntPtr.Zero;}
extension(DateTimeOffset){public static DateTimeOffset UnixEpoch=>new(1970,1,1,0,0,0,TimeSpan.Zero);}
extension(double){public static bool IsFinite(double d)=>!double.IsNaN(d)&&!double.IsInfinity(d);}
// As .NET on Windows: two slashes, a slash and "?", or an ASCII drive letter, ":" and a slash; under Mono also "/".
extension(Path){public static bool IsPathFullyQualified(string p){static bool S(char c)=>c is '\\' or '/';
 // Precedence: two or more chars starting with a slash need a second slash or "?", else a drive
 // form is tried; so "C:\x" and "\\?\x" pass while "C:x" and "\x" fail. On Unix-style Mono, "/usr"
 // fails the first part but passes the "/" check.
 return (p.Length>=2&&S(p[0])?p[1]=='?'||S(p[1]):p.Length>=3&&p[1]==':'&&S(p[2])&&(p[0] is >='A' and <='Z' or >='a' and <='z'))||p.StartsWith("/")&&Path.DirectorySeparatorChar=='/';}}
/// <summary>
/// When the condition holds, instance must be non-null, since its type's full name becomes the
/// exception message.
/// </summary>
extension(ObjectDisposedException){public static void ThrowIf(bool condition,object instance){if(condition)throw new ObjectDisposedException(instance.GetType().FullName);}}
// net48's HttpRequestException has no status; a thrower that knows it puts it into Data.
extension(HttpRequestException e){public HttpStatusCode? StatusCode=>e.Data["StatusCode"] as HttpStatusCode?;}
/// <summary>
/// Faulted and Canceled tasks both give false.
/// </summary>
extension(Task t){public bool IsCompletedSuccessfully=>t.Status==TaskStatus.RanToCompletion;}
// net48's pipe constructor refuses option bits it does not know, so these two are no-ops there. With one instance, as both
// FirstPipeInstance callers ask, net48 sets FILE_FLAG_FIRST_PIPE_INSTANCE itself; CurrentUserOnly's callers give the ACL below.
extension(PipeOptions){public static PipeOptions CurrentUserOnly=>PipeOptions.None;public static PipeOptions FirstPipeInstance=>PipeOptions.None;}
// CurrentUserOnly as net48 has it: a pipe ACL that admits the current user alone. Mono's pipes take none (PlatformNotSupportedException).
extension(PipeSecurity){public static PipeSecurity? CurrentUser{get{if(!OperatingSystem.IsWindows())return null;using var user=WindowsIdentity.GetCurrent();var acl=new PipeSecurity();acl.AddAccessRule(new PipeAccessRule(user.User!,PipeAccessRights.FullControl,AccessControlType.Allow));return acl;}}}
extension(HttpStatusCode){public static HttpStatusCode TooManyRequests=>(HttpStatusCode)429;public static HttpStatusCode MultiStatus=>(HttpStatusCode)207;}
/// <summary>
/// The string overload encodes the password as UTF-8; the byte overload derives all length bytes in
/// one GetBytes call.
/// </summary>
extension(Rfc2898DeriveBytes){public static byte[] Pbkdf2(string password,byte[] salt,int iterations,HashAlgorithmName hash,int length)=>Rfc2898DeriveBytes.Pbkdf2(System.Text.Encoding.UTF8.GetBytes(password),salt,iterations,hash,length);public static byte[] Pbkdf2(byte[] password,byte[] salt,int iterations,HashAlgorithmName hash,int length){using var k=new Rfc2898DeriveBytes(password,salt,iterations,hash);return k.GetBytes(length);}}
/// <summary>
/// Removes only when both key and value match, as one atomic step of the dictionary.
/// </summary>
public static bool TryRemove<K,V>(this System.Collections.Concurrent.ConcurrentDictionary<K,V> d,KeyValuePair<K,V> item)=>((ICollection<KeyValuePair<K,V>>)d).Remove(item);
// Runs the action on the control's thread, as .NET 9's Control.InvokeAsync does.
public static Task InvokeAsync(this Control c,Action a,CancellationToken ct=default){var done=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);if(ct.IsCancellationRequested)return Task.FromCanceled(ct);c.BeginInvoke(new Action(()=>{try{a();done.SetResult(true);}catch(Exception e){done.SetException(e);}}));return done.Task;}
// Mono's Windows Forms has no Control.DeviceDpi; there the screen's DPI stands in.
public static int Dpi(this Control c){try{return DeviceDpi(c);}catch(MissingMethodException){using var g=c.CreateGraphics();return (int)g.DpiX;}}
/// <summary>
/// NoInlining keeps the DeviceDpi access in its own method, so a missing property throws
/// MissingMethodException when this method is compiled on call, inside Dpi's try, rather than when
/// Dpi itself is compiled.
/// </summary>
[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] static int DeviceDpi(Control c)=>c.DeviceDpi;
/// <summary>
/// Cancellation ends only the wait; the accept itself is not stopped.
/// </summary>
public static Task<TcpClient> AcceptTcpClientAsync(this TcpListener l,CancellationToken ct)=>l.AcceptTcpClientAsync().WaitAsync(ct);
/// <summary>
/// The older overload takes one revocation flag, so Online and Offline both turn checking on and
/// only NoCheck turns it off.
/// </summary>
public static Task AuthenticateAsServerAsync(this SslStream s,SslServerAuthenticationOptions o,CancellationToken ct)=>s.AuthenticateAsServerAsync(o.ServerCertificate,o.ClientCertificateRequired,o.EnabledSslProtocols,o.CertificateRevocationCheckMode!=X509RevocationMode.NoCheck).WaitAsync(ct);
/// <summary>
/// ClientCertificates may be null here; cancellation again ends only the wait.
/// </summary>
public static Task AuthenticateAsClientAsync(this SslStream s,SslClientAuthenticationOptions o,CancellationToken ct)=>s.AuthenticateAsClientAsync(o.TargetHost,o.ClientCertificates,o.EnabledSslProtocols,o.CertificateRevocationCheckMode!=X509RevocationMode.NoCheck).WaitAsync(ct);
// .NET Framework's ECDsa signs and verifies in the IEEE P1363 form already.
public static byte[] SignData(this ECDsa k,byte[] data,HashAlgorithmName hash,DSASignatureFormat f)=>k.SignData(data,hash);
/// <summary>
/// The format argument is not read in either method.
/// </summary>
public static bool VerifyData(this ECDsa k,byte[] data,byte[] signature,HashAlgorithmName hash,DSASignatureFormat f)=>k.VerifyData(data,signature,hash);
const string RsaOid="1.2.840.113549.1.1.1",EcOid="1.2.840.10045.2.1";
/// <summary>
/// Writes SEQUENCE { SEQUENCE { OID, parameters }, BIT STRING key }; the parameters callback writes
/// inside the inner sequence, and each using pops its sequence.
/// </summary>
static byte[] Spki(string oid,Action<AsnWriter> parameters,byte[] key){var w=new AsnWriter(AsnEncodingRules.DER);using(w.PushSequence()){using(w.PushSequence()){w.WriteObjectIdentifier(oid);parameters(w);}w.WriteBitString(key);}return w.Encode();}
/// <summary>
/// Uncompressed point: 0x04 then X then Y, so a P-256 key gives 1+32+32 = 65 bytes.
/// </summary>
static byte[] EcPoint(ECParameters p)=>[4,..p.Q.X!,..p.Q.Y!];
/// <summary>
/// Builds an RSAPublicKey sequence of modulus and exponent; WriteIntegerUnsigned adds a leading
/// zero byte when the top bit is set. RSA's algorithm parameters are a NULL.
/// </summary>
public static byte[] ExportSubjectPublicKeyInfo(this RSA k){var p=k.ExportParameters(false);var w=new AsnWriter(AsnEncodingRules.DER);using(w.PushSequence()){w.WriteIntegerUnsigned(p.Modulus);w.WriteIntegerUnsigned(p.Exponent);}return Spki(RsaOid,x=>x.WriteNull(),w.Encode());}
/// <summary>
/// The algorithm parameters are the named curve's OID, so the curve must carry an OID value.
/// </summary>
public static byte[] ExportSubjectPublicKeyInfo(this ECDsa k){var p=k.ExportParameters(false);return Spki(EcOid,x=>x.WriteObjectIdentifier(p.Curve.Oid.Value!),EcPoint(p));}
/// <summary>
/// Empty encoded parameters leave the algorithm sequence holding only the OID.
/// </summary>
public static byte[] ExportSubjectPublicKeyInfo(this PublicKey k)=>Spki(k.Oid.Value!,x=>{if(k.EncodedParameters.RawData.Length>0)x.WriteEncodedValue(k.EncodedParameters.RawData);},k.EncodedKeyValue.RawData);
/// <summary>
/// read is the length of the first encoded value, so bytes after it are left uncounted. The
/// returned reader stands just past the algorithm OID, ready for the caller to read parameters.
/// </summary>
static (string Oid,AsnReader Parameters,byte[] Key) ReadSpki(ReadOnlySpan<byte> source,out int read){var r=new AsnReader(source.ToArray(),AsnEncodingRules.DER);read=r.PeekEncodedValue().Length;var s=r.ReadSequence();var a=s.ReadSequence();var oid=a.ReadObjectIdentifier();var key=s.ReadBitString(out _);return (oid,a,key);}
/// <summary>
/// DER may prefix the modulus with 0x00 when its top bit is set (00 C3 … becomes C3 …); stripping
/// leading zeros gives the unsigned bytes RSAParameters wants. The algorithm parameters are not
/// checked.
/// </summary>
public static void ImportSubjectPublicKeyInfo(this RSA k,ReadOnlySpan<byte> source,out int read){var (oid,_,key)=ReadSpki(source,out read);if(oid!=RsaOid)throw new CryptographicException("Kein RSA-Schlüssel.");var s=new AsnReader(key,AsnEncodingRules.DER).ReadSequence();k.ImportParameters(new RSAParameters{Modulus=s.ReadIntegerBytes().ToArray().SkipWhile(b=>b==0).ToArray(),Exponent=s.ReadIntegerBytes().ToArray()});}
/// <summary>
/// For a 65-byte point n = 32, X = q[1..33] and Y = q[33..65]. Lengths under 3, even lengths and
/// any first byte other than 4 are rejected.
/// </summary>
static ECParameters EcPublic(string curve,byte[] q){int n=(q.Length-1)/2;if(q.Length<3||q.Length%2==0||q[0]!=4)throw new CryptographicException("Unbekannter EC-Punkt.");return new ECParameters{Curve=ECCurve.CreateFromValue(curve),Q=new ECPoint{X=q[1..(n+1)],Y=q[(n+1)..]}};}
/// <summary>
/// The parameters reader now sits at the curve OID written by the EC export.
/// </summary>
public static void ImportSubjectPublicKeyInfo(this ECDsa k,ReadOnlySpan<byte> source,out int read){var (oid,a,key)=ReadSpki(source,out read);if(oid!=EcOid)throw new CryptographicException("Kein EC-Schlüssel.");k.ImportParameters(EcPublic(a.ReadObjectIdentifier(),key));}
/// <summary>
/// The inner SEC1 ECPrivateKey holds version 1, D and the public point under [1]; the optional [0]
/// curve is left out since the PKCS#8 algorithm carries it.
/// </summary>
public static byte[] ExportPkcs8PrivateKey(this ECDsa k){var p=k.ExportParameters(true);var e=new AsnWriter(AsnEncodingRules.DER);using(e.PushSequence()){e.WriteInteger(1);e.WriteOctetString(p.D);using(e.PushSequence(new Asn1Tag(TagClass.ContextSpecific,1,true)))e.WriteBitString(EcPoint(p));}
 // Wraps it as PrivateKeyInfo: version 0, algorithm {ecPublicKey, curve}, and the ECPrivateKey
 // inside an octet string.
 var w=new AsnWriter(AsnEncodingRules.DER);using(w.PushSequence()){w.WriteInteger(0);using(w.PushSequence()){w.WriteObjectIdentifier(EcOid);w.WriteObjectIdentifier(p.Curve.Oid.Value!);}w.WriteOctetString(e.Encode());}return w.Encode();}
/// <summary>
/// Both version numbers are read without being checked. An optional [0] curve is skipped, but the
/// [1] public point is required because Q is taken from it.
/// </summary>
public static void ImportPkcs8PrivateKey(this ECDsa k,ReadOnlySpan<byte> source,out int read){var r=new AsnReader(source.ToArray(),AsnEncodingRules.DER);read=r.PeekEncodedValue().Length;var s=r.ReadSequence();s.ReadInteger();var a=s.ReadSequence();if(a.ReadObjectIdentifier()!=EcOid)throw new CryptographicException("Kein EC-Schlüssel.");var curve=a.ReadObjectIdentifier();var e=new AsnReader(s.ReadOctetString(),AsnEncodingRules.DER).ReadSequence();e.ReadInteger();var d=e.ReadOctetString();if(e.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific,0)))e.ReadEncodedValue();var q=e.ReadSequence(new Asn1Tag(TagClass.ContextSpecific,1,true)).ReadBitString(out _);var p=EcPublic(curve,q);p.D=d;k.ImportParameters(p);}
}
/// <summary>
/// Holds just the four settings the server handshake forwards.
/// </summary>
internal sealed class SslServerAuthenticationOptions{public X509Certificate? ServerCertificate{get;set;}public bool ClientCertificateRequired{get;set;}public SslProtocols EnabledSslProtocols{get;set;}public X509RevocationMode CertificateRevocationCheckMode{get;set;}}
/// <summary>
/// TargetHost defaults to the empty string.
/// </summary>
internal sealed class SslClientAuthenticationOptions{public string TargetHost{get;set;}="";public X509CertificateCollection? ClientCertificates{get;set;}public SslProtocols EnabledSslProtocols{get;set;}public X509RevocationMode CertificateRevocationCheckMode{get;set;}}
/// <summary>
/// Forwards every argument unchanged to the net48 constructor that accepts a PipeSecurity.
/// </summary>
internal static class NamedPipeServerStreamAcl{public static NamedPipeServerStream Create(string name,PipeDirection direction,int instances,PipeTransmissionMode mode,PipeOptions options,int inBuffer,int outBuffer,PipeSecurity? security)=>new(name,direction,instances,mode,options,inBuffer,outBuffer,security);}
// Ticks on a fixed grid from creation, as .NET's does: time spent between waits is not added, missed ticks come as one.
internal sealed class PeriodicTimer(TimeSpan period):IDisposable{readonly System.Diagnostics.Stopwatch clock=System.Diagnostics.Stopwatch.StartNew();long ticks;
/// <summary>
/// Period 1s, ticks 0, elapsed 0.3s: waits 0.7s. A caller back at 3.5s with ticks 1 finds no wait,
/// sets ticks to max(2,3)=3, and next waits 0.5s. Always returns true; cancellation throws from
/// Task.Delay.
/// </summary>
public async Task<bool> WaitForNextTickAsync(CancellationToken ct=default){var wait=TimeSpan.FromTicks(period.Ticks*(ticks+1))-clock.Elapsed;if(wait>TimeSpan.Zero)await Task.Delay(wait,ct);ticks=Math.Max(ticks+1,clock.Elapsed.Ticks/period.Ticks);return true;}public void Dispose(){}}
// AES-GCM as .NET 5+ offers it, handed on to BouncyCastle's GCM mode.
internal sealed class AesGcm(byte[] key,int tagSize):IDisposable{
/// <summary>
/// Run yields ciphertext followed by the tag: a 20-byte plaintext with a 16-byte tag gives 36
/// bytes, split 20 and 16.
/// </summary>
public void Encrypt(byte[] nonce,byte[] plaintext,byte[] ciphertext,byte[] tag,byte[]? associatedData=null){var o=Run(true,nonce,plaintext,associatedData);Array.Copy(o,ciphertext,plaintext.Length);Array.Copy(o,plaintext.Length,tag,0,tagSize);}
/// <summary>
/// BouncyCastle takes ciphertext and tag as one input. A tag mismatch throws inside Run, before
/// anything is copied into plaintext.
/// </summary>
public void Decrypt(byte[] nonce,byte[] ciphertext,byte[] tag,byte[] plaintext,byte[]? associatedData=null){try{Array.Copy(Run(false,nonce,[..ciphertext,..tag],associatedData),plaintext,ciphertext.Length);}catch(Org.BouncyCastle.Crypto.InvalidCipherTextException e){throw new CryptographicException("The computed authentication tag did not match the input authentication tag.",e);}}
/// <summary>
/// A new cipher per call carries no state between calls. tagSize is in bytes, times 8 for bits;
/// DoFinal writes after what ProcessBytes returned.
/// </summary>
byte[] Run(bool encrypt,byte[] nonce,byte[] input,byte[]? associatedData){var g=new Org.BouncyCastle.Crypto.Modes.GcmBlockCipher(new Org.BouncyCastle.Crypto.Engines.AesEngine());g.Init(encrypt,new Org.BouncyCastle.Crypto.Parameters.AeadParameters(new Org.BouncyCastle.Crypto.Parameters.KeyParameter(key),tagSize*8,nonce,associatedData));var o=new byte[g.GetOutputSize(input.Length)];g.DoFinal(o,g.ProcessBytes(input,0,input.Length,o,0));return o;}
/// <summary>
/// Holds no unmanaged state; the key array is kept as passed.
/// </summary>
public void Dispose(){}}
