/*
 * Runs an isolated end-to-end test of the remote-help package on one machine. Check drives the
 * whole sequence. Prepare writes the network config and a fixture payment into a fresh folder, and
 * StartAuthority launches the test authority. Export turns the authority's control-ready.json into
 * password-sealed host and viewer invitations, which are opened, tampered with and imported before
 * the two client processes start. The processes coordinate only through files in that folder
 * (ready files, revoke.trigger, stop.fixture and result JSON), and Check either returns 0 after
 * writing a result file or throws.
 */
namespace CybeRen.Pilot;

using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Azure.Relay;

public static class RemoteHelpTestPackage
{
    public static string Prepare(string root,string address,int port,RemoteHelpInternetBootstrap? internet=null)
    {
        // The authority window is 50 minutes, shortened to end 10 seconds before the relay
        // bootstrap expires if that comes sooner; e.g. a bootstrap expiring in 30 minutes gives an
        // expiry of 29:50 from now.
        var authorityExpires = internet?.ExpiresAt is {} e && e<DateTimeOffset.UtcNow.AddMinutes(50)
            ? e.AddSeconds(-10)
            : DateTimeOffset.UtcNow.AddMinutes(50);
        var config=new RemoteHelpTestNetworkConfig(address,port,authorityExpires,internet?.RelayEndpoint??"");
        // Validation runs before anything is written, so a rejected config leaves no files behind.
        RemoteHelpTestNetwork.Validate(config);
        root=Path.GetFullPath(root); Directory.CreateDirectory(root);
        var source=Path.Combine(root,"source-test-payment.json");
        File.WriteAllText(source,Wire.Serialize(RemoteHelpTestNetwork.FixturePayment()));
        RemoteHelpLinkedTests.Prepare(root,source);
        File.WriteAllText(Path.Combine(root,"network-config.json"),Wire.Serialize(config));
        // The relay bootstrap, which holds the send key, is stored through PrivateFiles rather
        // than as plain JSON, and only when an internet relay is used.
        if(internet is not null){var files=new PrivateFiles(root);files.Save("relay-listener",internet);}
        return root;
    }
    public static void Export(string root,string password)
    {
        var ready=Wire.Parse<RemoteHelpDevelopmentEndpoint>(File.ReadAllText(Path.Combine(root,"control-ready.json")));
        // Export needs the ready file that the running authority writes, so it must run after
        // StartAuthority and WaitFor.
        if(!ready.TestRelay||ready.ExpiresAt is null)throw new IOException("Testzentrale noch nicht bereit.");
        var files=new PrivateFiles(root);string token="";
        if(ready.RelayEndpoint.Length>0)
        {
            var bootstrap=files.Read<RemoteHelpInternetBootstrap>("relay-listener");
            // The saved bootstrap must name the same relay the authority reports and must pass the
            // relay allow-list; otherwise no token is minted.
            if(bootstrap.RelayEndpoint!=ready.RelayEndpoint||!RemoteHelpTestNetwork.AllowedRelay(bootstrap.RelayEndpoint))
                throw new IOException("Eigener Testkanal stimmt nicht überein.");
            // TokenOnly selects the single-argument overload; otherwise a provider keyed with the
            // name "send" is built. Either way the token is requested for the ready endpoint with
            // a 50-minute lifetime. Without a relay the token stays empty.
            token=(bootstrap.TokenOnly?TokenProvider.CreateSharedAccessSignatureTokenProvider(bootstrap.SendKey)
                :TokenProvider.CreateSharedAccessSignatureTokenProvider("send",bootstrap.SendKey))
                .GetTokenAsync(ready.RelayEndpoint,TimeSpan.FromMinutes(50)).GetAwaiter().GetResult().TokenString;
        }
        var directory=Path.Combine(root,"Einladungen");Directory.CreateDirectory(directory);
        foreach(var role in new[]{"host","viewer"})
        {
            // Each role's stored device profile is copied with the authority's expiry and the
            // shared relay token, then sealed with the password into
            // Einladungen/<role>.remote-test.
            var profile=files.Read<RemoteHelpDeviceDevelopmentProfile>("device-"+role) with
            {TestRelay=true,ExpiresAt=ready.ExpiresAt,RelaySendToken=token};
            var invitation=RemoteHelpTestInvitations.Seal(new(1,profile,ready),password);
            File.WriteAllText(Path.Combine(directory,role+".remote-test"),invitation);
        }
    }
    public static Process StartAuthority(string root,string? developmentDll=null)
    {
        ProcessStartInfo info;
        if(developmentDll is null)
        {
            // The packaged authority executable is used unless a development DLL is given, in
            // which case the local dotnet host runs that DLL.
            var exe=Path.Combine(AppContext.BaseDirectory,"authority","TorraRixCloud.exe");
            if(!File.Exists(exe))throw new IOException("Testzentrale im Paket fehlt.");
            info=new(exe);
        }
        else
        {
            info=new(Path.Combine(Environment.CurrentDirectory,"tools","dn","dotnet.exe"));
            info.ArgumentList.Add(developmentDll);
        }
        info.ArgumentList.Add("--remote-test-authority");info.ArgumentList.Add(root);
        info.UseShellExecute=false;info.CreateNoWindow=true;info.WindowStyle=ProcessWindowStyle.Hidden;
        info.RedirectStandardError=true;info.RedirectStandardOutput=true;
        var process=Process.Start(info)??throw new IOException("Testzentrale nicht gestartet.");
        // Both redirected streams are drained asynchronously so the child cannot stall on a full
        // pipe.
        process.BeginOutputReadLine();process.BeginErrorReadLine();return process;
    }
    public static void StopAuthority(string root,Process process)
    {
        // Writing stop.fixture asks the authority to shut down by itself; the whole process tree
        // is killed only if it has not exited within 8 seconds.
        File.WriteAllText(Path.Combine(root,"stop.fixture"),"stop isolated test");
        if(!process.WaitForExit(8000)){process.Kill(true);process.WaitForExit(3000);}
    }
    public static int Check(string output,bool native=false,RemoteHelpInternetBootstrap? internet=null,
        bool captureFailure=false,bool stability=false,bool recovery=false)
    {
        int checks=0;
        // Counts an expected rejection as one check. Only IOException counts; a call that succeeds
        // throws, and any other exception type propagates and fails the run.
        void Rejects(Action action)
        {
            try{action();}catch(IOException){checks++;return;}
            throw new IOException("Ungültige Testeinladung akzeptiert.");
        }
        string root=Path.GetFullPath(Path.Combine(output,"private-network-"+Guid.NewGuid().ToString("N")));
        Directory.CreateDirectory(root);
        // Binding to port 0 lets the OS pick a free loopback port, which is read back and released
        // for the authority to use.
        var probe=new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback,0);probe.Start();
        var port=((System.Net.IPEndPoint)probe.LocalEndpoint).Port;probe.Stop();
        var dll=Path.Combine([Environment.CurrentDirectory,"work","usb-relay","customer-product",
            "cloud-remote014","bin","Release","net10.0","TorraRixCloud.dll"]);
        Prepare(root,"127.0.0.1",port,internet);
        // The packaged authority is preferred; the development build DLL is the fallback when the
        // package lacks it.
        var authority=StartAuthority(root,File.Exists(Path.Combine(AppContext.BaseDirectory,
            "authority","TorraRixCloud.exe"))?null:dll);
        try
        {
            Process? hostProcess=null,viewerProcess=null;
            try{
            WaitFor(Path.Combine(root,"control-ready.json"),authority);
            Export(root,"SyntheticTestInvitationOnly2026");
            var invitations=new Dictionary<string,RemoteHelpTestInvitation>();
            var folders=new Dictionary<string,string>();
            foreach(var role in new[]{"host","viewer"})
            {
                var encrypted=File.ReadAllText(Path.Combine(root,"Einladungen",role+".remote-test"));
                var invitation=RemoteHelpTestInvitations.Open(encrypted,"SyntheticTestInvitationOnly2026");
                checks++;
                // The sealed text must not contain the device's PFX string verbatim, which shows
                // that the secret is encrypted and not merely wrapped.
                if(invitation.Device.Role!=role||encrypted.Contains(invitation.Device.OwnPfx,StringComparison.Ordinal))
                    throw new IOException("Einladung ungeschützt oder falsche Rolle.");
                checks++; Rejects(()=>RemoteHelpTestInvitations.Open(encrypted,"WrongSyntheticPassword1234"));
                var envelope=Wire.Parse<RemoteHelpEncryptedInvitation>(encrypted);
                // Flipping the low bit of the first ciphertext byte must make Open fail, so
                // tampering is detected rather than yielding altered data.
                var damaged=Convert.FromBase64String(envelope.Ciphertext);damaged[0]^=1;
                Rejects(()=>RemoteHelpTestInvitations.Open(Wire.Serialize(envelope with{Ciphertext=Convert.ToBase64String(damaged)}),
                    "SyntheticTestInvitationOnly2026"));
                // A public address and an altered relay name must fail validation even though the
                // invitation itself opened correctly.
                Rejects(()=>RemoteHelpTestInvitations.Validate(invitation with{Endpoint=invitation.Endpoint with
                    {Address="8.8.8.8",RelayEndpoint=internet is null?"":invitation.Endpoint.RelayEndpoint.Replace(
                        "usb-remote-test-20261126","usb-product-control-test")}}));
                Rejects(()=>RemoteHelpTestInvitations.Validate(invitation with{Device=invitation.Device with
                    {ExpiresAt=DateTimeOffset.UtcNow.AddSeconds(-1)}}));
                // Imported folders are kept by role so that each client process gets its own
                // distinct device profile.
                folders[role]=RemoteHelpTestInvitations.Import(invitation,root);invitations[role]=invitation;
            }
            var client=Path.Combine(AppContext.BaseDirectory,"TorraRix.dll");
            // Flag priority is recovery, then stability, then captureFailure, then native, then
            // linked. The viewer has no recovery flag, so with recovery it falls through to the
            // remaining choices.
            hostProcess=Start(recovery?"--remote-capture-recovery-host":stability?"--remote-stability-host":captureFailure?
                "--remote-capture-fault-host":native?"--remote-native-host-fixture":
                "--remote-linked-host-fixture",folders["host"],ref client);
            WaitFor(Path.Combine(folders["host"],"linked-host-ready.json"),hostProcess);
            // The native viewer needs the host's target description, so it is copied before the
            // viewer starts; the copy fails if the file already exists.
            if(native)File.Copy(Path.Combine(folders["host"],"native-target.json"),
                Path.Combine(folders["viewer"],"native-target.json"),false);
            viewerProcess=Start(stability?"--remote-stability-viewer":captureFailure?
                "--remote-capture-fault-viewer":native?"--remote-native-viewer-fixture":
                "--remote-linked-viewer-fixture",folders["viewer"],ref client);
            // The viewer signals readiness for revocation through its own revoke.trigger (waiting
            // 135 seconds for stability runs, 25 otherwise). Writing revoke.trigger in the root
            // then tells the authority to revoke.
            WaitFor(Path.Combine(folders["viewer"],"revoke.trigger"),viewerProcess,stability?135000:25000);File.WriteAllText(
                Path.Combine(root,"revoke.trigger"),"revoke synthetic payment only");
            // Each process gets up to 8 seconds to exit, and both must exit with code 0.
            if(!viewerProcess.WaitForExit(8000)||!hostProcess.WaitForExit(8000)||hostProcess.ExitCode!=0||viewerProcess.ExitCode!=0)
                throw new IOException("Getrennter Relay-Datenkanal oder Entzug fehlgeschlagen.");
            checks++;
            if(recovery)File.Copy(Path.Combine(folders["host"],"capture-recovery-result.json"),
                Path.Combine(output,"capture-recovery-result.json"),true);
            if(stability)foreach(var role in new[]{"host","viewer"})
                File.Copy(Path.Combine(folders[role],"stability-"+role+"-result.json"),
                    Path.Combine(output,"stability-"+role+"-result.json"),true);
            if(captureFailure&&!File.Exists(Path.Combine(folders["host"],"capture-failure-host.json")))
                throw new IOException("Capture fault host evidence missing.");
            if(native)
            {
                using var document=JsonDocument.Parse(File.ReadAllText(Path.Combine(folders["host"],"native-host-result.json")));
                if(!document.RootElement.GetProperty("ExpectedTypedMarkerMatched").GetBoolean())throw new IOException("Eigene Windows-Testeingabe fehlt.");
                checks++;
            }
            StopAuthority(root,authority);
            using var result=JsonDocument.Parse(File.ReadAllText(Path.Combine(root,"control-result.json")));
            // By operator precedence, Revoked is required only when captureFailure is false, while
            // exactly one paid period and no USB leases or commands are always required.
            if(!result.RootElement.GetProperty("NoUsbLeasesOrCommands").GetBoolean()||
                result.RootElement.GetProperty("PaidPeriods").GetInt32()!=1||
                !captureFailure&&!result.RootElement.GetProperty("Revoked").GetBoolean())throw new IOException("Testisolation nicht bestätigt.");
            checks++;
            // The result file name follows the same priority as the host flag; internet runs
            // ignore native in the name.
            File.WriteAllText(Path.Combine(output,recovery?"capture-recovery-package-result.json":stability?
                "stability-package-result.json":captureFailure?"capture-fault-transport-result.json":
                internet is null?native?"portable-native-test-package-result.json":"portable-test-package-result.json":
                "portable-internet-test-package-result.json"),
                Wire.Serialize(new{Passed=true,CaptureFailureEndedBothAndReleasedInput=captureFailure,InvitationChecks=checks,
                    SeparateAuthorityHostViewerProcesses=true,DistinctImportedDeviceProfiles=true,EncryptedRoleInvitations=true,
                    MutualTlsControlAndPeerData=true,RelayedScreenAndInput=!captureFailure,RevocationStoppedBoth=!captureFailure,
                    NoUsbChanges=true,ExternalProviderCalls=0,ActualWindowsCaptureOrInput=native,NativeScopeOwnFixtureWindowOnly=native,
                    ActualSeparateComputers=false,ActualInternetRelay=internet is not null,ActualAvd=false}));
            Console.WriteLine((captureFailure?
                "PASS capture failure: normalized error, zero images/inputs, both peers stopped and input released. ":"")+
                "PASS portable package: encrypted role imports -> separate processes -> authenticated test relay -> peer TLS screen/input -> central revocation; "+
                checks+" checks, no USB/provider calls.");
            return 0;
            } finally {
                // Client processes still running after success or failure are killed with their
                // trees and disposed. The authority is stopped here only if an earlier step threw
                // before StopAuthority ran.
                foreach(var process in new[]{viewerProcess,hostProcess}){if(process is null)continue;if(!process.HasExited)process.Kill(true);process.Dispose();}
                if(!authority.HasExited)StopAuthority(root,authority);
            }
        }
        finally{authority.Dispose();}
    }
    /// <summary>
    /// SpinUntil ends early when the process exits, so the second File.Exists check separates a
    /// ready file from a dead process; the message includes standard error when the process has
    /// exited.
    /// </summary>
    internal static void WaitFor(string path,Process p,int ms=15000)
    {if(!SpinWait.SpinUntil(()=>File.Exists(path)||p.HasExited,ms)||!File.Exists(path))
            throw new IOException("Eigener Testprozess nicht bereit."+(p.HasExited?" "+p.StandardError.ReadToEnd():""));}
    static Process Start(string flag,string directory,ref string? client)
    {
        // When the client DLL is absent, the packaged client executable is launched directly;
        // otherwise the local dotnet host runs the DLL. Only the native host runs with a visible
        // window.
        bool source=!File.Exists(client);
        ProcessStartInfo info=new(source?Path.Combine(AppContext.BaseDirectory,"TorraRix.exe")
            :Path.Combine(Environment.CurrentDirectory,"tools","dn","dotnet.exe"))
        {UseShellExecute=false,CreateNoWindow=true,WindowStyle=flag=="--remote-native-host-fixture"?ProcessWindowStyle.Normal:ProcessWindowStyle.Hidden,
            RedirectStandardError=true};
        if(!source)info.ArgumentList.Add(client!);
        info.ArgumentList.Add(flag);info.ArgumentList.Add(directory);return Process.Start(info)!;
    }
}
