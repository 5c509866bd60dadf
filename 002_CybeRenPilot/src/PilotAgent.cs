/*
 * Runs a paired machine's side of device sharing: a background loop uploads the local device
 * inventory, polls the central service through `client.Call`, executes the commands it returns and
 * reconnects the connections the user still wants. Devices travel either as raw USB over TLS or,
 * for mass storage, as file access through `StorageRpc` and `StorageWebDav`. Lasting state lives
 * in `client.Files` under "desired", "storage-shares", "exclusive-pending86" and "import-<lease>".
 * The single-slot `deviceWork` semaphore keeps inventory uploads, commands, the exclusive-share
 * steps and pairing reset from interleaving. While an exclusive bind or unbind is unconfirmed, the
 * device is reported as unshared.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace CybeRen.Pilot;

public sealed class PilotAgent:IAsyncDisposable
{
    /// <summary>
    /// Guards the read-modify-write of "exclusive-pending86". `Pending86` is called again inside
    /// the save and remove methods while this lock is held, which works because C# `lock` is
    /// reentrant on the same thread.
    /// </summary>
    readonly object exclusiveStateGate86 = new();
    /// <summary>
    /// Keys are device ids; when the file is missing this returns a new empty dictionary.
    /// </summary>
    Dictionary<string,ExclusivePending86> Pending86()
    { lock(exclusiveStateGate86) return client.Files.Exists("exclusive-pending86") ? client.Files.Read<Dictionary<string,ExclusivePending86>>("exclusive-pending86") : new(); }
    /// <summary>
    /// Upserts by `DeviceId`, so a second save for the same device replaces the first.
    /// `ShareExclusive86` relies on this: it saves once with an empty guid, then again with the
    /// bound guid.
    /// </summary>
    void SavePending86(ExclusivePending86 value)
    { lock(exclusiveStateGate86)
      { var values=Pending86(); values[value.DeviceId]=value; client.Files.Save("exclusive-pending86",values); } }
    /// <summary>
    /// Deletes the file when the last entry goes, rather than saving an empty dictionary.
    /// </summary>
    void RemovePending86(string id)
    { lock(exclusiveStateGate86)
      { var values=Pending86(); values.Remove(id); if(values.Count==0) client.Files.Remove("exclusive-pending86"); else client.Files.Save("exclusive-pending86",values); } }
    /// <summary>
    /// Pending ids come out with `Shared` and `CanShare` false, so the board never offers a
    /// half-bound device; all other devices pass through unchanged. Example: pending {A}, with A
    /// and B both shared, gives A unshared and B unchanged.
    /// </summary>
    internal static List<DeviceReport> MaskPending86(IEnumerable<DeviceReport> devices,IEnumerable<string> pending)
    { var blocked=pending.ToHashSet(); return devices.Select(d=>blocked.Contains(d.Id)?d with{Shared=false,CanShare=false}:d).ToList(); }

    /// <summary>
    /// Runs its checks, marks the device pending, uploads the masked inventory and re-checks for a
    /// racing connection, all under `deviceWork`. It then releases the semaphore before calling
    /// `CompleteExclusive86`, because that method takes `deviceWork` itself and `SemaphoreSlim` is
    /// not reentrant.
    /// </summary>
    public async Task UnshareUnavailable86(string id,CancellationToken ct)
    {
        await deviceWork.WaitAsync(ct);
        try
        {
            var fresh=await client.Call<PollResult>("poll",new{},ct);
            // Refuses in three cases: the polled board is not this registration's host, this host
            // already has an outgoing connection for the device, or any pending command names the
            // device.
            if(fresh.Board.SelfId!=client.Registration?.HostId||fresh.Board.Connections.Any(l=>l.SourceId==fresh.Board.SelfId&&l.DeviceId==id)||fresh.Commands.Any(c=>c.DeviceId==id))
                throw new IOException("Gerät hat noch einen eigenen Auftrag oder eine Verbindung.");
            // The device must appear in this machine's storage inventory, and mass-storage devices
            // must be ended through their file share instead.
            if(((await StorageInventory(ct)).SingleOrDefault(d=>d.Id==id)??throw new IOException("Eigenes Gerät nicht vorhanden.")).Category=="Massenspeicher")
                throw new IOException("Diesen Speicher bitte über seine Dateifreigabe beenden.");
            var own=ExclusiveUsb86.Select(await NativeInventory.Run(NativeInventory.Usbipd,new[]{"state"},TimeSpan.FromSeconds(12),ct),id);
            // A persisted guid means there is an existing bind to undo; without one, or while the
            // device is busy, there is nothing to unshare.
            if(own.Busy||own.PersistedGuid.Length==0) throw new IOException("Gerät noch belegt oder keine lokale USB-Freigabe vorhanden.");
            // Saved before the upload so the inventory below already masks the device. The restart
            // flag is false because no bind is being made here.
            SavePending86(new(id,own.InstanceId,own.BusId,own.PersistedGuid,false));
            // The board returned by this upload is the one checked next for a connection accepted
            // in the meantime.
            local=await StorageInventory(ct);board=await client.Call<Board>("inventory",new InventoryUpload(local,new[]{"storage-files-v1"}),ct);
            if(board.Connections.Any(l=>l.SourceId==board.SelfId&&l.DeviceId==id))
            {RemovePending86(id);inventoryDue=default;throw new IOException("Eine Geräteverbindung wurde inzwischen angenommen. Bitte zuerst kontrolliert trennen.");}
        }
        finally{deviceWork.Release();}
        await CompleteExclusive86(id,true,ct);
    }
    /// <summary>
    /// Finishes a pending entry. With `cancel` true it either drops a preparation that never bound
    /// or unbinds and verifies the result. With `cancel` false it confirms a bind once the driver
    /// is healthy. A failed check keeps the entry, so the device stays masked and the call can be
    /// repeated.
    /// </summary>
    public async Task CompleteExclusive86(string id,bool cancel,CancellationToken ct)
    {
        await deviceWork.WaitAsync(ct);
        try
        {
            var pending=Pending86().GetValueOrDefault(id)??throw new IOException("Keine eigene Freigabevorbereitung vorhanden.");
            var fresh=await client.Call<PollResult>("poll",new{},ct);
            if(fresh.Board.SelfId!=client.Registration?.HostId||fresh.Board.Connections.Any(l=>l.SourceId==fresh.Board.SelfId&&l.DeviceId==id)||fresh.Commands.Any(c=>c.DeviceId==id))
                throw new IOException("Gerät hat noch einen eigenen Auftrag oder eine Verbindung.");
            // A local re-reader of usbipd state, used both before and after the unbind.
            async Task<ExclusiveUsbState86> state()=>ExclusiveUsb86.Select(await NativeInventory.Run(NativeInventory.Usbipd,new[]{"state"},TimeSpan.FromSeconds(12),ct),id);
            var got=await state();
            // Instance and bus ids must match the recorded values, so a different device now
            // sitting under the same id is never unbound or adopted.
            if(got.InstanceId!=pending.InstanceId||got.BusId!=pending.BusId||got.Busy) throw new IOException("Gerät geändert oder noch verbunden; keine Übernahme.");
            // When cancelling and usbipd shows neither a persisted guid nor a forced state, the
            // bind never took effect. The entry is simply dropped without calling usbipd.
            if(cancel&&got.PersistedGuid.Length==0&&!got.Forced)
            {RemovePending86(id);inventoryDue=default;Report("Freigabevorbereitung aufgehoben");return;}
            // Otherwise the recorded guid must be non-empty and equal to the current one. An entry
            // saved before `Bind` finished has an empty guid, so it can only be cleared through
            // the path above.
            if(pending.Guid.Length==0||got.PersistedGuid!=pending.Guid) throw new IOException("Eigene Gerätefreigabe nicht eindeutig bestätigt. Zustand bitte prüfen.");
            if(cancel)
            {
                // Uses a 35 s timeout. Success is judged by re-reading the state afterwards, not
                // by the command result; only the restart flag is taken from the result.
                var result=await NativeInventory.RunDetailed86(NativeInventory.Usbipd,new[]{"unbind","--busid",got.BusId},TimeSpan.FromSeconds(35),ct);
                // The unbind counts as done only when the guid is gone and the device is neither
                // forced nor busy.
                var removed=await state();if(removed.PersistedGuid.Length!=0||removed.Forced||removed.Busy)throw new IOException("Ende der eigenen Freigabe noch nicht bestätigt.");
                RemovePending86(id);Report(result.RestartRequired?"Freigabe beendet · Windows meldet einen nötigen Neustart":"Freigabe beendet");
            }
            else
            {
                // Confirming needs both the forced flag and a healthy forced driver for the
                // recorded instance.
                if(!got.Forced||!UsbDeviceReady86.HealthyForced(got.InstanceId))throw new IOException("Windows hat den USB-Treiber noch nicht erfolgreich gestartet. Bitte Gerätezustand beziehungsweise erforderlichen Neustart prüfen.");
                RemovePending86(id);Report("Exklusive Freigabe bestätigt");
            }
            // Either outcome is uploaded at once, and the next periodic upload is scheduled 10 s
            // later.
            local=await StorageInventory(ct);board=await client.Call<Board>("inventory",new InventoryUpload(local,new[]{"storage-files-v1"}),ct);inventoryDue=DateTimeOffset.UtcNow.AddSeconds(10);
        }
        finally{deviceWork.Release();}
    }
    /// <summary>
    /// Records a pending entry with an empty guid before `Bind`, so the device stays masked if
    /// binding is interrupted. The entry is then updated with the bind's guid and restart flag. On
    /// a warning or an unhealthy driver the entry stays and the method returns;
    /// `CompleteExclusive86` with `cancel` false confirms later.
    /// </summary>
    public async Task ShareExclusive86(ExclusiveShareRequest86 request,CancellationToken ct)
    {
        await deviceWork.WaitAsync(ct);
        try
        {
            if(client.Registration is null||client.RegistrationRemoved) throw new IOException("Diesen Rechner zuerst koppeln.");
            var fresh=await client.Call<PollResult>("poll",new{},ct);
            if(fresh.Board.SelfId!=client.Registration.HostId) throw new IOException("Eigener Rechner nicht eindeutig bestätigt.");
            var devices=await StorageInventory(ct);
            ExclusiveUsb86.Validate(request,fresh.Board,devices,fresh.Commands);
            var state=ExclusiveUsb86.Select(await NativeInventory.Run(NativeInventory.Usbipd,new[]{"state"},TimeSpan.FromSeconds(12),ct),request.DeviceId);
            // Any existing bind, forced state or busy device is refused rather than adopted.
            if(state.Busy||state.Forced||state.PersistedGuid.Length>0) throw new IOException("Vorhandene Freigabe nicht übernehmen.");
            SavePending86(new(request.DeviceId,state.InstanceId,state.BusId,"",false));
            var (prepared,result)=await ExclusiveUsb86.Bind(request.DeviceId,ct);
            SavePending86(new(request.DeviceId,prepared.InstanceId,prepared.BusId,prepared.PersistedGuid,result.RestartRequired));
            if(result.HasWarning||!UsbDeviceReady86.HealthyForced(prepared.InstanceId))
            {
                // Makes the loop's next pass upload the now-masked inventory.
                inventoryDue=default;
                Report(result.RestartRequired?"Freigabe wartet auf Windows-Neustart · noch nicht für andere Rechner verfügbar":"Freigabe wartet auf erfolgreichen Windows-Treiberstart");
                return;
            }
            // Removing the entry first means the upload below reports the device as shared.
            RemovePending86(request.DeviceId);
            local=await StorageInventory(ct);board=await client.Call<Board>("inventory",new InventoryUpload(local,new[]{"storage-files-v1"}),ct);
            inventoryDue=DateTimeOffset.UtcNow.AddSeconds(10);
            Report("Gerät exklusiv freigegeben · lokal bis zum Beenden der Freigabe nicht verfügbar");
        }
        finally{deviceWork.Release();}
    }
 PilotClient client;
 /// <summary>
 /// Cancels command execution and transfers; `DisposeAsync` cancels it only after leases have been
 /// detached.
 /// </summary>
 readonly CancellationTokenSource stop=new();
 /// <summary>
 /// Stops only the `Run` loop.
 /// </summary>
 readonly CancellationTokenSource loopStop=new();
 /// <summary>
 /// Maps a lease id to the token source of its active send, receive or file mount; `Cancel`
 /// removes, cancels and disposes it.
 /// </summary>
 readonly ConcurrentDictionary<string,CancellationTokenSource> transfers=new();
 /// <summary>
 /// Maps a command id to its `Execute` task, so a command repeated by later polls is not started
 /// twice while tracked.
 /// </summary>
 readonly ConcurrentDictionary<string,Task> commands=new();
 readonly SemaphoreSlim deviceWork=new(1);
 readonly object intentLock=new();
 Task? loop;
 /// <summary>
 /// A default value, `DateTimeOffset.MinValue`, means due immediately; code sets `inventoryDue` to
 /// default to force an upload on the next pass.
 /// </summary>
 DateTimeOffset inventoryDue,retryDue,renewalDue;
 bool initialized;
 Board? board;
 List<DeviceReport> local=[];
 string status="Verbindung wird vorbereitet …";
 string renewalStatus="Automatisch geschützt";
 /// <summary>
 /// Maps a lease id to its mounted file connection; guarded by `storageGate`.
 /// </summary>
 readonly Dictionary<string,StorageWebDav> storageMounts=new();
 readonly object storageGate=new();
public PilotAgent(PilotClient client){this.client=client;}
 public event Action<Board?,string>? Changed;
 List<DesiredConnection> Desired()
 { lock(intentLock) return client.Files.Exists("desired")?client.Files.Read<List<DesiredConnection>>("desired"):[]; }
 /// <summary>
 /// Drops any entry for the (source, device) pair and re-adds it only when enabled, so each pair
 /// has at most one intent.
 /// </summary>
 void SetDesired(string source,string device,bool enabled,string mode="usb")
 { lock(intentLock) { var values=Desired().Where(d=>d.SourceId!=source||d.DeviceId!=device).ToList(); if(enabled)values.Add(new(source,device,true,mode)); client.Files.Save("desired",values); } }
 /// <summary>
 /// Built from the current fields and the persisted intents and pending ids, then passed through
 /// `PairingRemoval.Visible`.
 /// </summary>
 public AgentSnapshot Snapshot(bool canControl=false)=>PairingRemoval.Visible(new(client.Registration,board,local,status,DateTimeOffset.UtcNow,client.Identity.Certificate.NotAfter.ToUniversalTime(),renewalStatus,canControl,Desired(),client.RegistrationRemoved,Pending86().Keys.ToList()));
 public async Task ResetPairing(CancellationToken ct)
 {
    // Under `deviceWork`, `PrepareReset` gets the files, the removal flag, the active transfer
    // ids, whether any command is still running and a way to list import ports. It returns ids
    // that are each cancelled. All due times and `initialized` are then reset, so the loop starts
    // over.
    await deviceWork.WaitAsync(ct); try
    {
        foreach(var id in await PairingRecovery.PrepareReset(client.Files,client.RegistrationRemoved,transfers.Keys,
            commands.Any(c=>!c.Value.IsCompleted),token=>NativeImport.Run(["port"],token),ct)) Cancel(id);
        client.Files.Remove("storage-shares"); client.ResetRemovedRegistration(); board=null; initialized=false; inventoryDue=renewalDue=retryDue=default;
        Report("Bereit zum Koppeln");
    }
    finally{deviceWork.Release();}
 }
 /// <summary>
 /// Appends the restart suffix while usbipd reports a pending restart, then raises `Changed` with
 /// the current board.
 /// </summary>
 void Report(string message){status=message+(NativeInventory.RestartWarningActive86?" · Windows meldet einen nötigen Neustart für einen Treiberwechsel":"");Changed?.Invoke(board,status);}
 /// <summary>
 /// Runs the loop on the thread pool; `DisposeAsync` waits on the stored task.
 /// </summary>
 public void Start()=>loop=Task.Run(Run);
 public async Task Connect(ConnectRequest request,CancellationToken ct)
 {
   // A "usb" request for a mass-storage device is turned into "files" mode before anything else.
   request=StorageMode(request,board);
   if(request.Mode=="files") StorageDrive.EnsureAvailable(true);
   // The intent is saved before the server call, so the loop keeps retrying it if the call fails.
   SetDesired(request.SourceId,request.DeviceId,true,request.Mode);
   var lease=await client.Call<Lease>("connect",request,ct);
   // If the server answers with a different mode, the intent stays saved but an error is raised.
   if(lease.Mode!=request.Mode) throw new IOException("Die Zentrale muss für gemeinsamen Dateizugriff aktualisiert werden.");
 }
 /// <summary>
 /// Clears the intent first so the loop does not reconnect, then disconnects every lease for the
 /// pair on the last known board; with no board, nothing is called.
 /// </summary>
 public async Task Disconnect(ConnectRequest request,CancellationToken ct)
 { SetDesired(request.SourceId,request.DeviceId,false,"usb"); foreach(var lease in board?.Connections.Where(l=>l.SourceId==request.SourceId&&l.DeviceId==request.DeviceId).ToArray()??[]) await client.Call<object>("disconnect",lease.Id,ct); }
 async Task Initialize(CancellationToken ct)
 {
    // Runs on each (re)initialization: it resets the server's view of this source, then polls for
    // the current leases.
    await client.Call<Board>("source-reset",new{},ct);var snapshot=await client.Call<PollResult>("poll",new{},ct);
    foreach(var path in Directory.GetFiles(client.Files.Root,"import-*.dpapi"))
    {
       // File names must be "import-" plus 32 lowercase hex digits, or initialization aborts and
       // is retried next pass. `id[7..]` strips the prefix to get the lease id.
       var id=Path.GetFileNameWithoutExtension(path); if(!Regex.IsMatch(id,@"\Aimport-[0-9a-f]{32}\z")) throw new IOException("USB-Wiederherstellungsdatei nicht eindeutig."); await NativeImport.Detach(client.Files,id[7..],ct);
    }
    // Each lease that targets this host is closed locally and reported to the server as
    // reconciled.
    foreach(var lease in snapshot.Board.Connections.Where(l=>l.TargetId==client.Registration!.HostId))
    {
      if(lease.Mode=="files") CloseStorage(lease.Id); else await NativeImport.Detach(client.Files,lease.Id,ct);
      await client.Call<Board>("reconcile",new ReconcileRequest(lease.Id,true),ct);
    }
    // Set only after every step succeeds, so any failure repeats the whole initialization on the
    // next pass.
    initialized=true;
 }
 /// <summary>
 /// Each pass handles the removed and unpaired states with 3 s waits, renews the identity when due
 /// and initializes if needed. It then uploads inventory every 10 s, polls, starts new commands,
 /// prunes finished ones and retries wanted connections every 10 s.
 /// </summary>
 async Task Run()
 {
    var failures=0;
    while(!loopStop.IsCancellationRequested) try
    {
      if(client.RegistrationRemoved){board=null;initialized=false;Report("Dieser Rechner wurde aus dem Konto entfernt");await Task.Delay(3000,loopStop.Token);continue;}
      if(client.Registration is null)
      { board=null;local=await StorageInventory(loopStop.Token);Report("Bereit zum Koppeln");await Task.Delay(3000,loopStop.Token);continue; }
      // A successful renewal is next checked in 12 h, a failed one in 5 min; a failure does not
      // end the pass.
      if(DateTimeOffset.UtcNow>=renewalDue&&client.Identity.RenewalDue)
      { try{renewalStatus="Geräteschutz wird automatisch erneuert …";await client.Renew(loopStop.Token);renewalStatus="Geräteschutz automatisch erneuert";renewalDue=DateTimeOffset.UtcNow.AddHours(12);}
        catch(Exception){renewalStatus="Erneuerung wartet auf die Verwaltung; nächster Versuch automatisch";renewalDue=DateTimeOffset.UtcNow.AddMinutes(5);} }
      if(!initialized) await Initialize(loopStop.Token);
      // Taken under `deviceWork` so the upload never interleaves with exclusive-share steps or
      // commands.
      if(DateTimeOffset.UtcNow>=inventoryDue) { await deviceWork.WaitAsync(loopStop.Token);try{local=await StorageInventory(loopStop.Token);await client.Call<Board>("inventory",new InventoryUpload(local,new[]{"storage-files-v1"}),loopStop.Token);inventoryDue=DateTimeOffset.UtcNow.AddSeconds(10);}finally{deviceWork.Release();} }
      var poll=await client.Call<PollResult>("poll",new{},loopStop.Token);board=poll.Board;Report("Sicher verbunden · Hintergrunddienst aktiv");
      // `Execute` is started without awaiting. Once its task finishes and is pruned, a command id
      // that a later poll still returns would run again.
      foreach(var command in poll.Commands) if(!commands.ContainsKey(command.Id)) commands.TryAdd(command.Id,Execute(command,poll.Board));
      foreach(var finished in commands.Where(c=>c.Value.IsCompleted).ToArray()) commands.TryRemove(finished.Key,out _);
      if(DateTimeOffset.UtcNow>=retryDue)
      {
         retryDue=DateTimeOffset.UtcNow.AddSeconds(10);
         // Intents are retried only when no lease exists for the pair.
         foreach(var intent in Desired().Where(d=>d.Enabled))
         if(!poll.Board.Connections.Any(l=>l.SourceId==intent.SourceId&&l.DeviceId==intent.DeviceId))
         {
            var host=poll.Board.Hosts.FirstOrDefault(h=>h.Id==intent.SourceId);
            // The source host must have been seen within 30 s and list the device as present,
            // shared and not busy.
            if(host is not null&&DateTimeOffset.UtcNow-host.LastSeen<=TimeSpan.FromSeconds(30)&&host.Devices.Any(d=>d.Id==intent.DeviceId&&d.Present&&d.Shared&&!d.Busy)) try
            {
               var request=StorageMode(new(intent.SourceId,intent.DeviceId,intent.Mode),poll.Board);
               // If the device has become mass storage, the saved intent is upgraded to "files".
               if(request.Mode!=intent.Mode) SetDesired(intent.SourceId,intent.DeviceId,true,request.Mode);
               if(request.Mode=="files") StorageDrive.EnsureAvailable(true);
               await client.Call<Lease>("connect",request,loopStop.Token);
            }
            catch(ApiError error){Report("Wiederverbinden wartet: "+error.Message);}
         }
      }
      failures=0;
    }
    catch(OperationCanceledException) when(loopStop.IsCancellationRequested){break;}
    catch(ApiError)when(client.RegistrationRemoved)
    {board=null;initialized=false;failures=0;Report("Dieser Rechner wurde aus dem Konto entfernt");}
    catch(Exception error){failures++;Report("Wiederverbinden läuft automatisch · "+error.Message);}
    finally{}
 }
 /// <summary>
 /// Only a "usb" request with a known board can change. Example: source H lists device D with
 /// category "Massenspeicher", so (H, D, "usb") becomes (H, D, "files"); an unknown host or device
 /// returns the request unchanged.
 /// </summary>
 internal static ConnectRequest StorageMode(ConnectRequest request,Board? board)
 {
    if(request.Mode=="usb"&&board is not null)
    {
       var host=board.Hosts.FirstOrDefault(h=>h.Id==request.SourceId);
       if(host?.Devices.Any(d=>d.Id==request.DeviceId&&d.Category=="Massenspeicher")==true)
          return request with{Mode="files"};
    }
    return request;
 }
 /// <summary>
 /// Runs under `deviceWork` with the `stop` token and always sends an ack with the outcome and any
 /// error message; a failed ack is ignored.
 /// </summary>
 async Task Execute(Command command,Board snapshot)
 {
    var ok=false;var message="";
    await deviceWork.WaitAsync(stop.Token);try
    {
        switch(command.Type)
        {
        case "share":
            // `StorageShare` handles file-shareable storage; when it returns false the device is
            // shared natively instead.
            if(!await StorageShare(command.DeviceId,command.Shared,stop.Token)) await NativeInventory.SetShared(command.DeviceId,command.Shared,stop.Token);
            inventoryDue=default;
            break;
        case "send":
            var lease=snapshot.Connections.Single(l=>l.Id==command.LeaseId);
            var device=snapshot.Hosts.Single(h=>h.Id==lease.SourceId).Devices.Single(d=>d.Id==lease.DeviceId);
            var peer=snapshot.Hosts.Single(h=>h.Id==lease.TargetId);
            // Ownership passes to `transfers`; if the lease is already there, the new source is
            // disposed and the command still succeeds.
            var cancel=CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            if(!transfers.TryAdd(lease.Id,cancel)){cancel.Dispose();break;}
            // Not awaited, so `deviceWork` is released while the transfer runs.
            _=Send(lease,device,peer,cancel);break;
        case "receive":await Receive(command,snapshot);break;
        case "detach":
            var detachLease=snapshot.Connections.FirstOrDefault(l=>l.Id==command.LeaseId);
            // Clears the intent only when asked to and the lease is on the snapshot.
            if(command.StopReconnect&&detachLease is not null) SetDesired(detachLease.SourceId,detachLease.DeviceId,false,"usb");
            if(detachLease?.Mode=="files") CloseStorage(command.LeaseId);
            else await NativeImport.Detach(client.Files,command.LeaseId,stop.Token);
            Cancel(command.LeaseId);
            inventoryDue=default;
            break;
        case "close":Cancel(command.LeaseId);break;
        default:throw new IOException("Unbekannter Geräteauftrag.");
        }
        ok=true;
    }
    catch(Exception error){message=error.Message;Report(message);}
    finally{deviceWork.Release();}
    try{await client.Call<object>("ack",new AckRequest(command.Id,ok,message),stop.Token);}catch{}
 }
 /// <summary>
 /// Closes any file mount for the id and ends its transfer; a second call for the same id finds
 /// nothing to remove.
 /// </summary>
 void Cancel(string id)
 { CloseStorage(id); if(transfers.TryRemove(id,out var cancel)){cancel.Cancel();cancel.Dispose();}
 }
 async Task Interrupted(Lease lease,Exception error)
 {
    Report("Verbindung unterbrochen · automatischer Wiederanlauf: "+error.Message);
    // Tells the server about the break; failure of that call is ignored.
    try{await client.Call<object>("interrupted",lease.Id,stop.Token);}catch{}
 }
 /// <summary>
 /// The 30 s opening limit covers only the data channel and the TLS handshake, which runs as the
 /// server side. Serving then uses the transfer's own token. Errors are reported as interruptions
 /// unless the agent is stopping, and `Cancel` always removes the transfer.
 /// </summary>
 async Task Send(Lease lease,DeviceReport device,RemoteHost peer,CancellationTokenSource cancel)
 {
   try {
   try
   {
      using var opening=CancellationTokenSource.CreateLinkedTokenSource(cancel.Token); opening.CancelAfter(TimeSpan.FromSeconds(30));
      using var raw=await client.Data(lease.Id,opening.Token);
      using var tls=await UsbTransport.Tls(raw,client.Identity,peer.Certificate,true,opening.Token,peer.PreviousCertificate,peer.PreviousUntil);
      if(lease.Mode=="files") await StorageSend(tls,device,cancel.Token);
      else if(device.Category=="Massenspeicher") throw new IOException("Die Zentrale muss für gemeinsamen Dateizugriff aktualisiert werden.");
      else await UsbTransport.Serve(tls,device,cancel.Token);
   }
   catch(Exception error){if(!stop.IsCancellationRequested)await Interrupted(lease,error);}
   } finally { Cancel(lease.Id); }
 }
 /// <summary>
 /// "files" leases are mounted as storage; otherwise the remote USB device is attached through the
 /// native import tool.
 /// </summary>
 async Task Receive(Command command,Board snapshot)
 {
    var lease=snapshot.Connections.Single(l=>l.Id==command.LeaseId);
    if(lease.Mode=="files"){await ReceiveStorage(lease,snapshot);return;}
    var source=snapshot.Hosts.Single(h=>h.Id==lease.SourceId);var device=source.Devices.Single(d=>d.Id==lease.DeviceId);
    var name="import-"+lease.Id;
    if(client.Files.Exists(name))
    { var previous=client.Files.Read<ImportRecord>(name); if(previous.Phase=="Connected"&&NativeImport.ParsePorts(await NativeImport.Run(["port"],stop.Token)).Any(p=>p.Number==previous.Port&&p.Matches(previous))&&transfers.ContainsKey(lease.Id)) return; throw new IOException("Früherer Import wird zuerst kontrolliert abgeglichen."); }
    NativeImport.ParsePorts(await NativeImport.Run(["port"],stop.Token));
    // Listens on an OS-chosen loopback port with a backlog of 1; the native tool connects there.
    var listener=new TcpListener(IPAddress.Loopback,0);listener.Start(1);var helperPort=((IPEndPoint)listener.LocalEndpoint).Port;
    // Saved in phase "Pending" with port 0 before attaching, so an interrupted attach leaves a
    // record that `Initialize` detaches.
    var record=new ImportRecord(lease.Id,device.BusId,device.VendorProduct,helperPort,0,"Pending");client.Files.Save(name,record);
    var cancel=CancellationTokenSource.CreateLinkedTokenSource(stop.Token);if(!transfers.TryAdd(lease.Id,cancel)){listener.Stop();cancel.Dispose();throw new IOException("Verbindungsaufbau läuft bereits.");}
    // Accepts the tool's connection and bridges it to the TLS data channel.
    var targetTask=TargetSocket(listener,lease,source,cancel);
    try
    {
        var output=await NativeImport.Run(["--tcp-port",helperPort.ToString(),"attach","--remote","127.0.0.1","--bus-id",device.BusId,"--once","--terse"],stop.Token);
        // The terse output must be one to three digits in 1 to 255. Example: "7" gives port 7,
        // while "0" or "300" is rejected.
        if(!Regex.IsMatch(output.Trim(),@"\A[0-9]{1,3}\z")||!int.TryParse(output.Trim(),out var imported)||imported<1||imported>255) throw new IOException("Importport nicht eindeutig bestätigt.");
        record=record with{Port=imported};client.Files.Save(name,record);
        if(!NativeImport.ParsePorts(await NativeImport.Run(["port"],stop.Token)).Any(p=>p.Number==imported&&p.Matches(record))) throw new IOException("USB-Import stimmt nicht mit dem gewählten Gerät überein.");
        // The port is saved, checked against the listing and only then marked "Connected".
        client.Files.Save(name,record with{Phase="Connected"});inventoryDue=default;
    }
    catch(NativeToolFailed86) when(record.Port==0)
    {
      SetDesired(lease.SourceId,lease.DeviceId,false,"usb");
      cancel.Cancel();
      listener.Stop();
      try
      {
         await targetTask.WaitAsync(TimeSpan.FromSeconds(5));
         if(await ImportFailureProof89.MarkAbsent(record,targetTask,
            ()=>NativeImport.Run(["port"],stop.Token),
            persisted=>client.Files.Save(name,persisted))) Cancel(lease.Id);
      }
      catch{}
      throw;
    }
 }
 async Task TargetSocket(TcpListener listener,Lease lease,RemoteHost peer,CancellationTokenSource cancel)
 {
   try {
   try
   {
      // The listener stops after the first accepted connection. The accept, data channel and
      // handshake share a 30 s limit, and the handshake runs as the client side.
      using var opening=CancellationTokenSource.CreateLinkedTokenSource(cancel.Token); opening.CancelAfter(TimeSpan.FromSeconds(30)); using var socket=await listener.AcceptTcpClientAsync(opening.Token);listener.Stop();socket.NoDelay=true;
      using var raw=await client.Data(lease.Id,opening.Token);
      using var tls=await UsbTransport.Tls(raw,client.Identity,peer.Certificate,false,opening.Token,peer.PreviousCertificate,peer.PreviousUntil);
      using var usb=socket.GetStream();await Frames.Bridge(usb,tls,cancel.Token);
   }
   catch(Exception error){if(!stop.IsCancellationRequested)await Interrupted(lease,error);}
   } finally { listener.Stop(); }
 }
 /// <summary>
 /// First stops the loop, waiting up to 5 s. Within a 20 s budget it then detaches and reconciles
 /// each lease targeting this host, ignoring failures per lease. Next it cancels commands and
 /// transfers, waits up to 5 s for commands, and finally disposes both token sources.
 /// </summary>
 public async ValueTask DisposeAsync()
 {
   loopStop.Cancel();
   if(loop is not null) try{await loop.WaitAsync(TimeSpan.FromSeconds(5));}catch{}
   using var lifecycle=new CancellationTokenSource(TimeSpan.FromSeconds(20));
   try
   {
      foreach(var lease in board?.Connections.Where(l=>l.TargetId==client.Registration?.HostId).ToArray()??[])
        try
        {
         if(lease.Mode=="files") CloseStorage(lease.Id);
         else await NativeImport.Detach(client.Files,lease.Id,lifecycle.Token);
         await client.Call<Board>("reconcile",new ReconcileRequest(lease.Id,true),lifecycle.Token);
        }
        catch{}
   stop.Cancel();
   foreach(var value in transfers.Values) value.Cancel();
   try{await Task.WhenAll(commands.Values).WaitAsync(TimeSpan.FromSeconds(5));}catch{}
   }
   finally{stop.Dispose();loopStop.Dispose();}
 }
 /// <summary>
 /// Holds the device ids whose file sharing is enabled.
 /// </summary>
 HashSet<string> StorageShares()=>client.Files.Exists("storage-shares")?
    client.Files.Read<HashSet<string>>("storage-shares"):new();
 /// <summary>
 /// Builds the inventory the server sees. A device counts as storage if it is known as mass
 /// storage, has file sharing enabled or has a matching disk. Storage devices are reported as
 /// present and shareable only with at least one volume, and as shared only when in the share set.
 /// Pending ids are masked last. A disk-read failure counts as no disks.
 /// </summary>
 async Task<List<DeviceReport>> StorageInventory(CancellationToken ct)
 {
    var devices=await NativeInventory.ReadForInventory86(ct);List<StorageDevice> disks;
    try{disks=await StorageWindows.Read(ct);}catch{disks=[];}
    var allowed=StorageShares();
    var known=WindowsUsbInventory.Read().Where(d=>d.Category=="Massenspeicher")
       .Select(d=>d.Id).ToHashSet();
    return MaskPending86(devices.Select(d=>!known.Contains(d.Id)&&!allowed.Contains(d.Id)&&
       !disks.Any(s=>s.DeviceId==d.Id)?d:d with{
          Category="Massenspeicher",Present=d.Present&&disks.Any(s=>s.DeviceId==d.Id&&s.Volumes.Count>0),Shared=allowed.Contains(d.Id),CanShare=!d.Busy&&disks.Any(s=>s.DeviceId==d.Id&&s.Volumes.Count>0)}).ToList(),Pending86().Keys);
 }
 /// <summary>
 /// Returns true when the id was handled as a file share and false when the caller should share it
 /// natively. Disabling an id in the set needs no disk read.
 /// </summary>
 async Task<bool> StorageShare(string id,bool enabled,CancellationToken ct)
 {
    if(!enabled){var old=StorageShares();if(old.Remove(id)){client.Files.Save("storage-shares",old);return true;}}
    var disks=await StorageWindows.Read(ct);
    // Known storage with no usable volume cannot fall back to native sharing, so it fails here.
    if(!disks.Any(d=>d.DeviceId==id&&d.Volumes.Count>0)&&(StorageShares().Contains(id)||
       WindowsUsbInventory.Read().Any(d=>d.Id==id&&d.Category=="Massenspeicher")))
       throw new IOException("Der Speicher ist gesperrt, schreibgeschützt oder hat kein unterstütztes Dateisystem.");
    if(!disks.Any(d=>d.DeviceId==id&&d.Volumes.Count>0)) return false;
    var device=(await NativeInventory.Read(ct)).Single(d=>d.Id==id);
    if(device.Busy)throw new IOException("Den bisherigen USB-Import zuerst kontrolliert trennen.");
    // A native share is turned off so the device is never exposed both ways.
    if(device.Shared) await NativeInventory.SetShared(id,false,ct);
    var values=StorageShares();if(enabled)values.Add(id);else values.Remove(id);client.Files.Save("storage-shares",values);return true;
 }
 /// <summary>
 /// Rechecks at transfer time that the share is still enabled, that exactly one disk with volumes
 /// exists and that the device is not natively busy. Volumes are exposed as "Datentraeger-1"
 /// through "Datentraeger-n" in disk order.
 /// </summary>
 async Task StorageSend(Stream tls,DeviceReport device,CancellationToken ct)
 {
    if(!StorageShares().Contains(device.Id)) throw new IOException("Dateifreigabe wurde beendet.");
    var disks=await StorageWindows.Read(ct);
    var disk=disks.SingleOrDefault(d=>d.DeviceId==device.Id&&d.Volumes.Count>0)??throw new IOException("USB-Speicher nicht verfügbar.");
    if((await NativeInventory.Read(ct)).Any(d=>d.Id==device.Id&&d.Busy)) throw new IOException("Speicher ist als USB-Gerät anderweitig belegt.");
    using var files=new StorageFiles(disk.Volumes.Select((v,i)=>v with{Id="Datentraeger-"+(i+1)}),null,true);
    await StorageRpc.Serve(tls,files,ct);
 }
 async Task ReceiveStorage(Lease lease,Board snapshot)
 {
    StorageDrive.EnsureAvailable(true);
    // A lease that is already mounted is left as it is.
    lock(storageGate) if(storageMounts.ContainsKey(lease.Id)) return;
    var source=snapshot.Hosts.Single(h=>h.Id==lease.SourceId);
    var cancel=CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
    if(!transfers.TryAdd(lease.Id,cancel)){cancel.Dispose();throw new IOException("Verbindungsaufbau läuft bereits.");}
    try
    {
       using var opening=CancellationTokenSource.CreateLinkedTokenSource(cancel.Token);opening.CancelAfter(TimeSpan.FromSeconds(30));
       var raw=await client.Data(lease.Id,opening.Token);
       // The raw stream is disposed here only if the handshake fails; afterwards `tls` and then
       // `rpc` take it over.
       SslStream tls;try{tls=await UsbTransport.Tls(raw,client.Identity,source.Certificate,false,opening.Token,source.PreviousCertificate,source.PreviousUntil);}
       catch{raw.Dispose();throw;}
       var rpc=new StorageRpc(tls);
       StorageWebDav mount;try
       {
          var hello=await rpc.Call(new("hello","","",0,0,"",""),opening.Token);
          if(hello.Status!=200) throw new IOException("Dateizugriff nicht bestätigt.");
          // A reply of "folder-changes-v1" switches on the mount's flag for that feature.
          mount=new(lease.Id,rpc,cancel.Token,hello.Data=="folder-changes-v1","USB-Speicher · "+source.Name);
       }
       catch{rpc.Dispose();throw;}
       lock(storageGate) storageMounts.Add(lease.Id,mount);
       _=ObserveStorage(lease,mount,cancel.Token);
    }
    catch { Cancel(lease.Id);throw; }
 }
 /// <summary>
 /// When the mount ends for any reason other than cancellation, the lease is reported as
 /// interrupted; either way, its mount and transfer are removed.
 /// </summary>
 async Task ObserveStorage(Lease lease,StorageWebDav mount,CancellationToken ct)
 {
    try { await mount.Completion; if(!ct.IsCancellationRequested) await Interrupted(lease,new IOException("Dateiverbindung beendet.")); }
    catch(Exception error) { if(!ct.IsCancellationRequested) await Interrupted(lease,error); }
    finally { Cancel(lease.Id); }
 }
 void CloseStorage(string id)
 { lock(storageGate) if(storageMounts.Remove(id,out var mount)) mount.Dispose(); }
 /// <summary>
 /// The lease must be on the last board as a "files" lease targeting this host in state
 /// "Verbunden", and it must have a mount; only then is its cache endpoint returned.
 /// </summary>
 public StorageEndpoint StorageEndpoint(string lease)
 {
    if(board?.Connections.Any(l=>l.Id==lease&&l.TargetId==client.Registration?.HostId&&
       l.Mode=="files"&&l.State=="Verbunden")!=true) throw new IOException("Dateiverbindung noch nicht bereit.");
    lock(storageGate)
       if(!storageMounts.TryGetValue(lease,out var mount)) throw new IOException("Dateiverbindung noch nicht bereit.");
       else return mount.CacheEndpoint;
 }
}
