/*
 * Hosts the Microsoft cloud desktop web client in a WebView2 window and lets navigations and new
 * windows proceed only to a small allowlist of Microsoft hosts. AvdNavigation283.Allowed is the
 * single gate: Direct builds client addresses that pass it, and Tests exercises it offline and
 * writes a JSON result. AvdWindow283 must run Initialize before its CoreWebView2 is used. A
 * primary window does this itself when shown, while popups are created and initialized from the
 * parent's NewWindowRequested handler, sharing its environment and profile. Each window closes its
 * popups when it closes, and Save overwrites one readiness283.json with the latest stage reached.
 */
using System.Globalization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CybeRen.Pilot;

static class AvdNavigation283
{
    public const string Home="https://windows.cloud.microsoft/";
    /// <summary>
    /// Hosts are matched case-insensitively but as whole names, so look-alike or extended hosts
    /// such as evilwindows.cloud.microsoft fail even though they contain an allowed name.
    /// </summary>
    static readonly HashSet<string> Hosts = new(["windows.cloud.microsoft","login.microsoftonline.com","login.microsoft.com","login.windows.net"],StringComparer.OrdinalIgnoreCase);
    public static bool Allowed(string address)=>Uri.TryCreate(address,UriKind.Absolute,out Uri? uri)&&uri.Scheme=="https"&&uri.IsDefaultPort&&string.IsNullOrEmpty(uri.UserInfo)&&Hosts.Contains(uri.IdnHost);

    public static string Direct(Guid workspace,Guid resource)
    {
        // Empty GUIDs are rejected with IOException, and Tests relies on this exception type.
        if(workspace==Guid.Empty||resource==Guid.Empty)throw new IOException("Ungültiger AVD-Zugang.");
        // Guids use the hyphenated 36-character "D" format, giving Home +
        // "webclient/avd/{workspace}/{resource}" on an allowlisted host.
        return Home+"webclient/avd/"+workspace.ToString("D")+"/"+resource.ToString("D");
    }

    public static int Tests(string root)
    {
        // count doubles as the zero-based index of the failing check in the exception message, and
        // as the total once all checks pass.
        Directory.CreateDirectory(root);int count=0;
        void Check(bool ok){if(!ok)throw new IOException("Navigation282 assertion "+count);count++;}
        // These five should pass, including an explicit default port and a deep sign-in path.
        foreach(string allowed in new[]{Home,"https://login.microsoftonline.com/common/oauth2/v2.0/authorize","https://login.microsoft.com/","https://login.windows.net/","https://windows.cloud.microsoft:443/webclient/avd/abc"}) Check(Allowed(allowed));
        // These twelve cover a wrong scheme, a suffixed host, a prefixed host, user info, a wrong
        // port, non-web schemes, a bare IP, a redirect target hidden in the query, and a
        // trailing-dot host.
        foreach(string blocked in new[]{"http://windows.cloud.microsoft/","https://windows.cloud.microsoft.evil.invalid/","https://evilwindows.cloud.microsoft/","https://windows.cloud.microsoft@evil.invalid/","https://user@windows.cloud.microsoft/","https://windows.cloud.microsoft:444/","file:///C:/test","ms-avd:connect","javascript:alert(1)","https://127.0.0.1/","https://evil.invalid/?next=https://windows.cloud.microsoft/","https://windows.cloud.microsoft./"}) Check(!Allowed(blocked));
        Check(Allowed(Direct(Guid.NewGuid(),Guid.NewGuid())));
        bool rejectedEmpty=false; try{Direct(Guid.Empty,Guid.NewGuid());}catch(IOException){rejectedEmpty=true;}
        Check(rejectedEmpty);
        // This is reached only when every check passes. Count is then 19 (5 + 12 + 2). Failures
        // throw instead of returning a nonzero code.
        File.WriteAllText(Path.Combine(root,"navigation-tests282.json"),System.Text.Json.JsonSerializer.Serialize(new { Passed=true,Count=count,NoNetworkOrProfileCreated=true,NoActualLogin=true }));return 0;
    }
}

