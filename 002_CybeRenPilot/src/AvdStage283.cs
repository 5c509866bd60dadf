/*
 * Performs an elevated user-interface update in two halves. Review shows the license notices, and
 * on confirmation relaunches the running executable with the runas verb, passing "--avd-stage296"
 * and a fixed report path, then waits for it. Run performs the elevated work. It checks the
 * machine, administrator rights, the upgrade profile, the setup owner's SID and the report path.
 * It snapshots the service PID and image path, places the executable, updates the shared and
 * personal shortcuts, and re-checks the snapshot. The report is written only after every step
 * succeeds, and Review treats its presence together with exit code 0 as the sole proof of success.
 */
using System.Diagnostics;
using System.Text;

namespace CybeRen.Pilot;

static class AvdStage283 {
    public static int Review() {
        ApplicationConfiguration.Initialize();
        using var form = new Form {
            Text = "USB Connect · AVD-Appprüfung 0.4.93",
            ClientSize = new Size(680,450),
            StartPosition = FormStartPosition.CenterScreen,
            Font = Style.Font(10)
        };
        var status = new Label {
            Dock = DockStyle.Top,
            Height = 115,
            Padding = new Padding(20),
            Text = "AVD-Zugang in der normalen App prüfen. Nur die Oberfläche und Startverknüpfungen werden aktualisiert. Der USB-Dienst läuft weiter. WithSecure bleibt unverändert.\n\nDu wählst ausdrücklich, ob Microsoft auf diesem Windows-Benutzer angemeldet bleiben darf."
        };
        // Two embedded resources are decoded as UTF-8 and shown one after the other.
        var notices = new TextBox {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Text = Encoding.UTF8.GetString(ProductSetup.Resource("LicenseWebView")) + "\r\n\r\n" + Encoding.UTF8.GetString(ProductSetup.Resource("NoticeWebView"))
        };
        // After a successful run the same button closes the form instead of starting again.
        bool prepared = false;
        var apply = new Button {
            Dock = DockStyle.Bottom,
            Height = 50,
            Text = "Hinweise bestätigt · Oberfläche vorbereiten"
        };
        apply.Click += async (_, _) => {
            if (prepared) {
                form.Close();
                return;
            }
            // The button is disabled so that a second elevated process cannot start while one is
            // running.
            apply.Enabled = false;
            try
            {
                const string output = @"C:\Users\JonasBeispiel\OneDrive - Beispiel Hardware & Service\BEISPIEL - Dokumente\Daten\ChatGPT\Second Brain\work\usb-relay\azure-migration\product296-20261202\notebook-ui-stage296.json";
                // A pre-existing report is refused because the later existence check could not
                // tell it apart from a fresh one.
                if(File.Exists(output)) throw new IOException("Prüfbericht bereits vorhanden.");
                // UseShellExecute with the "runas" verb requests elevation. A declined prompt
                // surfaces as an exception, which is handled in the catch below.
                var start=new ProcessStartInfo(Environment.ProcessPath!){UseShellExecute=true,Verb="runas"};
                start.ArgumentList.Add("--avd-stage296");start.ArgumentList.Add(output);
                using var process=Process.Start(start)??throw new IOException("Update nicht gestartet.");
                await process.WaitForExitAsync();
                // A nonzero exit code or a missing report both count as failure.
                if(process.ExitCode!=0||!File.Exists(output))throw new IOException("Update nicht bestätigt.");
                status.Text="Oberfläche 0.4.93 vorbereitet. Bitte nur die bisherige USB-Connect-Oberfläche beenden und über die aktualisierte Verknüpfung erneut öffnen. Die USB-Verbindung läuft weiter.";
                    prepared = true;
                    apply.Text = "Fertig";
                    apply.Enabled = true;
                    return;
            }
            catch(Exception caught)
            {
                status.Text="Vorbereitung nicht abgeschlossen: "+caught.GetType().Name;
                apply.Enabled=true;
            }
        };
        form.Controls.Add(notices); form.Controls.Add(status); form.Controls.Add(apply);
        Application.Run(form);
        return 0;
    }

