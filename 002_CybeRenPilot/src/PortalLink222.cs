using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Windows.Forms;
namespace CybeRen.Pilot;
/// <summary>
/// Result of inspecting the pipe server: its process id, whether it was accepted, and whether only
/// a pending binding, not the installed path, accepted it.
/// </summary>
public sealed record PortalBinding239(uint ProcessId,bool Accepted,bool UsingPendingBinding);
public static class PortalLink222
{
 /// <summary>
 /// The pipe name contains the user's SID and session id, so a client only reaches a server of the
 /// same account in the same session. Tests adds a GUID suffix so its pipe never meets a running
 /// app. "adminw/" is as long as "remote/", so offsets derived from Prefix (18 characters) hold for
 /// both link kinds.
 /// </summary>
 const string Prefix="torrarix://remote/";static string? testPipeSuffix;static string PipeName=>"TorraRix.Portal222."+WindowsIdentity.GetCurrent().User!.Value+"."+Process.GetCurrentProcess().SessionId+(testPipeSuffix??"");
 [DllImport("kernel32.dll",SetLastError=true)]static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe,out uint process);
 [DllImport("user32.dll",SetLastError=true)]static extern bool AllowSetForegroundWindow(uint process);
 public static PortalTarget222 Parse(string value){
  // The anchored pattern admits only lowercase hex ids with nothing before or after, so query
  // strings, fragments, trailing slashes, newlines, percent-encoding and uppercase fail with an
  // IOException.
  if(value is null||!Regex.IsMatch(value,@"\Atorrarix://(?:remote|adminw)/[0-9a-f]{32}/[0-9a-f]{32}\z",RegexOptions.CultureInvariant))throw new IOException("Ungültiger Portal-Rechnerlink.");
  // For an 83-character link the tenant is characters 18..49, the slash sits at 50, and the host
  // runs from 51 (Prefix.Length+33) to the end.
  return new(value[Prefix.Length..(Prefix.Length+32)],value[(Prefix.Length+33)..],value.StartsWith("torrarix://adminw/",StringComparison.Ordinal));
 }
 /// <summary>
 /// Round-tripping through Parse makes Format throw rather than emit a link the listener would
 /// reject.
 /// </summary>
 public static string Format(PortalTarget222 target){var value=(target.AdminWindows?"torrarix://adminw/":Prefix)+target.TenantId+"/"+target.HostId;Parse(value);return value;}
 /// <summary>
 /// Registers only when this process is the installed application file (full paths,
 /// case-insensitive), so a copy run from elsewhere never becomes the handler.
 /// </summary>
 public static void RegisterInstalled(){
  var expected=Path.GetFullPath(ProductSetup.ApplicationFile);
  var actual=Path.GetFullPath(Environment.ProcessPath!);
  if(!string.Equals(expected,actual,StringComparison.OrdinalIgnoreCase))return;
  using var root=Registry.CurrentUser.CreateSubKey(@"Software\Classes\torrarix")!;
  root.SetValue("","URL:USB Connect Fernzugriff");root.SetValue("URL Protocol","");
  using var command=root.CreateSubKey(@"shell\open\command")!;
  command.SetValue("","\""+actual+"\" --portal-open \"%1\"");
 }
 public static void Send(PortalTarget222 target){
  // In test mode no pending binding is prepared and the server check is skipped, because the test
  // server is this same process.
  var pending=testPipeSuffix is null?PendingPortal239.Prepare():PendingBindings239.Empty;
  using var pipe=new NamedPipeClientStream(".",PipeName,PipeDirection.InOut,PipeOptions.Asynchronous);
  // One four-second budget covers connecting, writing and waiting for the reply; expiry surfaces
  // as OperationCanceledException.
  using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(4));
  pipe.ConnectAsync(timeout.Token).GetAwaiter().GetResult();
  // Foreground permission goes only to a verified server, so that process can bring its window to
  // the front.
  if(testPipeSuffix is null){var binding=InspectServer239(pipe,pending);if(!binding.Accepted)throw new IOException("Die geöffnete App gehört nicht zur aktuellen Installation oder zum bestätigten vorbereiteten Update.");AllowSetForegroundWindow(binding.ProcessId);}
  var bytes=System.Text.Encoding.ASCII.GetBytes(Format(target));
  pipe.WriteAsync(bytes,timeout.Token).AsTask().GetAwaiter().GetResult();pipe.Flush();var reply=new byte[1];
  // A read of 0 bytes (the server closed the pipe after rejecting the link) or a byte other than 1
  // means the target was not taken.
  if(pipe.ReadAsync(reply,timeout.Token).AsTask().GetAwaiter().GetResult()!=1||reply[0]!=1)throw new IOException("Die App hat den Zielrechner nicht übernommen.");
 }
 internal static PortalBinding239 InspectServer239(NamedPipeClientStream pipe,PendingBindings239 pending){
  // The id comes from the pipe handle, so the check applies to whichever process actually owns the
  // pipe.
  if(!GetNamedPipeServerProcessId(pipe.SafePipeHandle,out var process)||process==0)throw new IOException("Die geöffnete App ist nicht eindeutig bestätigt.");
  // The checked cast throws OverflowException for an id above int.MaxValue.
  using var owner=Process.GetProcessById(checked((int)process));var path=owner.MainModule?.FileName??throw new IOException("App-Pfad fehlt.");
  var installed=IsInstalledServer(path,ProductSetup.ApplicationFile);
  // Process id, image path and UTC start ticks must all match, so a later process reusing the id
  // fails on its start time.
  var allowed=pending.Allows(process,path,owner.StartTime.ToUniversalTime().Ticks);
  return new(process,installed||allowed,!installed&&allowed);
 }
 /// <summary>
 /// Connects and inspects the server like Send but sends nothing, only reporting whether it would
 /// be accepted.
 /// </summary>
 internal static async Task<PortalBinding239> Probe239(){
  var pending=PendingPortal239.Prepare();using var pipe=new NamedPipeClientStream(".",PipeName,PipeDirection.InOut,PipeOptions.Asynchronous);
  using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(4));await pipe.ConnectAsync(timeout.Token);return InspectServer239(pipe,pending);
 }
 public static Task Listen(ModernForm form,CancellationToken stop)=>Listen(form,form.OpenPortalTarget,stop);
 internal static async Task Listen(Control form,Action<PortalTarget222> open,CancellationToken stop){
  while(!stop.IsCancellationRequested){try{using var pipe=new NamedPipeServerStream(PipeName,PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous|PipeOptions.CurrentUserOnly,0,0,PipeSecurity.CurrentUser);await pipe.WaitForConnectionAsync(stop);
   // The three-second timeout is linked to stop, so a client that sends too little fails this read
   // without blocking later clients.
   using var timeout=CancellationTokenSource.CreateLinkedTokenSource(stop);timeout.CancelAfter(TimeSpan.FromSeconds(3));var bytes=new byte[Prefix.Length+65];await pipe.ReadExactlyAsync(bytes,timeout.Token);
   var target=Parse(System.Text.Encoding.ASCII.GetString(bytes));
   // BeginInvoke only queues open on the UI thread, so the acknowledgement goes out before the
   // target is opened; a disposed form ends the loop because nothing could receive targets.
   if(form.IsDisposed)break;form.BeginInvoke(()=>open(target));await pipe.WriteAsync(new byte[]{1},timeout.Token);
  }catch(OperationCanceledException) when(stop.IsCancellationRequested){break;}catch(Exception e) when(e is IOException or OperationCanceledException or InvalidOperationException){await Task.Delay(150,stop).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);}}
 }
 /// <summary>
 /// Both paths are normalized first, so "C:\A\..\B\x.exe" equals "c:\b\X.EXE".
 /// </summary>
 internal static bool IsInstalledServer(string actual,string expected)=>string.Equals(Path.GetFullPath(actual),Path.GetFullPath(expected),StringComparison.OrdinalIgnoreCase);
 public static int Tests(){
  // ok counts passed checks and throws on the first failure; the suffix switches Send into test
  // mode.
  var count=0;void ok(bool value){if(!value)throw new IOException("Portal link test failed");count++;}var id=Guid.NewGuid();testPipeSuffix=".test."+id.ToString("N");
  var good=new PortalTarget222(new('a',32),new('b',32),false);ok(Parse(Format(good))==good);var admin=good with{AdminWindows=true};ok(Parse(Format(admin))==admin);ok(Format(admin).Length==Format(good).Length);ok(!Parse(Format(good)).AdminWindows);
  // RequireLocal must accept an admin target matching the registration and local host id; the
  // loops below require it to refuse a foreign tenant, host or local id.
  var registration=new Registration(new('b',32),new('a',32),"https://relay-sample.example/usb-product-control-test");RemoteAdminSetup347.RequireLocal(admin,registration,new('b',32));ok(true);
  foreach(var foreign in new[]{registration with{TenantId=new('d',32)},registration with{HostId=new('e',32)}}){var blocked=false;try{RemoteAdminSetup347.RequireLocal(admin,foreign,foreign.HostId);}catch(IOException){blocked=true;}ok(blocked);}
  var wrongTarget=false;try{RemoteAdminSetup347.RequireLocal(admin,registration,new('f',32));}catch(IOException){wrongTarget=true;}ok(wrongTarget);
  foreach(var invalid in new[]{"?setup=true","/","#x","\n"}){var blocked=false;try{Parse(Format(admin)+invalid);}catch(IOException){blocked=true;}ok(blocked);}
  // Parse must refuse each string: empty, extra suffixes, encoded separators, uppercase hex,
  // another scheme, argument injection, path traversal and a user-info part.
  foreach(var invalid in new[]{"",Format(good)+"/",Format(good)+"?allow=true",Format(good)+"#x",Format(good).Replace("remote/","remote%2f"),Format(good).Replace(new string('a',32),new string('A',32)),"https://remote/"+new string('a',32)+"/"+new string('b',32),Format(good)+"\" --service",Format(good)+"\n",Format(good).Replace(new string('b',32),@"../"),"torrarix://user@remote/"+new string('a',32)+"/"+new string('b',32)}){var blocked=false;try{Parse(invalid);}catch(IOException){blocked=true;}ok(blocked);}
  var received=DateTimeOffset.UtcNow;var fresh=new Registration(new('c',32),new('a',32),"https://relay-sample.example/usb-product-control-test");var selfId=new string('c',32);const int limit=3;
  // The board lists only host b, so the workspace for good (tenant a, host b) must know its
  // target, while a changed tenant or unlisted host must not.
  var context=new RemoteHelpProductContext(fresh,new Board(selfId,limit,new List<RemoteHost>{new(new('b',32),"Target","",received,new(),"",default,null)},new()),new("synthetic","team-r",received.AddHours(1),null,null));
  using var first=new RemoteHelpWorkspaceForm(false,token=>Task.FromResult(context),good,false);first.RefreshForTest().GetAwaiter().GetResult();
  ok(first.WorkspaceState.Target==new string('b',32)&&first.WorkspaceState.Known);
  using var changed=new RemoteHelpWorkspaceForm(false,token=>Task.FromResult(context),good with{TenantId=new('d',32)},false);changed.RefreshForTest().GetAwaiter().GetResult();
  ok(!changed.WorkspaceState.Known&&changed.WorkspaceState.Version==0);
  using var other=new RemoteHelpWorkspaceForm(false,token=>Task.FromResult(context),good with{HostId=new('e',32)},false);other.RefreshForTest().GetAwaiter().GetResult();
  ok(other.WorkspaceState.Target is null&&!other.WorkspaceState.Known);
  const string installed=@"C:\Program Files\TorraRixPair65\v0.4.65\TorraRix.exe";ok(IsInstalledServer(installed,installed));ok(IsInstalledServer(installed.ToUpperInvariant(),installed));ok(!IsInstalledServer(installed.Replace("v0.4.65","v0.4.64"),installed));ok(!IsInstalledServer(installed.Replace("TorraRixPair65","TorraRixPair65-other"),installed));
  // Listen needs a message loop for BeginInvoke, so the round trip runs inside Application.Run:
  // Send runs on the thread pool because it blocks, the 50 ms delay lets the queued callback run,
  // and any fault is rethrown after the loop ends.
  using var runner=new Form{ShowInTaskbar=false,WindowState=FormWindowState.Minimized};Exception? fault=null;var delivered=false;runner.Shown+=async(_,_)=>{using var stop=new CancellationTokenSource();var listener=Listen(runner,t=>delivered=t==good,stop.Token);try{await Task.Run(()=>Send(good));await Task.Delay(50);ok(delivered);}catch(Exception e){fault=e;}finally{stop.Cancel();try{await listener;}catch(Exception e){fault??=e;}runner.Close();}};Application.Run(runner);if(fault is not null)throw fault;
  Console.WriteLine($"PASS {count} portal parsing, fresh account/target checks, installed-app focus binding and real per-user IPC; no session requested.");return 0;
 }
}
/// <summary>
/// Manual acceptance window: installs or removes a separate test service through an elevated
/// helper, polls its state, and opens a full remote-help session against the local service with a
/// harmless test field whose results are recorded.
/// </summary>
public sealed class ProductAcceptance43Form:Form{
 readonly Label status=new(){AutoSize=true,MaximumSize=new(640,0)};
 readonly Button install=new(){Text="Getrennten Testdienst einrichten",AutoSize=true},open=new(){Text="Produktdienst-Fenster öffnen",AutoSize=true},remove=new(){Text="Eigenen Testdienst entfernen",AutoSize=true};
 readonly CancellationTokenSource stop=new();readonly System.Windows.Forms.Timer timer=new(){Interval=1000};
 public ProductAcceptance43Form(){
  // The GUI intentionally stays in the original user context. Only the service helper elevates.
  if(ServicePaths.Admin||System.Security.Principal.WindowsIdentity.GetCurrent().User!.Value!=ServiceAcceptance43.Selection.OwnerSid)throw new IOException("Normales ursprüngliches Benutzerkonto erforderlich.");
  Text="USB Connect · Produktdienst-Abnahme43 · "+ServiceAcceptance43.Selection.Role;ClientSize=new(730,350);Font=Style.Font(10);
  var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,Padding=new(25),WrapContents=false};Controls.Add(panel);
  panel.Controls.Add(new Label{Text="Produktdienst getrennt prüfen",AutoSize=true,Font=Style.Font(20,true)});panel.Controls.Add(new Label{Text="Eigener Testdienst43, eigene Kopplung und eigener Testkanal.\nDie vorhandenen USB-Dienste bleiben unverändert.",AutoSize=true,Margin=new(0,15,0,15)});
  panel.Controls.AddRange([install,open,remove,status]);
  install.Click+=(_,_)=>ServiceAcceptance43.Elevate("--install43");remove.Click+=(_,_)=>ServiceAcceptance43.Elevate("--cleanup43");open.Click+=async(_,_)=>await OpenSession();
  timer.Tick+=(_,_)=>RefreshStatus();timer.Start();Shown+=(_,_)=>RefreshStatus();FormClosed+=(_,_)=>{timer.Stop();stop.Cancel();};
 }
 /// <summary>
 /// Install is offered only while the service is absent and removal only while it exists; opening
 /// also needs the service-ready report.
 /// </summary>
 void RefreshStatus(){var registered=ServiceController.GetServices().Any(x=>x.ServiceName=="TorraRixProductTest43");install.Enabled=!registered;remove.Enabled=registered;open.Enabled=registered&&File.Exists(Path.Combine(ServiceAcceptance43.Root,"reports43","service-ready.json"));status.Text=open.Enabled?"Echter Produktdienst bereit. Für diesen Test Fenster öffnen.":registered?"Testdienst richtet eigene Kopplung ein …":"Nur den eigenen Testdienst einrichten; Windows fragt nach Bestätigung.";}
 async Task OpenSession(){
  // Disabled during the attempt; finally re-enables it on every exit, including the early return.
  open.Enabled=false;
  try{
   var context=await LocalServiceClient.Call<RemoteHelpProductContext>("remote-context",new{},false,stop.Token);
   // A peer is any other host seen within 30 seconds; SingleOrDefault throws if two qualify, which
   // the catch below reports.
   var peer=context.Board.Hosts.SingleOrDefault(x=>x.Id!=context.Registration.HostId&&DateTimeOffset.UtcNow-x.LastSeen<TimeSpan.FromSeconds(30));
   if(peer is null){status.Text="Andere Testgegenstelle noch nicht bereit. Auf beiden Rechnern Testdienst einrichten, dann erneut öffnen.";return;}
   var directory=Path.Combine(ServiceAcceptance43.Root,"gui43",Guid.NewGuid().ToString("N"));Directory.CreateDirectory(directory);
   // A factory, so the session form can create controls as needed, all bound to the same context,
   // peer and directory.
   RemoteHelpProductControl control()=>new(context,peer.Id,directory);
   var host=ServiceAcceptance43.Selection.Role=="host";int clicks=0;bool marker=false;string lastStatus="";object? lastView=null;bool ended=false;
   object before=ServiceAcceptance43.UsbSnapshot();
   using var target=new Form{Text="USB Connect · Harmloses Produkt-Testfeld43",ClientSize=new(600,260),
    StartPosition=FormStartPosition.Manual,Location=new(Math.Max(20,Screen.PrimaryScreen!.WorkingArea.Right-650),Math.Max(250,Screen.PrimaryScreen.WorkingArea.Bottom-350))};
   var label=new Label{Text="Nur dieses Testfeld bedienen. Textmarker: Test43",AutoSize=true,Location=new(30,25)};
   var text=new TextBox{Location=new(30,65),Width=480};var button=new Button{Text="Testklick zählen",Location=new(30,120),Size=new(240,45)};
   target.Controls.AddRange([label,text,button]);
   using Form form=host?new RemoteHelpWindowsHostForm(directory,false,control):new RemoteHelpWindowsViewerForm(directory,false,control);
   form.Text="USB Connect · Vollständiger Produktdienst43 · "+(host?"AVD-Ziel":"Notebook-Bedienseite");
   // Each call overwrites the gui-result record, so the last call holds the outcome; UsbAfter is
   // taken only once ended is set.
   void record()=>ServiceAcceptance43.Record("gui-result",new{Machine=Environment.MachineName,Session=Process.GetCurrentProcess().SessionId,Role=ServiceAcceptance43.Selection.Role,InstalledProductServiceUsed=true,Backend="PilotRemoteHelpServiceBackend",MarkerMatched=marker,TestButtonClicks=clicks,Ended=ended,HostStatus=lastStatus,Viewer=lastView,UsbBefore=before,UsbAfter=ended?ServiceAcceptance43.UsbSnapshot():null,RecordedAtUtc=DateTimeOffset.UtcNow});
   text.TextChanged+=(_,_)=>{marker=text.Text=="Test43";record();};button.Click+=(_,_)=>{clicks++;label.Text="Testklicks: "+clicks+" · Test43: "+(marker?"bestätigt":"offen");record();};
   // Polls the session window every 500 ms for host status or viewer snapshot, depending on the
   // role.
   using var snapshot=new System.Windows.Forms.Timer{Interval=500};snapshot.Tick+=(_,_)=>{if(form is RemoteHelpWindowsHostForm hostForm)lastStatus=hostForm.TestStatus;if(form is RemoteHelpWindowsViewerForm viewerForm)lastView=viewerForm.TestSnapshot;record();};snapshot.Start();
   if(host)target.Show();
   record();
    // Blocks until the session window closes; polling stops before the test field is closed.
    form.ShowDialog(this);snapshot.Stop();
   target.Close();
   Task? background=form is RemoteHelpWindowsHostForm localHost?localHost.BackgroundSession:((RemoteHelpWindowsViewerForm)form).BackgroundSession;
   // Waits up to 12 seconds for the background session; expected network-recovery exceptions are
   // ignored, any other goes to the catch below and the run is not marked ended.
   if(background!=null){try{await background.WaitAsync(TimeSpan.FromSeconds(12));}catch(Exception ex)when(RemoteHelpNetworkRecovery.IsExpected(ex)){}}
   ended=true;record();
  }catch(Exception e){status.Text="Test noch nicht bereit: "+e.GetType().Name+" · "+e.Message;ServiceAcceptance43.Record("gui-error",new{Type=e.GetType().Name,e.Message});}finally{open.Enabled=true;}
 }
}
