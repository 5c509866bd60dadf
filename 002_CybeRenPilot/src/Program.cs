/*
 * Routes the command line to one of many entry points and returns that entry point's integer
 * result as the process exit code. Two service modes are checked first, and each records its own
 * failures through an audit call. Every other path runs inside one try block whose catch turns any
 * exception into exit code 1. Checks run top to bottom and the first match returns, so their order
 * decides which flag wins when several could apply. Paths that draw forms call
 * ApplicationConfiguration.Initialize first. Asynchronous runners are completed by blocking, since
 * Main is synchronous and runs on an STA thread.
 */
using System.Security.Cryptography;

using Microsoft.Web.WebView2.Core;
using CybeRen.Pilot;
namespace CybeRen.Pilot;
static class Program {
    /// <summary>
    /// STAThread puts the main thread in a single-threaded apartment, which WinForms windows and
    /// message boxes on this thread require. Returning int lets each branch report success as 0 and
    /// failure as nonzero.
    /// </summary>
    [STAThread] static int Main(string[] args) {
        // The service mode is matched before the general try, so its failures are handled here.
        // The exception is passed to RemoteAdminAudit303.Save under the "service" label with no
        // extra data, and the process exits with 1 instead of reaching the console or message-box
        // handling at the end.
        if(args.Length==1&&args[0]=="--admin-service303") try{return RemoteAdminService303.Run();}catch(Exception e){RemoteAdminAudit303.Save("service",e,null);return 1;}
        // The worker mode takes exactly one extra argument and passes it unchanged to
        // OnDesktopThread. Its errors are saved under a different label than the service mode,
        // again exiting with 1.
        if(args.Length==2&&args[0]=="--admin-worker303") try{return RemoteAdminWorker303.OnDesktopThread(args[1]);}catch(Exception e){RemoteAdminAudit303.Save("worker-error",e,null);return 1;}
        // Everything from here on shares the catch at the end, which chooses how to report an
        // error from the shape of the arguments.
        try {
            // SequenceEqual against a one-element collection matches only when the argument array
            // is exactly that single flag, so extra arguments skip the branch. For example,
            // ["--recovery-tests362","x"] falls through to later checks.
            if(args.AsSpan().SequenceEqual(["--recovery-tests362"])) return RetainedRecovery362.Tests();
            if(args.AsSpan().SequenceEqual(["--admin-status-setup-tests351"])) return AdminStatusSetup351.Tests();
            if(args.AsSpan().SequenceEqual(["--admin-install347"])) return RemoteAdminSetup347.Install();
            if(args.AsSpan().SequenceEqual(["--admin-remove347"])) return RemoteAdminSetup347.Remove(false);
            // Two-argument test modes pass args[1] unchanged to their runner. Initialize is called
            // before any form-based runner starts.
            if(args.Length==2&&args[0]=="--admin-setup-tests347") { ApplicationConfiguration.Initialize(); return RemoteAdminSetupTests347.Run(args[1]); }
            // With no arguments, the executable's own file name selects the mode, so a copy
            // renamed to one of these names starts that mode directly. ProcessPath can be null;
            // GetFileName then returns null and the comparison is false.
            if(args.Length==0&&Path.GetFileName(Environment.ProcessPath)=="USB-Connect-Oberflaeche-0.4.121.exe") return RemoteUiUpdate304.Review();
            if(args.AsSpan().SequenceEqual(["--ui-install304"])) return RemoteUiUpdate304.Install();
            if(args.Length==0&&Path.GetFileName(Environment.ProcessPath)=="USB-Connect-Fernwartungstest-0.4.121.exe") return RemoteUi302.Run();
            // Async runners are completed with GetAwaiter().GetResult(), which blocks this STA
            // thread and rethrows the original exception rather than an AggregateException, so the
            // catch below sees the real error.
            if(args.Length==2&&args[0]=="--remote-tests303") { ApplicationConfiguration.Initialize(); return RemoteTests303.Run(args[1]).GetAwaiter().GetResult(); }
            if(args.Length==0&&Path.GetFileName(Environment.ProcessPath)=="USB-Connect-Admin-Einrichtung-0.4.121.exe") return RemoteAdminSetup347.RunReview();
            // The older 303 flags reach the same RemoteAdminSetup347 methods as the newer ones, so
            // either spelling behaves the same.
            if(args.AsSpan().SequenceEqual(["--admin-setup303"])) return RemoteAdminSetup347.RunReview();
            if(args.AsSpan().SequenceEqual(["--admin-install303"])) return RemoteAdminSetup347.Install();
            if(args.Length==2&&args[0]=="--avd-native-check296") return AvdNativeCheck296.Run(args[1]);
            if(args.Length==2&&args[0]=="--avd-customer-tests297") { ApplicationConfiguration.Initialize(); return AvdCustomerTests297.Run(args[1]).GetAwaiter().GetResult(); }
            if(args.Length==2&&args[0]=="--avd-detection-tests292") { ApplicationConfiguration.Initialize(); return AvdDetectionTests292.Run(args[1]); }
            // Creates the output file's parent folder first so WriteAllText does not fail on a
            // missing directory. GetFullPath resolves a relative path against the current
            // directory, and WriteAllText overwrites any existing file.
            if(args.Length==2&&args[0]=="--avd-detection-read292") { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(args[1]))!); File.WriteAllText(args[1],Wire.Serialize(AvdDetector292.Read()));return 0; }
            // Application.Run blocks until the probe form closes, and the mode then reports 0
            // whatever the form observed.
            if(args.AsSpan().SequenceEqual(["--avd-detection-probe292"])) { ApplicationConfiguration.Initialize(); System.Windows.Forms.Application.Run(new AvdProbe292()); return 0; }
            if(args.Length==2&&args[0]=="--avd-routing-tests290") { ApplicationConfiguration.Initialize(); return AvdRoutingTests290.Run(args[1]).GetAwaiter().GetResult(); }
            if(args.Length==2&&args[0]=="--avd-tests284") { ApplicationConfiguration.Initialize(); return AvdClient284.Tests(args[1]); }
            if(args.AsSpan().SequenceEqual(["--avd-ui-update296"])) return AvdStage283.Review();
            if(args.Length==2&&args[0]=="--avd-tests283") { ApplicationConfiguration.Initialize(); return AvdRoute283.Tests(args[1]); }
            if(args.Length==2&&args[0]=="--avd-stage296") return AvdStage283.Run(args[1]);
            if(args.Length==2&&args[0]=="--automatic-update279") { ApplicationConfiguration.Initialize(); return AutomaticUpdateRunner279.Run(args[1]); }
            if(args.Length==2&&args[0]=="--client-update-tests279") { ApplicationConfiguration.Initialize(); return ClientUpdateTests279.Run(args[1]); }
            // Prints one serialized object with the product version and the license hash to
            // stdout, for callers that read the console output.
            if(args.Length==1&&args[0]=="--client-update-info279") { Console.WriteLine(Wire.Serialize(new { Version=ProductSetup.Version, LicenseSHA256=ClientUpdate279.LicenseHash() })); return 0; }
            if(args.Length==2&&args[0]=="--stop-key-tests276") { ApplicationConfiguration.Initialize(); return RemoteStopKeyTests276.Run(args[1]); }
            if(args.Length==2&&args[0]=="--motion-cache-tests271") return MotionCacheTests271.Run(args[1]);
            if(args.Length==2&&args[0]=="--capture-isolation-tests270") return CaptureIsolationTests270.Run(args[1]).GetAwaiter().GetResult();
            if(args.Length==2&&args[0]=="--motion-pacing-tests269") return RemoteHelpCapturePacing269.Tests(args[1]);
            if(args.Length==2&&args[0]=="--profile-version-tests268") return ProfileVersionTests268.Run(args[1]);
            if(args.Length==2&&args[0]=="--pixel-tests251") { ApplicationConfiguration.Initialize(); return PixelCopy251.Tests(args[1]); }
            if(args.Length==1&&args[0]=="--pixel-live-probe251") { ApplicationConfiguration.Initialize(); return PixelCopy251.LiveProbe(); }
            if(args.Length==2&&args[0]=="--compatible-tests248") { ApplicationConfiguration.Initialize(); return CompatibleCapture248.Tests(args[1]); }
            if(args.Length==1&&args[0]=="--compatible-live-probe248") { ApplicationConfiguration.Initialize(); return CompatibleCapture248.LiveProbe(); }
            if(args.Length==2&&args[0]=="--capture-trace-tests247") return CaptureTrace247.Tests(args[1]);
            if(args.Length==2&&args[0]=="--capture-dispatch-tests245") { ApplicationConfiguration.Initialize(); return CaptureDispatcher245.Tests(args[1]); }
            if(args.Length==2&&args[0]=="--capture-failure-tests244") return CaptureFailure244.Tests(args[1]);
            if(args.Length==2&&args[0]=="--shortcut-tests241") return ShortcutUpgrade241.Tests(args[1]);
            if(args.AsSpan().SequenceEqual(["--shortcut-update-accept241"])) return ShortcutAcceptance241.Update().GetAwaiter().GetResult();
            // Uses the screenshot pattern shared by several modes. The form is shown, DoEvents
            // processes pending layout and paint messages, and DrawToBitmap renders the form at
            // its current size into a bitmap saved to args[1]. The using declarations dispose both
            // objects when the block ends.
            if(args.Length==2&&args[0]=="--prepared-layout241") { ApplicationConfiguration.Initialize(); using ProductSetupForm form=new(false,null,false); form.ShowPrepared241(); form.Show(); System.Windows.Forms.Application.DoEvents(); using Bitmap shot=new(form.Width,form.Height); form.DrawToBitmap(shot,new Rectangle(Point.Empty,shot.Size)); shot.Save(args[1]); return 0; }
            if(args.Length==2&&args[0]=="--usage-tests240") { ApplicationConfiguration.Initialize(); return RemoteUsageTests240.Run(args[1]); }
            if(args.AsSpan().SequenceEqual(["--usage-update-accept240"])) return UsageAcceptance240.Update().GetAwaiter().GetResult();
            if(args.AsSpan().SequenceEqual(["--usage-status240"])) return UsageAcceptance240.Status().GetAwaiter().GetResult();
            if(args.AsSpan().SequenceEqual(["--usage-live-probe240"])) { ApplicationConfiguration.Initialize(); return UsageAcceptance240.Probe(); }
            if(args.Length==2&&args[0]=="--usage-ui-stage240") return UsageAcceptance240.StageNotebook(args[1]);
            if(args.AsSpan().SequenceEqual(["--pending-portal-tests239"])) return PendingPortal239.Tests();
            if(args.AsSpan().SequenceEqual(["--pending-update-accept239"])) return PendingAcceptance239.Update().GetAwaiter().GetResult();
            if(args.AsSpan().SequenceEqual(["--pending-status239"])) return PendingAcceptance239.Status().GetAwaiter().GetResult();
            if(args.Length==2&&args[0]=="--pending-portal-probe239") return PendingAcceptance239.Probe(args[1]).GetAwaiter().GetResult();
            if(args.Length==2&&args[0]=="--combined-accept237") return CombinedAcceptance237.Run(args[1]).GetAwaiter().GetResult();
            if(args.AsSpan().SequenceEqual(["--deferred-tests237"])) return DeferredUpgrade237.Tests();
            if(args.AsSpan().SequenceEqual(["--user-launch-tests237"])) return UserLaunch237.Tests();
            if(args.AsSpan().SequenceEqual(["--unified-tests237"])) return UnifiedSetup237.Tests();
            // Renders the setup form twice, with the third constructor argument set to true and
            // then false, saving fresh.png and update.png into the newly created folder. Each form
            // is closed and disposed before the next one is built.
            if(args.Length==2&&args[0]=="--unified-layout237") { ApplicationConfiguration.Initialize(); Directory.CreateDirectory(args[1]); foreach(bool fresh in new[]{true,false}) using(ProductSetupForm f=new(false,null,fresh)) { f.Show(); System.Windows.Forms.Application.DoEvents(); using Bitmap shot=new(f.Width,f.Height); f.DrawToBitmap(shot,new Rectangle(Point.Empty,shot.Size)); shot.Save(Path.Combine(args[1],fresh?"fresh.png":"update.png")); f.Close(); } return 0; }
            // Only reads the current upgrade profile and prints its name and installed version
            // next to the version this build carries, with the output marked ReadOnly.
            if(args.AsSpan().SequenceEqual(["--upgrade-inspect234"])) { var p=UpgradeProfile234.Current; Console.WriteLine(Wire.Serialize(new { Profile=p.Name, InstalledVersion=p.Version.ToString(), UpdateVersion=ProductSetup.Version, ReadOnly=true })); return 0; }
            if(args.AsSpan().SequenceEqual(["--upgrade-tests234"])) return UpgradeTests234.Run();
            if(args.Length==2&&args[0]=="--trusted-tests224") { ApplicationConfiguration.Initialize(); return TrustedRemoteTests224.Run(args[1]); }
            // RequireTarget runs before any UI. If it throws, the catch below writes the error to
            // stderr and returns 1 without opening a window.
            if(args.AsSpan().SequenceEqual(["--trusted-start"])) { Release107.RequireTarget();ApplicationConfiguration.Initialize(); ClientWindow.Run(false,null,true);return 0; }
            if(args.Length==2&&args[0]=="--connection-mode-tests334") { ApplicationConfiguration.Initialize(); return ConnectionModeCard.Tests(args[1]); }
            if(args.Length==2&&args[0]=="--compact-choice-tests344") { ApplicationConfiguration.Initialize(); return ModernForm.CompactChoiceTests344(args[1]); }
            if(args.Length==2&&args[0]=="--avd-assignment-tests332") return AvdAssignmentValidation.Tests(args[1]);
            if(args.Length==2&&args[0]=="--avd-marking-tests329") return AvdMarking.Tests(args[1]);
            if(args.Length==2&&args[0]=="--computer-tile-tests224") { ApplicationConfiguration.Initialize(); return RemoteComputerTile224.Tests(args[1]); }
            if(args.AsSpan().SequenceEqual(["--portal-link-tests222"])) { ApplicationConfiguration.Initialize(); return PortalLink222.Tests(); }
            // The portal argument is parsed before the target check, so a malformed link fails
            // first. Either failure lands in the catch, which shows a message box for this exact
            // argument shape instead of writing to stderr.
            if(args.Length==2&&args[0]=="--portal-open") { var target=PortalLink222.Parse(args[1]);Release107.RequireTarget();ApplicationConfiguration.Initialize(); ClientWindow.Run(false,target,false);return 0; }
            if(args.Length==2&&args[0]=="--remote-workspace-test129") { ApplicationConfiguration.Initialize(); return RemoteHelpWorkspaceTests129.Run(args[1]); }
            if(args.Length==2&&args[0]=="--remote-recovery-test129") return RemoteHelpNetworkRecoveryTests.Run(args[1]).GetAwaiter().GetResult();
            if(args.AsSpan().SequenceEqual(["--release-tests107"])) return Release107.Tests();
            if(args.AsSpan().SequenceEqual(["--release-manifest107"])) { Console.WriteLine(Wire.Serialize(Release107.Manifest())); return 0; }
            if(args.AsSpan().SequenceEqual(["--release-preflight107"])) { Release107.RequireTarget(); Console.WriteLine("PASS fresh customer target"); return 0; }
            if(args.AsSpan().SequenceEqual(["--relay-client-test84"])) return RelayClient84.Test();
            if(args.AsSpan().SequenceEqual(["--failed-import-tests89"])) return ImportFailureTests89.Run().GetAwaiter().GetResult();
            if(args.AsSpan().SequenceEqual(["--native-tests89"])) return NativeToolTests89.Run().GetAwaiter().GetResult();
            // These fixture modes give fixed child-process behavior. The first two write
            // "fixture-ok" to stdout with a warning line or an info line on stderr. The others
            // exit with a bare code 7 or sleep five seconds before exiting with 0.
            if(args.AsSpan().SequenceEqual(["--native-warning-fixture89"])) { Console.WriteLine("fixture-ok"); Console.Error.WriteLine("usbipd: warning: A reboot may be required before the changes take effect."); return 0; }
            if(args.AsSpan().SequenceEqual(["--native-info-fixture89"])) { Console.WriteLine("fixture-ok"); Console.Error.WriteLine("usbipd: info: Device was already shared."); return 0; }
            if(args.AsSpan().SequenceEqual(["--native-failure-fixture89"])) return 7;
            if(args.AsSpan().SequenceEqual(["--native-wait-fixture89"])) { Thread.Sleep(5000); return 0; }
            if(args.AsSpan().SequenceEqual(["--exclusive-tests86"])) return ExclusiveUsbTests86.Run();
            // Throws an IOException if the share form starts with Exclusive already set, so the
            // screenshot is written only when exclusive sharing is off by default.
            if(args.Length==2&&args[0]=="--exclusive-layout86") { ApplicationConfiguration.Initialize(); using(ExclusiveShareForm86 form=new("Jabra EVOLVE 20 · USB-Headset")) { if(form.Exclusive) throw new IOException("Exclusive mode must require explicit opt-in"); form.Show(); System.Windows.Forms.Application.DoEvents(); using Bitmap shot=new(form.Width,form.Height); form.DrawToBitmap(shot,new Rectangle(Point.Empty,shot.Size)); shot.Save(Path.GetFullPath(args[1])); form.Close(); return 0; } }
            if(args.AsSpan().SequenceEqual(["--notebook-preflight91"])) { Notebook91.RequireTarget();Console.WriteLine(Wire.Serialize(Notebook91.Preflight())); return 0; }
            if(args.Length==2&&args[0]=="--pending-layout94") { ApplicationConfiguration.Initialize(); return PendingLayout94.Run(args[1]); }
            if(args.AsSpan().SequenceEqual(["--notebook-tests91"])) return Notebook91.Tests();
            if(args.Length==2&&args[0]=="--package-verify50") { Package50.SaveReport(args[1]);return 0; }
            if(args.AsSpan().SequenceEqual(["--package-test50"])) return Package50Tests.Run();
            if(args.Length==2&&args[0]=="--setup-layout107") { ApplicationConfiguration.Initialize(); using ProductSetupForm form=new(false,null); form.Show(); System.Windows.Forms.Application.DoEvents(); using Bitmap shot=new(form.Width,form.Height); form.DrawToBitmap(shot,new Rectangle(Point.Empty,shot.Size)); shot.Save(Path.GetFullPath(args[1])); form.Close(); return 0; }
            if(args.Length==2&&args[0]=="--package-layout50") { ApplicationConfiguration.Initialize(); return Package50Form.SaveLayouts(args[1]); }
            if(args.AsSpan().SequenceEqual(["--package-preview50"])) { ApplicationConfiguration.Initialize(); System.Windows.Forms.Application.Run(new ModernForm(true,false)); return 0; }
            if(args.AsSpan().SequenceEqual(["--remote-help-test"])) return RemoteHelpTests.Run();
            if(args.AsSpan().SequenceEqual(["--remote-product-test"])) return RemoteHelpProductTests.Run();
            if(args.Length==2&&args[0]=="--focus-stop-check42") return RemoteHelpFocusStopTests.Run(args[1]).GetAwaiter().GetResult();
            if(args.AsSpan().SequenceEqual(["--revision-test"])) return StorageRevisionTests.Run();
            if(args.Length==2&&args[0]=="--layout-test") { ApplicationConfiguration.Initialize(); return StorageRevisionTests.Layout(Path.GetFullPath(args[1])); }
            if(args.AsSpan().SequenceEqual(["--storage-cache-agent"])) return StorageCacheAgent.Run().GetAwaiter().GetResult();
            if(args.AsSpan().SequenceEqual(["--storage-drive-test"])) return StorageTests.NativeDrive().GetAwaiter().GetResult();
            // Counts the discovered devices and the sum of their volumes and prints them with
            // fixed flags. Read receives CancellationToken.None, so discovery cannot be cancelled
            // from here.
            if(args.AsSpan().SequenceEqual(["--storage-discovery-test"])) { var devices=StorageWindows.Read(CancellationToken.None).GetAwaiter().GetResult(); Console.WriteLine(Wire.Serialize(new { ReadOnly=true, UsbDisksWithSupportedVolumes=devices.Count, SupportedVolumes=devices.Sum(d=>d.Volumes.Count), DeviceOrServiceChanges=false })); return 0; }
            // Contains matches the flag at any position, unlike the exact checks above. The whole
            // args array is forwarded so SetupWorker can read the remaining options itself.
            if(args.AsSpan().Contains("--install-worker")||args.AsSpan().Contains("--setup-worker-test")) return SetupWorker.Run(args).GetAwaiter().GetResult();
            // Writes the serialized inventory to the given file and prints the device count. With
            // three devices, for example, it prints "PASS read-only USB inventory: 3 devices."
            if(args.Length==2&&args[0]=="--inventory-check") { var devices=NativeInventory.Read().GetAwaiter().GetResult(); File.WriteAllText(Path.GetFullPath(args[1]),Wire.Serialize(devices));Console.WriteLine("PASS read-only USB inventory: "+devices.Count+" devices.");return 0; }
            if(args.Length==2&&args[0]=="--identity-test") return IdentityPersistenceTests.Run(Path.GetFullPath(args[1]));
            // Suites run in a fixed order, and the first nonzero result is returned at once.
            // PairingRemovalTests runs only when every earlier suite returned 0, and its own
            // result then becomes the exit code.
            if(args.Length==1&&args[0]=="--self-test") { int result=PairingRecoveryTests.Run(); if(result!=0) return result; result=StorageTests.Run(); if(result!=0) return result; result=EndpointMigrationTests.Run(); if(result!=0) return result; result=PilotTests.Run(); if(result!=0) return result; result=CompleteTests.Run();return result==0?PairingRemovalTests.Run():result; }
            // Any of these flags, at any position, throws here. Since args is non-empty, the catch
            // writes the exception to stderr and exits with 1.
            if(args.AsSpan().Contains("--setup-broker")||args.AsSpan().Contains("--worker-broker")||args.AsSpan().Contains("--operator")||args.AsSpan().Contains("--broker")||args.AsSpan().Contains("--broker-service")) throw new IOException("Die Betreiberverwaltung wird nicht lokal installiert.");
            // RunService is called with false for this mode; once it returns, the process exits
            // with 0.
            if(args.Length==1&&args[0]=="--service") { ProductService.RunService(false);return 0; }
            if(args.Length==1&&args[0]=="--broker-service") { ProductService.RunService(true);return 0; }
            // From here on, every mode requires the release target check to pass and WinForms to
            // be initialized. The normal UI modes all end at the shared return 0 below.
            Release107.RequireTarget();
            ApplicationConfiguration.Initialize();
            // Because it uses Contains, the tray preview wins over every later branch whatever
            // other arguments are present.
            if(args.AsSpan().Contains("--preview-tray")) { ClientWindow.Run(true,null,false);return 0; }
            // Follows the same screenshot pattern, but ShowProgressStage switches the form to its
            // progress view before it is shown. GetFullPath makes a relative output path absolute.
            if(args.Length==2&&args[0]=="--preview-setup") { using ProductSetupForm preview=new(false,null); preview.ShowProgressStage();preview.Show(); System.Windows.Forms.Application.DoEvents(); using Bitmap shot=new(preview.Width,preview.Height); preview.DrawToBitmap(shot,new Rectangle(Point.Empty,shot.Size)); shot.Save(Path.GetFullPath(args[1])); preview.Close(); return 0; }
            // The remaining chain opens one window. A two-argument --preview-ui saves a
            // screenshot. The setup form opens when --setup is present, when the executable name
            // starts with the setup or update prefix (case-insensitive), or when no installation
            // is found; otherwise the client window opens. The owner SID is the argument right
            // after --owner-sid and stays null when that flag is absent or last.
            if(args.AsSpan().Contains("--operator")) { if(ProductSetup.Exists(true)) System.Windows.Forms.Application.Run(new OperatorForm()); else System.Windows.Forms.Application.Run(new ProductSetupForm(true,null)); }
            else if(args.AsSpan().Contains("--uninstall")) {
                // Without admin rights, the process relaunches itself with the runas verb, which
                // needs UseShellExecute, and returns 0 at once; the elevated copy repeats the
                // check. If the elevation prompt is declined, Process.Start throws and the catch
                // prints the error to stderr.
                if(!ServicePaths.Admin) { var start=new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!,"--uninstall") { UseShellExecute=true,Verb="runas" }; System.Diagnostics.Process.Start(start);return 0; }
                // Nothing is removed unless the user answers Yes. Uninstall receives its default
                // argument and is blocked on, and the completion message appears only if it
                // finishes without throwing.
                if(System.Windows.Forms.MessageBox.Show("USB Connect und seine Hintergrunddienste entfernen? USB-Verbindungen werden dafür getrennt. Gemeinsame Treiber und geschützte Kopplungsdaten bleiben für die Wiederherstellung erhalten.","USB Connect entfernen",System.Windows.Forms.MessageBoxButtons.YesNo,System.Windows.Forms.MessageBoxIcon.Question)==System.Windows.Forms.DialogResult.Yes) { ProductSetup.Uninstall(default).GetAwaiter().GetResult(); System.Windows.Forms.MessageBox.Show("Hintergrunddienste und Verknüpfungen entfernt. Gemeinsame USB-Treiber und Wiederherstellungsdaten wurden beibehalten."); }
            } else if(args.AsSpan().Contains("--broker")) System.Windows.Forms.Application.Run(new BrokerForm());
            else { if(args.Length==2&&args[0]=="--preview-ui") { using ModernForm screen=new(true,false); screen.Show(); System.Windows.Forms.Application.DoEvents(); using Bitmap shot=new(screen.Width,screen.Height); screen.DrawToBitmap(shot,new Rectangle(Point.Empty,shot.Size)); shot.Save(Path.GetFullPath(args[1])); screen.Close(); }
             else if(args.AsSpan().Contains("--setup")||args.AsSpan().Contains("--setup-broker")||Path.GetFileName(Environment.ProcessPath??"").StartsWith("TorraRix-Setup-",StringComparison.OrdinalIgnoreCase)||Path.GetFileName(Environment.ProcessPath??"").StartsWith("TorraRix-Update-",StringComparison.OrdinalIgnoreCase)||!ProductSetup.Exists(false)) { string? sid=null; int at=Array.IndexOf(args,"--owner-sid");if(at>=0&&at+1<args.Length)sid=args[at+1]; System.Windows.Forms.Application.Run(new ProductSetupForm(args.AsSpan().Contains("--setup-broker"),sid)); } else ClientWindow.Run(false,null,false);
            }
            // Every UI path that did not return earlier ends here with 0. The catch below reports
            // errors by argument shape. A two-argument --portal-open shows a fixed informational
            // dialog, any other call with arguments writes the full exception to stderr, and a
            // plain start shows only the exception message in a dialog. All three exit with 1.
            return 0;
        } catch(Exception error) { if(args.Length==2&&args[0]=="--portal-open") System.Windows.Forms.MessageBox.Show("Der Portalstart konnte nicht bestätigt werden. Bitte USB Connect über den Desktop neu öffnen und erneut versuchen.","Fernzugriff",System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Information); else if(args.Length>0) Console.Error.WriteLine(error.ToString()); else System.Windows.Forms.MessageBox.Show(error.Message,"NORNEVEL USB"); return 1; }
    }
}
