/*
 * Limits this build to one existing notebook installation. RequireTarget hashes the machine GUID
 * and passes it to Eligible along with the machine name, service name, folder names and relay
 * endpoint. Eligible accepts only an exact match and only when a legacy service key is absent.
 * Activate sets Active after that check, Proof signs a fresh nonce, and Tests changes one input at
 * a time.
 */
namespace CybeRen.Pilot;
using System.Security.Cryptography; using System.Security.Principal; using System.Text; using Microsoft.Win32;
public static class Notebook91 { const string Fingerprint="4E3B449BD842899EB10B7A27409B8DCB0670967F0D30658531DF9FFE08AFA9AF"; const string Machine="WS-NB-01"; const string Customer="TorraRixCustomer"; const string Endpoint="https://relay.example/usb-product-control-test"; public static bool Active{get;private set;}
 /// <summary>
 /// Only the last path segment of bin and data is compared, so any parent folder passes as long as
 /// the folder name equals the customer name.
 /// </summary>
 internal static bool Eligible(string machine,string fp,string service,string bin,string data,string endpoint,bool original)=>machine==Machine&&fp==Fingerprint&&service==Customer&&Path.GetFileName(bin)==Customer&&Path.GetFileName(data)==Customer&&endpoint==Endpoint&&!original;
 /// <summary>
 /// The fingerprint is the uppercase hex SHA-256 of the trimmed, lowercased MachineGuid value. When
 /// the process runs as SYSTEM or as an administrator, the settings file and the Agent data folder
 /// must already exist, so the check never proceeds without a prior pairing.
 /// </summary>
 public static void RequireTarget(){using var machineKey=Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");var id=Convert.ToString(machineKey?.GetValue("MachineGuid"))??"";var fp=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id.Trim().ToLowerInvariant())));using var legacy=Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\TorraRix");if(!Eligible(Environment.MachineName,fp,ServicePaths.AgentName,ServicePaths.Bin,ServicePaths.Data,Endpoint,legacy!=null))throw new IOException("Diese App-Fassung gehört ausschließlich zum vorhandenen Notebook-Bestand.");ServicePaths.RegularDirectory(ServicePaths.Bin);ServicePaths.RegularDirectory(ServicePaths.Data);if((WindowsIdentity.GetCurrent().IsSystem||ServicePaths.Admin)&&(!File.Exists(ServicePaths.Settings)||!Directory.Exists(Path.Combine(ServicePaths.Data,"Agent"))))throw new IOException("Vorhandene eigene Notebookkopplung erforderlich; keine neue Kopplung wird angelegt.");}
 public static void Activate(){RequireTarget();Active=true;}
 public static object Preflight()=>new{Machine=Environment.MachineName,Service=ServicePaths.AgentName,Bin=ServicePaths.Bin,Data=ServicePaths.Data,Pipe=ServicePaths.Pipe(false),ExistingPairingRequired=true,NoDeviceOrServiceChanges=true};
 /// <summary>
 /// FreshSignatureVerified reflects a sign-and-verify round trip made with a random nonce at call
 /// time. Host and tenant ids come out null when the client has no registration.
 /// </summary>
 public static object Proof(PilotClient c){var nonce="notebook91 "+Guid.NewGuid().ToString("N");var sig=c.Identity.Sign(nonce);return new{AtUtc=DateTimeOffset.UtcNow,HostId=c.Registration?.HostId,TenantId=c.Registration?.TenantId,CertificateSHA256=Wire.Hash(c.Identity.PublicCertificate),FreshSignatureVerified=LocalIdentity.Verify(c.Identity.PublicCertificate,nonce,sig),SystemService=WindowsIdentity.GetCurrent().IsSystem,NonExportableKeyEnforcedByLocalIdentity=true};}
 /// <summary>
 /// The data case uses bin plus "-other", whose final segment no longer equals the customer name.
 /// Like the wrong machine, fingerprint, service, endpoint and legacy-present cases, it must be
 /// refused.
 /// </summary>
 public static int Tests(){var bin=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),Customer);var data=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),Customer);if(!Eligible(Machine,Fingerprint,Customer,bin,data,Endpoint,false))throw new IOException("Valid notebook refused");foreach(var x in new[]{Eligible("OTHER",Fingerprint,Customer,bin,data,Endpoint,false),Eligible(Machine,"other",Customer,bin,data,Endpoint,false),Eligible(Machine,Fingerprint,"TorraRix",bin,data,Endpoint,false),Eligible(Machine,Fingerprint,Customer,bin,data,Endpoint,true),Eligible(Machine,Fingerprint,Customer,bin,data,"https://other",false),Eligible(Machine,Fingerprint,Customer,bin,bin+"-other",Endpoint,false)})if(x)throw new IOException("Foreign target accepted");Console.WriteLine("PASS notebook target, foreign machine/fingerprint/service/data/endpoint and original-service protections; no state change.");return 0;}
}
