/*
 * A WinForms launcher that walks through a three-step remote-help test: starting a coordinator
 * window, importing a password-protected invitation, and opening the matching host or viewer
 * window. Import leaves a local-test-profile.json file in the package root, and Open reads it
 * back, so Import must succeed before Open. The coordinator window starts an authority process,
 * waits for it to signal readiness, exports invitations and watches the process until it exits. A
 * small password dialog gates the import and rejects passwords shorter than 16 characters. Errors
 * raised inside each step are caught by the shared button wrapper.
 */
using System.Diagnostics;
using System.Net;
namespace CybeRen.Pilot;
public sealed class RemoteHelpTestLauncher:Form
{
 /// <summary>
 /// The coordinator field holds at most one open coordinator window; the FormClosed handler set in
 /// step 1 resets it to null.
 /// </summary>
 readonly string root=AppContext.BaseDirectory; readonly Label status=new(){AutoSize=true,MaximumSize=new(650,0)}; Form?coordinator;
 public RemoteHelpTestLauncher()
 {
  Text="USB Connect · Fernzugriff-Testpaket 0.4.29"; ClientSize=new(740,470);MinimumSize=new(680,440);Font=Style.Font(10); BackColor=Style.Canvas;
  var layout=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new(26)};Controls.Add(layout);
  layout.Controls.Add(new Label{Text="Fernzugriff gemeinsam testen.",AutoSize=true,Font=Style.Font(22,true)});
  layout.Controls.Add(new Label{Text="Getrennter Internet-Test: Notebook TEST-NB-01 bedient die Muster-AVD.\nDie laufende USB-Installation bleibt unverändert. Keine echten Bestellungen oder Zahlungen.\nEine Testzentrale koordiniert beide Rechner; jede Fernsteuerung braucht Zustimmung.",AutoSize=true,MaximumSize=new(660,0),Margin=new(0,16,0,18)});
Button(layout,"1 · Testzentrale vorbereiten",()=>
{
 // A second click on step 1 brings the existing coordinator to the front instead of starting
 // another authority.
 if(coordinator is not null && !coordinator.IsDisposed){coordinator.Activate();return;}
 RemoteHelpPortableActivation.ImportIfPresent(root);coordinator=new RemoteHelpTestCoordinatorForm(root);coordinator.FormClosed+=delegate{coordinator=null;};coordinator.Show(this);
});
  Button(layout,"2 · Eigene Testeinladung importieren",Import);Button(layout,"3 · Mein Testfenster öffnen",Open); status.Text="Auf dem Zielrechner die Host-Einladung, auf dem steuernden Rechner die Viewer-Einladung importieren."; layout.Controls.Add(status);
 }
 void Import()
 {
  using var dialog=new OpenFileDialog{Filter="Verschlüsselte Fernzugriff-Testeinladung|*.remote-test",Title="Eigene Host- oder Viewer-Einladung wählen"}; if(dialog.ShowDialog(this)!=DialogResult.OK)return;
  // The password is requested before the size check, so a file over 100,000 bytes is rejected only
  // after the password is entered; that IOException text is shown to the user as-is.
  using var password=new RemoteHelpTestPassword(); if(password.ShowDialog(this)!=DialogResult.OK)return; var info=new FileInfo(dialog.FileName);if(info.Length>100_000)throw new IOException("Einladung zu groß.");
  var invitation=RemoteHelpTestInvitations.Open(File.ReadAllText(dialog.FileName),password.Value);var source=RemoteHelpTestInvitations.Import(invitation,root);
  // Only the imported profile path and its role are saved, and Open later relies on that; the
  // invitation itself is not stored here.
  File.WriteAllText(Path.Combine(root,"local-test-profile.json"),Wire.Serialize(new RemoteHelpLocalTestSelection(source,invitation.Device.Role)));
  // ExpiresAt is converted to local time and shown as hours and minutes only, so a 14:05 UTC
  // expiry on a UTC+2 machine reads 16:05.
  status.Text="Einladung importiert: "+(invitation.Device.Role=="host"?"Bildschirm freigeben":"Fernsteuern")+". Gültig bis "+invitation.Device.ExpiresAt!.Value.LocalDateTime.ToString("HH:mm")+" Uhr. Jetzt Testfenster öffnen.";
 }
 void Open()
 {
  string file=Path.Combine(root,"local-test-profile.json"); if(!File.Exists(file))throw new IOException("Bitte zuerst deine eigene Einladung importieren."); var profile=Wire.Parse<RemoteHelpLocalTestSelection>(File.ReadAllText(file));
  // The profile path must lie strictly inside root\profiles; the trailing separator stops a
  // sibling such as root\profiles-old from passing the prefix test. The comparison ignores case,
  // and any role other than host or viewer is rejected.
  var source=Path.GetFullPath(profile.Root);if(!source.StartsWith(Path.Combine(root,"profiles")+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||(profile.Role is not("host"or"viewer")))throw new IOException("Eigenes Testprofil fehlt.");
  using Form form=profile.Role=="host"?new RemoteHelpWindowsHostForm(source,false):new RemoteHelpWindowsViewerForm(source,false); form.ShowDialog(this);
 }
 void Button(Panel layout,string label,Action action)
 {
  var button=new Button{Text=label,Width=640,Height=42,Margin=new Padding(0,0,0,12)}; layout.Controls.Add(button);
  // Only IOException messages reach the user verbatim; every other exception is replaced by a
  // generic hint, so steps report user-facing problems as IOException.
  button.Click+=delegate{try{action();}catch(Exception ex){MessageBox.Show(this,ex is IOException?ex.Message:"Der Testschritt konnte nicht abgeschlossen werden. Bitte Anleitung und Erreichbarkeit prüfen.",
   "Fernzugriff-Test",MessageBoxButtons.OK,MessageBoxIcon.Information);}};
 }
}
public sealed class RemoteHelpTestPassword:Form
{
 /// <summary>
 /// Value is read by the launcher after ShowDialog returns OK; the dialog's `using` disposes it
 /// afterwards.
 /// </summary>
 readonly TextBox password=new(){UseSystemPasswordChar=true,Width=460}; public string Value=>password.Text;
 public RemoteHelpTestPassword()
 {
  Text="Testkennwort";ClientSize=new(520,170);FormBorderStyle=FormBorderStyle.FixedDialog;StartPosition=FormStartPosition.CenterParent;
  var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,Padding=new(20)}; Controls.Add(panel);
  panel.Controls.Add(new Label{Text="Kennwort der Testzentrale eingeben (mindestens 16 Zeichen).",AutoSize=true}); panel.Controls.Add(password);
  var ok=new Button{Text="Einladung öffnen",AutoSize=true}; panel.Controls.Add(ok);
  // With fewer than 16 characters the click does nothing and the dialog stays open; closing it any
  // other way gives a result other than OK, and Import stops.
  ok.Click+=delegate{if(password.Text.Length>=16){DialogResult=DialogResult.OK;Close();}};AcceptButton=ok;
 }
}
public sealed class RemoteHelpTestCoordinatorForm:Form
{
 readonly string packageRoot;readonly ComboBox address=new(){DropDownStyle=ComboBoxStyle.DropDownList,Width=450};
 /// <summary>
 /// The port range excludes ports below 1024.
 /// </summary>
 readonly NumericUpDown port=new(){Minimum=1024,Maximum=65535,Value=47945,Width=120};
 readonly TextBox password=new(){UseSystemPasswordChar=true,Width=450};readonly Label status=new(){AutoSize=true,MaximumSize=new(650,0)};
 /// <summary>
 /// busy blocks re-entry while the start handler awaits. central and directory describe the running
 /// authority, and the health timer and closing handler read both.
 /// </summary>
 readonly System.Windows.Forms.Timer health=new(){Interval=1000};Process?central;string?directory;bool busy;
 public RemoteHelpTestCoordinatorForm(string packageRoot)
 {
  this.packageRoot=packageRoot;Text="Eigene Fernzugriff-Testzentrale";ClientSize=new(720,480);MinimumSize=new(680,440);Font=Style.Font(10);
  var layout=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new(24)};Controls.Add(layout);
  layout.Controls.Add(new Label{Text="Testzentrale für höchstens 50 Minuten.",AutoSize=true,Font=Style.Font(18,true)});
  layout.Controls.Add(new Label{Text="Für Notebook und AVD den vorbereiteten Internet-Testkanal wählen.\nDie Testzentrale läuft hier auf TEST-NB-01, getrennt von der USB-App.\nDieses Fenster während des Tests geöffnet lassen.",AutoSize=true,Margin=new(0,14,0,16)});
  // Only IPv4 addresses that AllowedAddress accepts are listed, then loopback is appended. When
  // the relay bootstrap file exists, the relay entry goes first, so SelectedIndex 0 is always
  // valid and prefers the relay.
  foreach(var value in Dns.GetHostAddresses(Dns.GetHostName()).Where(p=>p.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork&&RemoteHelpTestNetwork.AllowedAddress(p.ToString())).Select(p=>p.ToString()).Distinct())
   address.Items.Add(value); address.Items.Add("127.0.0.1"); if(File.Exists(Path.Combine(packageRoot,"relay-bootstrap.dpapi")))address.Items.Insert(0,"Internet-Testkanal"); address.SelectedIndex=0;
  layout.Controls.Add(new Label{Text="Adresse der Testzentrale",AutoSize=true});layout.Controls.Add(address);
  layout.Controls.Add(new Label{Text="Eigener Testport",AutoSize=true});layout.Controls.Add(port);
  layout.Controls.Add(new Label{Text="Gemeinsames Testkennwort (mindestens 16 Zeichen, getrennt von den Einladungen weitergeben)",AutoSize=true});layout.Controls.Add(password);
  var start=new Button{Text="Testzentrale starten und Einladungen erstellen",AutoSize=true,Height=40,Margin=new(0,14,0,10)};
  layout.Controls.Add(start); layout.Controls.Add(status);
  start.Click+=async delegate
  {
   // Returns early while a start is in progress or an authority is already running, so only one
   // session exists per window.
   if(busy||central is not null)return; if(password.Text.Length<16){status.Text="Bitte ein Testkennwort mit mindestens 16 Zeichen eingeben.";return;}
   busy=true;start.Enabled=false;
   try
   {
    string pass=password.Text;
    // Each attempt gets a fresh directory named with a 32-digit hex GUID, so files from earlier
    // sessions are never reused.
    directory=Path.Combine(packageRoot,$"private-test-session-{Guid.NewGuid():N}");
    RemoteHelpInternetBootstrap? internet=null;
    if(address.Text=="Internet-Testkanal"){internet=new PrivateFiles(packageRoot).Read<RemoteHelpInternetBootstrap>("relay-bootstrap");if(!RemoteHelpTestNetwork.AllowedRelay(internet.RelayEndpoint))throw new IOException("Eigener Internet-Testkanal fehlt.");}
    RemoteHelpTestPackage.Prepare(directory,internet is null?address.Text:"127.0.0.1",(int)port.Value,internet);
    central=RemoteHelpTestPackage.StartAuthority(directory);
    // Polls at most 100 times with a 100 ms delay, about ten seconds in all. It stops early with
    // an error if the process has already exited, for example when the port is taken.
    for(int i=0;i<100&&!File.Exists(Path.Combine(directory,"control-ready.json"));i++)
    {
     if(central.HasExited)throw new IOException("Testzentrale konnte nicht starten. Ist der Port bereits belegt?");await Task.Delay(100);
    }
    if(!File.Exists(Path.Combine(directory,"control-ready.json")))throw new IOException("Testzentrale antwortet noch nicht.");
    // pass was copied before the awaits, so clearing the box after export does not affect the
    // exported invitations.
    RemoteHelpTestPackage.Export(directory,pass);password.Clear();
    status.Text="Testzentrale aktiv. Die zwei kennwortgeschützten Einladungen liegen in:\n"+Path.Combine(directory,"Einladungen")+"\n\nHost nur an den Zielrechner, Viewer nur an den steuernden Rechner geben.\nDateien und Kennwort getrennt übertragen. Beim Schließen endet der Test.";
   }
   catch(Exception ex)
   {
    // On failure a started authority is stopped and released, and the button is re-enabled. On
    // success the button stays disabled until the health timer sees the process exit.
    if(central is not null&&directory is not null){RemoteHelpTestPackage.StopAuthority(directory,central);central.Dispose();central=null;}start.Enabled=true;status.Text=ex is IOException?ex.Message:"Testzentrale konnte nicht vorbereitet werden.";
   }
   finally{busy=false;}
  };
  health.Tick+=delegate
  {
   if(busy||central is null||directory is null||!central.HasExited)return;string message="Testzentrale wurde beendet. Neue Einladungen sind für einen weiteren Test nötig.";
   // When the result file reports more bytes read than its limit, the limit message replaces the
   // default. A missing file, an I/O error or malformed JSON leaves the default message.
   try{string result=Path.Combine(directory,"control-result.json");if(File.Exists(result)) using(var text=System.Text.Json.JsonDocument.Parse(File.ReadAllText(result)))if(text.RootElement.GetProperty("InternetReadBytes").GetInt64()>text.RootElement.GetProperty("InternetReadByteLimit").GetInt64())message="Das begrenzte Testdatenvolumen (64 MiB) ist erreicht. Der Test wurde beendet.";}catch(IOException){}catch(System.Text.Json.JsonException){}
   status.Text=message;central.Dispose();central=null;start.Enabled=true;
  };health.Start();
  FormClosed+=delegate{health.Dispose();};
  FormClosing+=delegate(object? _,FormClosingEventArgs e)
  {
   // Closing is refused during a start; otherwise a running authority is stopped, so closing the
   // window ends the test.
   if(busy){e.Cancel=true;return;}if(central is not null&&directory is not null){RemoteHelpTestPackage.StopAuthority(directory,central);central.Dispose();central=null;}
  };
 }
}
/// <summary>
/// Persisted as local-test-profile.json: Root is the imported profile directory and Role is "host"
/// or "viewer".
/// </summary>
public sealed record RemoteHelpLocalTestSelection(string Root,string Role);
