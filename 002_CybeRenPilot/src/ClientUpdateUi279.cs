/*
 * Keeps the running client updated in the background behind a small settings window. A 5-second
 * timer drives the flow: Check finds and downloads a newer release into offer and package. Launch
 * re-verifies that package and starts it, either silently with the envelope path or as an
 * interactive setup. TrySwitch then waits for the receipt the elevated runner writes and asks the
 * owner form to switch to the installed build. busy and launching keep these steps from
 * overlapping, and settings279.json stores the automatic flag and the last version launched
 * automatically.
 */
using System.Buffers;
using System.Diagnostics;
using System.IO.Pipes;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using WinFormsTimer = System.Windows.Forms.Timer;
namespace CybeRen.Pilot;
public sealed class ClientUpdateUi279:IDisposable{
 readonly ModernForm owner;readonly CancellationTokenSource stop=new();readonly System.Windows.Forms.Timer timer=new(){Interval=5000};
 /// <summary>
 /// launching stays true from a successful Process.Start until a negative receipt or a different
 /// release version clears it, blocking further Launch calls.
 /// </summary>
 ClientUpdateOffer279? offer;string? package;bool busy;bool launching;ClientUpdateSettings279 settings=new(true,"");
 /// <summary>
 /// next sets the first automatic check to 15 s after construction; Check pushes it 6 h ahead, and
 /// toggling the checkbox pulls it to 2 s.
 /// </summary>
 Form? view;Label? message;Button? install;CheckBox? automatic;DateTimeOffset next=DateTimeOffset.UtcNow.AddSeconds(15);string status="Automatische Updates sind eingeschaltet.";
 string SettingsPath=>Path.Combine(ClientUpdate279.Cache,"settings279.json");
 /// <summary>
 /// The tick handler is async void, so later ticks fire while Check awaits; the busy flag makes
 /// them skip Check, TrySwitch and Launch until it finishes. Settings load only from a regular file
 /// under 8192 bytes; otherwise the defaults are automatic on and no attempted version.
 /// </summary>
 public ClientUpdateUi279(ModernForm owner){this.owner=owner;try{if(File.Exists(SettingsPath)&&(File.GetAttributes(SettingsPath)&FileAttributes.ReparsePoint)==0&&new FileInfo(SettingsPath).Length<8192)settings=JsonSerializer.Deserialize<ClientUpdateSettings279>(File.ReadAllText(SettingsPath))??new ClientUpdateSettings279(true,"");}catch{/* Replaced or corrupted setting may never alter the running client. */}if(!settings.Automatic)status="Automatische Updates sind ausgeschaltet. Du kannst jederzeit selbst prüfen.";timer.Tick+=async(_,_)=>{if(!busy&&settings.Automatic&&DateTimeOffset.UtcNow>=next)await Check();if(!busy){TrySwitch();if(settings.Automatic)Launch(false);}};timer.Start();}
 /// <summary>
 /// Refuses to write through a reparse point, and swallows errors, so the in-memory settings stay
 /// in force for this session.
 /// </summary>
 void Save(){try{ClientUpdate279.SafeDirectory(ClientUpdate279.Cache);if(File.Exists(SettingsPath)&&(File.GetAttributes(SettingsPath)&FileAttributes.ReparsePoint)!=0)return;File.WriteAllText(SettingsPath,JsonSerializer.Serialize(settings));}catch{/* Updates continue with the existing policy. */}}
 /// <summary>
 /// The install button appears only once both an offer and its downloaded package exist, and stays
 /// disabled while busy or launching.
 /// </summary>
 void Status(string text){status=text;if(message is{IsDisposed:false})message.Text=text;if(install is{IsDisposed:false}){install.Visible=offer!=null&&package!=null;install.Enabled=!busy&&!launching;}}
 /// <summary>
 /// An open window is reused. Toggling the checkbox saves at once, and it schedules a check 2 s
 /// later, which runs only if automatic is on.
 /// </summary>
 public void Show(){if(view is{IsDisposed:false}){view.Show();view.Activate();return;}view=new Form{Text="USB Connect · Updates",ClientSize=new Size(590,310),MinimumSize=new Size(460,300),StartPosition=FormStartPosition.CenterParent,Font=Style.Font(10),BackColor=Style.Canvas};var layout=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(24),FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true};view.Controls.Add(layout);layout.Controls.Add(new Label{Text="USB Connect aktuell halten",Font=Style.Font(19,true),AutoSize=true});layout.Controls.Add(new Label{Text="Installierte Oberfläche: "+ProductSetup.Version,AutoSize=true});automatic=new CheckBox{Text="Updates automatisch prüfen und herunterladen",AutoSize=true,Checked=settings.Automatic};layout.Controls.Add(automatic);automatic.CheckedChanged+=(_,_)=>{settings=settings with{Automatic=automatic.Checked};Save();next=DateTimeOffset.UtcNow.AddSeconds(2);Status(settings.Automatic?"Automatische Updates sind eingeschaltet.":"Automatische Updates sind ausgeschaltet. Du kannst jederzeit selbst prüfen.");};message=new Label{Text=status,AutoSize=true,MaximumSize=new Size(520,0),Margin=new Padding(0,12,0,12)};layout.Controls.Add(message);var buttons=new FlowLayoutPanel{AutoSize=true};var check=new Button{Text="Jetzt prüfen",AutoSize=true};buttons.Controls.Add(check);check.Click+=async(_,_)=>{if(busy)return;check.Enabled=false;try{await Check(true);}finally{if(!check.IsDisposed)check.Enabled=true;}};install=new Button{Text="Update installieren",AutoSize=true,Visible=offer!=null&&package!=null};buttons.Controls.Add(install);install.Click+=(_,_)=>{Launch(true);};layout.Controls.Add(buttons);layout.Controls.Add(new Label{Text="Windows fragt bei der Installation nach deiner Bestätigung. USB-Verbindungen laufen weiter. Die Oberfläche wechselt nach dem Ende laufender Fernzugriffe; der Dienst beim nächsten geplanten Windows-Neustart.",AutoSize=true,MaximumSize=new Size(520,0),ForeColor=Style.Muted});view.Show(owner);Status(status);}
 /// <summary>
 /// busy is set before the first await, so a second call from the timer or the button returns
 /// early. next moves 6 h ahead even when the check fails, so automatic retries wait that long. The
 /// early returns inside try skip the trailing Launch, while a caught failure still reaches it.
 /// Launch then acts only if an earlier offer and package are still set.
 /// </summary>
 async Task Check(bool manual=false){if(busy||stop.IsCancellationRequested)return;busy=true;next=DateTimeOffset.UtcNow.AddHours(6);Status("Suche nach einer neuen Version …");try{using var deadline=CancellationTokenSource.CreateLinkedTokenSource(stop.Token);deadline.CancelAfter(TimeSpan.FromMinutes(9));var found=await ClientUpdate279.Check(deadline.Token);if(stop.IsCancellationRequested)return;if(!ClientUpdate279.Newer(found,ProductSetup.Version)){offer=null;package=null;Status("Du verwendest die aktuelle Version "+ProductSetup.Version+".");return;}if(offer?.Release.Version!=found.Release.Version)launching=false;offer=found;Status("Version "+found.Release.Version+" wird im Hintergrund heruntergeladen …");package=await ClientUpdate279.Download(found,deadline.Token);if(stop.IsCancellationRequested)return;Status("Version "+found.Release.Version+" ist geprüft und bereit.");}catch(Exception e)when(e is IOException or HttpRequestException or OperationCanceledException or UnauthorizedAccessException or CryptographicException or JsonException){Status(stop.IsCancellationRequested?"Updateprüfung beendet.":"Updates können gerade nicht geprüft werden. Deine bisherige Version läuft weiter.");}finally{busy=false;}if(!manual&&settings.Automatic)Launch(false);}
 // Product lifecycle switches Form instances, not the top-level message loop. Wait until a paired viewer has actually closed.
 public static bool CanSwitch(params IEnumerable<Form> forms)=>!forms.Any(f=>!f.IsDisposed&&(f.Modal||f is RemoteHelpWindowsHostForm or RemoteHelpWindowsViewerForm or ProductSetupForm or AvdWindow283));
 /// <summary>
 /// Automatic launches stop when AttemptedVersion equals the offer, so each version starts
 /// unattended at most once; a manual click bypasses this. The package is reopened with
 /// FileShare.Read and checked for length and SHA-256 (ToHexString yields uppercase hex, compared
 /// ordinally) while the stream stays open across Process.Start. Only a matching license hash
 /// allows the silent --automatic-update279 path, whose envelope argument is what
 /// AutomaticUpdateRunner279.Run validates. A changed license needs a manual click and starts
 /// --setup.
 /// </summary>
 void Launch(bool manual=false){if(launching||offer==null||package==null||busy||stop.IsCancellationRequested)return;if(!manual&&settings.AttemptedVersion==offer.Release.Version)return;if(owner.UpdateBusy279||!CanSwitch(System.Windows.Forms.Application.OpenForms.Cast<Form>())){Status("Update bereit. Die Installation wartet auf das Ende des Fernzugriffs.");return;}try{ClientUpdate279.Verify(offer.Envelope,DateTimeOffset.UtcNow);using var reopened=new FileStream(package,FileMode.Open,FileAccess.Read,FileShare.Read);if(reopened.Length!=offer.Release.Bytes||Convert.ToHexString(SHA256.HashData(reopened))!=offer.Release.SHA256)throw new IOException("Updatepaket verändert.");bool silent=offer.Release.LicenseSHA256==ClientUpdate279.LicenseHash();if(!silent&&!manual){Status("Neue Lizenzhinweise erforderlich. Bitte ‚Update installieren‘ wählen und die Hinweise im Setup prüfen.");return;}var psi=new ProcessStartInfo(package){UseShellExecute=true};if(silent){psi.ArgumentList.Add("--automatic-update279");psi.ArgumentList.Add(ClientUpdate279.EnvelopePath(offer,ClientUpdate279.Cache));}else{psi.ArgumentList.Add("--setup");}if(Process.Start(psi)==null)throw new IOException("Update konnte nicht gestartet werden.");launching=true;settings=settings with{AttemptedVersion=offer.Release.Version};Save();Status("Bitte bestätige die Windows-Abfrage. Die USB-Verbindungen laufen weiter.");}catch(Exception e)when(e is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or CryptographicException){launching=false;Status("Update nicht gestartet. Bitte erneut versuchen; die bisherige Version läuft weiter.");}}
 /// <summary>
 /// A receipt that is missing, oversized or a reparse point means the runner has not finished, so
 /// nothing changes. A negative or mismatched receipt clears launching so the user can try again.
 /// Errors are ignored, and the next tick retries.
 /// </summary>
 void TrySwitch(){if(offer==null||stop.IsCancellationRequested)return;try{string receipt=Path.Combine(ClientUpdate279.Cache,"prepared-"+offer.Release.Version+".json");if(!File.Exists(receipt)||(File.GetAttributes(receipt)&FileAttributes.ReparsePoint)!=0||new FileInfo(receipt).Length>8192)return;var parsed=JsonSerializer.Deserialize<ClientUpdateReceipt279>(File.ReadAllText(receipt));if(parsed==null||parsed.Version!=offer.Release.Version||!parsed.Prepared){if(launching){launching=false;Status("Update wurde nicht abgeschlossen. Du kannst es erneut versuchen.");}return;}var installed=ClientUpdate279.InstalledPath(offer);ClientUpdate279.SafeDirectory(Path.GetDirectoryName(installed));if(!ClientUpdate279.Matches(installed,offer))return;if(owner.UpdateBusy279||!CanSwitch(System.Windows.Forms.Application.OpenForms.Cast<Form>())){Status("Update installiert. Die Oberfläche wechselt nach dem Ende des Fernzugriffs.");return;}owner.SwitchToUpdate279(installed);}catch(Exception e)when(e is IOException or UnauthorizedAccessException or JsonException){}}
 /// <summary>
 /// The timer stops before stop is cancelled, so no new tick can start a check; an in-flight Check
 /// sees the cancellation and returns.
 /// </summary>
 public void Dispose(){timer.Stop();timer.Dispose();stop.Cancel();stop.Dispose();if(view is{IsDisposed:false})view.Close();}}
