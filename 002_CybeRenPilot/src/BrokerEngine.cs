/*
 * Keeps the broker's state for tenants, enrolled hosts, invites, device leases and queued host
 * commands, and changes it only while holding one lock. Bootstrap, Enroll, Handle and Uncertain
 * run their work through Transaction, which snapshots the state as serialized text, runs the work,
 * passes the state to the save callback, and restores the snapshot if anything throws. Signed host
 * requests go through Authenticate (field limits, a clock window, a certificate signature and a
 * per-host nonce) before Handle dispatches on the action name. Lease changes enqueue commands for
 * the source or target host through Queue, and the host's acknowledgements move the lease forward
 * or close it.
 */
using System.Security.Cryptography;using System.Security.Cryptography.X509Certificates;
namespace CybeRen.Pilot;public sealed class BrokerEngine{readonly Action<BrokerState> persist;BrokerState state;readonly TimeProvider clock;int enrollAttempts;DateTimeOffset attemptsSince;readonly object gate=new();
 /// <summary>
 /// Every lease loaded from saved state is set to "Ungeklärt" and no commands are queued; the
 /// change is only written out by the next transaction, because persist is not called here.
 /// </summary>
 public BrokerEngine(BrokerState initial,Action<BrokerState> save,TimeProvider? time=null){state=initial;persist=save;clock=time??TimeProvider.System;foreach(Lease u in state.Leases.ToArray())state.Leases[state.Leases.IndexOf(u)]=u with{State="Ungeklärt"};}
 DateTimeOffset Now=>clock.GetUtcNow();
 /// <summary>
 /// A throw from the work or from persist makes the state object be replaced by the parsed
 /// snapshot, so partial mutations are discarded. Fields outside state, such as the enrollment
 /// counter, are not rolled back.
 /// </summary>
 T Transaction<T>(Func<T> work){lock(gate){string before=Wire.Serialize(state);try{T value=work();persist(state);return value;}catch{state=Wire.Parse<BrokerState>(before);throw;}}}
 /// <summary>
 /// The tenant id is a fresh GUID in "N" form, and the tenant gets a lease limit of 3, which the
 /// connect action enforces.
 /// </summary>
 public InviteResponse Bootstrap(string name){return Transaction(()=>{if(string.IsNullOrWhiteSpace(name)||name.Length>80)throw new ApiError("input","Kundenname fehlt.");string tenant=Guid.NewGuid().ToString("N");state.Limits.Add(tenant,3);return NewInvite(tenant);});}
 /// <summary>
 /// Expired invites of every tenant are pruned first. The check is "more than 9": with 9 open codes
 /// a tenth is issued, and with 10 the call fails. Only the hash of the code is stored, and the
 /// plain code is returned to the caller once.
 /// </summary>
 InviteResponse NewInvite(string tenant){foreach(var old in state.Invites.Where(x=>x.Value.Expires<=Now).ToArray())state.Invites.Remove(old.Key);if(state.Invites.Values.Count(x=>x.TenantId==tenant)>9)throw new ApiError("limit","Zu viele offene Kopplungscodes.");string code=Wire.Secret();var expiry=Now.AddMinutes(10);state.Invites.Add(Wire.Hash(code),new InviteState(Wire.Hash(code),tenant,expiry));return new InviteResponse(code,expiry);}
 /// <summary>
 /// Registers a host from a one-time coupling code and a certificate with a proof signature;
 /// retrying with the same code and certificate returns the existing registration.
 /// </summary>
 public Registration Enroll(EnrollRequest req){
  // This is a fixed one-minute window shared by all callers, and rejected attempts still count.
  // Its fields are outside state, so a failed enrollment transaction does not reset them.
  lock(gate){if(Now-attemptsSince>TimeSpan.FromMinutes(1)){attemptsSince=Now;enrollAttempts=0;}if(++enrollAttempts>60)throw new ApiError("rate","Zu viele Kopplungsversuche. Bitte kurz warten.");}
  // Dashes and spaces are stripped and the code is upper-cased before the length check (40) and
  // the hash lookup. A receipt maps the code hash to the host it created, so a repeat with the
  // same certificate succeeds even though the invite is already gone. Otherwise the invite must be
  // unexpired, the certificate unused, and the tenant below 12 hosts. Consuming the invite and
  // writing the receipt happen in the same transaction.
  return Transaction(()=>{string normalized=req.Code.Replace("-","").Replace(" ","").Trim().ToUpperInvariant();if(normalized.Length!=40||req.Name.Length<1||req.Name.Length>80||req.Certificate.Length>8192||!LocalIdentity.Verify(req.Certificate,normalized+"\n"+req.Name+"\n"+req.Certificate,req.Proof))throw new ApiError("enroll","Kopplungscode oder Gerätebestätigung ungültig.");string id=Wire.Hash(normalized);if(state.EnrollmentReceipts.TryGetValue(id,out string? existing)&&state.Hosts.TryGetValue(existing,out HostState? already)&&already.Certificate==req.Certificate)return new Registration(already.Id,already.TenantId,"https://relay-broker.example/usb-product-control-test");if(!state.Invites.TryGetValue(id,out InviteState? invite)||invite.Expires<=Now)throw new ApiError("enroll","Kopplungscode ungültig, abgelaufen oder bereits verwendet.");if(state.Hosts.Values.Any(x=>x.Certificate==req.Certificate))throw new ApiError("enroll","Diese Geräteidentität ist bereits registriert.");if(state.Hosts.Values.Count(x=>x.TenantId==invite.TenantId)>=12)throw new ApiError("limit","Rechnergrenze dieses Testkunden erreicht.");string hostId=Guid.NewGuid().ToString("N");state.Hosts.Add(hostId,new HostState{Id=hostId,TenantId=invite.TenantId,Name=req.Name,Certificate=req.Certificate,LastSeen=Now});state.Invites.Remove(id);state.EnrollmentReceipts.Add(id,hostId);return new Registration(hostId,invite.TenantId,"https://relay-broker.example/usb-product-control-test");});
 }
 /// <summary>
 /// The accepted window is 90 seconds either side of the broker clock, and stored nonces are purged
 /// only once they are older than now-100. Example: a request timed at now-90 is kept until 10
 /// seconds after it leaves the window, so it cannot be replayed in between. A signature is tried
 /// against the current certificate, then the previous one during its grace period, then the
 /// pending one only for renew-commit. Nonce keys include the host id.
 /// </summary>
 HostState Authenticate(SignedRequest req){long now=Now.ToUnixTimeSeconds();if(req==null||string.IsNullOrEmpty(req.Action)||string.IsNullOrEmpty(req.HostId)||req.Payload is not {Length:<=200000}||req.Nonce is not {Length:32}||!req.Nonce.All(char.IsAsciiHexDigit)||req.Time<now-90||req.Time>now+90||!state.Hosts.TryGetValue(req.HostId,out HostState? host))throw new ApiError("auth","Gerätebestätigung ungültig oder abgelaufen.");string canonical=Wire.Canonical(req.Action,req.HostId,req.Time,req.Nonce,req.Payload);bool ok=LocalIdentity.Verify(host.Certificate,canonical,req.Signature);if(!ok&&host.PreviousUntil>Now)ok=LocalIdentity.Verify(host.PreviousCertificate,canonical,req.Signature);if(!ok&&req.Action=="renew-commit"&&host.PendingUntil>Now)ok=LocalIdentity.Verify(host.PendingCertificate,canonical,req.Signature);if(!ok)throw new ApiError("auth","Gerätebestätigung ungültig oder abgelaufen.");foreach(var old in state.Nonces.Where(x=>x.Value<now-100).ToArray())state.Nonces.Remove(old.Key);if(!state.Nonces.TryAdd(req.HostId+":"+req.Nonce,req.Time))throw new ApiError("replay","Diese Anfrage wurde bereits verarbeitet.");host.LastSeen=Now;return host;}
 /// <summary>
 /// Authentication and the action share one transaction, so a failing action also undoes the stored
 /// nonce and LastSeen, and the same signed request can be sent again.
 /// </summary>
 public object Handle(SignedRequest req)=>Transaction<object>(()=>{HostState host=Authenticate(req);switch(req.Action){
  // Only one pending certificate may be prepared within its 48-hour window. Resubmitting the same
  // certificate restarts that window.
  case "renew-prepare":{var rotation=Wire.Parse<RenewalRequest>(req.Payload);ValidateRenewal(host.Id,host.Certificate,rotation);if(host.Certificate==rotation.Certificate)return new RenewalReply(rotation.Id,host.Certificate);if(host.PendingUntil>Now&&host.PendingCertificate!=rotation.Certificate)throw new ApiError("renew","Andere Erneuerung bereits vorbereitet.");host.PendingCertificate=rotation.Certificate;host.PendingUntil=Now.AddHours(48);return new RenewalReply(rotation.Id,rotation.Certificate);}
  // Besides the request signature checked in Authenticate, the payload must also verify with the
  // new key. After the commit the old certificate stays usable for 24 hours as the previous one.
  case "renew-commit":{var rotation=Wire.Parse<RenewalRequest>(req.Payload);if(host.Certificate==rotation.Certificate&&rotation.Id==Wire.Hash(host.Certificate))return new RenewalReply(rotation.Id,host.Certificate);if(host.PendingUntil<=Now||host.PendingCertificate!=rotation.Certificate)throw new ApiError("renew","Erneuerung zuerst bestätigen.");ValidateRenewal(host.Id,host.Certificate,rotation);if(!LocalIdentity.Verify(rotation.Certificate,Wire.Canonical(req.Action,req.HostId,req.Time,req.Nonce,req.Payload),req.Signature))throw new ApiError("renew","Bestätigung des neuen privaten Schlüssels fehlt.");host.PreviousCertificate=host.Certificate;host.PreviousUntil=Now.AddHours(24);host.Certificate=rotation.Certificate;host.PendingCertificate="";host.PendingUntil=default;return new RenewalReply(rotation.Id,host.Certificate);}
  // Leases where this host is the source are marked "Ungeklärt" and a detach is queued for each
  // target; no lease is removed here.
  case "source-reset":{foreach(var lease in state.Leases.Where(x=>x.SourceId==host.Id).ToArray()){state.Leases[state.Leases.IndexOf(lease)]=lease with{State="Ungeklärt"};Queue(lease.TargetId,"detach",lease.Id,lease.DeviceId);}return View(host);}
  // Only the target may confirm that the import is absent. The lease's queued commands are dropped
  // before close is queued for the source, so the close command is not dropped along with them.
  case "reconcile":{var ask=Wire.Parse<ReconcileRequest>(req.Payload);Lease lease=OwnedLease(host,ask.LeaseId);if(lease.TargetId!=host.Id||!ask.ImportAbsent)throw new ApiError("connection","Nur bestätigte Abwesenheit am Ziel kann den Import freigeben.");state.Leases.Remove(lease);state.Commands.RemoveAll(x=>x.Command.LeaseId==lease.Id);Queue(lease.SourceId,"close",lease.Id,lease.DeviceId);return View(host);}
  case "invite":return NewInvite(host.TenantId);
  // The device list is replaced as a whole. Ids must be 64 hex characters and equal InstanceHash,
  // VendorProduct must be exactly 9 characters, and duplicate ids are rejected. Capabilities keep
  // only "storage-files-v1", and a missing list counts as empty. InventorySeen feeds the 40-second
  // freshness check in connect.
  case "inventory":{var inventory=Wire.Parse<InventoryUpload>(req.Payload);if(inventory.Devices.Count>128||inventory.Devices.Any(d=>d.Id.Length!=64||!d.Id.All(char.IsAsciiHexDigit)||d.InstanceHash!=d.Id||d.Name.Length>512||d.VendorProduct.Length!=9||d.BusId.Length>31)||inventory.Devices.GroupBy(x=>x.Id).Any(g=>g.Count()>1))throw new ApiError("input","Geräteinventar ungültig.");host.Capabilities=(inventory.Capabilities??[]).Where(x=>x is "storage-files-v1").Distinct().ToArray();host.Devices=inventory.Devices;host.InventorySeen=Now;return View(host);}
  // Commands are returned without being removed; they stay queued until the host acknowledges
  // them.
  case "poll":return new PollResult(View(host),state.Commands.Where(x=>x.HostId==host.Id).Select(x=>x.Command).ToList());
  // The broker does not change Shared here; it queues a "share" command for the owning host
  // itself. Within this class, device flags only change through a later inventory upload.
  case "share":{var share=Wire.Parse<ShareRequest>(req.Payload);var d=host.Devices.SingleOrDefault(x=>x.Id==share.DeviceId)??throw new ApiError("device","Nur eigene Geräte dürfen freigegeben werden.");if(state.Leases.Any(x=>x.SourceId==host.Id&&x.DeviceId==d.Id)||d.Busy)throw new ApiError("busy","Gerät ist belegt. Zuerst kontrolliert trennen.");if(!d.CanShare)throw new ApiError("driver","USB-Freigabetreiber oder Berechtigung fehlt.");Queue(host.Id,"share","",d.Id,share.Shared);return new{Message="Freigabe wird am Besitzerrechner geprüft."};}
  // The source must be another host of the same tenant, seen within 30 seconds, with an inventory
  // no older than 40 seconds. The "files" mode needs a mass-storage device and the capability on
  // both hosts, and "usb" is refused for mass storage. A repeat request with the same target and
  // mode returns the existing lease. The quota counts leases whose source belongs to the tenant;
  // with the default limit of 3, a fourth lease fails.
  case "connect":{var request=Wire.Parse<ConnectRequest>(req.Payload);if(request.SourceId==host.Id||!state.Hosts.TryGetValue(request.SourceId,out HostState? source)||source.TenantId!=host.TenantId||Now-source.LastSeen>TimeSpan.FromSeconds(30)||Now-source.InventorySeen>TimeSpan.FromSeconds(40))throw new ApiError("device","Quellrechner ist nicht verfügbar.");var device=source.Devices.SingleOrDefault(x=>x.Id==request.DeviceId&&x.Shared&&x.Present)??throw new ApiError("device","Gerät ist nicht freigegeben oder nicht vorhanden.");if(request.Mode is not ("usb" or "files"))throw new ApiError("mode","Unbekannte Verbindungsart.");if(request.Mode=="files"&&(device.Category!="Massenspeicher"||!source.Capabilities.Contains("storage-files-v1")||!host.Capabilities.Contains("storage-files-v1")))throw new ApiError("upgrade","Für gemeinsame Dateien USB Connect auf beiden Rechnern aktualisieren.");if(request.Mode=="usb"&&device.Category=="Massenspeicher")throw new ApiError("mode","Diesen Speicher über den gemeinsamen Dateizugriff verbinden.");Lease? existing=state.Leases.SingleOrDefault(x=>x.SourceId==source.Id&&x.DeviceId==device.Id);if(existing!=null)return existing.TargetId==host.Id&&existing.Mode==request.Mode?existing:throw new ApiError("busy","Gerät ist bereits belegt.");if(device.Busy)throw new ApiError("busy","Gerät wird bereits durch eine andere Verbindung verwendet.");if(state.Leases.Count(x=>state.Hosts[x.SourceId].TenantId==host.TenantId)>=state.Limits[host.TenantId])throw new ApiError("quota","Das Verbindungskontingent ist belegt.");var lease=new Lease(Guid.NewGuid().ToString("N"),source.Id,host.Id,device.Id,"Wird verbunden",Now,request.Mode);state.Leases.Add(lease);Queue(source.Id,"send",lease.Id,device.Id);Queue(host.Id,"receive",lease.Id,device.Id);return lease;}
  // Either party may disconnect. If a matching detach is already queued, Queue sets its
  // stopReconnect flag instead of adding a second command.
  case "disconnect":{var lease=OwnedLease(host,Wire.Parse<string>(req.Payload));Replace(lease with{State="Wird getrennt"});Queue(lease.TargetId,"detach",lease.Id,lease.DeviceId,stopReconnect:true);return new{Message="Trennung wird geprüft."};}
  // An unknown command id is answered as already confirmed, so repeated acks are harmless. A
  // failure marks the lease "Prüfung erforderlich" and queues a detach unless the failed command
  // was itself a detach. A successful receive sets "Verbunden" only from "Wird verbunden", and a
  // successful detach removes the lease and its commands and queues close for the source. Acks for
  // other command types change no lease.
  case "ack":{var ack=Wire.Parse<AckRequest>(req.Payload);var work=state.Commands.SingleOrDefault(x=>x.HostId==host.Id&&x.Command.Id==ack.CommandId);if(work==null)return new{Message="Bereits bestätigt."};state.Commands.Remove(work);var command=work.Command;if(command.LeaseId.Length>0){Lease? lease=state.Leases.SingleOrDefault(x=>x.Id==command.LeaseId);if(lease!=null)if(!ack.Ok){Replace(lease with{State="Prüfung erforderlich"});if(command.Type!="detach")Queue(lease.TargetId,"detach",lease.Id,lease.DeviceId);}else if(command.Type=="receive"&&lease.State=="Wird verbunden")Replace(lease with{State="Verbunden"});else if(command.Type=="detach"){state.Leases.Remove(lease);state.Commands.RemoveAll(x=>x.Command.LeaseId==lease.Id);Queue(lease.SourceId,"close",lease.Id,lease.DeviceId);}}return new{Message=ack.Ok?"Bestätigt.":"Ausführung angehalten: "+ack.Message[..Math.Min(ack.Message.Length,160)]};}
  case "interrupted":{Lease lease=OwnedLease(host,Wire.Parse<string>(req.Payload));Replace(lease with{State="Ungeklärt"});Queue(lease.TargetId,"detach",lease.Id,lease.DeviceId);return View(host);}
  case "data":return OwnedLease(host,Wire.Parse<string>(req.Payload));
  default:throw new ApiError("action","Unbekannte Aktion.");
 }});
 /// <summary>
 /// A missing lease and a lease this host is not part of give the same error, so the reply does not
 /// reveal whether another lease exists.
 /// </summary>
 Lease OwnedLease(HostState host,string id){Lease lease=state.Leases.SingleOrDefault(x=>x.Id==id)??throw new ApiError("connection","Verbindung nicht verfügbar.");if(lease.SourceId!=host.Id&&lease.TargetId!=host.Id)throw new ApiError("connection","Verbindung nicht verfügbar.");return lease;}
 /// <summary>
 /// Matches on Id because leases are immutable records that are replaced whole; a lease that is
 /// already gone is silently ignored.
 /// </summary>
 void Replace(Lease lease){int i=state.Leases.FindIndex(x=>x.Id==lease.Id);if(i>=0)state.Leases[i]=lease;}
 /// <summary>
 /// The key ignores the shared flag, so a later call that differs only in shared replaces the queued
 /// command with a new one carrying the latest value.
 /// stopReconnect can only be raised on a queued command, never cleared.
 /// </summary>
 void Queue(string host,string type,string lease,string device,bool shared=false,bool stopReconnect=false){var existing=state.Commands.FirstOrDefault(x=>x.HostId==host&&x.Command.Type==type&&x.Command.LeaseId==lease&&x.Command.DeviceId==device);if(existing==null)state.Commands.Add(new WorkItem(host,new Command(Guid.NewGuid().ToString("N"),type,lease,device,shared,stopReconnect)));else if(existing.Command.Shared!=shared){int i=state.Commands.IndexOf(existing);state.Commands[i]=existing with{Command=new Command(Guid.NewGuid().ToString("N"),type,lease,device,shared,existing.Command.StopReconnect||stopReconnect)};}else if(stopReconnect&&!existing.Command.StopReconnect){int i=state.Commands.IndexOf(existing);state.Commands[i]=existing with{Command=existing.Command with{StopReconnect=true}};}}
 /// <summary>
 /// Lists the actor's tenant only. Other hosts show only their shared devices, and a previous
 /// certificate is shown only while its grace period lasts. Leases are assigned to a tenant through
 /// their source host.
 /// </summary>
 Board View(HostState actor)=>new(actor.Id,state.Limits[actor.TenantId],state.Hosts.Values.Where(x=>x.TenantId==actor.TenantId).Select(x=>new RemoteHost(x.Id,x.Name,x.Certificate,x.LastSeen,x.Devices.Where(d=>x.Id==actor.Id||d.Shared).ToList(),x.PreviousUntil>Now?x.PreviousCertificate:"",x.PreviousUntil,x.Capabilities)).ToList(),state.Leases.Where(x=>state.Hosts[x.SourceId].TenantId==actor.TenantId).ToList());
 /// <summary>
 /// An unknown lease id is ignored, but the transaction still runs and persists the state.
 /// </summary>
 public void Uncertain(string leaseId){Transaction(()=>{if(state.Leases.SingleOrDefault(x=>x.Id==leaseId)is Lease lease){Replace(lease with{State="Ungeklärt"});Queue(lease.TargetId,"detach",lease.Id,lease.DeviceId);}return true;});}
 /// <summary>
 /// The id must be the hash of the certificate, and the proof covers "renew", host id, id and
 /// certificate. The certificate's expiry must fall between 60 and 210 days from now, both
 /// certificates need RSA keys, and the public keys must differ. Parse failures become a single
 /// ApiError, while the ApiError thrown inside is rethrown unchanged.
 /// </summary>
 static void ValidateRenewal(string hostId,string previous,RenewalRequest? rotation){if(rotation==null||rotation.Certificate==null||rotation.Certificate.Length>8192||rotation.Id!=Wire.Hash(rotation.Certificate)||!LocalIdentity.Verify(rotation.Certificate,"renew\n"+hostId+"\n"+rotation.Id+"\n"+rotation.Certificate,rotation.Proof))throw new ApiError("renew","Neue Geräteidentität ungültig.");try{using var next=X509CertificateLoader.LoadCertificate(Convert.FromBase64String(rotation.Certificate));using var old=X509CertificateLoader.LoadCertificate(Convert.FromBase64String(previous));using RSA? n=next.GetRSAPublicKey(),o=old.GetRSAPublicKey();if(next.NotAfter.ToUniversalTime()<DateTime.UtcNow.AddDays(60)||next.NotAfter.ToUniversalTime()>DateTime.UtcNow.AddDays(210)||n==null||o==null||n.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(o.ExportSubjectPublicKeyInfo()))throw new ApiError("renew","Neue Identität benötigt einen neuen Schlüssel und eine begrenzte Laufzeit.");}catch(ApiError){throw;}catch{throw new ApiError("renew","Zertifikat nicht lesbar.");}}
 /// <summary>
 /// Returns a copy made by a serialize and parse round trip under the lock, so callers cannot
 /// change the live state through it.
 /// </summary>
 public BrokerState Export(){lock(gate)return Wire.Parse<BrokerState>(Wire.Serialize(state));}
}
