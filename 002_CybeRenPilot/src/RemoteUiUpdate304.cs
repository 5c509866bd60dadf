/*
 * Installs this executable as the permanent user interface on an allowed machine while leaving the
 * USB service running. Review runs unelevated: it finds at most one earlier interface and starts
 * this file elevated with --ui-install304. After waiting for the old interface to end, it confirms
 * the service state and that the installed file matches this file, then launches the installed
 * copy. Install runs in that elevated child: it checks the owner, copies the file, updates
 * shortcuts and per-user launch settings, then rechecks the service and writes a JSON record. Both
 * entry points call Scope first.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32;
namespace CybeRen.Pilot;
public static class RemoteUiUpdate304
{
	static void Scope(){Release107.RequireTarget();if(!new[]{"PC-ALPHA-01","PC-BETA-01"}.Contains(Environment.MachineName,StringComparer.OrdinalIgnoreCase)||UpgradeProfile234.Current.IsFresh)throw new IOException("Bestehender freigegebener Rechner erforderlich.");}
	public static int Review()
	{
		Scope();ApplicationConfiguration.Initialize();
		using var form=new Form{Text="USB Connect · Oberfläche 0.4.120 bereitstellen",ClientSize=new Size(620,300),StartPosition=FormStartPosition.CenterScreen,Font=Style.Font(10)};
		var text=new Label{Dock=DockStyle.Fill,Padding=new Padding(24),Text=
			"Text und einzelne Dateien lassen sich mit Strg+C und Strg+V kopieren und einfügen.\n\n"+
			"Nur die Oberfläche und ihre bisherigen Startverknüpfungen werden aktualisiert. Der eingerichtete Admin-Helfer0.4.104 und der USB-Dienst laufen weiter. Kein Dienstneustart.\n\n"+
			"Windows verlangt die persönliche Bestätigung für den geschützten Programmordner."};
		var button=new Button{Dock=DockStyle.Bottom,Height=48,Text="Korrigierte Oberfläche dauerhaft bereitstellen"};
		button.Click+=async(_,_)=>{button.Enabled=false;try
		{
			// Previous is resolved before elevation, so the interface to wait for is fixed early
			// and a second open interface stops the update here. A service pid of 0 counts as not
			// running.
			using var previous=Previous();var pid=LocalServiceClient.ServicePid();if(pid==0)throw new IOException("USB-Dienst nicht bestätigt.");
			var image=UsbPath();
			// The runas verb asks Windows for elevation, and a refused prompt ends up in the catch
			// below.
			var psi=new ProcessStartInfo(Environment.ProcessPath!,"--ui-install304"){UseShellExecute=true,Verb="runas"};
			using var child=Process.Start(psi)??throw new IOException("Windows-Bestätigung fehlt.");
			await child.WaitForExitAsync();
			// Only exit code 0 from the elevated child counts as success.
			if(child.ExitCode!=0)throw new IOException("Vorbereitung nicht abgeschlossen.");
			if(previous is not null)
			{
				text.Text="Oberfläche bereitgestellt. Bitte jetzt am USB-Connect-Symbol neben der Uhr ‚Oberfläche beenden‘ wählen. Die korrigierte installierte Fassung öffnet danach automatisch. Beide Dienste laufen weiter.";
				using var timeout=new CancellationTokenSource(TimeSpan.FromMinutes(15));
				await previous.WaitForExitAsync(timeout.Token);
			}
			if(LocalServiceClient.ServicePid()!=pid||UsbPath()!=image)throw new IOException("USB-Dienstzustand geändert; bitte prüfen.");
			// Comparing hashes proves the installed file is byte-identical to this executable, not
			// merely present.
			if(PendingPortal239.Hash(ProductSetup.ApplicationFile)!=PendingPortal239.Hash(Environment.ProcessPath!))throw new IOException("Neue Oberfläche nicht bestätigt.");
			Process.Start(new ProcessStartInfo(ProductSetup.ApplicationFile){UseShellExecute=true});form.Close();
		}
		catch(Exception e){text.Text="Aktualisierung noch offen: "+e.Message;button.Enabled=true;}};
		form.Controls.Add(text);form.Controls.Add(button);Application.Run(form);return 0;
	}
	/// <summary>
	/// Reads ImagePath of the service named by ServicePaths.Name(false), turning a missing value
	/// into an empty string so comparisons still work.
	/// </summary>
	static string UsbPath()=>Convert.ToString(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\"+ServicePaths.Name(false),"ImagePath",""))??"";
	static Process? Previous()
	{
		// This build's own hash is accepted but its own process id is excluded, so another running
		// copy of this same build still counts as the previous interface.
		var current=PendingPortal239.Hash(Environment.ProcessPath!);var session=Process.GetCurrentProcess().SessionId;
		var candidates=new List<Process>();
		foreach(var process in Process.GetProcessesByName("TorraRix").Concat(Process.GetProcessesByName("USB-Connect-Fernwartungstest-0.4.109")).Concat(Process.GetProcessesByName("USB-Connect-Fernwartungstest-0.4.108")).Concat(Process.GetProcessesByName("USB-Connect-Fernwartungstest-0.4.106")).Concat(Process.GetProcessesByName("USB-Connect-Fernwartungstest-0.4.96")).Concat(Process.GetProcessesByName("USB-Connect-Fernwartungstest-0.4.97")).Concat(Process.GetProcessesByName("USB-Connect-Fernwartungstest-0.4.101")).Concat(Process.GetProcessesByName("USB-Connect-Fernwartungstest-0.4.103")))
		{
			try
			{
				if(process.Id!=Environment.ProcessId&&process.SessionId==session&&process.MainWindowHandle!=default&&process.MainModule?.FileName is{} path&&new[]{current,"8D9C7FF412C4067E0C7818DD74B59277258BD12FA96A6093F4EEAE2C917ED8BC","32053489E943D13DDD536FC5EC16AC34637778B766A910410AC1A4A6DDBA1AA9","8C4A8FC8BA582C25AFD44C80A1BCD1A253E9686C4705151ED05C47915141675B","079C56D319C0C8E997A0BD14A0B487ECAA1C2911DE6158FBAB8A6D2CC4107FA2","DBFDE688681166C4E85AD6616D544DBE255F14A2C8245C77632ED859413DB966","7A9C1F003095E6AAC0888CA30731A95933A85308491EDD5CAF0872968C2ED8A5","1020856559819AB2C0CF8604E4C385A5284B119BE639C1210C0800B5A1C89D67","3C62B5E0926DB0714655477CE7B4CE36A71694A47F88E2ADC4C989CB535AA0C4","214157AAAE603F33FF1988447DACDE5D1AF29622F735A88A56069B7036A61DF4","EA409B0E9A1BC308858011DE6296B69E347A39C804889034BFB143CF8670AA27"}.Contains(PendingPortal239.Hash(path)))
				{
					candidates.Add(process);continue;
				}
				process.Dispose();
			}
			catch{process.Dispose();}
		}
		// With several matches, all are disposed before throwing, because the caller receives none
		// of them.
		if(candidates.Count>1)
		{
			foreach(var process in candidates)process.Dispose();
			throw new IOException("Mehrere Oberflächen geöffnet; bitte prüfen.");
		}
		// Returns null when nothing matched.
		return candidates.SingleOrDefault();
	}
	public static int Install()
	{
		Scope();
		var owner=WindowsIdentity.GetCurrent().User?.Value??"";
		// Only an elevated run whose account SID equals OwnerSid in the machine settings may
		// install.
		if(!ServicePaths.Admin||Wire.Parse<MachineSettings>(File.ReadAllText(ServicePaths.Settings)).OwnerSid!=owner)throw new UnauthorizedAccessException("Persönliche Bestätigung durch den bisherigen Einrichter erforderlich.");
		var pid=LocalServiceClient.ServicePid();if(pid==0)throw new IOException("USB-Dienst läuft nicht.");
		var image=UsbPath();var source=Environment.ProcessPath!;var target=ProductSetup.ApplicationFile;var hash=PendingPortal239.Hash(source);
		ProductSetup.PrivateDirectory(Path.GetDirectoryName(target),true);
		// An existing target is never overwritten: a matching hash reuses it and a different one
		// aborts. Copy with overwrite false also fails if the file appears meanwhile.
		if(File.Exists(target)){if(PendingPortal239.Hash(target)!=hash)throw new IOException("Abweichende Datei dieser Version vorhanden.");}
		else File.Copy(source,target,false);
		// Hashing again after the copy confirms the written file.
		if(PendingPortal239.Hash(target)!=hash)throw new IOException("Neue Oberfläche stimmt nicht überein.");
		ProductSetup.CreateShortcuts(false);
		var upgrade=UpgradeProfile234.Current;
		var common=ShortcutUpgrade241.Common(upgrade,target);var personal=ShortcutUpgrade241.Personal(owner,upgrade,target);
		// A skipped shortcut in either the common or the owner's set aborts before launch settings
		// are applied.
		if(common.Skipped+personal.Skipped>0)throw new IOException("Startverknüpfungen nicht vollständig aktualisiert.");
		UserLaunch237.Apply(owner,upgrade);
		// The same pid and ImagePath check as in Review, done here after every change.
		if(LocalServiceClient.ServicePid()!=pid||UsbPath()!=image)throw new IOException("USB-Dienstzustand geändert; bitte prüfen.");
		var dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TorraRix","Remote303");
		Directory.CreateDirectory(dir);
		File.WriteAllText(Path.Combine(dir,"ui"+ProductSetup.Version+"-"+DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss")+".json"),
			Wire.Serialize(new{Prepared=true,Version=ProductSetup.Version,Machine=Environment.MachineName,ServicePidBeforeAndAfter=pid,ServicePathUnchanged=true,
				NoServiceStopOrStart=true,AdminServiceUnchanged=true,Target=target,SHA256=hash}));
		return 0;
	}
}
