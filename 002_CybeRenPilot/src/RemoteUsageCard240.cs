/*
 * Shows the remote-help usage text of one account in a panel that resizes to fit its text.
 * SetAccount binds the card to a registration, and ShowSnapshot accepts only snapshots whose
 * tenant and host match that binding; any other snapshot shows the account-changed message. With
 * refresh on, creating the handle starts a one-minute timer and runs an immediate Load. Load calls
 * the read delegate with a 10-second deadline linked to the card's own cancellation source, then
 * passes the result to ShowSnapshot or an expected failure to MarkUnavailable. Every text change
 * goes through Show, which re-runs Arrange to fit the label and the panel height.
 */
namespace CybeRen.Pilot;

/// <summary>Remote-help usage of the paired customer account, bound to one registration.</summary>
public sealed class RemoteUsageCard240 : SoftPanel
{
    /// <summary>
    /// AutoSize is off on both labels because Arrange sets their bounds itself; the title is only
    /// made visible on a detailed card.
    /// </summary>
    readonly Label title=new(){AutoSize=false,AutoEllipsis=true,BackColor=Color.White},text=new(){AutoSize=false,BackColor=Color.White};
    readonly Func<CancellationToken,Task<RemoteUsageSnapshot240>> read;readonly bool refresh,detailed;
    readonly System.Windows.Forms.Timer timer=new(){Interval=60000};readonly CancellationTokenSource stop=new();
    /// <summary>
    /// last is the most recently accepted snapshot, and MarkUnavailable uses it to pick the "last
    /// known" wording. loading stops a timer tick and the handle-created load from overlapping.
    /// </summary>
    Registration? account;RemoteUsageSnapshot240? last;bool loading;
    /// <summary>detailed shows a titled card; refresh lets the card read the usage itself once a minute.</summary>
    public RemoteUsageCard240(bool detailed=false,Func<CancellationToken,Task<RemoteUsageSnapshot240>>? read=null,bool refresh=true)
    {
        // Without a read delegate, the card reads through RemoteUsageClient240.Read, which goes
        // through the local service.
        this.detailed=detailed;this.refresh=refresh;this.read=read??RemoteUsageClient240.Read;
        title.Text="Fernzugriff · Nutzung";title.Font=Style.Font(detailed?11:9,true);title.ForeColor=Style.Ink;title.Visible=detailed;
        text.Font=Style.Font(detailed?10:9);text.ForeColor=Style.Muted;text.Text="Nutzung wird nach der Kontoprüfung angezeigt.";
        // Arrange runs once here so the placeholder text already fits before any handle exists.
        Height=detailed?104:46;Controls.Add(title);Controls.Add(text);Arrange();
        SizeChanged+=(_,_)=>Arrange();
        timer.Tick+=async(_,_)=>await Load();
        // The first read waits for the handle and is skipped if a snapshot was already pushed
        // through ShowSnapshot. With refresh false, the card only shows what callers push to it.
        HandleCreated+=async(_,_)=>{if(!refresh)return;timer.Start();if(last is null)await Load();};
        // Cancelling stop ends a read in progress and makes every later Load return at once.
        Disposed+=(_,_)=>{timer.Dispose();stop.Cancel();};
    }
    /// <summary>The text the card shows right now.</summary>
    public string Displayed=>text.Text;
    /// <summary>
    /// Only tenant and host are compared, so re-binding the same account keeps the shown text. The
    /// first call, with no account bound yet, just binds without changing the text.
    /// </summary>
    public void SetAccount(Registration registration)
    {
        // A different account drops whatever was shown for the previous one.
        if(account is not null&&(account.TenantId!=registration.TenantId||account.HostId!=registration.HostId)){last=null;Show("Nutzung wird für das aktuelle Kundenkonto geprüft …");}
        account=registration;
    }
    /// <summary>
    /// An account change outranks everything else; otherwise the wording depends on whether any
    /// snapshot was accepted before.
    /// </summary>
    public void MarkUnavailable(bool accountChanged)=>Show(accountChanged?"Das Kundenkonto wurde geändert. Die Nutzung wird nicht angezeigt.":
        last is null?"Die Nutzung kann gerade nicht geprüft werden.":"Letzter bekannter Stand · aktuelle Nutzung kann gerade nicht geprüft werden.");
    public void ShowSnapshot(RemoteUsageSnapshot240 snapshot,bool cached)
    {
        // Usage of another account is never shown on this card.
        if(account is not null&&(snapshot.Registration is null||snapshot.Registration.TenantId!=account.TenantId||snapshot.Registration.HostId!=account.HostId)){MarkUnavailable(true);return;}
        // If nothing was bound yet, the snapshot's registration becomes the binding, so later
        // snapshots must match it.
        account??=snapshot.Registration;last=snapshot;
        // An empty availability with missing or policy-refused usage falls to the last arm. With
        // cached true, the local check time is appended, for example " · Stand 14:05".
        Show(snapshot.Availability switch{
            "" when snapshot.Usage is not null&&RemoteUsagePolicy240.Valid(snapshot.Usage,DateTimeOffset.UtcNow)=>RemoteUsagePolicy240.Describe(snapshot.Usage)+
                (cached?" · Stand "+snapshot.CheckedAt.ToLocalTime().ToString("HH:mm"):""),
            "remote-license-required"=>"Für Fernzugriff fehlt die passende Berechtigung. Bitte deine Lizenz prüfen.",
            "remote-disabled"=>"Fernzugriff ist an der Zentrale noch nicht freigeschaltet.",
            _=>"Die Nutzung kann gerade nicht bestätigt werden."});
    }
    async Task Load()
    {
        // Without a bound account, timer ticks do nothing until SetAccount or ShowSnapshot
        // supplies one.
        if(loading||account is null||stop.IsCancellationRequested)return;loading=true;
        // When the 10-second deadline passes, the read ends with OperationCanceledException and is
        // shown as unavailable. After disposal, stop is cancelled and no message is shown.
        try{using var deadline=CancellationTokenSource.CreateLinkedTokenSource(stop.Token);deadline.CancelAfter(TimeSpan.FromSeconds(10));
            // IsDisposed is checked after the await because the card can be disposed while the
            // read runs.
            var snapshot=await read(deadline.Token);if(!IsDisposed)ShowSnapshot(snapshot,false);}
        catch(Exception e)when(e is IOException or OperationCanceledException or UnauthorizedAccessException or TimeoutException or System.Text.Json.JsonException){if(!IsDisposed&&!stop.IsCancellationRequested)MarkUnavailable(e is RemoteUsageAccountChanged240);}
        finally{loading=false;}
    }
    void Show(string value){if(IsDisposed)return;text.Text=value;Arrange();}
    void Arrange()
    {
        // Example: a detailed card 300 wide gives pad 18, a text width of 264 and the title at y
        // 14, so the text starts at y 44. The width never drops below 40.
        int pad=detailed?18:12,width=Math.Max(40,Width-2*pad),y=detailed?14:0;
        if(detailed){title.SetBounds(pad,y,width,26);y+=30;}
        var needed=TextRenderer.MeasureText(text.Text,text.Font,new Size(width,0),TextFormatFlags.WordBreak|TextFormatFlags.NoPadding).Height;
        text.SetBounds(pad,detailed?y:Math.Max(4,(Height-needed)/2),width,needed+4);
        // Example: a detailed card whose text needs 20 px becomes 44+20+22 = 86 high. A compact
        // card stays at least 46 high. The height is left alone when docking to fill, left or
        // right, since the dock sets it.
        var height=detailed?y+needed+22:Math.Max(46,needed+16);if(Height!=height&&Dock is not (DockStyle.Fill or DockStyle.Left or DockStyle.Right))Height=height;
    }
}
