/*
 * Shows a window that polls a local service every five seconds and offers two actions: hand the
 * existing per-user broker state over to that service, or request a pairing code. Each status
 * reply decides which button is enabled. The takeover path checks several preconditions before it
 * sends anything.
 */
namespace CybeRen.Pilot;
using System.Drawing;
using System.Windows.Forms;
public sealed record OperatorSnapshot(string Status,int Hosts);
/// <summary>
/// Only RefreshStatus sets busy, so an async timer tick that arrives while a call is still awaiting
/// returns at once instead of stacking a second request.
/// </summary>
public sealed class OperatorForm:Form { readonly Label status; readonly ModernButton takeover,invite; readonly System.Windows.Forms.Timer timer=new(){Interval=5000}; bool busy;
 public OperatorForm(){Text="O-S-COMPUTER USB · Betreiberverwaltung";ClientSize=new Size(780,460);BackColor=Style.Canvas;Font=Style.Font(10);StartPosition=FormStartPosition.CenterScreen;Controls.Add(Style.Text("O·S  /  USB CONNECT",31,24,710,38,17,true,Style.Blue));Controls.Add(Style.Text("Deine Verwaltung läuft im Hintergrund.",31,91,710,43,22,true));Controls.Add(Style.Text("Dieses Fenster darf geschlossen werden. Der Windows-Dienst hält\ndie Testverwaltung und den Geräteschutz weiter erreichbar.",33,151,710,57,11,false,Style.Muted));takeover=new(){Text="Vorhandenen Testzugang übernehmen",Left=33,Top=235,Width=710};Controls.Add(takeover);invite=new(){Text="Neues Testkonto · Kopplungscode erstellen",Left=33,Top=295,Width=710,Primary=false};Controls.Add(invite);status=Style.Text("Verwaltung wird geprüft …",33,370,710,64,10,false,Style.Muted);Controls.Add(status);
 // The first refresh runs when the form is shown, and the timer starts only after that refresh;
 // the timer is disposed when the form closes.
 takeover.Click+=async(_,_)=>await Provision();invite.Click+=async(_,_)=>{try{using var d=new CodeDialog(await LocalServiceClient.Call<InviteResponse>("bootstrap",new {},true));d.ShowDialog(this);}catch(Exception e){MessageBox.Show(e.Message,"Testkonto");}};Shown+=async(_,_)=>{await RefreshStatus();timer.Start();};timer.Tick+=async(_,_)=>await RefreshStatus();FormClosed+=(_,_)=>timer.Dispose();}
 /// <summary>
 /// Takeover stays possible only while the service reports zero hosts, and invite needs the
 /// case-sensitive word "verbunden" in the status. On error, the message replaces the status line
 /// and invite is disabled, while takeover keeps its last state.
 /// </summary>
 async Task RefreshStatus(){if(busy)return;busy=true;try{var s=await LocalServiceClient.Call<OperatorSnapshot>("status",new {},true);status.Text=s.Status+" · "+s.Hosts+" registrierte Rechner";takeover.Enabled=s.Hosts==0;invite.Enabled=s.Status.Contains("verbunden",StringComparison.Ordinal);}catch(Exception e){status.Text=e.Message;invite.Enabled=false;}finally{busy=false;}}
 /// <summary>
 /// Takeover needs admin rights, no running older process and no reserved lease before the
 /// listen-key and old state are sent. The button is re-enabled only on failure, and on success the
 /// final refresh decides, which returns early if a tick refresh is in flight.
 /// </summary>
 async Task Provision(){takeover.Enabled=false;try{if(!ServicePaths.Admin)throw new IOException("Bitte die Betreiberverwaltung einmal als Administrator öffnen.");if(System.Diagnostics.Process.GetProcessesByName("BRAMERIX-Kundenprogramm-Pilot-0.2.0").Length>0)throw new IOException("Bitte die bisherige Testverwaltung0.2.0 zuerst vollständig schließen. Sie darf nicht gleichzeitig mit dem Hintergrunddienst laufen.");var d=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"NorneVelUsbPilot","Broker");if(!Directory.Exists(d))throw new IOException("Der gespeicherte Testzugang fehlt unter diesem Windows-Benutzer. Bitte mit dem bisherigen Einrichter öffnen.");var s=new PrivateFiles(d);var old=s.Read<BrokerState>("state");if(old.Leases.Count>0)throw new IOException("Im alten Pilot sind noch USB-Verbindungen reserviert. Bitte dort kontrolliert trennen.");var request=new BrokerProvision(s.Read<string>("listen-key"),old);await LocalServiceClient.Call<object>("provision",request,true);status.Text="Testverwaltung übernommen. Der Windows-Dienst verbindet sich automatisch.";}catch(Exception e){MessageBox.Show(e.Message,"Übernahme angehalten");takeover.Enabled=true;}await RefreshStatus();}
}
