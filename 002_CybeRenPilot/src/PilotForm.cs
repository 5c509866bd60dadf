/*
 * Implements the desktop window for sharing USB devices between paired computers: it lists this
 * machine's devices before pairing and each known host's devices once pairing is done, and sends
 * connect, disconnect and share requests through the client. The agent raises change events
 * carrying a fresh board and a status text, and Render rebuilds the host list, the device grid and
 * the button states from the board. Commands go through Action, which disables the command buttons
 * until the call ends. Closing the window hides it to the tray, and the process ends only through
 * the tray's exit item or a restart with elevation.
 */
using System.Diagnostics;
using System.Security.Principal;

namespace CybeRen.Pilot;

public sealed class PilotForm : Form {
  /// <summary>
  /// The board is the latest server snapshot and stays null until the agent delivers one. `local`
  /// holds this machine's own device list, used only while the board is null. `selectedHost` keeps
  /// the chosen host id across re-renders. `rendering` mutes the list's selection handler during
  /// rebuilds, and `exiting` lets FormClosing really close the window.
  /// </summary>
  private readonly PrivateFiles files;private readonly PilotClient client;private readonly PilotAgent agent;private readonly ListBox hosts=new();private readonly DataGridView devices=new();private readonly Label status=new(),title=new(),quota=new();private readonly Button pair=new(),invite=new(),connect=new(),disconnect=new(),share=new(),admin=new();private readonly NotifyIcon tray;private Board? board;private List<DeviceReport> local=[];private string selectedHost="";private bool rendering,exiting;
  public PilotForm(){Text="NORNEVEL USB – Testbetrieb 0.2.0";ClientSize=new(1130,710);MinimumSize=new(1146,749);Font=new("Segoe UI",10);BackColor=Color.FromArgb(246,249,253);StartPosition=FormStartPosition.CenterScreen;
    // Client state lives in a per-user folder under local application data, and the agent is built
    // on the same client instance.
    files=new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"NorneVelUsbPilot","Client"));client=new(files);agent=new(client);
    // Agent events can arrive off the UI thread, so the update is marshalled with BeginInvoke. A
    // null board keeps the previous snapshot and replaces only the status text.
    agent.Changed+=(b,s)=>{if(IsDisposed)return;BeginInvoke(()=>{if(b!=null)board=b;status.Text=s;Render();});};
    Controls.Add(new Label{Text="NORNEVEL  /  USB",Left=26,Top=22,Width=730,Height=45,Font=new("Segoe UI",22,FontStyle.Bold),ForeColor=Color.FromArgb(24,93,181)});Controls.Add(new Label{Text="Echte USB-Geräte · Getrennte Testverbindung · Dieser Rechner: "+Environment.MachineName,Left=28,Top=81,Width=1050,Height=32});
    pair.Text="Rechner koppeln";pair.SetBounds(28,127,240,40);Controls.Add(pair);pair.Click+=async(_,_)=>await Pair();invite.Text="Weiteren Rechner hinzufügen";invite.SetBounds(284,127,280,40);Controls.Add(invite);invite.Click+=async(_,_)=>await Invite();
    admin.Text="USB-Steuerung einrichten";admin.SetBounds(580,127,270,40);Controls.Add(admin);admin.Click+=(_,_)=>Elevate();quota.SetBounds(28,184,1060,35);Controls.Add(quota);
    // Programmatic selection changes made inside Render are ignored here, so only a user's pick
    // changes selectedHost.
    hosts.SetBounds(28,237,265,350);hosts.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Bottom;hosts.Font=new("Segoe UI",11F);hosts.DisplayMember="Name";Controls.Add(hosts);hosts.SelectedIndexChanged+=(_,_)=>{if(!rendering&&hosts.SelectedItem is RemoteHost h){selectedHost=h.Id;RenderDevices();}};
    title.SetBounds(318,231,775,35);title.Font=new("Segoe UI",14,FontStyle.Bold);Controls.Add(title);
    devices.SetBounds(316,279,786,305);devices.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right|AnchorStyles.Bottom;devices.ReadOnly=true;devices.AllowUserToAddRows=devices.AllowUserToDeleteRows=false;devices.RowHeadersVisible=false;devices.MultiSelect=false;devices.SelectionMode=DataGridViewSelectionMode.FullRowSelect;devices.BackgroundColor=Color.White;devices.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;devices.RowTemplate.Height=42;
    foreach(var h in new[]{"USB-Gerät","Kennung","Status"})devices.Columns.Add(h,h);devices.Columns[0].FillWeight=170;Controls.Add(devices);devices.SelectionChanged+=(_,_)=>Buttons();
    connect.Text="Verbinden";connect.SetBounds(316,606,240,43);connect.BackColor=Color.FromArgb(24,93,181);connect.ForeColor=Color.White;connect.Anchor=AnchorStyles.Left|AnchorStyles.Bottom;Controls.Add(connect);
    // Enabled only when a device row is selected, so Selected() is not null here.
    connect.Click+=async(_,_)=>await Action(async()=>{var d=Selected();await client.Call<Lease>("connect",new ConnectRequest(selectedHost,d.Id,"usb"));});
    disconnect.Text="Trennen";disconnect.SetBounds(570,606,200,43);disconnect.Anchor=AnchorStyles.Left|AnchorStyles.Bottom;Controls.Add(disconnect);
    // Finds this host's lease for the selected device and asks for confirmation first; without a
    // lease the click does nothing.
    disconnect.Click+=async(_,_)=>{var d=Selected();var lease=board?.Connections.FirstOrDefault(x=>x.DeviceId==d?.Id&&x.SourceId==selectedHost);if(lease!=null&&MessageBox.Show("Gerät für alle Benutzer des Zielrechners trennen? Programme, die das Gerät verwenden, vorher schließen.","USB trennen",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes)await Action(()=>client.Call<object>("disconnect",lease.Id));};
    share.Text="Freigeben";share.SetBounds(784,606,318,43);share.Anchor=AnchorStyles.Left|AnchorStyles.Bottom;Controls.Add(share);
    // The request flips the current share flag, so a shared device is unshared and an unshared one
    // is shared.
    share.Click+=async(_,_)=>{var d=Selected();if(d is null)return;if(client.Registration is null){MessageBox.Show("Rechner zuerst koppeln. Die vorhandenen USB-Freigaben werden bis dahin nicht verändert.");return;}if(MessageBox.Show(d.Shared?"Freigabe dieses USB-Geräts beenden?":"Dieses USB-Gerät für die gekoppelten Rechner bereitstellen? Während einer Übertragung verwendet es der Zielrechner.","USB-Freigabe",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes)await Action(()=>client.Call<object>("share",new ShareRequest(d.Id,!d.Shared)));};
    status.SetBounds(28,669,1074,32);status.Anchor=AnchorStyles.Left|AnchorStyles.Right|AnchorStyles.Bottom;status.Text="Geräte werden gelesen …";Controls.Add(status);
    var trayMenu=new ContextMenuStrip();trayMenu.Items.Add("Öffnen",null,(_,_)=>{Show();WindowState=FormWindowState.Normal;Activate();});trayMenu.Items.Add("Beenden",null,ExitClicked);
    tray=new(){Icon=SystemIcons.Application,Text="NORNEVEL USB Testbetrieb",Visible=true,ContextMenuStrip=trayMenu};tray.DoubleClick+=(_,_)=>{Show();Activate();};
    // Unless `exiting` is set, closing cancels and hides the window to the tray, keeping the agent
    // and its connections running.
    FormClosing+=(_,e)=>{if(!exiting){e.Cancel=true;Hide();tray.ShowBalloonTip(3000,"USB-Verbindung läuft weiter","Zum Beenden zuerst Verbindungen trennen und am Symbol neben der Uhr Beenden wählen.",ToolTipIcon.Info);}};
    // Local devices are read before the agent starts, so the first render already has them. On
    // close, the tray, agent and client are released in that order.
    FormClosed+=async(_,_)=>{tray.Dispose();await agent.DisposeAsync();client.Dispose();};Shown+=async(_,_)=>{await ReadLocal();agent.Start();};Render();}

  /// <summary>
  /// Errors do not propagate; the exception message becomes the status text and the view still
  /// re-renders.
  /// </summary>
  private async Task ReadLocal(){try{local=await NativeInventory.Read();status.Text=client.Registration is null?"Geräte erkannt. Rechner über einen einmaligen Code koppeln.":"Verbindung zur Testverwaltung wird geprüft …";}catch(Exception e){status.Text=e.Message;}Render();}
  /// <summary>
  /// The command buttons stay disabled while the call is awaited, and Buttons() recomputes them
  /// afterwards whether it succeeded or failed.
  /// </summary>
  private async Task Action(Func<Task> action){try{connect.Enabled=disconnect.Enabled=share.Enabled=false;await action();status.Text="Auftrag gesendet. Warte auf die Bestätigung des Rechners …";}catch(Exception e){MessageBox.Show(e.Message,"Angehalten");status.Text=e.Message;}finally{Buttons();}}

  /// <summary>
  /// The pairing button re-enables only after a failure, so the user can retry with a corrected
  /// code. Once the modal dialog closes, by success or cancel, the local inventory is re-read and
  /// the status refreshed.
  /// </summary>
  private async Task Pair(){using var dialog=new Form{Text="Diesen Rechner koppeln",ClientSize=new(590,260),StartPosition=FormStartPosition.CenterParent,Font=Font};var name=new TextBox{Left=24,Top=58,Width=540,Text=Environment.MachineName};var code=new TextBox{Left=24,Top=136,Width=540};dialog.Controls.Add(new Label{Text="Rechnername",Left=24,Top=25,Width=540});dialog.Controls.Add(name);dialog.Controls.Add(new Label{Text="Einmaliger Kopplungscode",Left=24,Top=104,Width=540});dialog.Controls.Add(code);var ok=new Button{Text="Sicher koppeln",Left=24,Top=194,Width=540,Height=38};dialog.Controls.Add(ok);ok.Click+=async(_,_)=>{try{ok.Enabled=false;await client.Enroll(code.Text.Trim(),name.Text.Trim());dialog.Close();status.Text="Rechner sicher registriert. Geräte werden automatisch ausgetauscht.";Render();}catch(Exception e){MessageBox.Show(e.Message,"Kopplung angehalten");ok.Enabled=true;}};dialog.ShowDialog(this);await ReadLocal();}

  /// <summary>
  /// The server returns a one-time code and an expiry, which is shown as local hours and minutes;
  /// any failure, including in the call itself, ends in a message box.
  /// </summary>
  private async Task Invite(){try{var result=await client.Call<InviteResponse>("invite",new object());using var dialog=new Form{Text="Weiteren Rechner hinzufügen",ClientSize=new(620,220),StartPosition=FormStartPosition.CenterParent,Font=Font};dialog.Controls.Add(new Label{Text="Auf dem anderen Rechner dasselbe Programm öffnen und diesen\neinmaligen Code bei Rechner koppeln einfügen. Gültig bis "+result.Expires.ToLocalTime().ToString("HH:mm")+".",Left=24,Top=22,Width=570,Height=62});var code=new TextBox{Left=24,Top=98,Width=570,ReadOnly=true,Text=result.Code};dialog.Controls.Add(code);var copy=new Button{Text="Kopplungscode kopieren",Left=24,Top=150,Width=570,Height=38};dialog.Controls.Add(copy);copy.Click+=(_,_)=>Clipboard.SetText(result.Code);dialog.ShowDialog(this);}catch(Exception e){MessageBox.Show(e.Message,"Kopplungscode");}}

  /// <summary>
  /// If not already elevated, the program restarts itself with the runas verb and then closes this
  /// instance, with `exiting` set so the close is not turned into a hide. If the start throws, for
  /// example because the user declines the prompt, this instance keeps running.
  /// </summary>
  private void Elevate(){if(IsAdmin()){MessageBox.Show("USB-Steuerung läuft mit Administratorrechten. Vorhandene Treiber werden verwendet; der TallaDex-Aufbau bleibt unverändert.");return;}try{Process.Start(new ProcessStartInfo(Application.ExecutablePath){UseShellExecute=true,Verb="runas"});exiting=true;Close();}catch(Exception e){MessageBox.Show(e.Message);}}
  private static bool IsAdmin()=>new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
  /// <summary>
  /// Without a board, a single synthetic "local" host is shown, stamped with the current time so it
  /// counts as online. With a board, an empty selection defaults to this machine's registered host.
  /// If the remembered id is missing, for example "local" after the first board arrives, FindIndex
  /// returns -1 and the first host is chosen instead.
  /// </summary>
  private void Render(){rendering=true;try{pair.Enabled=client.Registration is null;invite.Enabled=client.Registration is not null;quota.Text=board is null?"Noch nicht gekoppelt · Lokale Geräte werden nur auf diesem Rechner angezeigt.":$"Testkonto · {board.Connections.Count} / {board.Limit} Verbindungen belegt · Geräteidentität gültig bis {client.Identity.Certificate.NotAfter:dd.MM.yyyy}";hosts.Items.Clear();if(board is not null){foreach(var h in board.Hosts)hosts.Items.Add(h);if(selectedHost.Length==0)selectedHost=client.Registration!.HostId;}else{selectedHost="local";hosts.Items.Add(new RemoteHost("local",Environment.MachineName,"",DateTimeOffset.UtcNow,local,"",default,null));}hosts.SelectedIndex=hosts.Items.Cast<RemoteHost>().ToList().FindIndex(x=>x.Id==selectedHost);if(hosts.SelectedIndex<0&&hosts.Items.Count>0){hosts.SelectedIndex=0;selectedHost=((RemoteHost)hosts.Items[0]).Id;}}finally{rendering=false;}RenderDevices();}
  private DeviceReport? Selected()=>devices.SelectedRows.Count==0?null:devices.SelectedRows[0].Tag as DeviceReport;
  /// <summary>
  /// A host counts as online if it was seen within the last 30 seconds; a host seen 45 seconds ago
  /// shows as offline. The status column shows an existing connection's state first, then missing,
  /// offline, busy, shared, shareable, and finally display-only. The previously selected device id
  /// is re-selected if it is still listed; otherwise the first row is selected.
  /// </summary>
  private void RenderDevices(){var selected=Selected()?.Id;var h=hosts.SelectedItem as RemoteHost;devices.Rows.Clear();if(h is null)return;bool online=DateTimeOffset.UtcNow-h.LastSeen<TimeSpan.FromSeconds(30);title.Text=h.Name+(online?" · erreichbar":" · offline");foreach(var d in h.Devices){var connection=board?.Connections.FirstOrDefault(x=>x.SourceId==h.Id&&x.DeviceId==d.Id);string state=connection?.State??(!d.Present?"Nicht angeschlossen":!online?"Rechner offline":d.Busy?"Andere Verbindung aktiv":d.Shared?"Bereit":d.CanShare?"Nicht freigegeben":"Nur Anzeige · Treiber benötigt");int row=devices.Rows.Add(d.Name,d.VendorProduct,state);devices.Rows[row].Tag=d;}if(devices.Rows.Count>0){devices.ClearSelection();var rowSelection=devices.Rows.Cast<DataGridViewRow>().FirstOrDefault(x=>(x.Tag as DeviceReport)?.Id==selected)??devices.Rows[0];rowSelection.Selected=true;devices.CurrentCell=rowSelection.Cells[0];}Buttons();}
  /// <summary>
  /// Connecting requires a board, a remote online host, a present, shared and idle device with no
  /// lease, and an elevated process. Disconnect requires this machine to be the lease's source or
  /// target. Sharing is offered only for this machine's own idle, shareable devices once the
  /// machine is registered.
  /// </summary>
  private void Buttons(){var d=Selected();string me=client.Registration?.HostId??"local";var h=hosts.SelectedItem as RemoteHost;bool online=h is not null&&DateTimeOffset.UtcNow-h.LastSeen<TimeSpan.FromSeconds(30);var lease=board?.Connections.FirstOrDefault(x=>x.SourceId==selectedHost&&x.DeviceId==d?.Id);connect.Enabled=d!=null&&board!=null&&selectedHost!=me&&online&&d.Present&&d.Shared&&!d.Busy&&lease==null&&IsAdmin();disconnect.Enabled=lease!=null&&(lease.TargetId==me||lease.SourceId==me);share.Enabled=d!=null&&selectedHost==me&&d.CanShare&&!d.Busy&&lease==null&&client.Registration!=null;share.Text=d?.Shared==true?"Freigabe beenden":"Freigeben";}
  /// <summary>
  /// Exit is refused while any connection has this host as source or target; otherwise `exiting`
  /// lets the close go through.
  /// </summary>
  private void ExitClicked(object? s,EventArgs e){if(board?.Connections.Any(x=>x.SourceId==client.Registration?.HostId||x.TargetId==client.Registration?.HostId)==true){MessageBox.Show("Vor dem Beenden zuerst die eigenen USB-Verbindungen trennen.");return;}exiting=true;Close();}
}