sealed class AvdWindow283:Form
{
    const string ReadyMessage="Microsoft-AVD-Arbeitsplatz · Bei AVD-Pools wird der Zielserver von Microsoft gewählt.";
    readonly WebView2 web=new(){Dock=DockStyle.Fill};
    readonly Label state=new(){Dock=DockStyle.Top,Height=44,TextAlign=ContentAlignment.MiddleLeft,Padding=new Padding(16,0,0,0),Text="Geschützten Microsoft-Zugang vorbereiten …"};
    /// <summary>
    /// These are the popup windows opened through NewWindowRequested. Each removes itself when it
    /// closes.
    /// </summary>
    readonly List<AvdWindow283> children=[];
    /// <summary>
    /// latestNavigation holds the ID from the most recent NavigationStarting, so completion events
    /// from superseded navigations are ignored.
    /// </summary>
    ulong latestNavigation;readonly bool remember;readonly string targetName;readonly string keyboard;
    CoreWebView2Environment? environment;readonly string startAddress;readonly string folder;readonly string profile;
    readonly bool primary;
    /// <summary>
    /// When primary is false, the window does not initialize itself on Shown. The parent calls
    /// Initialize. When remember is false, the WebView runs InPrivate.
    /// </summary>
    public AvdWindow283(string folder,string profile,bool primary=true,CoreWebView2Environment? environment=null,string? startAddress=null,string targetName="AVD-Arbeitsplatz",bool remember=false,string keyboard="de-DE")
    {
        this.remember=remember;this.targetName=targetName;this.keyboard=keyboard;
        this.folder=folder;this.profile=profile;this.primary=primary;this.environment=environment;
        this.startAddress=startAddress??AvdNavigation283.Home;
        Text="USB Connect · AVD · "+targetName+" · "+ProductSetup.Version;Size=new Size(1320,900);MinimumSize=new Size(800,600);StartPosition=FormStartPosition.CenterScreen;
        var bar=new FlowLayoutPanel{Dock=DockStyle.Top,Height=46,Padding=new Padding(8),BackColor=Color.FromArgb(22,39,55)};
        bar.Controls.Add(new Label{Text="USB Connect · AVD",ForeColor=Color.White,AutoSize=true,Margin=new Padding(8,7,24,0)});
        var close=new Button{Text="Verbindung schließen",Width=180,Height=30,BackColor=Color.White,ForeColor=Color.FromArgb(21,35,60),UseVisualStyleBackColor=false,FlatStyle=FlatStyle.Flat};
        close.Click+=(_,_)=>Close();bar.Controls.Add(close);
        // WinForms docks the last-added control first, so bar sits at the very top, state below
        // it, and web fills the rest.
        Controls.Add(web);Controls.Add(state);Controls.Add(bar);
        // Only the exception type name is shown and recorded.
        Shown+=async(_,_)=>{if(!primary)return;try{await Initialize();web.CoreWebView2.Navigate(this.startAddress);}catch(Exception caught){state.Text="AVD-Zugang konnte nicht geöffnet werden: "+caught.GetType().Name;Save("initialization-failed",caught.GetType().Name);}};
        // The loop runs over a copy because closing a child fires its FormClosed, which removes it
        // from children.
        FormClosed+=(_,_)=>{foreach(var child in children.ToArray())if(!child.IsDisposed)child.Close();web.Dispose();Save(primary?"window-closed":"authentication-window-closed");};
    }
    /// <summary>
    /// This brings the newest still-open popup to the front, or this window if there is none.
    /// </summary>
    public void ShowConnection()=>RemoteWindowForeground225.Show(children.LastOrDefault(x=>!x.IsDisposed)??(Form)this);

    void Save(string stage,string? error=null)
    {
        // IO and access errors are swallowed so that diagnostics never interrupt the window. Other
        // exception types still propagate.
        try{Directory.CreateDirectory(folder);File.WriteAllText(Path.Combine(folder,"readiness283.json"),System.Text.Json.JsonSerializer.Serialize(new{Diagnostic="USB-Connect-AVD-App283",Version=ProductSetup.Version,AtUtc=DateTimeOffset.UtcNow,Stage=stage,ErrorType=error,InPrivate=!remember,NoCredentialsOrPageContentLogged=true,NoWindowsAppLaunched=true,NoUSBServiceOrSecurityChanges=true,PrivateInternalCandidate=true}));}catch(IOException){}catch(UnauthorizedAccessException){}
    }

