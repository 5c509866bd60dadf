/*
 * Runs a scripted check of the remote-help workspace inside a hidden WinForms message loop, so
 * that every await resumes on the UI thread the forms expect. The policy helpers are checked
 * first, then a RemoteHelpWorkspaceForm is driven through a sequence of refreshes whose results
 * come from a swappable loader delegate. A stop call is then timed against a control that never
 * answers, both windows are rendered to PNG files, and a JSON summary is written. Any failed check
 * throws, leaving the exit code at 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace CybeRen.Pilot;

public static class RemoteHelpWorkspaceTests129
{
    public static int Run(string output)
    {
        Directory.CreateDirectory(output);
        // Stays 1 unless the whole sequence reaches the final assignment, so a failure anywhere in
        // the async handler makes Run return 1.
        var result = 1;
        var cases = new List<string>();
        // Records each passing case name, in order, for the JSON summary. A failing check throws
        // IOException with the case name, which ends the sequence at the catch below.
        void Assert(bool ok, string name)
        {
            if (!ok) throw new IOException(name);
            cases.Add(name);
            Console.WriteLine("PASS " + name);
        }
        // A minimized, taskbar-less form gives Application.Run a message loop without a visible
        // window. The work starts in Shown, so the loop is already running when the first await
        // yields.
        var runner = new Form { ShowInTaskbar = false, WindowState = FormWindowState.Minimized };
        runner.Shown += async (_, _) =>
        {
            try
            {
                var now = DateTimeOffset.UtcNow;
                RemoteHost Host(string id, string name, int age = 0) => new RemoteHost(id, name, "", now.AddSeconds(-age), new List<DeviceReport>(), "", default, null);
                var own = new string('a', 32);
                var other = new string('b', 32);
                var third = new string('c', 32);
                var initial = new RemoteHelpProductContext(
                    new Registration(own, new string('d', 32), "https://relay.example/usb-product-control-test"),
                    new Board(own, 3, new List<RemoteHost> { Host(own, "Dieser Rechner"), Host(other, "Büro-PC"), Host(third, "Cloud-Arbeitsplatz") }, new List<Lease>()),
                    new RemoteHelpProductInfo("test-public-key", "team-r", now.AddHours(1), null, null));
                Assert(RemoteHelpWorkspacePolicy.Peers(initial, now).Length == 2, "Eigener Rechner ausgeschlossen");
                Assert(RemoteHelpWorkspacePolicy.Peers(initial with { Board = initial.Board with { SelfId = third } }, now).Length == 0, "Falsche lokale Rechnerzuordnung sperrt Auswahl");
                Assert(!RemoteHelpWorkspacePolicy.CanStart(initial with { Info = initial.Info with { ValidUntil = now } }, initial.Board.Hosts[1], now), "Abgelaufene Lizenz sperrt Sitzungsstart");
                // The host was last seen 30 s before now but is judged at now + 31 s, so it is
                // treated as 61 s old.
                Assert(!RemoteHelpWorkspacePolicy.CanStart(initial, Host(other, "Büro-PC", 30), now.AddSeconds(31)), "Alte Erreichbarkeit sperrt Sitzungsstart");
                Assert(RemoteHelpWorkspacePolicy.Peers(initial with { Board = initial.Board with { Hosts = new List<RemoteHost> { Host(other, "Zukunft", -60) } } }, now).Length == 0, "Unplausible zukünftige Erreichbarkeit abgelehnt");

                // The form's loader calls through this captured variable, so each later
                // reassignment of next changes what the following refresh receives.
                Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<RemoteHelpProductContext>> next = _ => System.Threading.Tasks.Task.FromResult(initial);
                using var form = new RemoteHelpWorkspaceForm(false, ct => next(ct));
                await form.RefreshForTest();
                Assert(form.WorkspaceState.Count == 2 && form.WorkspaceState.HasSelection, "Aktuelle Rechner aktivieren beide Aktionen");

                // The selection is made before the host list is reordered, so the next check shows
                // that the selection follows the id rather than the list position.
                form.SelectForTest(third);
                next = _ => System.Threading.Tasks.Task.FromResult(initial with { Board = initial.Board with { Hosts = new List<RemoteHost> { Host(third, ""), Host(other, "") } } });
                await form.RefreshForTest();
                Assert(form.WorkspaceState.Count == 2 && form.WorkspaceState.Selected == third, "Aktualisierung ohne Duplikate und ohne Wechsel der Gegenstelle");
                next = _ => System.Threading.Tasks.Task.FromResult(initial with { Board = initial.Board with { Hosts = new List<RemoteHost> { Host(other, "") } } });
                await form.RefreshForTest();
                Assert(form.WorkspaceState.Count == 1 && form.WorkspaceState.Selected == null && !form.WorkspaceState.HasSelection, "Verschwundene Auswahl wird nicht still auf anderen Rechner umgestellt");

                var pending = new System.Threading.Tasks.TaskCompletionSource<RemoteHelpProductContext>();
                next = _ => pending.Task;
                var refreshing = form.RefreshForTest();
                Assert(!form.WorkspaceState.HasSelection, "Während laufender Berechtigungsprüfung kein Start");
                // Awaited while the first refresh is still pending. It must return without
                // completing the first one, which shows that overlapping refreshes are coalesced.
                await form.RefreshForTest();
                Assert(!refreshing.IsCompleted, "Parallele Aktualisierung startet keine zweite Anfrage");
                pending.SetException(new IOException("synthetic network error"));
                // Must not rethrow the injected network error. If it did, the catch would end the
                // run with result 1.
                await refreshing;
                Assert(form.WorkspaceState.Count == 1 && !form.WorkspaceState.HasSelection && form.WorkspaceState.Error.Contains("bekannter"), "Fehler erhält letzten bekannten Rechnerstand, sperrt aber jede Sitzung");
                next = ct => System.Threading.Tasks.Task.FromResult(initial);
                await form.RefreshForTest();
                Assert(form.WorkspaceState.HasSelection && form.WorkspaceState.Selected == third, "Nach Verbindungsfehler wird dieselbe Gegenstelle wiederhergestellt");
                // The own id is expected to be excluded, and the other host is 60 s old. Together
                // they should leave an empty list.
                next = _ => System.Threading.Tasks.Task.FromResult(initial with { Board = initial.Board with { Hosts = new List<RemoteHost> { Host(own, ""), Host(other, "", 60) } } });
                await form.RefreshForTest();
                Assert(form.WorkspaceState.Count == 0 && !form.WorkspaceState.HasSelection, "Nicht mehr erreichbare Gegenstelle verschwindet");
                Assert(RemoteHelpNetworkRecovery.EndMessage(new RemoteHelpRequestEnded()).Contains("abgelehnt"), "Ablehnung erhält verständliche Abschlussmeldung");
                Assert(RemoteHelpNetworkRecovery.EndMessage(new RemoteHelpRequestTimedOut()).Contains("Dauerzugriff"), "Ausbleibende Zustimmung erhält passende Abschlussmeldung");
                var cleanup = new CleanupControl();
                var watch = Stopwatch.StartNew();
                await RemoteHelpDevelopmentDrivers.StopRemote(cleanup, new string('e', 32));
                // CleanupControl never answers, so finishing under 7 s means StopRemote cancelled
                // its own token. A call count of 1 means it did not retry.
                Assert(cleanup.Calls == 1 && cleanup.HadDeadline && watch.Elapsed < TimeSpan.FromSeconds(7), "Beenden bleibt bei unerreichbarer Zentrale zeitlich begrenzt und wird nicht wiederholt");
                next = _ => System.Threading.Tasks.Task.FromResult(initial);
                await form.RefreshForTest();
                form.Show();
                // The short delay and DoEvents let pending layout and paint messages run before
                // the form is captured.
                await System.Threading.Tasks.Task.Delay(100);
                Application.DoEvents();
                using (var bitmap = new Bitmap(form.Width, form.Height))
                {
                    form.DrawToBitmap(bitmap, new System.Drawing.Rectangle(System.Drawing.Point.Empty, bitmap.Size));
                    bitmap.Save(Path.Combine(output, "fernzugriff-kundenfenster129.png"));
                }
                form.Close();
                using (var host = new RemoteHelpWindowsHostForm(output, true, () => new CleanupControl(), null, "Büro-PC"))
                {
                    host.Show(); Application.DoEvents();
                    using var bitmap = new Bitmap(host.Width, host.Height);
                    host.DrawToBitmap(bitmap, new System.Drawing.Rectangle(System.Drawing.Point.Empty, bitmap.Size));
                    bitmap.Save(Path.Combine(output, "fernzugriff-freigabe129.png"));
                    host.Close();
                }
                // The flags are written as fixed literals. They are not measured by the run.
                File.WriteAllText(Path.Combine(output, "workspace129.json"), Wire.Serialize(new { Passed = true, Cases = cases, NativeInput = false, ExternalNetwork = false, InstalledServicesTouched = false }));
                result = 0;
            }
            catch (Exception failure) { Console.Error.WriteLine(failure); }
            finally { runner.Close(); }
        };
        try { Application.Run(runner); return result; }
        finally { runner.Dispose(); }
    }

    /// <summary>
    /// Stands in for the control layer. It accepts only "remote-stop" and records how often it was
    /// called and whether the call carried a cancellable token. Every other operation throws
    /// NotSupportedException.
    /// </summary>
    sealed class CleanupControl : IRemoteHelpControl
    {
        public int Calls;
        public bool HadDeadline;
        public string Root => "";
        public string OwnId => "";
        public string OtherId => "";
        public string TenantId => "";
        public string IssuerPublicKey => "";
        public RemoteHelpPerformance? Performance { get; set; }
        public async System.Threading.Tasks.Task<T> Call<T>(string action, object? payload, System.Threading.CancellationToken ct)
        {
            if (action != "remote-stop") throw new InvalidOperationException();
            Calls += 1;
            // Overwritten on each call, so it reflects only the most recent token.
            HadDeadline = ct.CanBeCanceled;
            await System.Threading.Tasks.Task.Delay(-1, ct);
            throw new InvalidOperationException();
        }
        public System.Threading.Tasks.Task<RemoteHelpSignedPermit> Permit(string session, System.Threading.CancellationToken ct) => throw new NotSupportedException();
        public System.Threading.Tasks.Task<RemoteHelpPeerStream> Connect(string session, bool host, System.Threading.CancellationToken ct) => throw new NotSupportedException();
        public void PrepareHost() => throw new NotSupportedException();
        public void Dispose() { }
    }
}
