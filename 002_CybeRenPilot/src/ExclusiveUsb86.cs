/*
 * Decides whether a local USB device may be handed over exclusively to paired machines, and then
 * performs that hand-over through the usbipd tool. Validate checks a share request against the
 * locally reported devices, the board's view of this host, its connections and any pending
 * commands. Bind reads the tool's state JSON through Select, force-binds the chosen bus id, and
 * reads the state again to confirm the result. Select identifies a device only by a hash of its
 * upper-cased instance id, so ids travel between the request and the native state as hashes. The
 * dialog collects the explicit exclusive opt-in, and the test routine runs the guards and Select
 * against in-memory fixtures.
 */
using System.Text.RegularExpressions;
namespace CybeRen.Pilot;
public sealed record ExclusiveShareRequest86(string DeviceId,bool ConfirmLocalUnavailable);
/// <summary>
/// Id rehashes the upper-cased InstanceId the same way Select does, so a selected state's Id equals
/// the id it was chosen by.
/// </summary>
internal sealed record ExclusiveUsbState86(string InstanceId,string BusId,string PersistedGuid,bool Forced,bool Busy){internal string Id=>Wire.Hash(InstanceId.ToUpperInvariant());}
internal static class ExclusiveUsb86
{
 internal static ExclusiveUsbState86 Select(string text,string id)
 {
  // The id must be exactly 64 upper-case hex digits, so a lower-case id is rejected before any
  // parsing.
  if(!Regex.IsMatch(id,"\\A[0-9A-F]{64}\\z"))throw new IOException("Gerätekennung nicht eindeutig.");
  using var probe=System.Text.Json.JsonDocument.Parse(text);
  // The match compares hashes of upper-cased instance ids, so ids that differ only in case count
  // as the same device; a missing InstanceId hashes the empty string.
  var matches=probe.RootElement.GetProperty("Devices").EnumerateArray().Where(d=>Wire.Hash(Text(d,"InstanceId").ToUpperInvariant())==id).ToArray();
  // Both zero matches and several matches fail.
  if(matches.Length!=1)throw new IOException("Gewähltes Gerät ist nicht mehr eindeutig vorhanden.");
  var d=matches[0];
  // IsForced must be a real JSON boolean; an absent value, null or the string "true" throws, while
  // the other fields fall back to "".
  if(!d.TryGetProperty("IsForced",out var forced)||(forced.ValueKind!=System.Text.Json.JsonValueKind.True&&forced.ValueKind!=System.Text.Json.JsonValueKind.False))throw new IOException("USB-Treiberzustand ist nicht eindeutig.");
  // Busy is true when ClientIPAddress is a non-empty string; null or absent gives "", which means
  // not busy.
  var state=new ExclusiveUsbState86(Text(d,"InstanceId"),Text(d,"BusId"),Text(d,"PersistedGuid"),forced.GetBoolean(),Text(d,"ClientIPAddress").Length>0);
  // For example, BusId "4-1" passes, while "" or "4-1.2" fails.
  if(!state.InstanceId.StartsWith("USB\\VID_",StringComparison.OrdinalIgnoreCase)||!Regex.IsMatch(state.BusId,"\\A[0-9]+-[0-9]+\\z"))throw new IOException("Gewähltes USB-Gerät ist nicht mehr angeschlossen.");
  return state;
 }
 /// <summary>
 /// Throws IOException with a user-facing message at the first failed rule and returns normally
 /// only when every rule holds.
 /// </summary>
 internal static void Validate(ExclusiveShareRequest86 request,Board board,IEnumerable<DeviceReport> local,IEnumerable<Command> pending)
 {
  if(!request.ConfirmLocalUnavailable)throw new IOException("Exklusive Verwendung bitte ausdrücklich auswählen.");
  var selected=local.Where(d=>d.Id==request.DeviceId).ToArray();
  if(selected.Length!=1||!selected[0].Present||!selected[0].CanShare||selected[0].Busy||selected[0].Shared)throw new IOException("Nur ein eigenes freies, noch nicht freigegebenes Gerät kann exklusiv bereitgestellt werden.");
  if(selected[0].Category=="Massenspeicher")throw new IOException("USB-Speicher bitte über den gemeinsamen Dateizugriff freigeben.");
  var own=board.Hosts.Where(h=>h.Id==board.SelfId).ToArray();
  // If this host is missing from the board or listed twice, current stays empty and the next check
  // fails.
  var current=own.Length==1?own[0].Devices.Where(d=>d.Id==request.DeviceId).ToArray():[];
  // The local report and the board's copy must both show the device as present, free and unshared.
  if(current.Length!=1||current[0].Shared||current[0].Busy||!current[0].Present)throw new IOException("Die Verwaltung muss zuerst bestätigen, dass die bisherige Gerätefreigabe beendet ist. Bitte kurz warten.");
  if(board.Connections.Any(l=>l.SourceId==board.SelfId&&l.DeviceId==request.DeviceId)||pending.Any(c=>c.DeviceId==request.DeviceId))throw new IOException("Ein Auftrag oder eine Verbindung für dieses Gerät ist noch aktiv. Bitte zuerst kontrolliert beenden.");
 }
 internal static async Task<(ExclusiveUsbState86 State,NativeToolOutput86 Output)> Bind(string id,CancellationToken ct)
 {
  if(!ServicePaths.Admin||!File.Exists(NativeInventory.Usbipd))throw new IOException("Die Programmeinrichtung mit USB-Treiber muss zuerst abgeschlossen sein.");
  // Each Read reruns "state" with a 12-second timeout and selects the device again by the same
  // hashed id.
  async Task<ExclusiveUsbState86> Read()=>Select(await NativeInventory.Run(NativeInventory.Usbipd,["state"],TimeSpan.FromSeconds(12),ct),id);
  var selected=await Read();
  // A device that is already bound, forced or in use is refused rather than taken over.
  if(selected.Busy||selected.PersistedGuid.Length>0||selected.Forced)throw new IOException("Vorhandene Gerätefreigabe wird nicht übernommen. Bitte zuerst regulär beenden.");
  // Record equality compares all five positional values, so any change between the two reads
  // aborts before binding.
  if(await Read()!=selected)throw new IOException("Gerät wurde während der Vorbereitung geändert. Bitte erneut auswählen.");
  // The tool output is passed back as-is; success is decided by the re-read that follows.
  var result=await NativeInventory.RunDetailed86(NativeInventory.Usbipd,["bind","--force","--busid",selected.BusId],TimeSpan.FromSeconds(35),ct);
  var after=await Read();
  // Success requires the same instance and bus, a forced, idle device and a persisted value that
  // parses as a GUID.
  if(after.InstanceId!=selected.InstanceId||after.BusId!=selected.BusId||after.Busy||!after.Forced||!Guid.TryParse(after.PersistedGuid,out _))throw new IOException("Exklusive Freigabe nicht eindeutig bestätigt. Gerätezustand bitte prüfen.");
  return (after,result);
 }
 /// <summary>
 /// Returns "" when the property is missing or is not a JSON string.
 /// </summary>
 internal static string Text(System.Text.Json.JsonElement x,string n)=>x.TryGetProperty(n,out var v)&&v.ValueKind==System.Text.Json.JsonValueKind.String?v.GetString()??"":"";
}
internal sealed class ExclusiveShareForm86:Form
{
 private readonly CheckBox exclusive;
 internal bool Exclusive=>exclusive.Checked;
 internal ExclusiveShareForm86(string deviceName)
 {
  Text="Gerät freigeben";ClientSize=new Size(540,280);Font=Style.Font(10f,false);StartPosition=FormStartPosition.CenterParent;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;
  Controls.Add(new Label{Left=24,Top=20,Width=490,Height=50,Text=deviceName+" für deine gekoppelten Rechner bereitstellen?"});
  // Starts unchecked, so exclusive use requires a deliberate click.
  exclusive=new(){Left=24,Top=85,Width=490,Height=45,Text="Gerät ausschließlich auf anderen Rechnern verwenden",Checked=false};
  Controls.Add(exclusive);
  Controls.Add(new Label{Left=24,Top=135,Width=490,Height=65,Text="Bei exklusiver Freigabe ist das Gerät hier nicht mehr nutzbar, bis du die Freigabe beendest. Während der Einrichtung bitte angeschlossen lassen."});
  var ok=new Button{Left=290,Top=220,Width=105,Height=36,Text="Freigeben",DialogResult=DialogResult.OK};
  var cancel=new Button{Left=405,Top=220,Width=105,Height=36,Text="Abbrechen",DialogResult=DialogResult.Cancel};
  // AcceptButton and CancelButton map Enter and Escape to the two dialog results.
  Controls.Add(ok);Controls.Add(cancel);AcceptButton=ok;CancelButton=cancel;
 }
}
internal static class ExclusiveUsbTests86
{
 /// <summary>
 /// Returns 0 when every case passes; a failing case throws instead.
 /// </summary>
 internal static int Run()
 {
  var id=Wire.Hash("USB\\VID_1234&PID_5678\\FIXTURE");
  var device=new DeviceReport(id,"Fixture","1234:5678","USB","4-1",true,false,false,true,id);
  var board=new Board("own",3,[new RemoteHost("own","Fixture","",DateTimeOffset.UtcNow,[device],"",default,null)],[]);
  var request=new ExclusiveShareRequest86(id,true);
  // Check counts a case only when it holds; Reject counts one only when the action throws
  // IOException.
  var cases=0;void Check(bool ok){if(!ok)throw new IOException("Exclusive sharing guard failed");cases++;}
  void Reject(Action action){try{action();}catch(IOException){cases++;return;}throw new IOException("Unsafe exclusive sharing accepted");}
  ExclusiveUsb86.Validate(request,board,[device],[]);cases++;
  Reject(()=>ExclusiveUsb86.Validate(request with{ConfirmLocalUnavailable=false},board,[device],[]));
  Reject(()=>ExclusiveUsb86.Validate(request,board,[],[]));
  // A duplicated local report counts as ambiguous and is rejected.
  Reject(()=>ExclusiveUsb86.Validate(request,board,[device,device],[]));
  Reject(()=>ExclusiveUsb86.Validate(request,board with{Connections=[new Lease("lease","own","target",id,"Ungeklärt",DateTimeOffset.UtcNow,"usb")]},[device],[]));
  foreach(var invalid in new[]{device with{Present=false},device with{Shared=true},device with{Busy=true},device with{CanShare=false},device with{Category="Massenspeicher"}})Reject(()=>ExclusiveUsb86.Validate(request,board,[invalid],[]));
  Reject(()=>ExclusiveUsb86.Validate(request,board,[device],[new Command("cmd","share","",id,false,false)]));
  Reject(()=>ExclusiveUsb86.Validate(request,board with{Hosts=[]},[device],[]));
  Reject(()=>ExclusiveUsb86.Validate(request,board with{Hosts=[board.Hosts[0] with{Devices=[device with{Shared=true}]}]},[device],[]));
  var shared=device with{Shared=true};var unrelated=shared with{Id=Wire.Hash("other"),InstanceHash=Wire.Hash("other")};
  var masked=PilotAgent.MaskPending86([shared,unrelated],[id]);
  // Asserts that the matching device is reported unshared and unshareable, that the unrelated one
  // is unchanged, and that the input record still has Shared set.
  Check(!masked[0].Shared&&!masked[0].CanShare&&masked[1]==unrelated&&shared.Shared);
  Check(UsbDeviceReady86.HealthyStatus(0,8,0));Check(!UsbDeviceReady86.HealthyStatus(0,8,37));Check(!UsbDeviceReady86.HealthyStatus(0,0,0));Check(!UsbDeviceReady86.HealthyStatus(13,8,0));
  var leased=board with{Connections=[new Lease("keep","other-source","other-target","other-device","Verbunden",DateTimeOffset.UtcNow,"usb")]};
  ExclusiveUsb86.Validate(request,leased,[device],[]);cases++;
  string Fixture(params object[] devices)=>Wire.Serialize(new{Devices=devices});
  object Device(string instance="USB\\VID_1234&PID_5678\\FIXTURE",string bus="4-1")=>new{InstanceId=instance,BusId=bus,PersistedGuid=default(string),ClientIPAddress=default(string),IsForced=false};
  // Two devices are listed, but only the first hashes to id, so selection succeeds with bus "4-1".
  var selected=ExclusiveUsb86.Select(Fixture(Device(),Device("USB\\VID_ABCD&PID_EF01\\OTHER","5-1")),id);
  Check(selected.Id==id&&selected.BusId=="4-1"&&!selected.Busy&&!selected.Forced);
  // These cases cover duplicate matches, an empty list and a device missing IsForced.
  Reject(()=>ExclusiveUsb86.Select(Fixture(Device(),Device()),id));Reject(()=>ExclusiveUsb86.Select(Fixture(),id));Reject(()=>ExclusiveUsb86.Select(Fixture(new{InstanceId="USB\\VID_1234&PID_5678\\FIXTURE",BusId="4-1"}),id));
  // These cases cover an id that is not 64 hex digits and an empty bus id.
  Reject(()=>ExclusiveUsb86.Select(Fixture(Device()),"other"));Reject(()=>ExclusiveUsb86.Select(Fixture(Device("USB\\VID_1234&PID_5678\\FIXTURE","")),id));
  Console.WriteLine($"PASS {cases} exclusive sharing selection, explicit opt-in, storage/active-work protection and native identity fixtures; no hardware actions.");return 0;
 }
}