    public static int Run(string output)
    {
        try
        {
            // The run is restricted to one fixed machine name and requires administrator rights.
            if(Environment.MachineName!="BSP-NB-01"||!ServicePaths.Admin) throw new IOException("Oberflächenupdate nur auf Jonas' bestätigtem Notebook.");
            var stage=UpgradeProfile234.Current;
            if(stage.Name!="TorraRixPair65"||stage.IsFresh) throw new IOException("Falsches Notebookprofil.");
            var settings=Wire.Parse<MachineSettings>(File.ReadAllText(ServicePaths.Settings));
            // Only the user whose SID was stored as owner in the machine settings may run this.
            if(settings.OwnerSid!=System.Security.Principal.WindowsIdentity.GetCurrent().User!.Value) throw new IOException("Bisheriger Einrichter erforderlich.");
            const string folder=@"C:\Users\JonasBeispiel\OneDrive - Beispiel Hardware & Service\BEISPIEL - Dokumente\Daten\ChatGPT\Second Brain\work\usb-relay\azure-migration\product296-20261202";
            // GetFullPath normalizes relative or ".." forms before the case-sensitive comparison
            // with the one allowed report file.
            if(Path.GetFullPath(output)!=Path.Combine(folder,"notebook-ui-stage296.json")||!Directory.Exists(folder))throw new IOException("Falscher Prüfpfad.");
            uint pid=LocalServiceClient.ServicePid(false);
            // The service PID and image path are captured here and compared again before the
            // report is written. A missing value becomes an empty string.
            string image=Convert.ToString(Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\"+stage.Name,"ImagePath",""))??"";
            string app=ProductSetup.ApplicationFile;
            ProductSetup.PrivateDirectory(Path.GetDirectoryName(app)!,true);
            string source=Environment.ProcessPath!;
            string hash=PendingPortal239.Hash(source);
            // An existing application file is accepted only if it is not a reparse point and its
            // hash matches the running executable. Otherwise the executable is copied without
            // overwriting.
            if(File.Exists(app))
            {
                if((File.GetAttributes(app)&FileAttributes.ReparsePoint)!=0||PendingPortal239.Hash(app)!=hash)throw new IOException("Andere Datei dieser Version vorhanden.");
            }
            else File.Copy(source,app,false);
            ProductSetup.CreateShortcuts(false);
            // Any skipped shared shortcut aborts the run before personal shortcuts are touched.
            if(ShortcutUpgrade241.Common(stage,app).Skipped>0)throw new IOException("Gemeinsame Startverknüpfungen nicht vollständig aktualisiert.");
            ShortcutUpgrade241.Personal(settings.OwnerSid,stage,app);
            UserLaunch237.Apply(settings.OwnerSid,stage);
            // WScript.Shell is late-bound through COM to read and rewrite .lnk files.
            dynamic? shortcutService=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!);
            int personal=0;
            // This covers the current user's desktop and Start-menu Programs folders with two
            // names each, so at most four shortcuts are processed.
            foreach(string base0 in new[]{Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),Environment.GetFolderPath(Environment.SpecialFolder.Programs)})
            foreach(string name in new[]{"USB Connect Notebook.lnk","BEISPIEL USB Connect.lnk"}){
                string link=Path.Combine(base0,name);
                if(!File.Exists(link)||(File.GetAttributes(base0)&FileAttributes.ReparsePoint)!=0)continue;
                ServicePaths.RegularDirectory(base0);
                if((File.GetAttributes(link)&FileAttributes.ReparsePoint)!=0)continue;
                dynamic shortcut=shortcutService!.CreateShortcut(link);
                // Only shortcuts whose current target InstalledPath accepts for this profile and
                // version are retargeted.
                if(!PendingPortal239.InstalledPath((string)shortcut.TargetPath,stage,new Version(ProductSetup.Version)))continue;
                shortcut.TargetPath=app;shortcut.WorkingDirectory=Path.GetDirectoryName(app);
                shortcut.IconLocation=app+",0";shortcut.Save();personal++;
            }
            // If the service restarted or its image path changed during the run, no report is
            // written, and Review reports failure.
            if(LocalServiceClient.ServicePid(false)!=pid||Convert.ToString(Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\"+stage.Name,"ImagePath",""))!=image)throw new IOException("Dienst wurde inzwischen geändert; keine weitere Aktion.");
            File.WriteAllText(output,Wire.Serialize(new { Passed=true,Version=ProductSetup.Version,Profile=stage.Name,ServicePid=pid,ServicePathUnchanged=true,PersonalShortcutsUpdated=personal,Target=app,SHA256=hash,NoServiceStopOrStart=true }));
            return 0;
        }
        catch(Exception caught)
        {
            // Only the exception type and message go to stderr. Exit code 1 leaves no report.
            Console.Error.WriteLine(caught.GetType().Name+": "+caught.Message);
            return 1;
        }
    }
}
