/*
 * Decides whether a computer on the current board may be opened for remote control, and builds the
 * WinForms tile that shows that computer. CanOpen checks the local registration, how the board is
 * bound to it, and how fresh the target's heartbeat is, measured against a time the caller
 * supplies. Create reads the clock itself for its online indicator. It wires tile selection and
 * remote access to two separate callbacks. Tests runs synthetic cases against both methods and
 * RemoteHelpWorkspacePolicy.AutoConnect, saves a rendered tile, and writes a JSON summary.
 */
namespace CybeRen.Pilot;

/// <summary>Self-refreshing native computer tile selected by the help workspace.</summary>
public static class RemoteComputerTile224
{
    /// <summary>
    /// The target must be the only entry with its Id on the current board, and it must be a
    /// different machine from the local one. Its LastSeen must be less than 30 seconds before now
    /// and at most 5 seconds after now.
    /// </summary>
    public static bool CanOpen(AgentSnapshot? state, RemoteHost? host, DateTimeOffset now)
    {
        // Rejects the request when there is no registration or board, when control is not
        // permitted, when the registration is removed, or when the board belongs to a different
        // host than the registration. It also rejects a missing target, the local machine itself,
        // and a tenant or host id that is not a 32-hex-digit "N" GUID.
        if (state?.Registration is not { } reg || state.Board is not { } current ||
            !state.CanControl || state.RegistrationRemoved || current.SelfId != reg.HostId ||
            host is null || host.Id == reg.HostId || !Guid.TryParseExact(reg.TenantId, "N", out _) ||
            !Guid.TryParseExact(host.Id, "N", out _)) return false;
        // Take(2) is enough to tell "exactly one" apart from "none" or "duplicates" without
        // scanning the whole list.
        var currentHosts = current.Hosts.Where(x => x.Id == host.Id).Take(2).ToArray();
        // The check uses the board's own entry, not the host argument, so a cached tile object
        // cannot extend a stale heartbeat. A gap of exactly 30 seconds fails because the
        // comparison is strict.
        return currentHosts.Length == 1 && now - currentHosts[0].LastSeen < TimeSpan.FromSeconds(30) &&
            currentHosts[0].LastSeen <= now.AddSeconds(5);
    }

    /// <summary>Creates a production tile. Opening a list and requesting access are separate actions.</summary>
    public static Control Create(RemoteHost host, bool own, bool selected, bool ready, int dpi,
        Action select, Action remote)
    {
        // Scales design pixels laid out at 96 DPI. For example, at 144 DPI P(250) becomes 375.
        int P(int v) => (int)Math.Round(v * dpi / 96.0);
        var card = new Panel { Width = P(250), Height = P(80), Margin = new Padding(0, 0, P(12), 0), AccessibleName = host.Name };
        // The dot suffix shows online state. It uses the same 30-second and 5-second window as
        // CanOpen, but measured against UtcNow rather than a caller-given time.
        var button = new ModernButton
        {
            Text = host.Name + (DateTimeOffset.UtcNow - host.LastSeen < TimeSpan.FromSeconds(30) &&
                host.LastSeen <= DateTimeOffset.UtcNow.AddSeconds(5) ? "  ●" : "  ○"),
            AccessibleName = "USB-Geräte von " + host.Name, Primary = selected, Width = card.Width, Height = P(43), Top = 0, Left = 0
        };
        // The main button only invokes select. Remote access is wired to a separate control, so
        // selecting a tile never requests access.
        button.Click += (_, _) => select();
        card.Controls.Add(button);
        var online = DateTimeOffset.UtcNow - host.LastSeen < TimeSpan.FromSeconds(30) &&
            host.LastSeen <= DateTimeOffset.UtcNow.AddSeconds(5);
        // The own computer gets a status label and no remote-access button.
        if (own)
        {
            card.Controls.Add(new Label { Text = "Dieser Rechner · " + (online ? "Online" : "Offline"),
                ForeColor = online ? Style.Green : Style.Muted, Font = Style.Font(9, false),
                Left = P(8), Top = P(49), Width = P(230), Height = P(25) });
        }
        else
        {
            // The state is spelled out as text, so it does not depend on colour alone or on
            // whether the action is enabled.
            card.Controls.Add(new Label { Text = online ? "Online" : "Offline", AccessibleName = host.Name + ": " +
                    (online ? "Online" : "Offline"), ForeColor = online ? Style.Green : Style.Muted, Font = Style.Font(9, true),
                Left = P(5), Top = P(53), Width = P(60), Height = P(21) });
            // Enabled follows the caller's ready flag, not the computed online state. At 96 DPI
            // the button spans 47 to 78, which fits under the select button's bottom edge at 43
            // and inside the 80-pixel card.
            var action = new Button { Text = "Fernzugriff", AccessibleName = "Fernzugriff auf " + host.Name,
                Enabled = ready, Left = P(70), Top = P(47), Width = card.Width - P(70), Height = P(31),
                FlatStyle = FlatStyle.Flat, ForeColor = Style.Blue, BackColor = Color.White,
                Font = Style.Font(9, true) };
            action.FlatAppearance.BorderColor = Color.FromArgb(210, 221, 238);
            action.Click += (_, _) => remote();
            card.Controls.Add(action);
        }
        return card;
    }

