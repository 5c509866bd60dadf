using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure.Relay;
namespace CybeRen.Pilot;
public sealed class PilotClient:IDisposable
{
 readonly HttpClient http=new(){Timeout=TimeSpan.FromSeconds(25)};
 readonly PersistentControlClient control;
 volatile bool registrationRemoved;
 public PrivateFiles Files{get;}public LocalIdentity Identity{get;}
 public Registration Registration{get;private set;}
 public bool RegistrationRemoved=>registrationRemoved;
 public PilotClient(PrivateFiles files)
 {
  control=new(OpenControl);
  Files=files;Identity=new(files);
  if(files.Exists("registration"))
  {
   Registration=EndpointMigration.ForTarget(files.Read<Registration>("registration"));
   registrationRemoved=files.Exists("registration-removed")&&
    files.Read<RemovedRegistration>("registration-removed").HostId==Registration.HostId;
  }
 }
 async Task<Stream> OpenControl(CancellationToken ct)
 {
  HybridConnectionClient client=RelayClient.Create(new("https://relay.example/hybrid-control".Replace("https:","sb:")),ServiceAcceptance43.SendProvider());
  var opening=client.CreateConnectionAsync();
  try{return await opening.WaitAsync(ct);}
  catch
  {
   // If the wait is cancelled, the connect keeps running. This continuation disposes a stream that
   // opens late, and reading Exception marks a failure as observed.
   _=opening.ContinueWith(static t=>
   {
    if(t.Status==TaskStatus.RanToCompletion)t.Result.Dispose();
    else if(t.Exception is not null){}
   },TaskScheduler.Default);
   throw;
  }
 }
 async Task<T> Post<T>(string suffix,object request,CancellationToken ct)
 {
  // Only signed /api requests use the persistent control channel. Enroll goes over HTTP.
  if(suffix=="/api"&&request is SignedRequest signed)
  {
   var exchange=await control.Exchange(signed,ct);
   return ParseResponse<T>((HttpStatusCode)exchange.Status,exchange.Body,suffix,request);
  }
  using var body=new StringContent(Wire.Serialize(request),System.Text.Encoding.UTF8,"application/json");
  using var message=new HttpRequestMessage(HttpMethod.Post,"https://relay.example/hybrid-control"+suffix){Content=body};
  if(ServiceAcceptance43.Active)message.Headers.TryAddWithoutValidation("ServiceBusAuthorization",await ServiceAcceptance43.HttpToken(ct));
  using var response=await http.SendAsync(message,ct);
  var status=response.StatusCode;
  var text=await response.Content.ReadAsStringAsync(ct);
  return ParseResponse<T>(status,text,suffix,request);
 }
 T ParseResponse<T>(HttpStatusCode status,string text,string suffix,object request)
 {
  // This limit is checked only after the whole body has been read.
  if(text.Length>1_000_000)throw new IOException("Antwort zu groß.");
  if((int)status<200||(int)status>299)
  {
   try
   {
    using var doc=JsonDocument.Parse(text);
    if(doc.RootElement.TryGetProperty("Error",out var error))
    {
     var code=doc.RootElement.TryGetProperty("Code",out var c)?c.GetString()??"remote":"remote";
     // The marker is saved with the HostId so it survives restarts. The constructor ignores a
     // marker left by an older pairing.
     if(PairingRemoval.Confirms(status,code,suffix,request,Registration))
     {
      registrationRemoved=true;
      Files.Save("registration-removed",new RemovedRegistration(Registration!.HostId,DateTimeOffset.UtcNow));
     }
     throw new ApiError(code,error.GetString()??"Anfrage abgewiesen.");
    }
   }catch(JsonException){}
   throw new IOException("Testverwaltung nicht erreichbar oder Anfrage abgewiesen ("+(int)status+").");
  }
  return Wire.Parse<T>(text);
 }
 public void ResetRemovedRegistration()
 {
  if(!RegistrationRemoved)throw new IOException("Die Verwaltung hat keine entfernte Kopplung bestätigt.");
  // The marker is only read while a registration file exists. Removing it last therefore cannot
  // leave a stale removed state behind.
  Files.Remove("desired");Files.Remove("registration");Registration=null;Files.Remove("registration-removed");registrationRemoved=false;
 }
 public async Task Enroll(string code,string name,CancellationToken ct)
 {
  if(Registration is not null)throw new IOException("Dieser Rechner ist bereits gekoppelt.");
  // For example, "ab12-cd 34" becomes "AB12CD34". The signature covers this normalized form.
  code=code.Replace("-","").Replace(" ","").Trim().ToUpperInvariant();
  var cert=Identity.PublicCertificate;
  var req=new EnrollRequest(code,name,cert,Identity.Sign(code+"\n"+name+"\n"+cert));
  var registration=await Post<Registration>("/enroll",req,ct);
  // The reply must name the same endpoint and 32-character ids. Otherwise nothing is saved.
  if(registration.Endpoint!="https://relay.example/hybrid-control"||registration.HostId.Length!=32||registration.TenantId.Length!=32)throw new IOException("Registrierungsantwort ungültig.");
  Files.Save("registration",registration);Registration=registration;
 }
 public async Task<T> Call<T>(string action,object payload,CancellationToken ct=default)
 {
  // In service-test mode only poll, inventory and remote-* actions pass.
  if(ServiceAcceptance43.Active&&action is not ("poll"or"inventory")&&!action.StartsWith("remote-",StringComparison.Ordinal))throw new IOException("No USB actions in isolated service test");
  var reg=Registration??throw new IOException("Rechner zuerst koppeln.");
  if(RegistrationRemoved)throw new ApiError("removed","Dieser Rechner wurde aus dem Konto entfernt.");
  var response=await Post<T>("/api",Identity.Request(action,reg.HostId,Wire.Serialize(payload),false),ct);
  // The pairing may be removed or replaced while the request is awaited, so a successful reply is
  // still rejected unless the same HostId stays active.
  if(RegistrationRemoved||Registration?.HostId!=reg.HostId)throw new ApiError("removed","Die bisherige Kopplung ist nicht mehr aktiv.");
  return response;
 }
 public async Task Renew(CancellationToken ct)
 {
  var reg=Registration??throw new IOException("Rechner zuerst koppeln.");
  var request=Identity.Prepare(reg.HostId);
  RenewalReply reply;
  // Commit is tried first. On ApiError, prepare runs through Call and commit is sent once more.
  // Commit uses Post directly, so it skips Call's service-test and removal checks.
  try{reply=await Post<RenewalReply>("/api",Identity.Request("renew-commit",reg.HostId,Wire.Serialize(request),true),ct);}
  catch(ApiError){await Call<RenewalReply>("renew-prepare",request,ct);reply=await Post<RenewalReply>("/api",Identity.Request("renew-commit",reg.HostId,Wire.Serialize(request),true),ct);}
  Identity.Activate(reply);
 }
 public async Task<Stream> Data(string lease,CancellationToken ct)
 {
  var reg=Registration??throw new IOException("Rechner nicht gekoppelt.");
  HybridConnectionClient client=RelayClient.Create(new("https://relay.example/hybrid-control".Replace("https:","sb:")),ServiceAcceptance43.SendProvider());Stream raw=await client.CreateConnectionAsync().WaitAsync(ct);
  var line=Identity.Request("data",reg.HostId,Wire.Serialize(lease),false);
  // The caller owns the stream only after "ready". On any failure it is disposed here.
  try{await Frames.Write(raw,Wire.Serialize(line),ct);if(await Frames.Read(raw,ct)!="ready")throw new IOException("Datenkanal nicht bestätigt.");return raw;}
  catch{raw.Dispose();throw;}
 }
 public async Task<Stream> RemoteData(string session,CancellationToken ct)
 {
  var reg=Registration??throw new IOException("Rechner nicht gekoppelt.");
  if(RegistrationRemoved)throw new IOException("Rechnerkopplung wurde entfernt.");
  var client=RelayClient.Create(new("https://relay.example/hybrid-control".Replace("https:","sb:")),ServiceAcceptance43.SendProvider());
  var opening=client.CreateConnectionAsync();Stream raw;
  try{raw=await opening.WaitAsync(ct);}
  catch
  {
   _=opening.ContinueWith(static t=>
   {
    if(t.Status==TaskStatus.RanToCompletion)t.Result.Dispose();
    else if(t.Exception is not null){}
   },TaskScheduler.Default);
   throw;
  }
  var line=Identity.Request("remote-data",reg.HostId,Wire.Serialize(new RemoteHelpDataRequest(session)),false);
  try{await Frames.Write(raw,Wire.Serialize(line),ct);if(await Frames.Read(raw,ct)!="ready")throw new IOException("Fernzugriff-Datenkanal nicht freigegeben.");return raw;}
  catch{raw.Dispose();throw;}
 }
 public void Dispose(){control.Dispose();Identity.Dispose();http.Dispose();}
}
