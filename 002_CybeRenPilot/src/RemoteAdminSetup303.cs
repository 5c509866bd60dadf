/*
 * Installs and checks an extra remote-admin helper service, using two runs of the same executable.
 * Review runs unelevated: it shows a window whose button starts this executable elevated with
 * "--admin-install303", and waits for that run to exit with code 0. Install runs in the elevated
 * process. It copies the executable, writes the helper config, creates, reconfigures or starts the
 * helper service and checks it over its named pipe. It then installs the UI copy and shortcuts and
 * writes a proof file. Both entry points call Scope first, and Install confirms at the end that
 * the existing USB service kept its process id and ImagePath.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading.Channels;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Security.Principal;

namespace CybeRen.Pilot;

public static class RemoteAdminSetup303
{
    /// <summary>
    /// Shared guard for both entry points. It throws unless the machine name is one of the two
    /// listed (case-insensitive) and Release107.RequireTarget passes. It also throws when the
    /// upgrade profile reports a fresh machine, so this setup only runs on top of an existing
    /// installation.
    /// </summary>
    private static void Scope()
    {
        if (!new[]{"HOST-NB-01","HOST-PC-01"}.Contains(Environment.MachineName, StringComparer.OrdinalIgnoreCase)) throw new IOException("Einrichtung nur auf Jonas' beiden freigegebenen Rechnern.");
        Release107.RequireTarget();
        if (UpgradeProfile234.Current.IsFresh) throw new IOException("Vorhandene USB-Connect-Einrichtung erforderlich.");
    }
    /// <summary>
    /// Unelevated entry point. It returns 0 once the window closes; failures during setup stay
    /// inside the window as text instead of ending the method.
    /// </summary>
    public static int Review()
    {
        Scope(); ApplicationConfiguration.Initialize();
        using var form = new Form { Text = "USB Connect · Adminfenster einrichten", ClientSize = new Size(640, 320), StartPosition = FormStartPosition.CenterScreen, Font = Style.Font(10f) };
        var text = new Label { Dock = DockStyle.Fill, Padding = new Padding(24), Text = "Der zusätzliche Fernwartungshelfer wird auf0.4.104 aktualisiert. Beim Schließen einer Adminabfrage wird eine überholte Aufnahme verworfen und nach erneuter Sicherheitsprüfung wiederholt.\n\nWindows-Sperre, Abmeldung und das Ende der Fernwartung beenden weiterhin den Zugriff. Auf dem geschützten Bildschirm dient Strg+Alt+Umschalt+F11 als zusätzliche Stopptaste.\n\nWindows verlangt die persönliche Bestätigung direkt an diesem Rechner. Nur der zusätzliche Admin-Helfer wird dafür neu gestartet. Der vorhandene USB-Dienst wird nicht geändert oder neu gestartet. Die erste echte Administratorabfrage muss danach gemeinsam geprüft werden." };
        var button = new Button { Dock = DockStyle.Bottom, Height = 48, Text = "Adminfenster-Unterstützung einrichten" };
        // The button is disabled for the whole attempt so a second click cannot start a second
        // elevated child. Any exception, including a declined elevation prompt surfacing from
        // Process.Start, re-enables the button and shows the message.
        button.Click += async (_, _) => {
            button.Enabled = false;
            try {
                // Previous is captured before elevation so the old UI window can be waited on
                // later. The 15-minute wait throws on timeout, which lands in the catch and leaves
                // the button usable. The installed UI is started only when its hash equals this
                // executable's hash.
                using(var previous=Previous()){using var child=Process.Start(new ProcessStartInfo(Environment.ProcessPath!,"--admin-install303"){UseShellExecute=true,Verb="runas"})??throw new IOException("Windows-Bestätigung fehlt.");await child.WaitForExitAsync();if(child.ExitCode!=0)throw new IOException("Einrichtung nicht abgeschlossen.");text.Text="Admin-Helfer und neue Oberfläche eingerichtet. Die USB-Verbindung läuft weiter. Bitte jetzt am USB-Connect-Symbol neben der Uhr ‚Oberfläche beenden‘ wählen. Die installierte Fassung öffnet danach automatisch. Nur die Fernwartung muss neu verbunden werden. Anschließend die Administratorabfrage gemeinsam prüfen.";if(previous!=null){using var timeout=new CancellationTokenSource(TimeSpan.FromMinutes(15));await previous.WaitForExitAsync(timeout.Token);}if(PendingPortal239.Hash(ProductSetup.ApplicationFile)!=PendingPortal239.Hash(Environment.ProcessPath!))throw new IOException("Installierte Fassung nicht bestätigt.");Process.Start(new ProcessStartInfo(ProductSetup.ApplicationFile){UseShellExecute=true});form.Close();}
            } catch(Exception ex){ text.Text="Einrichtung noch offen: "+ex.Message; button.Enabled=true; }
        };
        form.Controls.Add(text);form.Controls.Add(button);Application.Run(form);return 0;
    }
    /// <summary>
    /// Finds the running UI process that the user is asked to close. It returns null when none is
    /// found and throws when more than one is found. The caller owns and disposes the returned
    /// Process.
    /// </summary>
    private static Process? Previous()
    {
        var session=Process.GetCurrentProcess().SessionId;var found=new List<Process>();
        foreach(var p in Process.GetProcessesByName("USB-Connect-Fernwartungstest-0.4.96").Concat(Process.GetProcessesByName("USB-Connect-Fernwartungstest-0.4.98")).Concat(Process.GetProcessesByName("USB-Connect-Fernwartungstest-0.4.100")).Concat(Process.GetProcessesByName("TorraRix")))
        {
            // A candidate must be another process in the same session with a main window. Its
            // module hash must be this executable's own hash or one of the fixed hashes. Every
            // rejected process, and any process whose module cannot be read (the catch), is
            // disposed right away.
            try{if(p.Id!=Environment.ProcessId&&p.SessionId==session&&p.MainWindowHandle!=nint.Zero){string? module=p.MainModule?.FileName;if(module!=null&&new[]{PendingPortal239.Hash(Environment.ProcessPath),"EA409B0E9A1BC308858011DE6296B69E347A39C804889034BFB143CF8670AA27","1020856559819AB2C0CF8604E4C385A5284B119BE639C1210C0800B5A1C89D67","A1B952FA9D8DF0A12E14EB1A74CB377DA2466B2CDC07005200359F8B1C45C61F","DBFDE688681166C4E85AD6616D544DBE255F14A2C8245C77632ED859413DB966","214157AAAE603F33FF1988447DACDE5D1AF29622F735A88A56069B7036A61DF4","7A9C1F003095E6AAC0888CA30731A95933A85308491EDD5CAF0872968C2ED8A5", "97F34D0EA08F192AFEEA17B554A4E659EC8F53E8C192818DD1F8BB4595226FFE"}.Contains(PendingPortal239.Hash(module)))found.Add(p);else p.Dispose();}else p.Dispose();}catch{p.Dispose();}
        }
        // All found handles are disposed before throwing, because none will reach the caller.
        if(found.Count>1){foreach(var p in found)p.Dispose();throw new IOException("Mehrere Oberflächen geöffnet; bitte prüfen.");}return found.SingleOrDefault();
    }
    /// <summary>
    /// Runs sc.exe from the system folder with each argument added separately to ArgumentList. That
    /// is why callers pass "binPath=" and its value as two items. Stdout and stderr are drained
    /// concurrently so a full pipe buffer cannot stall the child. A run longer than 15 seconds
    /// throws on cancellation, and a nonzero exit code throws with the code in the message.
    /// </summary>
    private static async Task Sc(params string[] args)
    {
        var start=new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"sc.exe")){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};foreach(string argument in args)start.ArgumentList.Add(argument);
        using var process=Process.Start(start)??throw new IOException("Zusätzlicher Helfer konnte nicht eingerichtet werden.");var output=process.StandardOutput.ReadToEndAsync();var error=process.StandardError.ReadToEndAsync();using var deadline=new CancellationTokenSource(TimeSpan.FromSeconds(15));await process.WaitForExitAsync(deadline.Token);await Task.WhenAll(output,error);if(process.ExitCode!=0)throw new IOException("Windows hat die Einrichtung des zusätzlichen Helfers abgelehnt ("+process.ExitCode+").");
    }
    private static void Health()
    {
        // The client lets the server impersonate it, so the helper can identify the caller.
        using var pipe=new NamedPipeClientStream(".","NorneVel.Usb.RemoteAdmin303",PipeDirection.InOut,PipeOptions.Asynchronous,TokenImpersonationLevel.Impersonation);
        using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(8));
        // One 8-second token covers connect, write, read and handshake; the connect itself is
        // limited to 5000 ms.
        pipe.ConnectAsync(5000,timeout.Token).GetAwaiter().GetResult();
        // Before any message is sent, the pipe and the service's expected process id are handed to
        // RemoteHelpLocalPipe.RequireServer.
        uint expected=RemoteAdminPaths303.Pid();RemoteHelpLocalPipe.RequireServer(pipe,expected);
        RemoteAdminWire303.Write(pipe,Wire.Serialize(new RemoteAdminMessage303("health",null,null,0)),timeout.Token).GetAwaiter().GetResult();
        var reply=Wire.Parse<RemoteAdminReply303>(RemoteAdminWire303.Read(pipe,timeout.Token).GetAwaiter().GetResult());
        // The reply must be Ok and echo the same pid as the expected one, and only then does the
        // handshake step run.
        if(!reply.Ok||reply.Pid!=expected)throw new IOException("Admin-Helfer antwortet nicht bestätigt.");RemoteAdminHandshake308.Received(pipe,reply,timeout.Token).GetAwaiter().GetResult();
    }
    /// <summary>
    /// Elevated entry point. It returns 0 only after every step has passed; any failure throws, and
    /// nothing is rolled back.
    /// </summary>
    public static int Install()
    {
        Scope();if(!ServicePaths.Admin)throw new UnauthorizedAccessException("Persönliche Windows-Bestätigung erforderlich.");
        // A missing user SID becomes an empty string, which will not match a stored owner SID.
        // Only the SID recorded in the machine settings may install.
        string sid=WindowsIdentity.GetCurrent().User?.Value??"";var settings=Wire.Parse<MachineSettings>(File.ReadAllText(ServicePaths.Settings));if(sid!=settings.OwnerSid)throw new UnauthorizedAccessException("Bestätigung durch den bisherigen Einrichter erforderlich.");
        using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(15));
        var context=LocalServiceClient.Call<RemoteHelpProductContext>("remote-context",new Query(),false,timeout.Token).GetAwaiter().GetResult();
        if(string.IsNullOrEmpty(context.Info.IssuerPublicKey))throw new IOException("Bestehender Fernwartungszugang nicht bestätigt.");
        // Single throws if the board lists no host, or more than one host, with the registered id.
        var host=context.Board.Hosts.Single(x=>x.Id==context.Registration.HostId);
        var config=new RemoteAdminConfig303(sid,context.Registration.TenantId,context.Registration.HostId,RemoteHelpPermit.CertificateHash(host.Certificate),context.Info.IssuerPublicKey);
        // The USB service's pid and ImagePath are saved here so the check near the end can prove
        // neither changed.
        uint servicePid=LocalServiceClient.ServicePid(false);if(servicePid==0)throw new IOException("Vorhandener USB-Dienst läuft nicht.");
        string serviceKey=@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\"+ServicePaths.Name(false),originalService=Convert.ToString(Registry.GetValue(serviceKey,"ImagePath",""))??"";
        string? existingImage=Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\NorneVelUsbRemoteAdmin303","ImagePath",null) as string;
        string expectedImage="\""+RemoteAdminPaths303.Executable+"\" --admin-service303";
        string legacyImage="\""+Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"NORNEVEL Remote Admin","v0.4.102","TorraRix.exe")+"\" --admin-service303";
        bool current=existingImage==expectedImage;
        // An existing helper service is accepted only in two cases. Either its ImagePath already
        // equals expectedImage, or it equals the legacy path and that file's hash matches the
        // fixed value. Anything else aborts before any file or service is touched.
        if(existingImage!=null&&!current&&(existingImage!=legacyImage||PendingPortal239.Hash(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"NORNEVEL Remote Admin","v0.4.102","TorraRix.exe"))!="214157AAAE603F33FF1988447DACDE5D1AF29622F735A88A56069B7036A61DF4"))throw new IOException("Vorhandener Admin-Helfer stimmt nicht mit dem bestätigten eigenen Stand überein.");
        ProductSetup.PrivateDirectory(RemoteAdminPaths303.Directory,true);ProductSetup.PrivateDirectory(Path.Combine(RemoteAdminPaths303.Directory,"proofs"),true);
        string source=Environment.ProcessPath!;
        // Existing files are never overwritten: a present file must match by hash, otherwise the
        // copy is made with overwrite false. The recheck on the next line also covers the
        // fresh-copy case.
        if(File.Exists(RemoteAdminPaths303.Executable)){if(PendingPortal239.Hash(source)!=PendingPortal239.Hash(RemoteAdminPaths303.Executable))throw new IOException("Abweichende Helferdatei dieser Version vorhanden.");}else File.Copy(source,RemoteAdminPaths303.Executable,false);
        if(PendingPortal239.Hash(source)!=PendingPortal239.Hash(RemoteAdminPaths303.Executable))throw new IOException("Helferkopie stimmt nicht überein.");
        // An existing config must equal the one built from the current context; otherwise it is
        // written once.
        if(File.Exists(RemoteAdminPaths303.Config)){if(Wire.Parse<RemoteAdminConfig303>(File.ReadAllText(RemoteAdminPaths303.Config))!=config)throw new IOException("Abweichende Helferkonfiguration vorhanden.");}else File.WriteAllText(RemoteAdminPaths303.Config,Wire.Serialize(config));
        // A missing service is created to start automatically under LocalSystem.
        if(existingImage==null)Sc("create","NorneVelUsbRemoteAdmin303","binPath=",expectedImage,"start=","auto","obj=","LocalSystem","DisplayName=","NORNEVEL Fernwartung · Adminfenster").GetAwaiter().GetResult();
        else if(!current)
        {
            // A legacy service is stopped and waited on for up to 8 seconds before its binPath is
            // changed. Services that are already current skip this branch.
            using(var service=new ServiceController("NorneVelUsbRemoteAdmin303")){if(service.Status!=ServiceControllerStatus.Stopped){Sc("stop","NorneVelUsbRemoteAdmin303").GetAwaiter().GetResult();service.WaitForStatus(ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(8));}Sc("config","NorneVelUsbRemoteAdmin303","binPath=",expectedImage).GetAwaiter().GetResult();}
        }
        // Each ServiceController is created anew so its Status is read fresh rather than cached
        // from before the start.
        using(var service=new ServiceController("NorneVelUsbRemoteAdmin303")){if(service.Status!=ServiceControllerStatus.Running)Sc("start","NorneVelUsbRemoteAdmin303").GetAwaiter().GetResult();}
        using(var service=new ServiceController("NorneVelUsbRemoteAdmin303"))service.WaitForStatus(ServiceControllerStatus.Running,TimeSpan.FromSeconds(8));
        // The pipe health check runs before the UI copy and shortcuts, so a helper that does not
        // answer leaves those untouched.
        Health();
        string appPath=ProductSetup.ApplicationFile;ProductSetup.PrivateDirectory(Path.GetDirectoryName(appPath)!,true);
        if(File.Exists(appPath)){if(PendingPortal239.Hash(appPath)!=PendingPortal239.Hash(source))throw new IOException("Abweichende Oberfläche dieser Version vorhanden.");}else File.Copy(source,appPath,false);
        ProductSetup.CreateShortcuts(false);
        var common=ShortcutUpgrade241.Common(UpgradeProfile234.Current,appPath);var userShortcuts=ShortcutUpgrade241.Personal(sid,UpgradeProfile234.Current,appPath);
        // Any skipped shortcut, whether common or personal, counts as a failed install.
        if(common.Skipped+userShortcuts.Skipped>0)throw new IOException("Startverknüpfungen nicht vollständig aktualisiert.");
        UserLaunch237.Apply(sid,UpgradeProfile234.Current);
        if(LocalServiceClient.ServicePid(false)!=servicePid||Convert.ToString(Registry.GetValue(serviceKey,"ImagePath",""))!=originalService)throw new IOException("USB-Dienstzustand während Einrichtung geändert; prüfen.");
        // The proof file name uses a UTC timestamp, so repeated runs add files rather than replace
        // one. LiveUacTestPassed is written as false; the other flags restate what the earlier
        // checks enforced.
        string evidence=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TorraRix","Remote303");Directory.CreateDirectory(evidence);File.WriteAllText(Path.Combine(evidence,"prepared-"+DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss")+".json"),Wire.Serialize(new{Prepared=true,LiveUacTestPassed=false,Version=ProductSetup.Version,Machine=Environment.MachineName,UsbServicePidBeforeAndAfter=servicePid,UsbServicePathUnchanged=true,UsbServiceStopOrStart=false,Helper="NorneVelUsbRemoteAdmin303",HelperUpdated=existingImage!=null&&!current,WorkerThread="MTA",UiTarget=appPath,SHA256=PendingPortal239.Hash(source)}));return 0;
    }
}
