/*
 * Shows a window whose button hands the session over from the one running earlier
 * remote-maintenance interface to this executable started with --remote-normal302. Run first gates
 * on the target check, two allowed machine names and an existing pairing profile. The click
 * handler scans processes, waits for the matching interface to exit and confirms that the USB
 * service kept its process id and registry ImagePath. Only then does it write a JSON record and
 * relaunch. Scanned processes that don't qualify are disposed at once, and the kept one is
 * disposed when the handler's using scope ends.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
namespace CybeRen.Pilot;
internal static class RemoteUi302
{
	public static int Run()
	{
		Release107.RequireTarget();
		// The machine name comparison ignores case, so a lower-case spelling of either allowed
		// name also passes.
		if(!new[]{"PC-ALPHA-01","PC-BETA-01"}.Contains(Environment.MachineName,StringComparer.OrdinalIgnoreCase))throw new IOException("Dieser Test ist nur für die beiden bestätigten Rechner vorgesehen.");
		var profile=UpgradeProfile234.Current;if(profile.IsFresh)throw new IOException("Vorhandene Kopplung erforderlich.");
		ApplicationConfiguration.Initialize();
		using var form=new Form{Text="USB Connect · Fernwartungstest 0.4.113",ClientSize=new Size(600,280),StartPosition=FormStartPosition.CenterScreen,Font=Style.Font(10)};
		var message=new Label{Dock=DockStyle.Fill,Padding=new Padding(24),Text=
			"Die Korrektur ist für diesen Rechner bereit. Der Test wechselt nur die Oberfläche; der USB-Dienst und die Kopplung laufen weiter.\n\n" +
			"1. Wartefunktion starten.\n2. Am USB-Connect-Symbol neben der Uhr ‚Oberfläche beenden‘ wählen.\n\n" +
			"Die neue Oberfläche öffnet danach automatisch. Der Fernzugriff muss anschließend neu verbunden werden."};
		var apply=new Button{Dock=DockStyle.Bottom,Height=48,Text="Korrigierte Oberfläche testen"};
		// Disabling the button stops a second overlapping run, and the catch at the end re-enables
		// it and shows the failure message.
		apply.Click+=async(_,_)=>{apply.Enabled=false;try{
			var session=Process.GetCurrentProcess().SessionId;
			var previousCandidates=new List<Process>();
			var known=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase)
			{
				["USB-Connect-Fernwartungstest-0.4.108.exe"]="8D9C7FF412C4067E0C7818DD74B59277258BD12FA96A6093F4EEAE2C917ED8BC",
				["USB-Connect-Fernwartungstest-0.4.106.exe"]="32053489E943D13DDD536FC5EC16AC34637778B766A910410AC1A4A6DDBA1AA9",
				["USB-Connect-Fernwartungstest-0.4.96.exe"]="EA409B0E9A1BC308858011DE6296B69E347A39C804889034BFB143CF8670AA27",
				["USB-Connect-Fernwartungstest-0.4.97.exe"]="1020856559819AB2C0CF8604E4C385A5284B119BE639C1210C0800B5A1C89D67",
				["USB-Connect-Fernwartungstest-0.4.101.exe"]="DBFDE688681166C4E85AD6616D544DBE255F14A2C8245C77632ED859413DB966",
				["USB-Connect-Fernwartungstest-0.4.103.exe"]="7A9C1F003095E6AAC0888CA30731A95933A85308491EDD5CAF0872968C2ED8A5"};
			// Candidates are processes named TorraRix plus each known file name without ".exe".
			// One is kept only if it is in this session, has a main window, and either sits at the
			// installed path for the current version or has the SHA-256 listed for its exact file
			// name.
			foreach(var process in Process.GetProcessesByName("TorraRix")
				.Concat(known.Keys.SelectMany(name=>Process.GetProcessesByName(Path.GetFileNameWithoutExtension(name)))))
			{
				try
				{
					if(process.SessionId==session&&process.MainWindowHandle!=default&&process.MainModule?.FileName is{} processPath&&
						(PendingPortal239.InstalledPath(processPath,profile,new Version(ProductSetup.Version))||
						known.TryGetValue(Path.GetFileName(processPath),out var hash)&&PendingPortal239.Hash(processPath)==hash))
					{
						previousCandidates.Add(process);
						continue;
					}
					process.Dispose();
				}
				catch{process.Dispose();}
			}
			// With no earlier interface running there is nothing to hand over, so the new mode
			// starts directly.
			if(previousCandidates.Count==0)
			{
				Process.Start(new ProcessStartInfo(Environment.ProcessPath!,"--remote-normal302"){UseShellExecute=true});
				form.Close();
				return;
			}
			// Two or more matches cannot be told apart, so the switch stops instead of picking
			// one.
			if(previousCandidates.Count!=1)throw new IOException("Bitte zuerst die bisherige USB-Connect-Oberfläche öffnen; genau eine laufende Oberfläche wird benötigt.");
			using var previous=previousCandidates.Single();
			var pid=LocalServiceClient.ServicePid();
			var serviceKey=@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\"+profile.Name;
			var image=Convert.ToString(Registry.GetValue(serviceKey,"ImagePath",""))??"";
			// This early close applies only if the service is running (pid above 0), the candidate
			// is not the service process, the session id is non-zero, and the candidate is the
			// installed build with this one hash.
			if(pid>0&&previous.Id!=pid&&session>0&&previous.MainModule?.FileName is{} oldPath&&
				PendingPortal239.InstalledPath(oldPath,profile,new Version(ProductSetup.Version))&&
				PendingPortal239.Hash(oldPath)=="3C62B5E0926DB0714655477CE7B4CE36A71694A47F88E2ADC4C989CB535AA0C4")
			{
				var started=previous.StartTime.ToUniversalTime().Ticks;
				previous.CloseMainWindow();
				using var grace=new CancellationTokenSource(TimeSpan.FromSeconds(3));
				// If it is still running after 3 seconds, its details are re-read. A changed id,
				// session, start time, module path or file hash means it may no longer be the same
				// program, so it is not killed.
				try{await previous.WaitForExitAsync(grace.Token);}
				catch(OperationCanceledException)
				{
					previous.Refresh();
					if(previous.Id==LocalServiceClient.ServicePid()||previous.SessionId!=session||
						previous.StartTime.ToUniversalTime().Ticks!=started||previous.MainModule?.FileName!=oldPath||
						PendingPortal239.Hash(oldPath)!="3C62B5E0926DB0714655477CE7B4CE36A71694A47F88E2ADC4C989CB535AA0C4")
						throw new IOException("Bisherige Oberfläche nicht eindeutig bestätigt.");
					previous.Kill();
					using var ending=new CancellationTokenSource(TimeSpan.FromSeconds(5));
					await previous.WaitForExitAsync(ending.Token);
				}
			}
			// If the early close already ended the process, the following wait returns at once.
			// Otherwise the user ends it from the icon by the clock, and after 10 minutes the
			// cancellation lands in the catch.
			message.Text="Bereit. Bitte jetzt am USB-Connect-Symbol neben der Uhr ‚Oberfläche beenden‘ wählen. Nur die Fernwartung wird dabei beendet. Die neue Oberfläche startet automatisch; der USB-Dienst läuft weiter.";
			using var timeout=new CancellationTokenSource(TimeSpan.FromMinutes(10));
			await previous.WaitForExitAsync(timeout.Token);
			// Comparing the pid and ImagePath with the values taken before the switch shows the
			// service was neither restarted nor repointed.
			if(LocalServiceClient.ServicePid()!=pid||Convert.ToString(Registry.GetValue(serviceKey,"ImagePath",""))!=image)
				throw new IOException("Dienstzustand geändert; bitte prüfen.");
			var dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TorraRix","Remote302");
			Directory.CreateDirectory(dir);
			// The file name is stamped to the UTC second, so two switches within one second
			// overwrite the same file.
			File.WriteAllText(Path.Combine(dir,"ui-switch-"+DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss")+".json"),
				Wire.Serialize(new{Version=ProductSetup.Version,Machine=Environment.MachineName,ServicePidBeforeAndAfter=pid,ServicePathUnchanged=true,
					NoServiceStopOrStart=true,SourceSHA256=PendingPortal239.Hash(Environment.ProcessPath!)}));
			Process.Start(new ProcessStartInfo(Environment.ProcessPath!,"--remote-normal302"){UseShellExecute=true});
			form.Close();
		}
		catch(Exception e){message.Text="Wechsel nicht abgeschlossen: "+e.Message;apply.Enabled=true;}};
		form.Controls.Add(message);form.Controls.Add(apply);Application.Run(form);return 0;
	}
}
