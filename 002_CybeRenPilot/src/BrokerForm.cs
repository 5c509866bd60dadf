/*
 * Runs the broker operator window: it loads or creates the saved broker state, starts the Azure
 * transport with a listen key, and issues one-time pairing codes for the first client. The engine
 * writes its state through the files store on every save callback, and the transport is created
 * only inside the start handler. The pairing-code button works only after a start has succeeded,
 * and closing the window disposes any running transport.
 */
using System.Drawing;
using System.Windows.Forms;
namespace CybeRen.Pilot;
public sealed class BrokerForm : Form{readonly PrivateFiles files;readonly BrokerEngine engine;BrokerTransport? transport;readonly TextBox key=new(){UseSystemPasswordChar=true};readonly Label state=new();readonly Button start=new();
/// <summary>
/// State and the listen key live under the user's local application data; a missing state file
/// starts a fresh engine rather than failing.
/// </summary>
public BrokerForm(){Text="NORNEVEL USB – Testverwaltung 0.2.0";ClientSize=new Size(730,420);StartPosition=FormStartPosition.CenterScreen;Font=new("Segoe UI",10);files=new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"NorneVelUsbPilot","Broker"));engine=new(files.Exists("state")?files.Read<BrokerState>("state")!:new(),s=>files.Save("state",s));
Controls.Add(new Label{Text="Getrennte USB-Testverwaltung",Left=25,Top=22,Width=680,Height=42,Font=new("Segoe UI",18,FontStyle.Bold)});
Controls.Add(new Label{Text="Azure-Verbindung: usb-product-control-test\nNur Betreiber-Einrichtung: eigener Listen-Zugang, nicht der BauSU-Zugang.\nDieses Fenster muss für den Pilotbetrieb geöffnet bleiben.",Left=26,Top=82,Width=675,Height=83});
key.SetBounds(26,181,675,30);Controls.Add(key);
// The caption tells the operator whether an empty key box will reuse the saved key.
start.Text=files.Exists("listen-key")?"Gespeicherten Testzugang starten":"Listen-Zugang schützen und starten";start.SetBounds(26,235,675,42);Controls.Add(start);
// The button stays disabled while starting so a second click cannot start a second transport. An
// empty box falls back to the saved key. The key must decode from Base64 to at least 32 bytes, so
// 44 Base64 characters for 32 bytes pass and 24 characters for 16 bytes fail. The key is saved
// only after the transport has started, so a rejected key is never stored. On failure the
// transport is disposed and reset to null so a retry starts clean.
start.Click+=async(_,_)=>{try{start.Enabled=false;string secret=key.Text.Trim();if(secret.Length==0&&files.Exists("listen-key"))secret=files.Read<string>("listen-key")!;if(Convert.FromBase64String(secret).Length<32)throw new IOException("Begrenzten Azure-Listen-Schlüssel eingeben.");transport=new(engine,secret);await transport.Start();files.Save("listen-key",secret);key.Clear();state.Text="Testverwaltung über Azure verbunden. Bereit zum Koppeln.";key.Enabled=false;}catch(Exception x){if(transport is not null)await transport.DisposeAsync();transport=null;state.Text=x.Message;MessageBox.Show(x.Message,"Testzugang angehalten");start.Enabled=true;}};
var b=new Button{Text="Code für ersten Testrechner erstellen",Left=26,Top=294,Width=675,Height=42};Controls.Add(b);
// A disabled start button is what marks a successful start, because the failure path re-enables
// it.
b.Click+=(_,_)=>{if(transport is null||start.Enabled){MessageBox.Show("Testzugang zuerst erfolgreich starten.");return;}var code=engine.Bootstrap("Dalranix USB-Pilot");using var f=new Form{Text="Erster Rechner",ClientSize=new Size(640,180),StartPosition=FormStartPosition.CenterParent,Font=Font};f.Controls.Add(new Label{Text="Einmaliger Code, 10 Minuten gültig. Im Kundenprogramm bei Rechner koppeln einfügen.",Left=22,Top=17,Width=596,Height=28});var x=new TextBox{Left=22,Top=48,Width=596,ReadOnly=true,Text=code.Code};f.Controls.Add(x);var copy=new Button{Text="Kopplungscode kopieren",Left=22,Top=104,Width=596,Height=40};f.Controls.Add(copy);copy.Click+=(_,_)=>Clipboard.SetText(code.Code);f.ShowDialog(this);};
// Closing the window disposes the transport so the connection does not outlive the form.
state.SetBounds(26,362,675,46);Controls.Add(state);FormClosed+=async(_,_)=>{if(transport is not null)await transport.DisposeAsync();};}}