    public async Task Initialize()
    {
        AvdNativeCheck296.Loader();
        // An environment passed in by a parent is reused. A popup must share it for NewWindow to
        // accept its view. The data folder name depends on language, for example
        // "Runtime284-en-US" when keyboard is not "de-DE" and the UI culture is en-US.
        environment??=await CoreWebView2Environment.CreateAsync(null,Path.Combine(folder,"Runtime284-"+(keyboard=="de-DE"?"de-DE":CultureInfo.CurrentUICulture.Name)),new CoreWebView2EnvironmentOptions{Language=keyboard=="de-DE"?"de-DE":CultureInfo.CurrentUICulture.Name});
        web.CreationProperties=new CoreWebView2CreationProperties{UserDataFolder=Path.Combine(folder,"Runtime284-"+(keyboard=="de-DE"?"de-DE":CultureInfo.CurrentUICulture.Name)),ProfileName=profile,IsInPrivateModeEnabled=!remember};
        await web.EnsureCoreWebView2Async(environment);
        CoreWebView2 view=web.CoreWebView2;
        view.Settings.IsPasswordAutosaveEnabled=false;view.Settings.IsGeneralAutofillEnabled=false;view.Settings.AreDevToolsEnabled=false;
        // Every navigation, including redirects, is checked and canceled if it is not allowlisted.
        // A host starting with "login." switches the label to the sign-in prompt.
        view.NavigationStarting+=(_,e)=>{latestNavigation=e.NavigationId;if(!AvdNavigation283.Allowed(e.Uri)){e.Cancel=true;state.Text="Weiterleitung außerhalb des freigegebenen Microsoft-Zugangs blockiert.";Save("external-navigation-blocked");return;}state.Text=new Uri(e.Uri).IdnHost.StartsWith("login.")?"Microsoft-Anmeldung – bitte selbst anmelden.":ReadyMessage;Save("loading-microsoft");};
        // A ConnectionAborted failure is neither reported nor treated as loaded, so the label is
        // left as it was.
        view.NavigationCompleted+=(_,e)=>{if(e.NavigationId!=latestNavigation)return;if(!e.IsSuccess&&e.WebErrorStatus!=CoreWebView2WebErrorStatus.ConnectionAborted){state.Text="Microsoft-Zugang konnte nicht geladen werden: "+e.WebErrorStatus;Save("navigation-failed",e.WebErrorStatus.ToString());}else if(e.IsSuccess){state.Text=ReadyMessage;Save("microsoft-page-loaded");}};
        view.ServerCertificateErrorDetected+=(_,e)=>{e.Action=CoreWebView2ServerCertificateErrorAction.Cancel;state.Text="Die Identität des Microsoft-Zugangs konnte nicht bestätigt werden. Verbindung blockiert.";Save("certificate-rejected");};
        view.PermissionRequested+=(_,e)=>e.State=CoreWebView2PermissionState.Deny;
        view.DownloadStarting+=(_,e)=>{e.Cancel=true;state.Text="Dateidownloads sind in diesem AVD-Zugang ausgeschaltet.";};
        // The deferral keeps the request pending across the awaits until the popup's WebView
        // exists and is handed back as NewWindow. Because Handled is true, a blocked address gets
        // no window at all. On failure the half-built popup is closed.
        view.NewWindowRequested+=async(_,e)=>{using var defer=e.GetDeferral();e.Handled=true;if(!AvdNavigation283.Allowed(e.Uri)){state.Text="Externes Fenster blockiert.";Save("external-window-blocked");return;}var popup=new AvdWindow283(folder,profile,false,environment,null,targetName,remember,keyboard);children.Add(popup);popup.FormClosed+=(_,_)=>children.Remove(popup);try{popup.Show(this);await popup.Initialize();e.NewWindow=popup.web.CoreWebView2;}catch(Exception caught){popup.Close();state.Text="Anmeldefenster konnte nicht geöffnet werden: "+caught.GetType().Name;Save("popup-failed",caught.GetType().Name);}};
        // A crashed process is only reported here and is not recreated, so the window must be
        // reopened.
        view.ProcessFailed+=(_,e)=>{state.Text="Die Verbindungskomponente wurde beendet. Bitte das AVD-Fenster erneut öffnen.";Save("web-process-failed",e.ProcessFailedKind.ToString());};
        Save("component-ready");
    }
}
