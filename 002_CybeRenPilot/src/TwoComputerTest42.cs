/*
 * Runs a two-computer remote access test in separate steps. StoreBoundBootstrap reads relay keys
 * from standard input and stores only short-lived listen and send tokens in the package root.
 * Prepare checks that those tokens are still fresh, starts a local test authority and writes one
 * password-protected role job for the host machine and one for the viewer machine. RunRole
 * consumes its job once, imports the invitation into a profile and opens the host or viewer
 * window. While that window is open it keeps writing a JSON report with test-field activity and
 * read-only USB service snapshots taken before and after the session.
 */
using System.Diagnostics;

namespace CybeRen.Pilot;

// Dedicated two-computer remote access test.  It only reads the USB service
// status and never changes it.
public static class TwoComputerTest42
{
    private const string JobName = "start-role42.json";
    /// <summary>
    /// Shared folder that receives a copy of the host report; Report writes there only when the
    /// directory exists.
    /// </summary>
    private const string ReturnRoot = "\\\\tsclient\\C\\Users\\testuser\\Documents\\work\\usb-relay\\azure-migration\\focus-stop42-20261126\\remote-host42";
    private static string Root => AppContext.BaseDirectory;
    public static int StoreBoundBootstrap(string root)
    {
        // Turn the test channel keys read from standard input into short-lived
        // tokens and store only those in the private package-root store.
        // Nothing of them is printed.
        if (Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) != Path.GetFullPath(Root).TrimEnd(Path.DirectorySeparatorChar)) throw new IOException("Own package root required");
        var input = Console.In.ReadToEnd();
        var bootstrap = Wire.Parse<RemoteHelpInternetBootstrap>(input);
        // A bootstrap already marked TokenOnly holds tokens rather than keys, so it is rejected
        // here; this step only accepts raw keys for an allowed relay.
        if (bootstrap.TokenOnly || !RemoteHelpTestNetwork.AllowedRelay(bootstrap.RelayEndpoint)) throw new IOException("Only the dedicated test channel keys may be consumed");
        // The raw keys exist only in memory, where each is turned into a signed token for the
        // endpoint that is requested with a 45-minute lifetime.
        var listen = Microsoft.Azure.Relay.TokenProvider.CreateSharedAccessSignatureTokenProvider("listen", bootstrap.ListenKey).GetTokenAsync(bootstrap.RelayEndpoint, TimeSpan.FromMinutes(45)).GetAwaiter().GetResult().TokenString;
        var send = Microsoft.Azure.Relay.TokenProvider.CreateSharedAccessSignatureTokenProvider("send", bootstrap.SendKey).GetTokenAsync(bootstrap.RelayEndpoint, TimeSpan.FromMinutes(45)).GetAwaiter().GetResult().TokenString;
        // Strips the "SharedAccessSignature " prefix, splits the rest on '&', takes the single
        // "se=" field and reads its value as Unix seconds, so "se=1700000000" becomes that UTC
        // instant; Single throws if the field is missing or repeated.
        static DateTimeOffset End(string token) => DateTimeOffset.FromUnixTimeSeconds(long.Parse(token["SharedAccessSignature ".Length..].Split('&').Single(x => x.StartsWith("se=", StringComparison.Ordinal))[3..]));
        // The stored expiry is the earlier of the two token expiries, so the pair counts as valid
        // only while both tokens are.
        var expires = End(listen) <= End(send) ? End(listen) : End(send);
        // The saved record has TokenOnly set to true and holds the tokens in place of the keys,
        // which is the form that Prepare requires.
        new PrivateFiles(root).Save("relay-bootstrap", new RemoteHelpInternetBootstrap(bootstrap.RelayEndpoint, listen, send, expires, true));
        Console.WriteLine(Wire.Serialize(new { StoredProtectedShortLivedTokensOnly = true, ValidUntil = expires, RawKeysPersisted = false }));
        return 0;
    }
    public static int Prepare(string directory)
    {
        Directory.SetCurrentDirectory(Root);
        directory = Path.GetFullPath(directory);
        // The session directory must lie under the package root and must not exist yet, so every
        // test gets a fresh directory.
        if (!directory.StartsWith(Root, StringComparison.OrdinalIgnoreCase) || Directory.Exists(directory)) throw new IOException("Fresh own test session directory required");
        var bootstrap = new PrivateFiles(Root).Read<RemoteHelpInternetBootstrap>("relay-bootstrap");
        // Requires the token-only bootstrap saved by StoreBoundBootstrap, for an allowed relay,
        // with an expiry more than 51 minutes ahead.
        if (!bootstrap.TokenOnly || !RemoteHelpTestNetwork.AllowedRelay(bootstrap.RelayEndpoint) || bootstrap.ExpiresAt is not { } ready || ready <= DateTimeOffset.UtcNow || ready <= DateTimeOffset.UtcNow.AddMinutes(51)) throw new IOException("Fresh limited own Relay tokens required");
        RemoteHelpTestPackage.Prepare(directory, "127.0.0.1", 47946, bootstrap);
        var authority = RemoteHelpTestPackage.StartAuthority(directory);
        // Polls for up to 15 seconds until the authority writes control-ready.json or exits; an
        // exit counts as failure even if the file appeared.
        if (!SpinWait.SpinUntil(() => File.Exists(Path.Combine(directory, "control-ready.json")) || authority.HasExited, 15_000) || authority.HasExited) throw new IOException("Own test authority did not become ready");
        // 24 random bytes become a 48-character hex password that protects the exported
        // invitations and is placed in both role jobs.
        var password = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
        RemoteHelpTestPackage.Export(directory, password);
        var hostJob = Path.Combine(Root, "AVD-Host42");
        Directory.CreateDirectory(hostJob);
        // Copies the running executable next to the host job so that folder can be carried to the
        // host machine; it throws if the copy already exists.
        File.Copy(Environment.ProcessPath ?? throw new IOException(), Path.Combine(hostJob, "Fernzugriff-Test42.exe"), false);
        foreach (var role in new[] { "host", "viewer" })
        {
            string document = role == "host" ?
                File.ReadAllText(Path.Combine(directory, "Einladungen", "host.remote-test")) :
                File.ReadAllText(Path.Combine(directory, "Einladungen", "viewer.remote-test"));
            var job = new RoleJob(true, role, role == "host" ? "TEST-HOST-01" : "TEST-NOTEBOOK-01", document, password);
            // The host job goes into the AVD-Host42 folder and the viewer job into the package
            // root, each under the same file name.
            File.WriteAllText(Path.Combine(role == "host" ? hostJob : Root, JobName), Wire.Serialize(job));
        }
        // Records the session directory and authority process id so a later step can find them; no
        // password or token is written here.
        File.WriteAllText(Path.Combine(Root, "test-session42.json"), Wire.Serialize(new { SessionDirectory = directory, AuthorityPid = authority.Id, PrivateRoleJobs = true, AccessExpiresAt = bootstrap.ExpiresAt, ExistingUsbChanged = false }));
        Console.WriteLine("Prepared private role-specific test jobs and own limited authority; no access values printed.");
        return 0;
    }
    private sealed record RoleJob(bool PrivateOneUseTestOnly, string Role, string ExpectedMachine, string Invitation, string Password);

    // Read-only USB service snapshot.  It neither repairs nor touches the
    // installed service.
    private static object UsbSnapshot()
    {
        string Read(string action, string name)
        {
            // Runs sc.exe with the action and service name as separate arguments and captures its
            // console output without a window.
            using var p = Process.Start(new ProcessStartInfo("sc.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                ArgumentList = { action, name }
            })!;
            // Standard output is read to its end before WaitForExit, so the child cannot block on
            // a full output pipe.
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        return new
        {
            UsbStatus = Read("queryex", "TorraRix"),
            UsbConfig = Read("qc", "TorraRix"),
            DriverStatus = Read("queryex", "usbipd")
        };
    }
    private static void Report(string role, object value)
    {
        var json = Wire.Serialize(value);
        // The local report is replaced on each call, so it always holds the latest state.
        File.WriteAllText(Path.Combine(Root, role + "-report42.json"), json);
        // Copy the host report to the shared folder when it is reachable.
        if (role == "host" && Directory.Exists(ReturnRoot))
        {
            // Errors from the shared folder are swallowed, so a lost share never stops the test;
            // the local copy has already been written.
            try { File.WriteAllText(Path.Combine(ReturnRoot, "host-report42.json"), json); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
    public static int RunRole()
    {
        Directory.SetCurrentDirectory(Root);
        var job = Path.Combine(Root, JobName);
        RemoteHelpLocalTestSelection selected;
        if (File.Exists(job))
        {
            // Rejects a job file larger than 150,000 bytes before it is read and parsed.
            if (new FileInfo(job).Length > 150_000) throw new IOException("Test job too large");
            var request = Wire.Parse<RoleJob>(File.ReadAllText(job));
            if (!request.PrivateOneUseTestOnly || request.Role is not ("host" or "viewer")) throw new IOException("Own one-use role job required");
            // A job for another machine writes a "not started" report before throwing, so the
            // mismatch can be seen in the report file.
            if (!Environment.MachineName.Equals(request.ExpectedMachine, StringComparison.OrdinalIgnoreCase))
            {
                Report(request.Role, new { Started = false, ActualMachine = Environment.MachineName, ExpectedMachine = request.ExpectedMachine, Reason = "Machine mismatch; no desktop session started" });
                throw new IOException("Testpaket gehört zu " + request.ExpectedMachine + ", dieser Rechner heißt " + Environment.MachineName + ".");
            }
            var item = RemoteHelpTestInvitations.Open(request.Invitation, request.Password);
            if (item.Device.Role != request.Role) throw new IOException("Role invitation mismatch");
            var profile = RemoteHelpTestInvitations.Import(item, Root);
            File.WriteAllText(Path.Combine(Root, "local-test-profile.json"), Wire.Serialize(new RemoteHelpLocalTestSelection(profile, request.Role)));
            // The job is deleted only after the profile has been imported and its selection saved,
            // which makes it one-use; later runs start from the saved selection.
            File.Delete(job);
        }
        // This line runs whether or not a job was present, so a run without a job reuses the
        // profile imported earlier.
        selected = Wire.Parse<RemoteHelpLocalTestSelection>(File.ReadAllText(Path.Combine(Root, "local-test-profile.json")));
        var root = Path.GetFullPath(selected.Root);
        // The appended separator means only paths inside the profiles folder pass; a sibling such
        // as "profiles2" does not.
        if (!root.StartsWith(Path.Combine(Root, "profiles") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || selected.Role is not ("host" or "viewer")) throw new IOException("Own imported test profile required");
        var before = UsbSnapshot();
        bool marker = false;
        int clicks = 0;
        object? finalView = null;
        bool ended = false;
        // Without a primary screen, positions are computed against a 1280×800 area; the side form
        // stays at least 20 pixels from the left and 310 from the top.
        var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 800);
        using var side = new Form
        {
            Text = "USB Connect · Harmloses Testfeld42",
            ClientSize = new Size(600, 260),
            StartPosition = FormStartPosition.Manual,
            Location = new Point(Math.Max(20, area.Right - 650), Math.Max(310, area.Bottom - 350))
        };
        var text = new TextBox { Location = new Point(35, 65), Width = 480 };
        var tap = new Button { Text = "Testklick zählen", Location = new Point(35, 120), Width = 240, Height = 45 };
        var label = new Label { Text = "Nur dieses eigene Testfeld bedienen. Textmarker: Test42", AutoSize = true, Location = new Point(35, 25) };
        side.Controls.AddRange([label, text, tap]);
        Form? form = null;
        // Builds the full report from the captured locals each time; the "after" USB snapshot is
        // taken only once ended is true.
        void Record() => Report(selected.Role, new
        {
            Started = true,
            Role = selected.Role,
            Machine = Environment.MachineName,
            WindowsSession = Process.GetCurrentProcess().SessionId,
            MarkerMatched = marker,
            TestButtonClicks = clicks,
            Ended = ended,
            UsbBefore = before,
            UsbAfter = ended ? UsbSnapshot() : null,
            HostStatus = (form as RemoteHelpWindowsHostForm)?.TestStatus,
            Viewer = finalView,
            PortableTransportTest = true,
            InstalledProductServiceUsed = false,
            RecordedAtUtc = DateTimeOffset.UtcNow
        });
        // The marker counts only while the text is exactly "Test42", so any further typing clears
        // it again.
        text.TextChanged += (_, _) => { marker = text.Text == "Test42"; Record(); };
        tap.Click += (_, _) => { clicks++; label.Text = "Testklicks: " + clicks + " · Textmarker Test42: " + (marker ? "bestätigt" : "noch offen"); Record(); };
        using Form desktop = selected.Role == "host"
            ? new RemoteHelpWindowsHostForm(root, false)
            : new RemoteHelpWindowsViewerForm(root, false);
        form = desktop;
        form.Text = "USB Connect · Zwei echte Rechner · " + (selected.Role == "host" ? "AVD-Ziel42" : "Notebook-Bedienseite42");
        // The harmless test field is shown only on the host, where it serves as the target for
        // remote input.
        if (selected.Role == "host") side.Show();
        Record();
        using var recorder = new System.Windows.Forms.Timer { Interval = 1000 };
        // Once per second the viewer's current snapshot is stored and a report is written, so a
        // crash still leaves a recent report.
        recorder.Tick += (_, _) => { if (form is RemoteHelpWindowsViewerForm visible) finalView = visible.TestSnapshot; Record(); };
        recorder.Start();
        // Blocks until the host or viewer window closes; the steps below run only after that.
        Application.Run(form);
        recorder.Stop();
        side.Close();
        var session = form is RemoteHelpWindowsHostForm hostForm ? hostForm.BackgroundSession : ((RemoteHelpWindowsViewerForm)form).BackgroundSession;
        // Wait a bounded time for the background session to finish closing.
        if (session is not null)
        {
            // Waits up to 12 seconds for the background session to end; timeout, cancellation and
            // I/O errors are ignored so the final report is still written.
            try { session.WaitAsync(TimeSpan.FromSeconds(12)).GetAwaiter().GetResult(); }
            catch (IOException) { }
            catch (OperationCanceledException) { }
            catch (TimeoutException) { }
        }
        if (form is RemoteHelpWindowsViewerForm viewer) finalView = viewer.TestSnapshot;
        // Setting ended before the last Record makes that report include the "after" USB snapshot.
        ended = true;
        Record();
        return 0;
    }
}