    /// <summary>
    /// Each Check counts a passing case. The first failure throws IOException carrying that case's
    /// text. On success the method returns 0 and writes its artifacts to output.
    /// </summary>
    public static int Tests(string output)
    {
        int count = 0; void Check(bool ok, string text) { if (!ok) throw new IOException(text); count++; }
        // The ids are 32-character hex strings, so they pass the "N" GUID parse in CanOpen.
        var now = DateTimeOffset.UtcNow; var local = new string('a', 32); var target = new string('b', 32);
        var tenant = new string('c', 32);
        var host = new RemoteHost(target, "Testrechner", "", now, [], "");
        var reg = new Registration(local, tenant, "https://relay-test.example/usb-product-control-test");
        var state = new AgentSnapshot(reg, new Board(local, 3, [
            new RemoteHost(local, "Lokal", "", now, [], ""), host], []), [], "synthetic", now, now.AddDays(1), "", true, [], false);
        Check(CanOpen(state, host, now), "fresh own inventory permits target selection");
        // Hosts[0] carries the local id, so the same-host rule rejects it.
        Check(!CanOpen(state, state.Board.Hosts[0], now), "own tile never starts self control");
        // At now + 30 seconds the age is exactly 30 seconds, which fails the strict less-than
        // test.
        Check(!CanOpen(state, host, now.AddSeconds(30)), "stale target disabled");
        // A LastSeen of now + 6 seconds exceeds the 5-second future allowance.
        Check(!CanOpen(state with { Board = state.Board with { Hosts = [state.Board.Hosts[0],
            host with { LastSeen = now.AddSeconds(6) }] } }, host, now), "future current timestamp disabled");
        Check(!CanOpen(state with { CanControl = false }, host, now), "unconfirmed local owner disabled");
        Check(!CanOpen(state with { Board = state.Board with { SelfId = target } }, host, now), "wrong local inventory binding disabled");
        Check(!CanOpen(state with { RegistrationRemoved = true }, host, now), "removed registration disabled");
        var authority = new RemoteHelpProductContext(state.Registration!, state.Board!,
            new RemoteHelpProductInfo("synthetic", "team-r", now.AddHours(1), null));
        var portalTarget = new PortalTarget222(tenant, target, false);
        Check(RemoteHelpWorkspacePolicy.AutoConnect(true, authority, portalTarget, host, now),
            "explicit native tile click permits fresh one-click request");
        Check(!RemoteHelpWorkspacePolicy.AutoConnect(false, authority, portalTarget, host, now),
            "external URI cannot auto-start a session");
        Check(!RemoteHelpWorkspacePolicy.AutoConnect(true, authority, portalTarget with { TenantId = new string('d', 32) }, host, now),
            "one-click cannot cross account");
        Check(!RemoteHelpWorkspacePolicy.AutoConnect(true, authority, portalTarget with { HostId = local }, host, now),
            "one-click cannot substitute another target");
        Check(!RemoteHelpWorkspacePolicy.AutoConnect(true, authority with { Info = authority.Info with { ValidUntil = now } }, portalTarget, host, now),
            "one-click waits for valid entitlement");
        Check(!RemoteHelpWorkspacePolicy.AutoConnect(true, authority, null, host, now),
            "one-click requires exact target");
        // A completely unchanged still-valid computer list must be allowed to open again.
        var unchanged = state with { Board = state.Board with { Hosts = [state.Board.Hosts[0],
            host with { LastSeen = now.AddSeconds(10) }] } };
        // At now + 10 seconds the board entry is 0 seconds old, so the same host object is
        // accepted again.
        Check(CanOpen(unchanged, host, now.AddSeconds(10)), "second click on unchanged tile uses fresh heartbeat without reselection");
        // With the target removed from the board, zero entries match.
        Check(!CanOpen(unchanged with { Board = unchanged.Board with { Hosts = [unchanged.Board.Hosts[0]] } },
            host, now.AddSeconds(10)), "cached tile cannot access removed current host");
        // An age of 31 seconds is stale, even though the cached host argument is fresh.
        Check(!CanOpen(unchanged with { Board = unchanged.Board with { Hosts = [unchanged.Board.Hosts[0],
            host with { LastSeen = now.AddSeconds(-31) }] } }, host, now), "cached tile denies stale current host");
        int selected = 0, opened = 0;
        // Layout and callbacks are checked at 100%, 150% and 200% scaling.
        foreach (var dpi in new[] { 96, 144, 192 })
        using (var tile = Create(host, false, true, true, dpi, () => selected++, () => opened++))
        {
            var actions = tile.Controls.OfType<ModernButton>().Single();
            var remote = tile.Controls.OfType<Button>().Single();
            // Counts are captured before each click, so every iteration checks its own increments.
            var opens = opened; var selects = selected;
            actions.PerformClick();
            Check(selected == selects + 1 && opened == opens, "USB selection does not request remote access");
            remote.PerformClick();
            Check(opened > 0, "separate direct remote action invokes target callback");
            Check(remote.Bottom <= tile.Height && actions.Bottom < remote.Top,
                "tile actions fit and do not overlap at DPI " + dpi);
        }
        // The throwing callback would fail the run if a click ever reached it. Here the method
        // only checks that the button is disabled.
        using (var disabled = Create(host, false, false, false, 96, () => {}, () => throw new IOException("offline action ran")))
            Check(!disabled.Controls.OfType<Button>().Single().Enabled, "unavailable action visibly disabled");
        // An own tile must contain no Button at all. ModernButton is not matched by
        // OfType<Button>() here, since the disabled-tile check above finds exactly one Button.
        using (var self = Create(host, true, false, false, 96, () => {}, () => throw new IOException("self action ran")))
            Check(!self.Controls.OfType<Button>().Any(), "own tile labels current computer without remote action");
        using (var ready = Create(host, false, false, true, 96, () => {}, () => {}))
            Check(ready.Controls.OfType<Label>().Single().Text == "Online", "online state spelled out independently of action");
        // One minute in the past falls outside the 30-second window, so the label reads Offline.
        var stale = host with { LastSeen = DateTimeOffset.UtcNow.AddMinutes(-1) };
        using (var offline = Create(stale, false, false, false, 96, () => {}, () => {}))
            Check(offline.Controls.OfType<Label>().Single().Text == "Offline", "offline state spelled out explicitly");
        // The output folder is created before the bitmap and JSON are written into it.
        Directory.CreateDirectory(output);
        using (var tile = Create(host, false, true, true, 96, () => {}, () => {}))
        using (var bitmap = new Bitmap(tile.Width, tile.Height))
        {
            // Renders the tile off-screen at 96 DPI and saves it as a visual sample.
            tile.DrawToBitmap(bitmap, new Rectangle(Point.Empty, tile.Size));
            bitmap.Save(Path.Combine(output, "synthetic-tile224.png"));
        }
        // The summary records the number of passed cases.
        File.WriteAllText(Path.Combine(output, "tiles224.json"), Wire.Serialize(new { Passed = true, Count = count, ExternalNetwork = false, ServiceChanges = false }));
        Console.WriteLine("PASS " + count + " direct computer tile cases");
        return 0;
    }
}
