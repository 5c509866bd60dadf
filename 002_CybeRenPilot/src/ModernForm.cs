/*
 * Main window that asks the local service for an AgentSnapshot every three seconds and shows it as
 * computer tiles and device cards. Refresh stores the snapshot and calls RenderState. RenderState
 * serializes everything it shows into a key and rebuilds controls only when that key changes;
 * clearing rendered forces a rebuild. Device actions go through Act, which sets busy, calls the
 * service, then refreshes. Arrange positions every control by hand from the viewport width, scaled
 * by the screen DPI. A preview shows sample data and replaces service calls with status messages.
 */
using System.Text.Json;
namespace CybeRen.Pilot;

/// <summary>Main client window "USB und Fernzugriff": computers, their USB devices and remote access, served by the local service.</summary>
public sealed class ModernForm : Form
{
    /// <summary>
    /// updates and trusted stay null in a preview. tray stays null in a preview that was not asked
    /// for one.
    /// </summary>
    readonly bool preview;readonly int dpi;readonly NotifyIcon? tray;readonly ClientUpdateUi279? updates;readonly TrustedRemoteMonitor224? trusted;
    /// <summary>
    /// stop is cancelled on dispose and linked into every service-call deadline, so pending calls
    /// end with the form.
    /// </summary>
    readonly System.Windows.Forms.Timer timer=new(){Interval=3000};readonly CancellationTokenSource stop=new();
    readonly FlowLayoutPanel sidebar=new(){Dock=DockStyle.Left,FlowDirection=FlowDirection.TopDown,WrapContents=false,BackColor=Style.Navy};
    readonly Panel viewport=new(){Dock=DockStyle.Fill,AutoScroll=true,BackColor=Style.Canvas},header=new(){BackColor=Style.Canvas};
    readonly Label headline=new(){Text="Deine Geräte. Überall dabei.",AutoSize=false,ForeColor=Style.Ink},intro=new(){AutoSize=false,ForeColor=Style.Muted},
        account=new(){AutoSize=false,ForeColor=Style.Muted},section=new(){AutoSize=false,ForeColor=Style.Ink},status=new(){AutoSize=false,ForeColor=Style.Muted};
    readonly FlowLayoutPanel tiles=new(){FlowDirection=FlowDirection.LeftToRight,WrapContents=true,BackColor=Style.Canvas},
        cards=new(){FlowDirection=FlowDirection.TopDown,WrapContents=false,BackColor=Style.Canvas};
    readonly Button invite,admin,remote;
    // PendingLayout94 reads and replaces these four by name through reflection.
    AgentSnapshot? snapshot;string selected="";string rendered="";
    /// <summary>
    /// busy disables device buttons and blocks a second action. refreshing keeps timer ticks from
    /// overlapping. exiting lets Close really close instead of hiding. managedDue limits
    /// ManagedRemoteClient229.Sync to once every 30 seconds.
    /// </summary>
    RemoteHelpWorkspaceForm? workspace;bool busy,exiting,refreshing;DateTimeOffset managedDue;
    public string? UpdatePath279{get;private set;}
    public bool UpdateVisible279{get;private set;}
    /// <summary>A device action or a remote start is running, so the window may not be replaced now.</summary>
    public bool UpdateBusy279=>busy;
    public ModernForm():this(false,false){}
    /// <summary>preview shows sample computers and never calls the service; previewTray adds the tray icon to a preview.</summary>
    public ModernForm(bool preview,bool previewTray=false)
    {
        // System DPI from the screen: Mono has no Control.DeviceDpi.
        using(var screen=Graphics.FromHwnd(IntPtr.Zero))dpi=(int)Math.Round(screen.DpiX);
        this.preview=preview;Text="USB Connect · USB und Fernzugriff · "+ProductSetup.Version+(preview?" · Vorschau":"");
        ClientSize=new Size(1180,760);MinimumSize=new Size(600,450);Font=Style.Font(10);BackColor=Style.Canvas;StartPosition=FormStartPosition.CenterScreen;AutoScaleMode=AutoScaleMode.None;
        headline.Font=Style.Font(24,true);intro.Font=Style.Font(11);intro.Text="Verwende die USB-Geräte deiner gekoppelten Rechner, als wären sie hier angeschlossen. Für Bildschirm, Maus und Tastatur öffnest du den Fernzugriff.";
        account.Font=Style.Font(9);section.Font=Style.Font(14,true);status.Font=Style.Font(9);
        header.Controls.AddRange([headline,intro,account]);viewport.Controls.AddRange([header,tiles,section,cards,status]);
        // Every pixel size passes through S so that it scales with dpi.
        sidebar.Width=S(210);sidebar.Padding=new Padding(S(20),S(22),S(12),S(16));
        sidebar.Controls.Add(new Label{Text="O·S",AutoSize=true,Font=Style.Font(28,true),ForeColor=Color.White,Margin=new Padding(0)});
        sidebar.Controls.Add(new Label{Text="USB CONNECT",AutoSize=true,Font=Style.Font(9,true),ForeColor=Color.FromArgb(170,190,222),Margin=new Padding(2,0,0,S(24))});
        // Nav adds each button to the sidebar when it is called, so the order of the Nav calls is
        // the order on screen.
        Button Nav(string text,Action click){var b=new Button{Text=text,Width=S(176),Height=S(40),FlatStyle=FlatStyle.Flat,ForeColor=Color.White,BackColor=Style.Navy,
            TextAlign=ContentAlignment.MiddleLeft,Font=Style.Font(10),Margin=new Padding(0,0,0,S(6)),Cursor=Cursors.Hand};b.FlatAppearance.BorderSize=0;
            b.FlatAppearance.MouseOverBackColor=Style.Blue;b.Click+=(_,_)=>click();sidebar.Controls.Add(b);return b;}
        // Clears rendered so that selecting this computer redraws even when nothing else changed.
        Nav("USB-Geräte",()=>{selected=OwnId();rendered="";RenderState();});
        remote=Nav("Fernzugriff",()=>OpenWorkspace(null,false));
        // The async lambda runs as async void; Invite catches its expected errors itself.
        invite=Nav("Rechner hinzufügen",async()=>await Invite());
        admin=Nav("Adminfenster",()=>RemoteAdminSetup347.Open(this,preview));
        Nav("Kundenportal",()=>CustomerPortal.Open(this));
        Nav("Updates",()=>{if(updates is null)Status("Vorschau · Updates werden hier nicht geprüft.");else updates.Show();});
        sidebar.Controls.Add(new Label{Text="Version "+ProductSetup.Version,AutoSize=true,Font=Style.Font(8),ForeColor=Color.FromArgb(150,170,204),Margin=new Padding(2,S(18),0,0)});
        Controls.Add(viewport);Controls.Add(sidebar);
        viewport.SizeChanged+=(_,_)=>Arrange();
        // Without a tray icon, the FormClosing handler below does nothing and closing really
        // closes.
        if(!preview||previewTray)
        {
            var menu=new ContextMenuStrip();menu.Items.Add("Öffnen",null,(_,_)=>RestoreWindow());menu.Items.Add("Oberfläche beenden",null,(_,_)=>{exiting=true;Close();});
            tray=new NotifyIcon{Icon=SystemIcons.Application,Text="USB Connect",Visible=true,ContextMenuStrip=menu};tray.DoubleClick+=(_,_)=>RestoreWindow();
        }
        // A preview selects the first sample host and never hooks the timer.
        if(preview){snapshot=Sample();selected=snapshot.Board.Hosts[0].Id;}
        else{updates=new ClientUpdateUi279(this);trusted=new TrustedRemoteMonitor224(this);timer.Tick+=async(_,_)=>await Refresh();}
        // Closing only hides the window while the tray icon keeps the interface reachable; USB connections run in the service anyway.
        FormClosing+=(_,e)=>{if(tray is not null&&!exiting&&e.CloseReason==CloseReason.UserClosing){e.Cancel=true;Hide();
            tray.ShowBalloonTip(3000,"USB Connect läuft weiter","Die USB-Verbindungen laufen im Hintergrunddienst weiter. Zum Beenden am Symbol neben der Uhr ‚Oberfläche beenden‘ wählen.",ToolTipIcon.Info);}};
        FormClosed+=(_,_)=>{if(workspace is {IsDisposed:false})workspace.Close();};
        // A form that was only hidden to the tray is still cleaned up when it is disposed.
        Disposed+=(_,_)=>{timer.Stop();timer.Dispose();stop.Cancel();tray?.Dispose();updates?.Dispose();trusted?.Dispose();};
        // The first Refresh runs on Shown, and the timer starts only after it, and only if the
        // form still exists after the await.
        Shown+=async(_,_)=>{RenderState();if(!preview){await Refresh();if(!IsDisposed)timer.Start();}};
        RenderState();
    }
    /// <summary>
    /// Scales from 96 dpi; for example S(10) at 144 dpi gives 15.
    /// </summary>
    int S(int value)=>(int)Math.Round(value*dpi/96.0);
    /// <summary>
    /// "local" is the id of the single entry that Hosts builds before pairing.
    /// </summary>
    string OwnId()=>snapshot?.Registration?.HostId??"local";
    void Status(string text){if(!status.IsDisposed){status.Text=text;Arrange();}}
    public void RestoreWindow(){Show();if(WindowState==FormWindowState.Minimized)WindowState=FormWindowState.Normal;Activate();BringToFront();}
    /// <summary>Remembers the installed update and closes, so ClientWindow starts it after every handle is released.</summary>
    public void SwitchToUpdate279(string installed){UpdatePath279=installed;UpdateVisible279=Visible;exiting=true;Close();}
    /// <summary>A link from the customer portal selects its computer; it never starts a session by itself.</summary>
    public void OpenPortalTarget(PortalTarget222 target)
    {
        RestoreWindow();
        if(target.AdminWindows)
        {
            // Admin links continue only when this computer is paired and
            // RemoteAdminSetup347.RequireLocal accepts the target. Any IOException is shown as a
            // message.
            try{if(snapshot?.Registration is not { } reg||snapshot.Board is null)throw new IOException("Dieser Rechner ist noch nicht gekoppelt.");
                RemoteAdminSetup347.RequireLocal(target,reg,snapshot.Board.SelfId);RemoteAdminSetup347.Open(this,preview);}
            catch(IOException e){MessageBox.Show(this,e.Message,"Adminfenster",MessageBoxButtons.OK,MessageBoxIcon.Information);}
            return;
        }
        // Only a host on the board becomes the selection. The workspace opens with connect false
        // either way.
        if(snapshot?.Board?.Hosts.Any(h=>h.Id==target.HostId)==true){selected=target.HostId;rendered="";RenderState();}
        OpenWorkspace(target,false);
    }
    async Task Refresh()
    {
        // A tick that arrives while a refresh is still running is dropped.
        if(refreshing||stop.IsCancellationRequested)return;refreshing=true;
        try
        {
            // Each poll may take at most 8 seconds and ends early when the form is disposed.
            using var deadline=CancellationTokenSource.CreateLinkedTokenSource(stop.Token);deadline.CancelAfter(TimeSpan.FromSeconds(8));
            var next=await LocalServiceClient.Call<AgentSnapshot>("status",new{},false,deadline.Token);if(IsDisposed)return;
            // The three Refresh calls are started but not awaited.
            snapshot=next;_=AvdClient284.Refresh(next);_=AvdDetectionClient292.Refresh(next);_=RemoteAdminSetup347.Refresh(next);admin.Text=RemoteAdminSetup347.Status;
            // Runs only for a paired computer with control rights. managedDue is advanced before
            // the sync, so a failed sync also waits 30 seconds. Expected network, access and JSON
            // errors are swallowed and do not show the service as unreachable.
            if(next.Registration is not null&&next.CanControl&&DateTimeOffset.UtcNow>=managedDue){managedDue=DateTimeOffset.UtcNow.AddSeconds(30);
                try{await ManagedRemoteClient229.Sync(deadline.Token);}catch(Exception e)when(RemoteHelpNetworkRecovery.IsExpected(e)||e is UnauthorizedAccessException or JsonException){}}
        }
        catch(Exception e)when(e is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {if(!IsDisposed&&!stop.IsCancellationRequested)Status("Der USB-Connect-Hintergrunddienst ist gerade nicht erreichbar. Die Anzeige aktualisiert sich automatisch.");return;}
        finally{refreshing=false;}
        // Reached only on success. A failed poll returns inside the catch and leaves the last
        // snapshot on screen.
        RenderState();
    }
    /// <summary>The host list; before pairing a single entry shows this computer's own devices.</summary>
    List<RemoteHost> Hosts()
    {
        var s=snapshot;if(s is null)return [];
        // Before pairing, one entry with id "local" holds the local devices.
        if(s.Registration is null||s.Board is null)return [new RemoteHost("local",Environment.MachineName,"",DateTimeOffset.UtcNow,s.LocalDevices??[],"",default,null)];
        var own=s.Registration.HostId;
        // The own host's board devices are extended with local devices whose ids are not yet on
        // the board, so the board entry wins on a duplicate. The own host sorts first and the rest
        // by name, ignoring case.
        return s.Board.Hosts.Select(h=>h.Id!=own?h:h with{Devices=[..h.Devices,..(s.LocalDevices??[]).Where(l=>h.Devices.All(d=>d.Id!=l.Id))]})
            .OrderBy(h=>h.Id!=own).ThenBy(h=>h.Name,StringComparer.CurrentCultureIgnoreCase).ToList();
    }
    /// <summary>
    /// Online means last seen less than 30 seconds ago and no more than 5 seconds in the future.
    /// </summary>
    static bool Online(RemoteHost h)=>DateTimeOffset.UtcNow-h.LastSeen<TimeSpan.FromSeconds(30)&&h.LastSeen<=DateTimeOffset.UtcNow.AddSeconds(5);
    /// <summary>Rebuilds tiles and cards only when what they show has changed since the last render.</summary>
    void RenderState()
    {
        var s=snapshot;var hosts=Hosts();var own=OwnId();
        // If the selected host is gone, the first host is selected, which is this computer when
        // paired.
        if(hosts.Count>0&&hosts.All(h=>h.Id!=selected))selected=hosts[0].Id;
        // The key holds the online flag rather than LastSeen, so regular reports alone trigger no
        // rebuild. busy and dpi are in the key, so button state and scale changes do redraw.
        var key=Wire.Serialize(new{s?.Registration,Hosts=hosts.Select(h=>new{h.Id,h.Name,Online=Online(h),h.Devices}),s?.Board?.Connections,s?.Board?.Limit,s?.Status,s?.Desired,
            s?.PendingExclusive,s?.CanControl,s?.RegistrationRemoved,s?.CertificateExpires,s?.RenewalStatus,selected,busy,Dpi=dpi,
            Avd=preview||s is null?"":AvdDetectionClient292.Fingerprint(s)});
        // Unchanged key: the existing controls stay.
        if(key==rendered)return;rendered=key;
        var paired=s?.Registration is not null&&s.Board is not null&&!s.RegistrationRemoved;
        // Inviting needs control rights, except in a preview.
        invite.Enabled=paired&&(s!.CanControl||preview);admin.Enabled=paired;remote.Enabled=paired;
        account.Text=s is null?"Verbindung zum Hintergrunddienst wird aufgebaut …":!paired?(s.RegistrationRemoved?"Die Kopplung dieses Rechners wurde entfernt.":"Noch nicht gekoppelt · Geräte werden nur auf diesem Rechner angezeigt."):
            $"{s!.Board.Connections.Count} / {s.Board.Limit} Verbindungen belegt · Geräteidentität gültig bis {s.CertificateExpires.ToLocalTime():dd.MM.yyyy} · {s.RenewalStatus}";
        status.Text=s?.Status??"";
        // Clear alone does not dispose controls, so the old tiles are disposed first.
        foreach(Control c in tiles.Controls.Cast<Control>().ToArray())c.Dispose();tiles.Controls.Clear();
        foreach(var h in hosts)
        {
            // In a preview every other host is shown as openable.
            var host=h;var ready=!preview&&RemoteComputerTile224.CanOpen(s,host,DateTimeOffset.UtcNow);
            var tile=RemoteComputerTile224.Create(host,host.Id==own,host.Id==selected,ready||preview&&host.Id!=own,dpi,()=>{selected=host.Id;rendered="";RenderState();},()=>OpenRemote(host));
            if(!preview&&paired)AvdDetectionClient292.Decorate(tile,s!,host,dpi);
            tile.Margin=new Padding(0,0,S(12),S(12));tiles.Controls.Add(tile);
        }
        foreach(Control c in cards.Controls.Cast<Control>().ToArray())c.Dispose();cards.Controls.Clear();
        var current=hosts.FirstOrDefault(h=>h.Id==selected);
        section.Text=current is null?"Geräte":current.Id==own?"Geräte an diesem Rechner":"Geräte an "+current.Name+(Online(current)?"":" · offline");
        // The pairing card appears only in the real client, when it is unpaired or its pairing was
        // removed.
        if(!preview&&s is not null&&(s.Registration is null||s.RegistrationRemoved))cards.Controls.Add(PairingCard(s.RegistrationRemoved));
        if(current is not null)
        {
            foreach(var d in current.Devices)cards.Controls.Add(DeviceCard(current,d,current.Id==own));
            if(current.Devices.Count==0)cards.Controls.Add(Note(current.Id==own?"An diesem Rechner ist gerade kein USB-Gerät angeschlossen.":"Dieser Rechner stellt gerade keine USB-Geräte bereit."));
            // The connection choice is offered only for a remote host of a paired computer.
            if(paired&&current.Id!=own)cards.Controls.Add(ChoiceCard(current));
        }
        Arrange();
    }
    Label Note(string text)=>new(){Text=text,AutoSize=false,ForeColor=Style.Muted,Font=Style.Font(10),Height=S(36)};
    SoftPanel DeviceCard(RemoteHost host,DeviceReport d,bool own)
    {
        // pending means a device on this computer is waiting to be shared exclusively.
        var s=snapshot;var online=Online(host);var pending=own&&s?.PendingExclusive?.Contains(d.Id)==true;
        var lease=s?.Board?.Connections.FirstOrDefault(x=>x.SourceId==host.Id&&x.DeviceId==d.Id);
        var desired=s?.Desired?.Any(x=>x.SourceId==host.Id&&x.DeviceId==d.Id&&x.Enabled)==true;
        // The state text is chosen in this order: pending exclusive share, an active lease's own
        // state, not present, offline, busy, automatic connect, shared, shareable, and finally
        // display only.
        var state=pending?"Exklusive Freigabe wird vorbereitet · wartet auf den Windows-Treiberstart":lease?.State??(!d.Present?"Nicht angeschlossen":!online?"Rechner offline":
            d.Busy?"Andere Verbindung aktiv":desired?"Automatisches Verbinden eingeschaltet":d.Shared?(own?"Für deine Rechner freigegeben":"Bereit"):d.CanShare?"Nicht freigegeben":"Nur Anzeige · Treiber benötigt");
        var card=new SoftPanel{AccessibleName=d.Name};
        var name=new Label{Text=d.Name,Font=Style.Font(11,true),ForeColor=Style.Ink,BackColor=Color.White,AutoEllipsis=true};
        var info=new Label{Text=(d.VendorProduct.Length>0?d.VendorProduct+" · ":"")+state,Font=Style.Font(9),ForeColor=Style.Muted,BackColor=Color.White};
        card.Controls.AddRange([name,info]);var buttons=new List<ModernButton>();
        // Buttons are disabled while busy; busy is in the render key, so the cards are rebuilt
        // when it changes.
        void Add(string text,bool primary,Func<Task> click){var b=new ModernButton{Text=text,Primary=primary,Enabled=!busy,AccessibleName=text+": "+d.Name};b.Click+=async(_,_)=>await click();buttons.Add(b);card.Controls.Add(b);}
        // At most one branch applies, so a card offers the two exclusive buttons, one action, or
        // none.
        if(pending){Add("Freigabe prüfen",true,()=>Act("exclusive-check",d.Id));Add("Vorbereitung abbrechen",false,()=>Act("exclusive-cancel",d.Id));}
        else if(own&&s?.Registration is not null&&d.Shared&&lease is null)Add("Freigabe beenden",false,()=>d.Present?Act("share",new ShareRequest(d.Id,false)):Act("unshare-unavailable",d.Id));
        else if(own&&s?.Registration is not null&&d.CanShare&&!d.Busy&&lease is null)Add("Freigeben",true,()=>Share(d));
        else if(!own&&desired)Add("Trennen",false,()=>Disconnect(host,d));
        else if(!own&&d.Shared&&online&&!d.Busy&&lease is null)Add("Verbinden",true,()=>Act("connect",new ConnectRequest(host.Id,d.Id,"usb")));
        // Wide cards put the actions at the right; compact cards stack them below the text.
        void Layout()
        {
            // wide needs 560 plus 210 per button, all scaled; two buttons at 96 dpi need a
            // 980-pixel card.
            int pad=S(18),gap=S(10),bw=S(200),bh=S(40),w=card.Width;bool wide=w>=S(560)+buttons.Count*(bw+gap);
            int text=wide?w-2*pad-buttons.Count*(bw+gap):w-2*pad;
            name.SetBounds(pad,S(14),Math.Max(S(60),text),S(26));
            var h=TextRenderer.MeasureText(info.Text,info.Font,new Size(Math.Max(S(60),text),0),TextFormatFlags.WordBreak|TextFormatFlags.NoPadding).Height+S(4);
            info.SetBounds(pad,name.Bottom+S(2),Math.Max(S(60),text),h);int y=info.Bottom+S(14);
            // Buttons are placed from the right edge in reverse, so they keep their list order
            // from left to right.
            if(wide){var x=w-pad;foreach(var b in Enumerable.Reverse(buttons)){x-=bw;b.SetBounds(x,S(16),bw,bh);x-=gap;}card.Height=Math.Max(y,S(16)+bh+S(16));return;}
            // In compact layout the buttons share one row at up to 200 each; below 150 each they
            // stack at full width.
            var cw=Math.Min(bw,(w-2*pad-(buttons.Count-1)*gap)/Math.Max(1,buttons.Count));
            if(cw>=S(150)){for(int i=0;i<buttons.Count;i++)buttons[i].SetBounds(pad+i*(cw+gap),y,cw,bh);if(buttons.Count>0)y+=bh+S(16);}
            else foreach(var b in buttons){b.SetBounds(pad,y,w-2*pad,bh);y+=bh+gap;}
            card.Height=Math.Max(y,S(64));
        }
        // Layout runs only on size changes; Arrange sets the card width, which triggers it.
        card.SizeChanged+=(_,_)=>Layout();return card;
    }
    ConnectionModeCard ChoiceCard(RemoteHost host)
    {
        // Without a marking key the mode shows as Automatic.
        var s=snapshot!;var mark=AvdMarking.Key(s,host);var mode=mark is { } m?AvdMarking.Local.Mode(m):ConnectionMode.Automatic;
        var configured=AvdClient284.Tile(s,host)||AvdRoute283.Tile(s,host);
        return new ConnectionModeCard(mode,configured,dpi,async chosen=>
        {
            if(preview){Status("Vorschau · Auswahl „"+ConnectionModeCard.ModeName(chosen)+"“ wird nicht gespeichert.");return;}
            if(mark is not { } key)throw new IOException("Der Rechner ist nicht eindeutig gekoppelt.");
            // Automatic clears the choice, Direct resets to standard, and any other mode sets the
            // marking.
            if(chosen==ConnectionMode.Automatic)AvdMarking.Local.ResetChoice(key);else if(chosen==ConnectionMode.Direct)AvdMarking.Local.ResetToStandard(key);else AvdMarking.Local.Set(key,true);
            await OpenRemoteAsync(host);rendered="";RenderState();
        },()=>{if(mark is { } key&&!preview)AvdMarking.Local.ResetChoice(key);rendered="";BeginInvoke(RenderState);return Task.CompletedTask;});
    }
    SoftPanel PairingCard(bool removed)
    {
        var card=new SoftPanel();var title=new Label{Text=removed?"Kopplung entfernt":"Diesen Rechner koppeln",Font=Style.Font(13,true),ForeColor=Style.Ink,BackColor=Color.White};
        var text=new Label{Text=removed?"Die Kopplung wurde im Kundenportal entfernt. Bereite eine neue Kopplung vor; vorhandene Freigaben werden dabei kontrolliert beendet.":
            "Gib den einmaligen Kopplungscode aus deinem Kundenportal oder von einem gekoppelten Rechner ein.",Font=Style.Font(9),ForeColor=Style.Muted,BackColor=Color.White};
        var name=new TextBox{Text=Environment.MachineName,AccessibleName="Rechnername"};var code=new TextBox{AccessibleName="Einmaliger Kopplungscode"};
        // The name and code boxes appear only for a new pairing.
        var go=new ModernButton{Text=removed?"Neue Kopplung vorbereiten":"Sicher koppeln",Enabled=!busy};card.Controls.AddRange([title,text,go]);if(!removed)card.Controls.AddRange([name,code]);
        // A blank code does nothing.
        go.Click+=async(_,_)=>{if(removed)await Act("reset-pairing",new{});else if(code.Text.Trim().Length>0)await Act("enroll",new PairInput(code.Text.Trim(),name.Text.Trim()));};
        card.SizeChanged+=(_,_)=>{int pad=S(18),w=card.Width-2*pad;title.SetBounds(pad,S(14),w,S(28));
            var h=TextRenderer.MeasureText(text.Text,text.Font,new Size(w,0),TextFormatFlags.WordBreak).Height+S(4);text.SetBounds(pad,S(46),w,h);int y=text.Bottom+S(10);
            if(!removed){name.SetBounds(pad,y,Math.Min(w,S(360)),S(28));code.SetBounds(pad,y+S(36),Math.Min(w,S(360)),S(28));y+=S(76);}
            go.SetBounds(pad,y,Math.Min(w,S(260)),S(40));card.Height=go.Bottom+S(18);};
        return card;
    }
    void Arrange()
    {
        if(viewport.IsDisposed)return;
        // The width is the viewport minus padding and a scrollbar width, and never below 200
        // scaled pixels. Positions add AutoScrollPosition because children of a scrolled panel use
        // scrolled coordinates.
        int pad=S(32),w=Math.Max(S(200),viewport.ClientSize.Width-2*pad-SystemInformation.VerticalScrollBarWidth);var o=viewport.AutoScrollPosition;
        // An empty label is measured as a space, so it keeps one line of height.
        int Measure(Label l)=>TextRenderer.MeasureText(l.Text.Length==0?" ":l.Text,l.Font,new Size(w,0),TextFormatFlags.WordBreak).Height+S(4);
        headline.SetBounds(0,0,w,Measure(headline));intro.SetBounds(0,headline.Bottom+S(6),w,Measure(intro));account.SetBounds(0,intro.Bottom+S(8),w,Measure(account));
        header.SetBounds(pad+o.X,S(26)+o.Y,w,account.Bottom+S(4));
        // The tile row gets 12 extra scaled pixels for the last tile's right margin. After layout
        // its height shrinks to fit its children.
        tiles.SetBounds(pad+o.X,header.Bottom+S(18),w+S(12),tiles.Height);tiles.PerformLayout();
        tiles.Height=tiles.Controls.Count==0?0:tiles.Controls.Cast<Control>().Max(c=>c.Bottom+c.Margin.Bottom);
        section.SetBounds(pad+o.X,tiles.Bottom+S(10),w,Measure(section));
        foreach(Control c in cards.Controls){c.Width=w;c.Margin=new Padding(0,0,0,S(14));if(c is Label l)l.Height=Measure(l);}
        cards.SetBounds(pad+o.X,section.Bottom+S(8),w,cards.Height);cards.PerformLayout();
        cards.Height=cards.Controls.Count==0?0:cards.Controls.Cast<Control>().Max(c=>c.Bottom+c.Margin.Bottom);
        status.SetBounds(pad+o.X,cards.Bottom+S(6),w,Measure(status));
        // The scroll size is given in unscrolled coordinates, so the status line can always be
        // scrolled into view.
        viewport.AutoScrollMinSize=new Size(0,status.Bottom-o.Y+S(24));
    }
    async Task Act(string action,object payload)
    {
        if(preview){Status("Vorschau · Beispieldaten · keine Geräteaktion ausgeführt.");return;}
        // Clearing rendered and redrawing disables every action button before the call starts.
        if(busy)return;busy=true;rendered="";RenderState();Status("Auftrag wird an den Hintergrunddienst übergeben …");
        // Device actions may take up to 40 seconds.
        try{using var deadline=CancellationTokenSource.CreateLinkedTokenSource(stop.Token);deadline.CancelAfter(TimeSpan.FromSeconds(40));
            var reply=await LocalServiceClient.Call<JsonElement>(action,payload,false,deadline.Token);
            // Shows the reply's Message when the reply is an object with a string Message;
            // otherwise shows a waiting text.
            Status(reply.ValueKind==JsonValueKind.Object&&reply.TryGetProperty("Message",out var m)&&m.ValueKind==JsonValueKind.String?m.GetString()!:"Auftrag übernommen. Warte auf die Bestätigung des Rechners …");}
        catch(Exception e)when(e is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {if(IsDisposed)return;Status(e.Message);MessageBox.Show(this,e.Message,"USB Connect",MessageBoxButtons.OK,MessageBoxIcon.Information);}
        finally{busy=false;rendered="";}
        // The extra RenderState redraws even when Refresh was skipped or failed.
        if(!IsDisposed){await Refresh();RenderState();}
    }
    async Task Share(DeviceReport d)
    {
        if(preview){await Act("share",new ShareRequest(d.Id,true));return;}
        // Closing the exclusive-share dialog without OK does nothing.
        using var dialog=new ExclusiveShareForm86(d.Name);if(dialog.ShowDialog(this)!=DialogResult.OK)return;
        if(dialog.Exclusive)await Act("share-exclusive",new ExclusiveShareRequest86(d.Id,true));else await Act("share",new ShareRequest(d.Id,true));
    }
    async Task Disconnect(RemoteHost host,DeviceReport d)
    {
        // No is the default button.
        if(!preview&&MessageBox.Show(this,"„"+d.Name+"“ trennen und automatisches Verbinden ausschalten? Programme, die das Gerät verwenden, bitte vorher schließen.","USB trennen",
            MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
        await Act("disconnect",new ConnectRequest(host.Id,d.Id,"usb"));
    }
    async Task Invite()
    {
        if(preview){Status("Vorschau · es wird kein Kopplungscode erzeugt.");return;}
        try{using var deadline=CancellationTokenSource.CreateLinkedTokenSource(stop.Token);deadline.CancelAfter(TimeSpan.FromSeconds(30));
            using var dialog=new CodeDialog(await LocalServiceClient.Call<InviteResponse>("invite",new{},false,deadline.Token));dialog.ShowDialog(this);}
        catch(Exception e)when(e is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException or JsonException){if(!IsDisposed)MessageBox.Show(this,e.Message,"Kopplungscode");}
    }
    /// <summary>
    /// async void wrapper for the tile's click callback.
    /// </summary>
    async void OpenRemote(RemoteHost host)=>await OpenRemoteAsync(host);
    /// <summary>A native tile click: the saved connection mode picks the Microsoft workplace or direct remote access.</summary>
    async Task OpenRemoteAsync(RemoteHost host)
    {
        if(preview){Status("Vorschau · Fernzugriff auf „"+host.Name+"“ wird nicht gestartet.");return;}
        if(snapshot?.Registration is not { } reg||!RemoteComputerTile224.CanOpen(snapshot,host,DateTimeOffset.UtcNow)){Status("„"+host.Name+"“ ist gerade nicht für den Fernzugriff bereit.");return;}
        var target=new PortalTarget222(reg.TenantId,host.Id,false);var mark=AvdMarking.Key(snapshot,host);var mode=mark is { } m?AvdMarking.Local.Mode(m):ConnectionMode.Automatic;
        // Takes the AVD route when it was chosen, or in Automatic mode when either tile check
        // reports it.
        var avd=mode==ConnectionMode.Microsoft||mode==ConnectionMode.Automatic&&(AvdClient284.Tile(snapshot,host)||AvdRoute283.Tile(snapshot,host));
        if(!avd){OpenWorkspace(target,true);return;}
        // Only the AVD route takes busy; the direct route has already opened the workspace.
        if(busy)return;busy=true;Status("Microsoft-Arbeitsplatz für „"+host.Name+"“ wird geöffnet …");AvdBinding284? binding=null;
        try
        {
            using var deadline=CancellationTokenSource.CreateLinkedTokenSource(stop.Token);deadline.CancelAfter(TimeSpan.FromSeconds(30));
            var context=await LocalServiceClient.Call<RemoteHelpProductContext>("remote-context",new{},false,deadline.Token);
            binding=await AvdClient284.Resolve(context,target,deadline.Token);await AvdClient284.Reserve(binding,deadline.Token);
            var folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TorraRix","Avd");Directory.CreateDirectory(folder);
            var window=new AvdWindow283(folder,AvdPolicy284.Profile(binding),true,null,AvdPolicy284.Address(binding),host.Name,AvdPreferences284.Default.Remember,binding.Keyboard);
            // Once the monitor has the binding, binding is set to null so finally does not release
            // it.
            AvdClient284.Monitor(window,binding);binding=null;window.Show();Status("Microsoft-Arbeitsplatz „"+host.Name+"“ geöffnet.");
        }
        catch(Exception e)when(RemoteHelpNetworkRecovery.IsExpected(e)||e is UnauthorizedAccessException or JsonException or TimeoutException)
        {if(!IsDisposed)Status(e.Message);}
        finally{if(binding is not null)await AvdClient284.ReleasePending(binding);busy=false;}
    }
    void OpenWorkspace(PortalTarget222? target,bool connect)
    {
        // Only one workspace window exists; an open one gets the new target and comes to the
        // front.
        if(workspace is {IsDisposed:false}){if(target is not null)workspace.SelectPortalTarget(target,connect);workspace.BringRemoteToFront();return;}
        // The field is cleared when the window closes, so the next open creates a new window.
        workspace=new RemoteHelpWorkspaceForm(preview,target,connect);workspace.FormClosed+=(_,_)=>workspace=null;workspace.Show();
    }
    /// <summary>Synthetic account for previews: this computer with two devices and one online notebook.</summary>
    static AgentSnapshot Sample()
    {
        // Ids are single characters repeated to id length.
        var now=DateTimeOffset.UtcNow;var own=new string('a',32);var other=new string('b',32);
        var dongle=new DeviceReport(new string('1',64),"USB-Lizenzdongle","096E:0006","USB","2-1",true,true,false,true,"");
        var headset=new DeviceReport(new string('2',64),"Jabra EVOLVE 20 · USB-Headset","0B0E:0301","USB","4-1",true,false,false,true,"");
        var scanner=new DeviceReport(new string('3',64),"Dokumentenscanner","04C5:132E","USB","1-3",true,true,false,true,"");
        return new AgentSnapshot(new Registration(own,new string('c',32),"https://usb-relay.example/usb-product-control-test"),
            new Board(own,3,[new RemoteHost(own,"Büro-PC","",now,[dongle,headset],"",default,null),new RemoteHost(other,"Notebook","",now,[scanner],"",default,null)],[]),
            [],"Vorschau · Beispieldaten · keine Geräteaktion",now,now.AddMonths(6),"Automatisch geschützt",true,[],false,[]);
    }
    /// <summary>At regular and compact widths the connection choice of a selected remote computer, the tiles and the device cards stay whole inside the window.</summary>
    public static int CompactChoiceTests344(string output)
    {
        Directory.CreateDirectory(output);int checks=0;void Check(bool ok,string name){if(!ok)throw new IOException(name);checks++;}
        // A preview form makes no service calls.
        using var form=new ModernForm(true,false);form.Show();Application.DoEvents();
        var own=form.snapshot!.Registration.HostId;var other=form.snapshot.Board.Hosts.First(h=>h.Id!=own);
        foreach(var width in new[]{1220,800,620})
        {
            // Clearing rendered forces a rebuild at each width.
            form.selected=other.Id;form.ClientSize=new Size(width,760);form.rendered="";form.RenderState();Application.DoEvents();
            var choice=form.cards.Controls.OfType<ConnectionModeCard>().Single();
            Check(choice.Left>=0&&choice.Right<=form.cards.ClientSize.Width&&choice.Selected==ConnectionMode.Automatic,"Connection choice fits at width "+width);
            Check(choice.Controls.Cast<Control>().All(c=>choice.ClientRectangle.Contains(c.Bounds)),"Connection choice controls visible at width "+width);
            var shown=form.tiles.Controls.Cast<Control>().ToArray();
            Check(shown.Length==2&&shown.All(t=>t.Left>=0&&t.Right<=form.tiles.ClientSize.Width&&t.Bottom<=form.tiles.ClientSize.Height),"Computer tiles inside their row at width "+width);
            Check(!shown[0].Bounds.IntersectsWith(shown[1].Bounds),"Computer tiles do not overlap at width "+width);
            foreach(var card in form.cards.Controls.OfType<SoftPanel>().Where(c=>c is not ConnectionModeCard))
                Check(card.Controls.OfType<ModernButton>().All(b=>card.ClientRectangle.Contains(b.Bounds)),"Device actions inside their card at width "+width);
            // The scroll size must reach the status line, the last control on the page.
            Check(form.viewport.AutoScrollMinSize.Height>=form.status.Bottom-form.viewport.AutoScrollPosition.Y,"Whole page reachable by scrolling at width "+width);
            using var bitmap=new Bitmap(form.Width,form.Height);form.DrawToBitmap(bitmap,new Rectangle(Point.Empty,bitmap.Size));bitmap.Save(Path.Combine(output,"compact-choice-"+width+".png"));
        }
        // Checks last that this computer, when selected, shows no connection choice.
        form.selected=own;form.rendered="";form.RenderState();Application.DoEvents();
        Check(!form.cards.Controls.OfType<ConnectionModeCard>().Any(),"Own computer offers no remote choice");
        form.Close();
        File.WriteAllText(Path.Combine(output,"compact-choice344.json"),Wire.Serialize(new{Passed=true,Checks=checks,SyntheticPreview=true,NoServiceCalls=true}));
        Console.WriteLine("PASS "+checks+" compact connection-choice checks at 1220/800/620 pixels; synthetic preview only.");return 0;
    }
}
