/*
 * Installs, checks and removes a separate Windows service that runs the helper executable as
 * LocalSystem with the `--admin-service303` argument. It also provides a WinForms dialog that
 * launches an elevated copy of the current process with an install or remove argument and treats
 * exit code 0 as success, which is what Install and Remove return when they succeed; every failure
 * throws. Refresh runs the read-only checks off the UI thread, throttled to once every 30 seconds
 * per pairing scope, and publishes the result in Status. Install and Remove first capture the USB
 * service's PID and image path and re-check both between steps, so any change aborts the run. Each
 * successful run ends by writing a JSON receipt.
 */
namespace CybeRen.Pilot;

using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>Separate setup-owned privileged remote-help helper.</summary>
static class RemoteAdminSetup347
{
    /// <summary>
    /// Expected helper hash, checked against the embedded resource and the file on disk and written
    /// to the receipt as HelperSHA256. It is compared as an exact string, so the hashing helpers
    /// must return hex in this same uppercase form.
    /// </summary>
    internal const string PayloadHash = "079C56D319C0C8E997A0BD14A0B487ECAA1C2911DE6158FBAB8A6D2CC4107FA2";
    /// <summary>
    /// Pairing scope (endpoint, tenant and host) that Refresh last checked; it is empty when there
    /// is no registration.
    /// </summary>
    static string identity = "";
    internal static string Status { get; private set; } = "Adminfenster: wird geprüft";
    /// <summary>
    /// Earliest time Refresh may check again. It is reset to default when the scope changes, so the
    /// next call checks at once.
    /// </summary>
    static DateTimeOffset next;
    /// <summary>
    /// Dialog opened by Open, kept so a second Open call activates it instead of creating another.
    /// </summary>
    static Form? review;
    /// <summary>
    /// Expected service ImagePath: the quoted executable path plus the service argument. ReadOwned
    /// compares the registry value to it case-insensitively.
    /// </summary>
    static string Image => "\"" + RemoteAdminPaths303.Executable + "\" --admin-service303";
    static string Key => @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\NorneVelUsbRemoteAdmin303";
    /// <summary>
    /// ImagePath of the USB service. Convert.ToString turns a missing key into an empty string, so
    /// this is never null.
    /// </summary>
    static string UsbImage => Convert.ToString(Registry.GetValue(
        @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\" + ServicePaths.Name(false),
        "ImagePath", "")) ?? "";
    /// <summary>
    /// All four must hold: the target allows the admin window, and its tenant and host match the
    /// registration, and this machine's own host ID equals the registered one. A matching target
    /// opened on a different machine still fails on self.
    /// </summary>
    internal static void RequireLocal(PortalTarget222 target, Registration registration, string self)
    {
        if (!target.AdminWindows || target.TenantId != registration.TenantId ||
            target.HostId != registration.HostId || self != registration.HostId)
            throw new IOException("Die Einrichtung muss auf dem ausgewählten Zielrechner geöffnet werden. "
                + "Öffne dort das Kundenportal oder wähle in USB Connect den eigenen Rechner und dann Adminfenster. "
                + "Auf diesem Rechner wurde nichts eingerichtet.");
    }
    /// <summary>
    /// Validates the owner SID format, then requires an exact match with the current user's SID.
    /// The mismatch throws UnauthorizedAccessException, which Refresh reports separately from other
    /// failures.
    /// </summary>
    internal static void RequireOwner(string owner, string current)
    {
        ProductSetup.ValidateOwner(owner);
        if (owner != current) throw new UnauthorizedAccessException(
            "Bitte mit dem Windows-Benutzer einrichten, der diesen Rechner mit USB Connect gekoppelt hat.");
    }
    /// <summary>
    /// Both IDs must parse as 32-hex-digit GUIDs ("N" format) and must not be empty. The board must
    /// list this host as itself and exactly once. The permission must have no availability error, a
    /// ValidUntil strictly after now, and an issuer key. Install relies on the exactly-once rule
    /// when it calls Single.
    /// </summary>
    internal static void RequireAccount(Registration registration, Board board, RemoteHelpProductInfo info, DateTimeOffset now)
    {
        if (!Guid.TryParseExact(registration.TenantId, "N", out var t) || t == Guid.Empty ||
            !Guid.TryParseExact(registration.HostId, "N", out var h) || h == Guid.Empty ||
            board.SelfId != registration.HostId || board.Hosts.Count(x => x.Id == registration.HostId) != 1 ||
            info.AvailabilityError != null || info.ValidUntil <= now || string.IsNullOrEmpty(info.IssuerPublicKey))
            throw new IOException("Rechnerkopplung und Fernzugriff-Berechtigung müssen aktuell bestätigt sein.");
    }
    /// <summary>
    /// Uses the config type's own inequality operator to compare the two bindings.
    /// </summary>
    internal static void RequireBinding(RemoteAdminConfig303 current, RemoteAdminConfig303 expected)
    { if (current != expected) throw new IOException("Admin-Helfer gehört zu einer anderen Rechnerkopplung. Bitte erst bewusst entfernen."); }
    /// <summary>
    /// Null when the service key or its ImagePath value is absent; callers take null to mean the
    /// helper is not registered.
    /// </summary>
    static string? ServiceImage => Registry.GetValue(Key, "ImagePath", null) as string;
    /// <summary>
    /// Checks run in this order before anything is trusted: the service image matches, the
    /// directory passes the regular-directory check, neither file is a reparse point, the config is
    /// at most 32768 bytes, and the executable hash matches. Only then is the config parsed, and
    /// its owner must be the current user.
    /// </summary>
    static RemoteAdminConfig303 ReadOwned()
    {
        if (!string.Equals(ServiceImage, Image, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Vorhandener Admin-Helfer ist nicht als kompatibel bestätigt.");
        ServicePaths.RegularDirectory(RemoteAdminPaths303.Directory);
        foreach (var p in new[] { RemoteAdminPaths303.Executable, RemoteAdminPaths303.Config })
            if ((File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Verknüpfte Helferdatei nicht erlaubt.");
        if (new FileInfo(RemoteAdminPaths303.Config).Length > 32768) throw new IOException("Helferkonfiguration zu groß.");
        if (PendingPortal239.Hash(RemoteAdminPaths303.Executable) != PayloadHash)
            throw new IOException("Vorhandener Admin-Helfer muss separat geprüft werden.");
        var c = Wire.Parse<RemoteAdminConfig303>(File.ReadAllText(RemoteAdminPaths303.Config));
        RequireOwner(c.OwnerSid, WindowsIdentity.GetCurrent().User!.Value);
        return c;
    }
    internal static async Task Refresh(AgentSnapshot? snapshot)
    {
        // A null snapshot or a removed registration both yield null, because `null == false` is
        // false.
        var registration = snapshot?.RegistrationRemoved == false ? snapshot.Registration : null;
        var scope = registration == null ? "" : registration.Endpoint + "|" + registration.TenantId + "|" + registration.HostId;
        if (identity != scope) { identity = scope; next = default; Status = "Adminfenster: wird geprüft"; }
        if (DateTimeOffset.UtcNow < next) return;
        // Set before the await, so calls arriving during the background check return early instead
        // of starting another.
        next = DateTimeOffset.UtcNow.AddSeconds(30);
        var result = await Task.Run(() =>
        {
            if (registration == null) return "Adminfenster: zuerst koppeln";
            try
            {
                // No service ImagePath means nothing is installed yet, so the check stops before
                // ReadOwned would throw.
                if (ServiceImage == null) return "Adminfenster: einrichten";
                var c = ReadOwned();
                return c.TenantId != registration.TenantId || c.HostId != registration.HostId
                    ? "Adminfenster: Zuordnung prüfen"
                    : RemoteAdminPaths303.Pid() > 0 ? "Adminfenster: bereit" : "Adminfenster: Dienst beendet";
            }
            catch (UnauthorizedAccessException) { return "Adminfenster: Einrichter erforderlich"; }
            catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception or JsonException)
            { return "Adminfenster: prüfen"; }
        });
        // Dropped if the scope changed while the check ran, so a result for a previous pairing
        // never overwrites the current status.
        if (identity == scope) Status = result;
    }
    internal static void Open(Form owner, bool preview = false)
    {
        if (review is { IsDisposed: false }) { review.Activate(); return; }
        var form = review = Review(preview);
        // Cleared only when the closing form is still the stored one, so a newer dialog is not
        // forgotten.
        form.FormClosed += (_, _) => { if (ReferenceEquals(review, form)) review = null; };
        form.Show(owner);
    }
    /// <summary>
    /// Shows the dialog as the process's only window and returns exit code 0 once it closes.
    /// </summary>
    internal static int RunReview()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(Review(false));
        return 0;
    }
    internal static Form Review(bool preview)
    {
        var form = new Form { Text = "USB Connect · Windows-Adminfenster",
            ClientSize = new Size(640, 350), FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, BackColor = Style.Canvas, Font = Style.Font(10), StartPosition = FormStartPosition.CenterParent };
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24),
            FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        form.Controls.Add(panel);
        panel.Controls.Add(new Label { Text = "Adminfenster im Fernzugriff", Font = Style.Font(18, true), AutoSize = true });
        var text = new Label { Text =
            "Richte die Unterstützung einmal auf diesem Zielrechner ein. Danach kann ein bereits erlaubter "
          + "Fernzugriff auch die Windows-Adminabfrage anzeigen. Die Entscheidung in der Abfrage bleibt bei dir.\n\n"
          + "Der zusätzliche, bereits geprüfte Helfer wird an diesen Windows-Einrichter, das Kundenkonto und diesen "
          + "Rechner gebunden. Der USB-Dienst läuft weiter. Windows-UAC und Schutzprogramme werden nicht verändert.\n\n"
          + "Windows muss die Einrichtung einmal direkt auf diesem Rechner bestätigen. Nach erfolgreicher "
          + "Einrichtung schließt sich dieses Fenster automatisch.",
            MaximumSize = new Size(575, 0), AutoSize = true, Margin = new Padding(0, 14, 0, 14) };
        panel.Controls.Add(text);
        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
        panel.Controls.Add(buttons);
        // Preview mode shows the dialog with both actions disabled.
        var install = new Button { Text = "Adminfenster-Unterstützung einrichten", AutoSize = true, Enabled = !preview };
        buttons.Controls.Add(install);
        var remove = new Button { Text = "Unterstützung entfernen", AutoSize = true, Enabled = !preview };
        buttons.Controls.Add(remove); bool busy = false;
        // Starts this same executable elevated through the "runas" verb and waits for it.
        // Declining the Windows prompt surfaces as a Win32Exception, and a non-zero exit code
        // becomes an IOException; both restore the buttons and show the message. While busy is
        // set, the form cannot be closed.
        async Task Do(string action)
        {
            busy = true; install.Enabled = remove.Enabled = false; text.Text = "Wird geprüft und eingerichtet...";
            try
            {
                var exe = Environment.ProcessPath!;
                var process = Process.Start(new ProcessStartInfo(exe, action)
                { UseShellExecute = true, Verb = "runas", CreateNoWindow = true })!;
                await process.WaitForExitAsync();
                if (process.ExitCode != 0) throw new IOException("Einrichtung nicht abgeschlossen ("
                    + process.ExitCode + ").");
                busy = false;
                form.Close();
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
            { busy = false; install.Enabled = remove.Enabled = true; text.Text = "Abgebrochen: " + ex.Message; }
        }
        install.Click += async (_, _) => await Do("--admin-install347");
        remove.Click += async (_, _) => await Do("--admin-remove347");
        // Cancels closing while an elevated run is pending, so its outcome is still shown or acted
        // on.
        form.FormClosing += (_, e) => { if (busy) e.Cancel = true; };
        return form;
    }
    /// <summary>
    /// Gate shared by Install and Remove. It requires the release target check, an administrator
    /// process and a non-fresh upgrade profile, and requires the current user to own the machine
    /// settings.
    /// </summary>
    static void Scope()
    {
        Release107.RequireTarget();
        if (!ServicePaths.Admin || UpgradeProfile234.Current.IsFresh)
            throw new UnauthorizedAccessException("Windows-Bestätigung auf einem eingerichteten Kundenrechner erforderlich.");
        RequireOwner(Wire.Parse<MachineSettings>(File.ReadAllText(ServicePaths.Settings)).OwnerSid,
            WindowsIdentity.GetCurrent().User!.Value);
    }
    /// <summary>
    /// Runs the system sc.exe with each argument added separately, so paths and display names
    /// containing spaces stay intact. It starts reading stdout and stderr before waiting, so a full
    /// pipe buffer cannot stall the process. It allows up to 15 s and throws on any non-zero exit
    /// code.
    /// </summary>
    static void Sc(params string[] args)
    {
        var info = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "sc.exe"))
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in args) info.ArgumentList.Add(argument);
        using var process = Process.Start(info) ?? throw new IOException("Admin-Helfer konnte nicht eingerichtet werden.");
        var output = process.StandardOutput.ReadToEndAsync(); var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(15000)) throw new IOException("Windows antwortet noch nicht auf die Einrichtung.");
        Task.WhenAll(output, error).GetAwaiter().GetResult();
        if (process.ExitCode != 0) throw new IOException("Windows hat den Admin-Helfer nicht bestätigt ("
            + process.ExitCode + ").");
    }
    /// <summary>
    /// Connects within 5 s inside an 8 s overall budget and confirms that the pipe server is the
    /// process whose PID the helper paths report. It then sends a health message, requires an Ok
    /// reply carrying that same PID, and completes the handshake.
    /// </summary>
    static void Health()
    {
        using var pipe = new NamedPipeClientStream(".", "NorneVel.Usb.RemoteAdmin303", PipeDirection.InOut,
            PipeOptions.Asynchronous, TokenImpersonationLevel.Impersonation);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        pipe.ConnectAsync(5000, timeout.Token).GetAwaiter().GetResult();
        var pid = RemoteAdminPaths303.Pid(); RemoteHelpLocalPipe.RequireServer(pipe, pid);
        RemoteAdminWire303.Write(pipe, Wire.Serialize(new RemoteAdminMessage303(
            "health", null, null, 0L)), timeout.Token).GetAwaiter().GetResult();
        var reply = Wire.Parse<RemoteAdminReply303>(RemoteAdminWire303.Read(pipe, timeout.Token)
            .GetAwaiter().GetResult());
        if (!reply.Ok || reply.Pid != pid) throw new IOException("Admin-Helfer antwortet nicht bestätigt.");
        RemoteAdminHandshake308.Received(pipe, reply, timeout.Token).GetAwaiter().GetResult();
    }
    /// <summary>
    /// `&amp;&amp;` binds tighter than `||`, so a zero PID fails only when requireRunning is true.
    /// The current USB PID and image must still equal the captured ones. For example, with
    /// requireRunning false and a captured PID of 0, the check passes only while the USB service
    /// still reports 0 and the same image path.
    /// </summary>
    static void VerifyUsb(uint pid, string image, bool requireRunning = true)
    {
        if (requireRunning && pid == 0 || LocalServiceClient.ServicePid(false) != pid || UsbImage != image)
            throw new IOException("USB-Dienstzustand inzwischen geändert. Keine weiteren Schritte.");
    }
    internal static int Install()
    {
        // Captures the USB service state once; every later VerifyUsb call compares against these
        // values.
        Scope(); var pid = LocalServiceClient.ServicePid(false); var image = UsbImage; VerifyUsb(pid, image);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        var context = LocalServiceClient.Call<RemoteHelpProductContext>("remote-context",
            new { }, false, timeout.Token).GetAwaiter().GetResult();
        RequireAccount(context.Registration, context.Board, context.Info, DateTimeOffset.UtcNow);
        // Single cannot fail here, because RequireAccount already demanded exactly one matching
        // host.
        var host = context.Board.Hosts.Single(h => h.Id == context.Registration.HostId);
        // Binding that an existing or newly written config must equal: the current user, tenant,
        // host, a hash of the host certificate, and the issuer key.
        var expected = new RemoteAdminConfig303(WindowsIdentity.GetCurrent().User!.Value,
            context.Registration.TenantId, context.Registration.HostId,
            RemoteHelpPermit.CertificateHash(host.Certificate), context.Info.IssuerPublicKey);
        var payload = ProductSetup.Resource("RemoteAdmin104");
        // The embedded payload is checked before anything is written to disk.
        if (ClientUpdate279.Hash(payload) != PayloadHash) throw new IOException("Eingebetteter Admin-Helfer stimmt nicht mit dem geprüften Stand überein.");
        var exists = ServiceImage != null; if (exists) RequireBinding(ReadOwned(), expected);
        foreach (var p in new[] { RemoteAdminPaths303.Executable, RemoteAdminPaths303.Config })
            if (File.Exists(p) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Verknüpfte Helferdatei nicht erlaubt.");
        // Files left behind without a registered service are reused only if they match: the
        // executable by hash and the config by binding.
        if (File.Exists(RemoteAdminPaths303.Executable) && PendingPortal239.Hash(RemoteAdminPaths303.Executable) != PayloadHash)
            throw new IOException("Abweichende Helferdatei vorhanden.");
        if (File.Exists(RemoteAdminPaths303.Config))
            RequireBinding(Wire.Parse<RemoteAdminConfig303>(File.ReadAllText(RemoteAdminPaths303.Config)), expected);
        // Re-checked immediately before the first write.
        VerifyUsb(pid, image);
        ProductSetup.PrivateDirectory(RemoteAdminPaths303.Directory, true);
        ProductSetup.PrivateDirectory(Path.Combine(RemoteAdminPaths303.Directory, "proofs"), true);
        // An existing executable is kept, and the hash is then re-checked on whatever file is
        // present.
        if (!File.Exists(RemoteAdminPaths303.Executable)) File.WriteAllBytes(RemoteAdminPaths303.Executable, payload);
        if (PendingPortal239.Hash(RemoteAdminPaths303.Executable) != PayloadHash) throw new IOException("Helferkopie stimmt nicht überein.");
        if (!File.Exists(RemoteAdminPaths303.Config)) File.WriteAllText(RemoteAdminPaths303.Config, Wire.Serialize(expected));
        // The service is created only when it is not already registered. It starts automatically
        // and runs as LocalSystem.
        if (!exists) Sc("create", "NorneVelUsbRemoteAdmin303", "binPath=", Image, "start=", "auto",
            "obj=", "LocalSystem", "DisplayName=", "NORNEVEL Fernzugriff · Adminfenster");
        // ReadOwned now re-checks the registered image path, the file hash and the written config
        // together.
        if (ReadOwned() != expected) throw new IOException("Helferzuordnung nicht bestätigt.");
        using (var service = new ServiceController("NorneVelUsbRemoteAdmin303"))
        {
            // WaitForStatus throws a timeout exception if the service is not running within 8 s.
            if (service.Status != ServiceControllerStatus.Running) Sc("start", "NorneVelUsbRemoteAdmin303");
            service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(8));
        }
        Health(); VerifyUsb(pid, image); Receipt("installed", pid, image);
        return 0;
    }
    internal static int Remove(bool allowStoppedUsb = false)
    {
        // Returns success without any privilege or owner check when no helper service is
        // registered.
        if (ServiceImage == null) return 0;
        // ReadOwned confirms that the helper belongs to the current user before anything is
        // stopped or deleted.
        Scope(); ReadOwned(); var pid = LocalServiceClient.ServicePid(false); var image = UsbImage;
        VerifyUsb(pid, image, !allowStoppedUsb);
        using (var service = new ServiceController("NorneVelUsbRemoteAdmin303"))
        {
            if (service.Status != ServiceControllerStatus.Stopped)
            {
                Sc("stop", "NorneVelUsbRemoteAdmin303");
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(8));
            }
        }
        // Only the config file is deleted; the executable stays, and a later Install reuses it if
        // its hash still matches.
        Sc("delete", "NorneVelUsbRemoteAdmin303"); VerifyUsb(pid, image, !allowStoppedUsb);
        File.Delete(RemoteAdminPaths303.Config); Receipt("removed", pid, image); return 0;
    }
    /// <summary>
    /// Writes the receipt under the user's local application data folder, with a UTC timestamp to
    /// the millisecond in the file name. LiveUacTestPassed is always written as false.
    /// </summary>
    static void Receipt(string action, uint pid, string image)
    {
        var r = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorraRix", "Remote303");
        Directory.CreateDirectory(r);
        File.WriteAllText(Path.Combine(r, "admin347-" + DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmssfff") + ".json"),
            Wire.Serialize(new { Action = action, Version = ProductSetup.Version, Machine = Environment.MachineName,
                HelperSHA256 = PayloadHash, UsbServicePidBeforeAndAfter = pid, UsbServicePathUnchanged = true,
                NoUsbServiceStopOrStart = true, LiveUacTestPassed = false }));
    }
}
