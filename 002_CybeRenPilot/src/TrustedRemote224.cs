/*
 * Keeps a per-user consent policy that lets one named viewer computer reach this host without a
 * fresh prompt. Create builds the policy from a confirmed context and pins both machines by the
 * SHA-256 of their certificate public keys. Save encrypts it with DPAPI for the current user and,
 * for an active policy, registers a per-user Run entry with --trusted-start. Matches re-checks a
 * stored policy against the live context on every use, and Disable stores a version-0 copy and
 * removes that Run entry. The monitor refreshes the startup entry and calls Poll every two
 * seconds, and the test routine checks matching, grant decisions and DPAPI without saving a real
 * policy.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.Win32;
namespace CybeRen.Pilot {
public static class TrustedRemote224 {
 /// <summary>
 /// Passed to DPAPI as extra entropy, so Unprotect succeeds only with these exact bytes; if they
 /// change, existing policy files fail to decrypt and Read returns null.
 /// </summary>
 static readonly byte[] purpose=Encoding.UTF8.GetBytes("BrameRixConnect.TrustedRemote.v1");
 static string Folder=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BrameRixConnect","TrustedRemote");
 static string FileName=>Path.Combine(Folder,"policy.dpapi");
 /// <summary>
 /// SID string of the running Windows account; Save and callers of Matches compare it with the
 /// policy's WindowsSid.
 /// </summary>
 public static string User=>WindowsIdentity.GetCurrent().User!.Value;
 /// <summary>
 /// Hashes the SubjectPublicKeyInfo rather than the whole certificate, so a renewed certificate
 /// with the same key gives the same 64-character hex pin. Bad base64 throws FormatException and a
 /// bad certificate throws CryptographicException.
 /// </summary>
 public static string Pin(string certificate){using var c=X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certificate));return Convert.ToHexString(SHA256.HashData(c.PublicKey.ExportSubjectPublicKeyInfo()));}
 /// <summary>
 /// Returns null when the file is missing, over 8192 bytes, unreadable, undecryptable for this user
 /// or purpose, or not valid JSON; other exceptions propagate. A revoked version-0 policy is still
 /// returned.
 /// </summary>
 public static TrustedRemotePolicy224 Read(){try{if(!File.Exists(FileName)||new FileInfo(FileName).Length>8192)return null;return Wire.Parse<TrustedRemotePolicy224>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(FileName),purpose,DataProtectionScope.CurrentUser)));}catch(Exception e) when(e is IOException or UnauthorizedAccessException or CryptographicException or JsonException){return null;}}
 /// <summary>
 /// Refuses unless CanStart confirms the context now. Single throws unless the registered host id
 /// appears exactly once on the board.
 /// </summary>
 public static TrustedRemotePolicy224 Create(RemoteHelpProductContext context,RemoteHost viewer){if(!RemoteHelpWorkspacePolicy.CanStart(context,viewer,DateTimeOffset.UtcNow))throw new IOException("Rechner und Berechtigung müssen aktuell bestätigt sein.");var own=context.Board.Hosts.Single(x=>x.Id==context.Registration.HostId);return new TrustedRemotePolicy224(1,User,context.Registration.TenantId,own.Id,Pin(own.Certificate),viewer.Id,Pin(viewer.Certificate),DateTimeOffset.UtcNow);}
 /// <summary>
 /// Every field must agree, and ConfiguredAt may lie at most 5 seconds past now, so +6 s fails. The
 /// viewer must be among Peers at now, and both current certificates must still pin to the stored
 /// keys. An unparsable certificate yields false instead of an exception.
 /// </summary>
 public static bool Matches(TrustedRemotePolicy224 p,RemoteHelpProductContext context,string viewer,string sid,DateTimeOffset now){if(p is null||p.Version!=1||p.WindowsSid!=sid||p.TenantId!=context.Registration.TenantId||p.HostId!=context.Registration.HostId||p.ViewerId!=viewer||p.ViewerId==p.HostId||p.ConfiguredAt>now.AddSeconds(5)||context.Info.AvailabilityError!=null||context.Info.ValidUntil<=now||context.Board.SelfId!=p.HostId)return false;var peer=RemoteHelpWorkspacePolicy.Peers(context,now).SingleOrDefault(x=>x.Id==p.ViewerId);var own=context.Board.Hosts.SingleOrDefault(x=>x.Id==p.HostId);if(peer is null||own is null)return false;try{return p.ViewerKey==Pin(peer.Certificate)&&p.HostKey==Pin(own.Certificate);}catch(Exception e) when(e is CryptographicException or FormatException){return false;}}
 /// <summary>
 /// Writes to a random .tmp name and then moves it over policy.dpapi so the old file is replaced in
 /// one step. Non-1 versions replace the file without the install-path check or a registry change.
 /// For version 1, the Run value is set before the move; if the move fails, the previous value is
 /// restored, or deleted if there was none, and the error is rethrown.
 /// </summary>
 public static void Save(TrustedRemotePolicy224 p){if(p.WindowsSid!=User)throw new IOException("Anderer Windows-Benutzer.");Directory.CreateDirectory(Folder);if((File.GetAttributes(Folder)&FileAttributes.ReparsePoint)!=0)throw new IOException("Verknüpfter Einstellungsordner nicht erlaubt.");var data=ProtectedData.Protect(Encoding.UTF8.GetBytes(Wire.Serialize(p)),purpose,DataProtectionScope.CurrentUser);var tmp=Path.Combine(Folder,Guid.NewGuid().ToString("N")+".tmp");File.WriteAllBytes(tmp,data);if(p.Version!=1){File.Move(tmp,FileName,true);return;}if(!string.Equals(Path.GetFullPath(Environment.ProcessPath!),Path.GetFullPath(ProductSetup.ApplicationFile),StringComparison.OrdinalIgnoreCase))throw new IOException("Dauerzugriff nur aus der installierten App einrichten.");using var run=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!;var old=run.GetValue("BrameRixConnectTrustedRemote");run.SetValue("BrameRixConnectTrustedRemote","\""+ProductSetup.ApplicationFile+"\" --trusted-start");try{File.Move(tmp,FileName,true);}catch{if(old==null)run.DeleteValue("BrameRixConnectTrustedRemote",false);else run.SetValue("BrameRixConnectTrustedRemote",old);throw;}}
 /// <summary>
 /// Saves a version-0 copy because Matches accepts only version 1. The Run value is deleted only
 /// when it is a quoted path under ServicePaths.Bin ending in --trusted-start; any other value is
 /// left in place. When no policy can be read, only the registry step runs.
 /// </summary>
 public static void Disable(){var p=Read();if(p!=null)Save(p with{Version=0});using var run=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run",true);var command=run?.GetValue("BrameRixConnectTrustedRemote") as string;if(command!=null&&command.EndsWith("\" --trusted-start",StringComparison.Ordinal)&&command.StartsWith("\""+ServicePaths.Bin+@"\",StringComparison.OrdinalIgnoreCase))run!.DeleteValue("BrameRixConnectTrustedRemote",false);}
 /// <summary>
 /// Rewrites the Run value only when the stored policy is active and this process is the installed
 /// app; a null policy counts as not version 1.
 /// </summary>
 public static void RefreshStartup(){var p=Read();if(p?.Version!=1||!string.Equals(Path.GetFullPath(Environment.ProcessPath!),Path.GetFullPath(ProductSetup.ApplicationFile),StringComparison.OrdinalIgnoreCase))return;using var run=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!;run.SetValue("BrameRixConnectTrustedRemote","\""+ProductSetup.ApplicationFile+"\" --trusted-start");}
}
public sealed partial class TrustedRemoteMonitor224:IDisposable {
 /// <summary>
 /// A WinForms timer, so Tick and Poll run on the UI thread; the 2000 ms interval sets the polling
 /// rate.
 /// </summary>
 readonly System.Windows.Forms.Form owner;readonly System.Windows.Forms.Timer timer=new(){Interval=2000};readonly CancellationTokenSource stop=new();bool loading;RemoteHelpWindowsHostForm active;TrustedRemotePolicy224 activePolicy;
 /// <summary>
 /// The first Poll happens one interval after construction, and RefreshStartup runs once before the
 /// timer starts.
 /// </summary>
 public TrustedRemoteMonitor224(System.Windows.Forms.Form owner){this.owner=owner;timer.Tick+=async(_,_)=>await Poll();TrustedRemote224.RefreshStartup();timer.Start();}
 /// <summary>
 /// Stops the timer before cancelling so no new Poll begins. The active form is copied to a local
 /// before it is checked and closed.
 /// </summary>
 public void Dispose(){timer.Stop();timer.Dispose();stop.Cancel();var one=active;if(one is not null&&!one.IsDisposed)one.Close();stop.Dispose();}
}
/// <summary>
/// Each Check throws IOException with its label at the first failure; Run returns 0 only after
/// every case passes.
/// </summary>
public static class TrustedRemoteTests224 {
 public static int Run(string output){var checks=new System.Collections.Generic.List<string>();var now=DateTimeOffset.UtcNow;const string sid="S-1-5-21-1-2-3-1001";string teamA=new string('a',32),teamHost="b".PadRight(32,'b'),viewer="c".PadRight(32,'c');
 // Self-signed RSA certificate valid from one minute ago for the given number of days, returned as
 // base64 DER, the format Pin decodes.
 string Cert(RSA key,int days=1){using var c=new CertificateRequest("CN=TrustedSynthetic",key,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1).CreateSelfSigned(now.AddMinutes(-1),now.AddDays(days));return Convert.ToBase64String(c.RawData);}
 void Check(bool ok,string label){if(!ok)throw new IOException(label);checks.Add(label);}
 using var hostKey=RSA.Create(2048);using var viewerKey=RSA.Create(2048);using var thirdKey=RSA.Create(2048);var hostCert=Cert(hostKey);var viewerCert=Cert(viewerKey);var thirdCert=Cert(thirdKey);
 // Baseline: the host and viewer were both last seen now, the entitlement lasts an hour, and p
 // pins both certificates, so it should match.
 var context=new RemoteHelpProductContext(new(teamHost,teamA,"https://relay.example/usb-product-control-test"),new(teamHost,3,[new RemoteHost(teamHost,"Own",hostCert,now,new()),new RemoteHost(viewer,"Peer",viewerCert,now,new())],[]),new("synthetic","team-r",now.AddHours(1),null,null));var p=new TrustedRemotePolicy224(1,sid,teamA,teamHost,TrustedRemote224.Pin(hostCert),viewer,TrustedRemote224.Pin(viewerCert),now,0);
 // Null arguments fall back to the baseline, so each case below changes exactly one input.
 bool M(TrustedRemotePolicy224 policy=null,RemoteHelpProductContext current=null,string id=null,string user=null)=>TrustedRemote224.Matches(policy??p,current??context,id??viewer,user??sid,now);
 Check(M(),"explicit source, own target and owner match");Check(!TrustedRemote224.Matches(null,context,viewer,sid,now),"no configured policy means no automatic consent");
 Check(!M(p with{Version=0}),"revoked policy denied");Check(!M(p with{Version=99}),"unknown policy denied");Check(!M(user:sid+"1"),"different Windows user denied");Check(!M(id:new string('d',32)),"different source computer denied");
 Check(!M(current:context with{Registration=context.Registration with{TenantId=new string('d',32)}}),"foreign account denied");Check(!M(current:context with{Registration=context.Registration with{HostId=new string('d',32)}}),"changed local pairing denied");Check(!M(current:context with{Board=context.Board with{SelfId=viewer}}),"wrong inventory self binding denied");Check(!M(current:context with{Info=context.Info with{ValidUntil=now}}),"expired entitlement denied");Check(!M(current:context with{Info=context.Info with{AvailabilityError="remote-check-unavailable"}}),"unconfirmed entitlement denied");Check(!M(p with{ConfiguredAt=now.AddSeconds(6)}),"future policy denied");
 Check(!M(current:context with{Board=context.Board with{Hosts=[context.Board.Hosts[0]]}}),"missing source denied");
 // A viewer last seen 30 seconds ago is expected to drop out of Peers.
 Check(!M(current:context with{Board=context.Board with{Hosts=[context.Board.Hosts[0],context.Board.Hosts[1] with{LastSeen=now.AddSeconds(-30)}]}}),"stale source denied");
 Check(!M(current:context with{Board=context.Board with{Hosts=[context.Board.Hosts[0],context.Board.Hosts[1] with{Certificate=thirdCert}]}}),"source key replacement denied");
 Check(!M(current:context with{Board=context.Board with{Hosts=[context.Board.Hosts[0] with{Certificate=thirdCert},context.Board.Hosts[1]]}}),"local key replacement denied");
 // Same key with two days' validity gives a new certificate but an identical pin.
 Check(M(current:context with{Board=context.Board with{Hosts=[context.Board.Hosts[0],context.Board.Hosts[1] with{Certificate=Cert(viewerKey,2)}]}}),"certificate renewal retaining source key preserves explicit trust");
 Check(!M(current:context with{Board=context.Board with{Hosts=[context.Board.Hosts[0],context.Board.Hosts[1] with{Certificate="invalid"}]}}),"invalid certificate denied");
 // D wraps Decide with a baseline grant at revision 7 whose pins equal the local policy's.
 var grant=new ManagedClientGrant229(teamA,teamHost,viewer,p.HostKey,p.ViewerKey,true,7,now,"synthetic");ManagedClientDecision229 D(ManagedClientGrant229 g=null,RemoteHelpProductContext c=null,TrustedRemotePolicy224 l=null,bool desktop=true)=>ManagedRemoteClient229.Decide(g??grant,c??context,l,sid,now,desktop);
 Check(D().Status=="ready"&&D().Policy!.ServerRevision229==7,"portal explicit grant creates pinned versioned local policy");
 Check(D(desktop:false).Status=="locked","locked desktop never advertises ready");
 // A local revocation outranks a grant at the same revision; only revision 8 below reconfigures.
 var stored=D().Policy!;Check(D(l:stored with{Version=0}).Status=="blocked","same portal revision cannot silently override local emergency revocation");
 Check(D(g:grant with{Revision=8},l:stored with{Version=0}).Status=="ready","explicit new portal revision can reconfigure target");
 Check(D(g:grant with{Enabled=false},l:stored).Status=="disabled","portal disable revokes existing local trust");
 Check(D(g:grant with{ViewerKey="0".PadRight(64,'0')}).Status=="unconfirmed","source key mismatch never creates policy or sends ready");
 Check(D(c:context with{Info=context.Info with{ValidUntil=now}}).Status=="unconfirmed","expired manual or paid entitlement never publishes ready");
 // A foreign tenant must throw IOException rather than return any status.
 bool foreign=false;try{D(g:grant with{TenantId=new string('d',32)});}catch(IOException){foreign=true;}
 Check(foreign,"portal grant from foreign account denied before local write");
 Check(Wire.Parse<TrustedRemotePolicy224>(Wire.Serialize(stored)).ServerRevision229==7,"server revision survives policy serialization");Check(Wire.Parse<TrustedRemotePolicy224>(Wire.Serialize(p)).ServerRevision229==0,"existing local trust remains backwards compatible");
 // Random entropy instead of purpose keeps this round-trip apart from the real policy file.
 var entropy=RandomNumberGenerator.GetBytes(32);var data=Encoding.UTF8.GetBytes(Wire.Serialize(p));var encrypted=ProtectedData.Protect(data,entropy,DataProtectionScope.CurrentUser);
 Check(ProtectedData.Unprotect(encrypted,entropy,DataProtectionScope.CurrentUser).SequenceEqual(data),"real Windows per-user encryption round-trip");
 bool wrong=false;try{ProtectedData.Unprotect(encrypted,RandomNumberGenerator.GetBytes(32),DataProtectionScope.CurrentUser);}catch(CryptographicException){wrong=true;}Check(wrong,"wrong protection purpose denied");
 // Writes a JSON summary of the passed labels to the output folder before reporting success.
 Directory.CreateDirectory(output);File.WriteAllText(Path.Combine(output,"trusted224.json"),Wire.Serialize(new{Passed=true,Count=checks.Count,Checks=checks,NoActualTrustConfigured=true,NoStartupEntryCreated=true,NoRemoteRequests=true}));Console.WriteLine("PASS "+checks.Count+" configured-trust cases; no real policy or startup changes.");return 0;}
}
}
