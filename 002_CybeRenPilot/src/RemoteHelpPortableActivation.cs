/*
 * Moves relay access between machines as a short-lived plaintext activation file. Export decrypts
 * a DPAPI-protected bootstrap that holds listen and send keys, and writes 45-minute signature
 * tokens derived from those keys. ImportIfPresent validates such a file, stores it as a token-only
 * protected bootstrap and deletes the plaintext. Both sides share Validate, and a self-test
 * exercises Validate and the import.
 */
using System.Security.Cryptography; using System.Text.Json.Serialization; using Microsoft.Azure.Relay; namespace CybeRen.Pilot;
public sealed record RemoteHelpActivationFile(int Version,DateTimeOffset ValidUntil,string RelayEndpoint,string ListenToken,string SendToken);
public static class RemoteHelpPortableActivation{public const string Name="remote-test-activation.json";
/// <summary>
/// ValidUntil must lie more than 10 seconds and at most 50 minutes ahead, so a 40- or 45-minute
/// token passes and a 3-hour one fails. Each token is checked for its own role against the same
/// relay and expiry.
/// </summary>
public static void Validate(RemoteHelpActivationFile value){if(value.Version!=1||value.ValidUntil<=DateTimeOffset.UtcNow.AddSeconds(10)||value.ValidUntil>DateTimeOffset.UtcNow.AddMinutes(50)||!RemoteHelpTestNetwork.AllowedRelay(value.RelayEndpoint)||!RemoteHelpTestNetwork.ValidRoleToken(value.ListenToken,value.RelayEndpoint,value.ValidUntil,"listen")||!RemoteHelpTestNetwork.ValidRoleToken(value.SendToken,value.RelayEndpoint,value.ValidUntil,"send"))throw new IOException("Testzugang abgelaufen oder ungültig. Bitte ein frisches Testpaket anfordern.");}
/// <summary>
/// Input is capped at 16000 bytes before it is decrypted under the current user's DPAPI scope. The
/// plaintext buffer is zeroed even if parsing throws.
/// </summary>
public static int Export(string source,string destination){if(!OperatingSystem.IsWindows())throw new IOException("Eigener Windows-Testzugang erforderlich.");var cipher=File.ReadAllBytes(source);if(cipher.Length>16000)throw new IOException("Ungültiger Testzugang.");var raw=ProtectedData.Unprotect(cipher,null,DataProtectionScope.CurrentUser);RemoteHelpInternetBootstrap b;try{b=Wire.Parse<RemoteHelpInternetBootstrap>(System.Text.Encoding.UTF8.GetString(raw));}finally{CryptographicOperations.ZeroMemory(raw);}
// ImportIfPresent always sets TokenOnly, so an imported activation cannot be exported again.
if(b.TokenOnly||!RemoteHelpTestNetwork.AllowedRelay(b.RelayEndpoint))throw new IOException("Eigener ursprünglicher Testzugang erforderlich.");
// Reads the se= field of the signature string as Unix seconds. Single throws if that field is
// missing or repeated.
static DateTimeOffset Expiry(string token)=>DateTimeOffset.FromUnixTimeSeconds(long.Parse(token["SharedAccessSignature ".Length..].Split('&').Single(p=>p.StartsWith("se=",StringComparison.Ordinal))[3..]));
var listen=TokenProvider.CreateSharedAccessSignatureTokenProvider("listen",b.ListenKey).GetTokenAsync(b.RelayEndpoint,TimeSpan.FromMinutes(45)).GetAwaiter().GetResult();
var send=TokenProvider.CreateSharedAccessSignatureTokenProvider("send",b.SendKey).GetTokenAsync(b.RelayEndpoint,TimeSpan.FromMinutes(45)).GetAwaiter().GetResult();
// Validates before writing and never overwrites an existing destination. The tokens are written as
// plain JSON.
var value=new RemoteHelpActivationFile(1,new DateTimeOffset(Math.Min(Expiry(listen.TokenString).UtcTicks,Expiry(send.TokenString).UtcTicks),TimeSpan.Zero),b.RelayEndpoint,listen.TokenString,send.TokenString);Validate(value);new PrivateFiles(Path.GetDirectoryName(Path.GetFullPath(destination))!);if(File.Exists(destination))throw new IOException("Vorhandene Aktivierung wird nicht überschrieben.");File.WriteAllText(destination,Wire.Serialize(value));return 0;}
/// <summary>
/// Reparse points and files over 16000 bytes are refused before parsing. The plaintext is deleted
/// only after Validate and Save succeed, so any failure leaves it in place.
/// </summary>
public static void ImportIfPresent(string root){var path=Path.Combine(root,Name);if(!File.Exists(path))return;if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0||new FileInfo(path).Length>16000)throw new IOException("Ungültige Testaktivierung.");var value=Wire.Parse<RemoteHelpActivationFile>(File.ReadAllText(path));Validate(value);new PrivateFiles(root).Save("relay-bootstrap",new RemoteHelpInternetBootstrap(value.RelayEndpoint,value.ListenToken,value.SendToken,value.ValidUntil,true));File.Delete(path);}}
public static class RemoteHelpPortableActivationTests{static string Token(string role)=>TokenProvider.CreateSharedAccessSignatureTokenProvider(role,Convert.ToBase64String(Enumerable.Repeat((byte)0x78,32).ToArray())).GetTokenAsync("sb://relay-sample.example/usb-remote-test-20261126",TimeSpan.FromMinutes(40)).GetAwaiter().GetResult().TokenString;
public static int Run(string output){var checks=0;
// A case counts only when Validate rejects it with IOException, and any accepted case aborts the
// run.
void BadNoWrite(RemoteHelpActivationFile other){try{RemoteHelpPortableActivation.Validate(other);}catch(IOException){checks++;return;}throw new IOException("Ungültige portable Aktivierung angenommen.");}
// Seven altered copies of a valid file must each fail. The valid file is then imported into a
// fresh GUID-named directory.
var now=DateTimeOffset.UtcNow;var valid=new RemoteHelpActivationFile(1,now.AddMinutes(40),"sb://relay-sample.example/usb-remote-test-20261126",Token("listen"),Token("send"));RemoteHelpPortableActivation.Validate(valid);checks++;BadNoWrite(valid with{Version=2});BadNoWrite(valid with{ValidUntil=DateTimeOffset.UtcNow.AddSeconds(-1)});BadNoWrite(valid with{ValidUntil=DateTimeOffset.UtcNow.AddHours(3)});BadNoWrite(valid with{RelayEndpoint="sb://relay-sample.example/usb-remote-test-20261126".Replace("usb-remote-test-20261126","usb-product-control-test")});BadNoWrite(valid with{ListenToken=valid.SendToken});BadNoWrite(valid with{SendToken=valid.ListenToken});BadNoWrite(valid with{ListenToken=Convert.ToBase64String(new byte[32])});var root=Path.GetFullPath(Path.Combine(output,"private-portable-fixture-"+Guid.NewGuid().ToString("N")));Directory.CreateDirectory(root);File.WriteAllText(Path.Combine(root,RemoteHelpPortableActivation.Name),Wire.Serialize(valid));RemoteHelpPortableActivation.ImportIfPresent(root);var imported=new PrivateFiles(root).Read<RemoteHelpInternetBootstrap>("relay-bootstrap");
// The import must yield a token-only bootstrap whose key fields hold the tokens, and it must leave
// no plaintext behind. Any failed check throws before the summary, so a successful run records 9
// checks.
if(!imported.TokenOnly||imported.ExpiresAt!=valid.ValidUntil||imported.ListenKey!=valid.ListenToken||imported.SendKey!=valid.SendToken||File.Exists(Path.Combine(root,RemoteHelpPortableActivation.Name)))throw new IOException("Lokale geschützte Aktivierung nicht bestätigt.");checks++;File.WriteAllText(Path.Combine(output,"portable-activation-tests.json"),Wire.Serialize(new{Passed=true,Checks=checks,ShortLivedTokensOnly=true,WrongRoleProductionScopeExpiredAndLongLivedKeyRejected=true,ImportedIntoCurrentUserProtection=true,PlaintextActivationRemovedAfterImport=true,SourceMachineDpapiNotRequiredOnTarget=true,ActualSecondComputerTest=false,AzureCalls=0}));Console.WriteLine($"PASS {checks} portable activation format/scope/role/expiry/protected-import cases; no Azure calls.");return 0;}}
