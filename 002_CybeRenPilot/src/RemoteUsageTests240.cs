/*
 * Runs the usage self-test and returns an exit code. A hidden, minimized form is created, and its
 * Shown handler runs every check on the UI thread so the workspace form can be built, shown and
 * drawn. The checks cover the policy boundaries, the binding in Check and Snapshot, and
 * RemoteHelpWorkspaceForm fed through a swappable context delegate. A failing check throws an
 * IOException naming the case; that exception is written to the error output and the result stays
 * 1. After the last check, a screenshot and a JSON summary are written to the output folder, PASS
 * is printed, and the result becomes 0.
 */
using System.Drawing;

namespace CybeRen.Pilot;

/// <summary>Usage policy, account binding and the workspace usage card with synthetic accounts; no service or network is used.</summary>
public static class RemoteUsageTests240
{
    /// <summary>
    /// Returns 0 only when every check passed, otherwise 1.
    /// </summary>
    public static int Run(string output)
    {
        Directory.CreateDirectory(output);
        // count is the number of passed checks and ends up in the JSON summary.
        int result = 1, count = 0;
        void Check(bool ok, string name) { if (!ok) throw new IOException("Verbrauchstest fehlgeschlagen: " + name); count++; }
        // Only RemoteUsageAccountChanged240 counts as a refusal here; any other exception
        // propagates and fails the run.
        bool Changed(Action action) { try { action(); return false; } catch (RemoteUsageAccountChanged240) { return true; } }
        var runner = new Form { ShowInTaskbar = false, WindowState = FormWindowState.Minimized };
        runner.Shown += async (_, _) =>
        {
            try
            {
                // One fixed now keeps the policy boundaries exact, while the workspace delegates
                // below read the clock again.
                var now = DateTimeOffset.UtcNow;
                string own = new('a', 32), other = new('b', 32), tenant = new('d', 32);
                // The period runs from three days ago to 27 days ahead, with 95 of 600 minutes
                // used, reported ten seconds ago, so it lies inside every limit.
                var usage = new RemoteUsageView240(tenant, now.AddDays(-3), now.AddDays(27), 95, 600, now.AddSeconds(-10));
                Check(RemoteUsagePolicy240.Valid(usage, now), "aktueller Verbrauch gültig");
                Check(!RemoteUsagePolicy240.Valid(null, now), "fehlender Verbrauch ungültig");
                Check(!RemoteUsagePolicy240.Valid(usage with { TenantId = "" }, now), "Verbrauch ohne Kundenkonto ungültig");
                // PeriodEnd is exclusive, so a period ending exactly now is refused.
                Check(!RemoteUsagePolicy240.Valid(usage with { PeriodEnd = now }, now), "abgelaufener Zeitraum ungültig");
                Check(!RemoteUsagePolicy240.Valid(usage with { PeriodStart = now.AddSeconds(1) }, now), "künftiger Zeitraum ungültig");
                Check(!RemoteUsagePolicy240.Valid(usage with { UsedMinutes = -1 }, now), "negativer Verbrauch ungültig");
                // This and the next two checks pin the bounds: a report exactly five minutes old
                // is valid and one second more is not; five seconds ahead is valid and six is not.
                Check(RemoteUsagePolicy240.Valid(usage with { ReportedAt = now.AddMinutes(-5) }, now), "Meldung vor fünf Minuten gültig");
                Check(!RemoteUsagePolicy240.Valid(usage with { ReportedAt = now.AddMinutes(-5).AddSeconds(-1) }, now), "ältere Meldung ungültig");
                Check(RemoteUsagePolicy240.Valid(usage with { ReportedAt = now.AddSeconds(5) }, now) && !RemoteUsagePolicy240.Valid(usage with { ReportedAt = now.AddSeconds(6) }, now), "Meldung höchstens 5 s voraus");
                RemoteHost Host(string id, string name) => new(id, name, "", now, new List<DeviceReport>(), "", default, null);
                // The registration's tenant equals the usage tenant, so Check returns the context
                // unchanged. The board lists this machine and one other host.
                var context = new RemoteHelpProductContext(new Registration(own, tenant, "https://relay.example/usb-product-control-test"),
                    new Board(own, 3, new List<RemoteHost> { Host(own, "Dieser Rechner"), Host(other, "Büro-PC") }, new List<Lease>()),
                    new RemoteHelpProductInfo("test-public-key", "team-r", now.AddHours(1), null, usage));
                var snapshot = RemoteUsageClient240.Snapshot(RemoteUsageClient240.Check(context, now), now);
                Check(snapshot.Availability == "" && snapshot.Usage == usage && snapshot.Registration == context.Registration && snapshot.CheckedAt == now, "gültiger Verbrauch wird angezeigt");
                Check(Changed(() => RemoteUsageClient240.Check(context with { Info = context.Info with { Usage = usage with { TenantId = new('e', 32) } } }, now)), "Verbrauch eines anderen Kundenkontos abgelehnt");
                // A usage whose period has ended is dropped by Check, so the snapshot reports
                // "unavailable".
                var stale = RemoteUsageClient240.Check(context with { Info = context.Info with { Usage = usage with { PeriodEnd = now } } }, now);
                Check(stale.Info.Usage is null && RemoteUsageClient240.Snapshot(stale, now).Availability == "unavailable", "veralteter Verbrauch wird nicht angezeigt");
                // This info has no usage but an availability error, which Snapshot passes through
                // unchanged.
                var refused = context with { Info = new(string.Empty, string.Empty, DateTimeOffset.MinValue, "remote-license-required") };
                Check(RemoteUsageClient240.Snapshot(RemoteUsageClient240.Check(refused, now), now).Availability == "remote-license-required", "Prüfgrund bleibt erhalten");
                Check(RemoteHelpNetworkRecovery.IsExpected(new RemoteUsageAccountChanged240()), "Kontowechsel wird wie ein Prüffehler behandelt");
                // The lambda handed to the form calls next when invoked, so reassigning next
                // changes what the following refresh loads.
                Func<CancellationToken, Task<RemoteHelpProductContext>> next = _ => Task.FromResult(RemoteUsageClient240.Check(context, DateTimeOffset.UtcNow));
                using var form = new RemoteHelpWorkspaceForm(false, ct => next(ct));
                await form.RefreshForTest();
                var (peers, _, ready, status, _, _, _, _, _) = form.WorkspaceState;
                Check(peers == 1 && ready, "Arbeitsbereich mit gültigem Verbrauch startbereit");
                // Check throws inside the delegate, so the form sees an account change, keeps its
                // single peer and blocks session start.
                next = _ => Task.FromResult(RemoteUsageClient240.Check(context with { Info = context.Info with { Usage = usage with { TenantId = new('e', 32) } } }, DateTimeOffset.UtcNow));
                await form.RefreshForTest();
                (peers, _, ready, status, _, _, _, _, _) = form.WorkspaceState;
                Check(peers == 1 && !ready && status.Contains("Sitzungsstart bleibt gesperrt"), "Kontowechsel sperrt den Sitzungsstart");
                // The valid context is restored before the screenshot so the picture shows the
                // ready state.
                next = _ => Task.FromResult(RemoteUsageClient240.Check(context, DateTimeOffset.UtcNow));
                await form.RefreshForTest();
                form.Show();
                // The delay and DoEvents let the form lay out and paint before DrawToBitmap
                // captures it.
                await Task.Delay(100);
                Application.DoEvents();
                using (var bitmap = new Bitmap(form.Width, form.Height))
                {
                    form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                    bitmap.Save(Path.Combine(output, "usage240.png"));
                }
                form.Close();
                // Only Count is taken from the run; the other fields are written as fixed values.
                File.WriteAllText(Path.Combine(output, "usage-tests240.json"), Wire.Serialize(new { Passed = true, Count = count, NoSessionRequested = true, NoUsageReserved = true, ExternalNetwork = false }));
                Console.WriteLine("PASS " + count + " usage policy, account binding and workspace card cases.");
                result = 0;
            }
            catch (Exception failure) { Console.Error.WriteLine(failure); }
            finally { runner.Close(); }
        };
        // Application.Run blocks until the Shown handler closes the runner in its finally block;
        // after that, result is read.
        try { Application.Run(runner); return result; }
        finally { runner.Dispose(); }
    }
}
