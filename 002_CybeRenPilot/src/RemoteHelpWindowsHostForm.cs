using Microsoft.Win32;
namespace CybeRen.Pilot;

/// <summary>Window of the computer being helped: asks for consent, serves one session and ends it on stop key, lock or close.</summary>
public sealed class RemoteHelpWindowsHostForm : Form
{
    readonly string directory;readonly RemoteHelpFirstEnd266 endEvidence;readonly RemoteHelpHostTestHooks? hooks;
    readonly CancellationTokenSource stop=new();readonly RemoteStopKey276 stopKey=new();
    readonly Label status=new(){AutoSize=true,MaximumSize=new(560,0),Margin=new(0,0,0,14)},question=new(){AutoSize=false,BackColor=Color.White};
    readonly SoftPanel consent=new(){Width=560,Height=150,Visible=false,Margin=new(0,0,0,14)};
    readonly ModernButton allow=new(){Text="Zulassen",Width=170},deny=new(){Text="Ablehnen",Primary=false,Width=170};
    readonly Func<RemoteHelpSessionStateView,CancellationToken,Task<bool>>? trusted;
    TaskCompletionSource<bool>? decision;Action? remoteStop;volatile string testStatus="";volatile bool ended;
    /// <summary>A request that trusted accepts is served without asking; any other is asked.</summary>
    public RemoteHelpWindowsHostForm(string directory,bool layoutOnly=false,Func<IRemoteHelpControl>? connect=null,RemoteHelpHostTestHooks? hooks=null,
        string? peerName=null,IRemoteClipboardHost303? clipboard=null,IRemoteAdminDesktop303? admin=null,Registration? usageAccount=null,Func<RemoteHelpSessionStateView,CancellationToken,Task<bool>>? trusted=null)
    {
        this.directory=directory;this.hooks=hooks;this.trusted=trusted;endEvidence=new(directory,"host");
        Text="USB Connect · Fernzugriff · "+ProductSetup.Version+" · Freigeben"+(connect is null?" (Testfassung)":"");
        ClientSize=new(620,430);MinimumSize=new(520,380);Font=Style.Font();BackColor=Style.Canvas;StartPosition=FormStartPosition.CenterScreen;
        var layout=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new(26),FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true};Controls.Add(layout);
        layout.Controls.Add(new Label{Text="Fernzugriff auf diesen Rechner",AutoSize=true,Font=Style.Font(19,true),ForeColor=Style.Ink,Margin=new(0,0,0,10)});
        layout.Controls.Add(new Label{Text=(peerName is null?"Ein gekoppelter Rechner":"„"+peerName+"“")+" kann nach deiner Zustimmung Bildschirm, Maus und Tastatur bedienen. "+
            "Das Sperren von Windows oder das Schließen dieses Fensters beendet den Zugriff sofort.",AutoSize=true,MaximumSize=new(560,0),ForeColor=Style.Muted,Margin=new(0,0,0,14)});
        status.Text=layoutOnly?"Vorschau · keine Bildschirmfreigabe.":"Fernzugriff wird vorbereitet …";testStatus=status.Text;layout.Controls.Add(status);
        question.Font=Style.Font(10,true);question.ForeColor=Style.Ink;question.SetBounds(18,16,524,60);allow.SetBounds(18,88,170,42);deny.SetBounds(200,88,170,42);
        consent.Controls.AddRange([question,allow,deny]);layout.Controls.Add(consent);
        var stopLabel=new Label{AutoSize=true,MaximumSize=new(560,0),ForeColor=Style.Muted,Margin=new(0,0,0,14)};layout.Controls.Add(stopLabel);
        var end=new ModernButton{Text="Fernzugriff beenden",Primary=false,Width=260};layout.Controls.Add(end);
        if(hooks?.Lock is { } action){var test=new Button{Text="Sichtbare Testaktion ausführen",AutoSize=true,Margin=new(0,12,0,0)};
            test.Click+=(_,_)=>{try{action();}catch(Exception e)when(e is IOException or System.ComponentModel.Win32Exception){Status(e.Message);}};layout.Controls.Add(test);}
        if(usageAccount is not null&&!layoutOnly){var usage=new RemoteUsageCard240{Dock=DockStyle.Bottom};usage.SetAccount(usageAccount);Controls.Add(usage);}
        allow.Click+=(_,_)=>Decide(true);deny.Click+=(_,_)=>Decide(false);
        end.Click+=(_,_)=>End(RemoteHelpEndReason266.UserStop);
        SystemEvents.SessionSwitch+=OnSessionSwitch;
        FormClosed+=(_,_)=>{SystemEvents.SessionSwitch-=OnSessionSwitch;End(RemoteHelpEndReason266.WindowClosed);stop.Cancel();stopKey.Dispose();(clipboard as IDisposable)?.Dispose();admin?.Dispose();};
        Shown+=async(_,_)=>
        {
            if(layoutOnly)return;
            // The stop key works even while another window has the focus.
            stopLabel.Text="Stopptaste: "+(stopKey.Acquire(Handle)?stopKey.Display:"nicht verfügbar · bitte dieses Fenster schließen");stopKey.SaveReport(directory);
            try
            {
                using var control=connect?.Invoke()??new RemoteHelpDevelopmentControl(directory,"host");
                // An unreadable or foreign helper setup means no helper; with one, picture and input go through it and each permit renews it.
                if(hooks is null)try{admin??=RemoteAdminClient303.Available(control);}catch(Exception e)when(e is UnauthorizedAccessException or System.Text.Json.JsonException){}
                var bounds=Screen.PrimaryScreen!.Bounds;IRemoteHelpInput input=admin??hooks?.Input??new RemoteHelpWindowsInput(bounds);
                Func<Bitmap> capture=admin is not null?admin.Capture:hooks?.Capture??(()=>RemoteHelpWindowsInput.Capture(bounds));
                clipboard??=new RemoteClipboardHost303(this,()=>!ended&&RemoteHelpDesktopGuard.Available());
                BackgroundSession=Task.Run(()=>RemoteHelpDevelopmentDrivers.Host(admin is null?control:new RemoteAdminControl303(control,admin),Ask,()=>
                {
                    // No picture leaves a locked, switched or ended desktop.
                    if(ended||stop.IsCancellationRequested)throw new OperationCanceledException(stop.Token);
                    try{return CaptureDispatcher245.Capture(this,capture,stop.Token);}
                    catch(IOException error){CaptureFailure244.Save(directory,error,bounds);throw;}
                },input,Status,stop.Token,value=>remoteStop=value,clipboard,admin));
                await BackgroundSession;End(RemoteHelpEndReason266.HostCompleted);
            }
            catch(Exception error)when(RemoteHelpNetworkRecovery.IsExpected(error))
            {
                endEvidence.Save(RemoteHelpEndReason266.TransportError,error);RemoteHelpDiagnostic.Save(directory,"host",stop.IsCancellationRequested?"cancelled":"connection-error",error);
                if(!IsDisposed)Status(stop.IsCancellationRequested?"Fernzugriff beendet.":RemoteHelpNetworkRecovery.EndMessage(error));
            }
            finally{ended=true;Decide(false);}
        };
    }
    internal Task? BackgroundSession{get;private set;}
    /// <summary>Last status text, readable from any thread.</summary>
    internal string TestStatus=>testStatus;
    async Task<bool> Ask(RemoteHelpSessionStateView request,CancellationToken ct)
    {
        if(trusted is not null&&await trusted(request,ct))return !ended;
        var answer=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var cancel=ct.Register(()=>answer.TrySetCanceled(ct));
        BeginInvoke(()=>{if(ended||IsDisposed){answer.TrySetResult(false);return;}decision=answer;
            question.Text="Ein gekoppelter Rechner möchte jetzt Bildschirm, Maus und Tastatur dieses Rechners bedienen. Zulassen?";
            consent.Visible=true;Status("Anfrage wartet auf deine Zustimmung.");Activate();deny.Focus();});
        return await answer.Task;
    }
    void Decide(bool accepted)
    {
        if(InvokeRequired){BeginInvoke(()=>Decide(accepted));return;}
        var pending=decision;decision=null;if(!consent.IsDisposed)consent.Visible=false;
        if(pending is not null){if(!accepted&&!ended)Status("Anfrage abgelehnt. Warte auf eine neue Anfrage.");pending.TrySetResult(accepted&&!ended);}
    }
    void Status(string text)
    {
        testStatus=text;
        if(InvokeRequired){try{BeginInvoke(()=>{if(!IsDisposed)status.Text=text;});}catch(InvalidOperationException){}return;}
        if(!IsDisposed)status.Text=text;
    }
    void OnSessionSwitch(object? sender,SessionSwitchEventArgs e)
    {
        hooks?.Event("WindowsEvent:"+e.Reason);
        // A locked or switched Windows session ends the access; unlocking never resumes it.
        if(e.Reason is SessionSwitchReason.SessionLock or SessionSwitchReason.ConsoleDisconnect or SessionSwitchReason.RemoteDisconnect or SessionSwitchReason.SessionLogoff)
        {endEvidence.Save(RemoteHelpEndReason266.WindowsSessionSwitch,null,(int)e.Reason);End(RemoteHelpEndReason266.WindowsSessionSwitch);}
    }
    protected override void WndProc(ref Message m)
    {
        // WM_HOTKEY carries the id in WParam and modifiers/key in LParam.
        if(m.Msg==0x0312&&stopKey.Matches(m.WParam,m.LParam)){End(RemoteHelpEndReason266.StopHotkey);return;}
        base.WndProc(ref m);
    }
    void End(RemoteHelpEndReason266 reason)
    {
        if(ended&&reason!=RemoteHelpEndReason266.HostCompleted)return;
        var first=!ended;ended=true;endEvidence.Save(reason);Decide(false);
        if(first){hooks?.Event("End:"+reason);var stopSession=Interlocked.Exchange(ref remoteStop,null);
            try{stopSession?.Invoke();}catch(Exception e)when(RemoteHelpNetworkRecovery.IsExpected(e)){}
            if(!stop.IsCancellationRequested)stop.Cancel();}
        Status(reason==RemoteHelpEndReason266.HostCompleted?"Fernzugriff beendet.":"Fernzugriff beendet. Für eine neue Sitzung erneut freigeben.");
    }
}
