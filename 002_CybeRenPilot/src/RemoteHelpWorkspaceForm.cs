/*
 * Shows the user's paired computers and starts a remote viewer or host session with the selected
 * one; it also sets up or turns off standing access on this machine. LoadContext fetches the
 * account context and fills the list through RemoteHelpWorkspacePolicy.Peers. It runs when the
 * form is shown, on the refresh button, every five seconds, and when a portal target is selected.
 * UpdateActions enables the session buttons from the shared loading, sessionOpen and preview flags
 * plus RemoteHelpWorkspacePolicy.CanStart. Open stops the timer and blocks reloads while a session
 * window is open, then reloads and restarts the timer afterwards. portalRevision lets a load that
 * began before a new portal target discard its result.
 */
using System.Drawing;

namespace CybeRen.Pilot;

/// <summary>Remote-help navigation.</summary>
public sealed class RemoteHelpWorkspaceForm : Form
{
    /// <summary>
    /// The only source of account context; the public constructor passes
    /// RemoteUsageWorkspace240.Load, while the internal constructor lets another loader be
    /// supplied.
    /// </summary>
    private readonly Func<CancellationToken, Task<RemoteHelpProductContext>> load;
    private Form? sessionWindow;
    /// <summary>
    /// A one-shot request to connect automatically; LoadContext clears it in its finally block
    /// whether or not the connection starts.
    /// </summary>
    private bool connectOnce;
    /// <summary>
    /// Incremented by SelectPortalTarget; LoadContext compares it with its own captured value to
    /// tell whether its result is stale.
    /// </summary>
    private int portalRevision;
    private PortalTarget222? portalTarget;
    private readonly bool preview;
    /// <summary>
    /// Null while loading, after a failed load and after a tenant mismatch; CanStart then returns
    /// false, so both session buttons stay disabled.
    /// </summary>
    private RemoteHelpProductContext? context;
    private bool loading;
    private bool sessionOpen;
    /// <summary>
    /// Host id to reselect after each reload; it is seeded from the portal target and updated
    /// whenever the user changes the selection.
    /// </summary>
    private string? rememberedPeer;
    public RemoteHelpWorkspaceForm(bool preview = false, PortalTarget222? target = null, bool connectImmediately = false) : this(preview, RemoteUsageWorkspace240.Load, target, connectImmediately) { }
    private readonly ComboBox computers = new();
    private readonly Label status = new() { AutoSize = true, MaximumSize = new(620, 0) };
    private readonly Button view = new() { Text = "Verbinden", AutoSize = true, Enabled = false };
    private readonly Button host = new() { Text = "Für Anfragen bereit sein", AutoSize = true, Enabled = false };
    private readonly Button refresh = new() { Text = "Rechnerliste aktualisieren", AutoSize = true };
    private readonly RemoteUsageCard240 usageCard = new(true, null, false) { Width = 620, Margin = new(0, 12, 0, 12) };
    /// <summary>
    /// Five-second auto-refresh, started only after the first load finishes and stopped while a
    /// session is open.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 5000 };
    /// <summary>
    /// Cancelled when the form closes; each load links its own timeout to this source, so closing
    /// ends pending loads.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    internal RemoteHelpWorkspaceForm(bool preview, Func<CancellationToken, Task<RemoteHelpProductContext>> load, PortalTarget222? target = null, bool connectImmediately = false)
    {
        this.load = load;
        connectOnce = connectImmediately;
        portalTarget = target;
        rememberedPeer = target?.HostId;
        this.preview = preview;
        Text = "USB Connect · Fernzugriff · " + ProductSetup.Version;
        ClientSize = new(720, 540);
        MinimumSize = new(600, 500);
        Font = Style.Font(10, false);
        BackColor = Style.Canvas;
        FlowLayoutPanel layout = new() { Dock = DockStyle.Fill, Padding = new(28), FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        Controls.Add(layout);
        layout.Controls.Add(new Label { Text = "Deine Rechner. Direkt verbinden.", AutoSize = true, Font = Style.Font(21, true), Margin = new(0, 0, 0, 18) });
        layout.Controls.Add(new Label { Text = "Wähle einen Rechner aus deinem Kundenkonto. Richte am Ziel einmalig den Dauerzugriff ein. Danach kannst du Bildschirm, Maus und Tastatur ohne erneute Nachfrage nutzen.", AutoSize = true, MaximumSize = new(620, 0), Margin = new(0, 0, 0, 22) });
        layout.Controls.Add(new Label { Text = "Gekoppelter Rechner", AutoSize = true });
        computers.DropDownStyle = ComboBoxStyle.DropDownList; computers.Width = 430; computers.DisplayMember = nameof(RemoteHost.Name);
        layout.Controls.Add(computers);
        layout.Controls.Add(refresh);
        layout.Controls.Add(usageCard);
        // Keeps the usage card at least 230 pixels wide however narrow the layout becomes.
        layout.SizeChanged += (_, _) => usageCard.Width = Math.Max(230, layout.ClientSize.Width - layout.Padding.Horizontal - 24);
        FlowLayoutPanel actions = new() { AutoSize = true, Margin = new(0, 20, 0, 18) };
        actions.Controls.Add(view); layout.Controls.Add(actions); layout.Controls.Add(status);
        Button trust = new() { Text = "Dauerzugriff auf diesem Rechner einrichten", AutoSize = true, Enabled = !preview }; layout.Controls.Add(trust);
        Button disable = new() { Text = "Dauerzugriff deaktivieren", AutoSize = true, Enabled = !preview }; layout.Controls.Add(disable);
        layout.Controls.Add(new Label { Text = "Einmalig am Ziel einrichten: Der ausgewählte Rechner darf diesen Bildschirm künftig ohne Nachfrage bedienen. Gilt, solange dieser Windows-Benutzer angemeldet und der Bildschirm entsperrt ist. Stoppen jederzeit mit Strg+Alt+F11; bei Belegung gilt die im Freigabefenster angezeigte Ausweichtaste.", AutoSize = true, MaximumSize = new(620, 0), ForeColor = Style.Muted });
        trust.Click += (_, _) =>
        {
            // Standing access needs the same conditions as starting a session: a loaded context
            // and a currently reachable, licensed peer.
            if (context is null || computers.SelectedItem is not RemoteHost peer || !RemoteHelpWorkspacePolicy.CanStart(context, peer, DateTimeOffset.UtcNow)) return;
            // The default button is No, so pressing Enter does not grant access by accident.
            if (MessageBox.Show(this, "Der Rechner „" + peer.Name + "“ darf künftig ohne erneute Nachfrage Bildschirm, Maus und Tastatur DIESES Rechners bedienen. Die Einstellung gilt bis zum Deaktivieren für diesen Windows-Benutzer. USB Connect startet dafür nach der Windows-Anmeldung automatisch.\n\nDiesen Dauerzugriff einrichten?", "Dauerzugriff einrichten", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            // Only expected network errors and cryptographic failures are turned into a status
            // message; any other exception propagates.
            try { TrustedRemote224.Save(TrustedRemote224.Create(context, peer)); status.Text = "Dauerzugriff von „" + peer.Name + "“ auf diesem Rechner eingerichtet. Keine Bestätigung pro Sitzung mehr nötig."; }
            catch (Exception caught) when (RemoteHelpNetworkRecovery.IsExpected(caught) || caught is System.Security.Cryptography.CryptographicException) { status.Text = "Der Dauerzugriff konnte nicht sicher gespeichert werden."; }
        };
        disable.Click += (_, _) => { TrustedRemote224.Disable(); status.Text = "Dauerzugriff deaktiviert. Neue Verbindungen werden nicht automatisch zugelassen."; };
        // Storing the chosen id lets later reloads restore this selection after the list has been
        // cleared and refilled.
        computers.SelectedIndexChanged += (_, _) => { if (computers.SelectedItem is RemoteHost selected) rememberedPeer = selected.Id; UpdateActions(); };
        Shown += async (_, _) => { await LoadContext(); if (!preview && !IsDisposed) timer.Start(); };
        FormClosed += (_, _) => { timer.Stop(); timer.Dispose(); stop.Cancel(); };
        refresh.Enabled = !preview; refresh.Click += async (_, _) => await LoadContext();
        // UpdateActions runs first because CanStart depends on the current time, so an expired
        // licence disables the buttons even when the load below returns early.
        timer.Tick += async (_, _) => { UpdateActions(); await LoadContext(); };
        view.Click += (_, _) => Open(false);
        host.Click += (_, _) => Open(true);
    }
    private async Task LoadContext()
    {
        // Preview mode adds two sample hosts and returns without loading, setting flags or
        // checking the licence.
        if (preview) { computers.Items.AddRange(new object[] { new RemoteHost(new('a', 32), "Büro-PC", "", DateTimeOffset.UtcNow, new(), "", default, null), new RemoteHost(new('b', 32), "Cloud-Arbeitsplatz", "", DateTimeOffset.UtcNow, new(), "", default, null) }); computers.SelectedIndex = 0; status.Text = "Vorschau · Beispielrechner · keine Verbindung und keine Freigabe."; return; }
        // Skips overlapping loads, loads during a session and loads after the form has closed.
        if (loading || sessionOpen || stop.IsCancellationRequested) return;
        int revision = portalRevision;
        // Clearing the context before the await keeps the buttons disabled for as long as the load
        // takes.
        loading = true; refresh.Enabled = false; string? selected = rememberedPeer; context = null; UpdateActions();
        status.Text = "Kundenkonto und Fernzugriff-Berechtigung werden geprüft …";
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            // The load is cancelled after 10 seconds or when the form closes, whichever comes
            // first.
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            // WaitAsync ends the await at the timeout even if the loader ignores the token.
            RemoteHelpProductContext next = await load(timeout.Token).WaitAsync(timeout.Token);
            // A result that arrives after disposal, close or a new portal target is ignored; for a
            // new target, the finally block reloads.
            if (!IsDisposed && !stop.IsCancellationRequested && revision == portalRevision)
            {
                context = next; computers.Items.Clear();
                // A context from another tenant is discarded and the list stays empty, so no
                // session can start for that portal target.
                if (portalTarget is not null && next.Registration.TenantId != portalTarget.TenantId) { context = null; usageCard.MarkUnavailable(true); status.Text = "Dieser Rechner gehört in der App zu einem anderen Kundenkonto. Der Portalzugriff wurde nicht gestartet."; return; }
                usageCard.SetAccount(next.Registration);
                // The snapshot's error is AvailabilityError if one is present, otherwise
                // "unavailable" when usage is missing, otherwise an empty string.
                usageCard.ShowSnapshot(new(next.Registration, next.Info.Usage, next.Info.AvailabilityError ?? (next.Info.Usage is null ? "unavailable" : ""), DateTimeOffset.UtcNow), false);
                foreach (RemoteHost peer in RemoteHelpWorkspacePolicy.Peers(next, DateTimeOffset.UtcNow)) computers.Items.Add(peer);
                // Restores the remembered peer only if it is still in the filtered list.
                RemoteHost? keep = computers.Items.Cast<RemoteHost>().FirstOrDefault(x => x.Id == selected);
                // If a remembered peer has disappeared, nothing is auto-selected, so the user must
                // choose again; the first entry is picked only when nothing was remembered.
                if (keep is not null) computers.SelectedItem = keep; else if (selected is null && computers.Items.Count > 0) computers.SelectedIndex = 0;
                // Messages are chosen in priority order: availability error, expired licence,
                // empty list, lost selection, portal target, then the default hint.
                status.Text = next.Info.AvailabilityError is string error
                    ? error == "remote-license-required"
                        ? "Deine gekoppelten Rechner sind vorhanden. Für Fernzugriff fehlt die passende Berechtigung. Bitte deine Lizenz prüfen."
                        : error == "remote-disabled"
                            ? "Deine gekoppelten Rechner sind vorhanden. Fernzugriff ist an der Zentrale noch nicht freigeschaltet."
                            : "Deine gekoppelten Rechner sind vorhanden. Die Fernzugriff-Berechtigung kann gerade nicht geprüft werden. Der Sitzungsstart bleibt gesperrt; die Liste aktualisiert sich automatisch."
                    : next.Info.ValidUntil <= DateTimeOffset.UtcNow
                        ? "Die Fernzugriff-Berechtigung ist abgelaufen. Bitte deine Lizenz prüfen."
                        : computers.Items.Count == 0 ? "Zurzeit ist kein anderer gekoppelter Rechner erreichbar. Die Liste aktualisiert sich automatisch."
                        : selected is not null && keep is null ? "Der gewählte Rechner ist nicht mehr erreichbar. Bitte wähle die gewünschte Gegenstelle erneut."
                        : portalTarget is not null ? "Zielrechner aus dem Kundenportal ausgewählt. Klicke auf „Verbinden“. Am Ziel muss der Dauerzugriff für diesen Rechner eingerichtet sein."
                        : "Wähle einen Rechner und klicke auf „Verbinden“. Am Ziel einmalig den Dauerzugriff für diesen Rechner einrichten.";
                // The finally block still runs after this return, so flags are reset and any
                // pending auto-connect is tried.
                return;
            }
        }
        catch (Exception caught) when (RemoteHelpNetworkRecovery.IsExpected(caught)) { context = null; if (!IsDisposed && !stop.IsCancellationRequested) { usageCard.MarkUnavailable(caught is RemoteUsageAccountChanged240); status.Text = computers.Items.Count > 0 ? "Letzter bekannter Rechnerstand. Die aktuelle Verbindung und Fernzugriff-Berechtigung können gerade nicht geprüft werden. Der Sitzungsstart bleibt gesperrt." : "Die Rechnerliste und Fernzugriff-Berechtigung können gerade nicht geladen werden. Die Liste aktualisiert sich automatisch."; } }
        finally
        {
            // The flag is reset before the recursive reload below; otherwise the loading guard
            // would make that reload return at once.
            loading = false;
            if (!IsDisposed)
            {
                refresh.Enabled = !preview && !sessionOpen; UpdateActions();
                // A new portal target arrived during the load, so the form loads again for that
                // target.
                if (revision != portalRevision) await LoadContext();
                else if (connectOnce)
                {
                    // The flag is cleared before the check, so an auto-connect is tried at most
                    // once per request even when its conditions fail.
                    connectOnce = false;
                    // view.Enabled already covers the loading, session and CanStart checks;
                    // AutoConnect adds the requirement that the tenant and the selected host match
                    // the portal target.
                    if (view.Enabled && RemoteHelpWorkspacePolicy.AutoConnect(true, context, portalTarget, computers.SelectedItem as RemoteHost, DateTimeOffset.UtcNow)) Open(false);
                }
            }
        }
    }
    /// <summary>
    /// Both buttons always get the same value from one chained assignment.
    /// </summary>
    private void UpdateActions() => view.Enabled = host.Enabled = !preview && !loading && !sessionOpen && RemoteHelpWorkspacePolicy.CanStart(context, computers.SelectedItem as RemoteHost, DateTimeOffset.UtcNow);
    private async void Open(bool hosting)
    {
        // The state is recomputed because time has passed since the last update and CanStart
        // checks expiry and peer freshness.
        UpdateActions();
        if (!view.Enabled || context is null || computers.SelectedItem is not RemoteHost peer) return;
        // Setting sessionOpen blocks LoadContext and, through UpdateActions, disables both buttons
        // until the session window closes.
        sessionOpen = true; timer.Stop(); refresh.Enabled = false; UpdateActions();
        try
        {
            // Keep the helper's own files outside the user's visible Documents folder.
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorraRix", "RemoteHelp", Guid.NewGuid().ToString("N"));
            // Each session gets its own folder, named by a new GUID written as 32 hex digits, so
            // concurrent or repeated sessions do not share files.
            Directory.CreateDirectory(root);
            // The factory captures the context and peer that were current at open time; later
            // reloads do not affect it.
            Func<IRemoteHelpControl> control = () => new RemoteHelpProductControl(context, peer.Id, root);
            using Form session = hosting ? new RemoteHelpWindowsHostForm(root, false, control, null, peer.Name, null, null, context.Registration) : new RemoteHelpWindowsViewerForm(root, false, control, context.Registration);
            sessionWindow = session;
            session.Text = "USB Connect · Fernzugriff · " + peer.Name + " · " + ProductSetup.Version;
            // Running continuations asynchronously keeps the rest of Open from running inside the
            // session's FormClosed handler.
            TaskCompletionSource closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
            session.FormClosed += (_, _) => closed.TrySetResult();
            FormClosingEventHandler closeSession = (_, _) => { if (!session.IsDisposed) session.Close(); };
            // Closing the workspace also closes the session window; the handler is removed once
            // the session ends.
            FormClosing += closeSession;
            // The window is shown modelessly and awaited until it closes; the using declaration
            // then disposes it.
            try { session.Show(); await closed.Task; }
            finally { FormClosing -= closeSession; }
        }
        catch (Exception caught) when (RemoteHelpNetworkRecovery.IsExpected(caught))
        {
            // Only expected failures show this message; the user's folder is mentioned because
            // creating the session folder can fail.
            if (!IsDisposed) MessageBox.Show(this, "Das Fernzugrifffenster konnte nicht geöffnet werden. Bitte die Verbindung und den Zugriff auf deinen lokalen Benutzerordner prüfen.", "Fernzugriff", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        finally
        {
            // Clearing these first lets the reload below pass the sessionOpen guard.
            sessionWindow = null; sessionOpen = false;
            if (!IsDisposed && !stop.IsCancellationRequested)
            {
                await LoadContext();
                // The timer restarts only if the form is still open after the reload.
                if (!IsDisposed) timer.Start();
            }
        }
    }
    /// <summary>
    /// Brings the live session window forward, or this form when no session window is open.
    /// </summary>
    public void BringRemoteToFront() => RemoteWindowForeground225.Show(sessionWindow is { IsDisposed: false } ? sessionWindow : this);
    public async void SelectPortalTarget(PortalTarget222 target, bool connectImmediately = false)
    {
        // A running session is not replaced; the new target is ignored until the session ends.
        if (sessionOpen) { status.Text = "Es läuft bereits eine Sitzung. Bitte beende sie, bevor du einen anderen Rechner öffnest."; return; }
        // Bumping the revision makes any in-flight load drop its result and reload; the call below
        // then returns early because the loading guard is still set.
        connectOnce = connectImmediately; portalRevision++; portalTarget = target; rememberedPeer = target.HostId;
        await LoadContext();
    }
    internal Task RefreshForTest() => LoadContext();
    /// <summary>
    /// Enabled (HasSelection) is true only when both actions are enabled; Status is also read as Error,
    /// Selected as Target. Known: the portal target stands on the loaded board.
    /// </summary>
    internal (int Count, string? Selected, bool Enabled, string Status, bool HasSelection, string Error, string? Target, bool Known, int Version) WorkspaceState => (computers.Items.Count, (computers.SelectedItem as RemoteHost)?.Id, view.Enabled && host.Enabled, status.Text, view.Enabled && host.Enabled, status.Text, (computers.SelectedItem as RemoteHost)?.Id, context?.Board.Hosts.Any(x => x.Id == portalTarget?.HostId) == true, portalRevision);
    /// <summary>
    /// Single throws unless exactly one listed host has this id.
    /// </summary>
    internal void SelectForTest(string id) => computers.SelectedItem = computers.Items.Cast<RemoteHost>().Single(x => x.Id == id);
    public static int SaveLayout(string directory)
    {
        Directory.CreateDirectory(directory);
        // Renders a preview-mode form; DoEvents lets Shown and the preview load run before the
        // form is captured.
        using var form = new RemoteHelpWorkspaceForm(true); form.Show(); Application.DoEvents();
        // Saves the whole form as a PNG image and always returns 0.
        using var bitmap = new Bitmap(form.Width, form.Height); form.DrawToBitmap(bitmap, new(Point.Empty, bitmap.Size)); bitmap.Save(Path.Combine(directory, "fernzugriff.png")); form.Close(); return 0;
    }
}

/// <summary>
/// Pure rules for session starts and the peer list, each taking the current time as an argument.
/// </summary>
public static class RemoteHelpWorkspacePolicy
{
    /// <summary>
    /// True only for an explicit request with a loaded context whose tenant and selected host match
    /// the portal target, and which CanStart allows.
    /// </summary>
    public static bool AutoConnect(bool explicitNativeClick, RemoteHelpProductContext? context, PortalTarget222? target, RemoteHost? selected, DateTimeOffset now)
        => explicitNativeClick && context is not null && target is not null && target.TenantId == context.Registration.TenantId && selected?.Id == target.HostId && CanStart(context, selected, now);
    /// <summary>
    /// Returns an empty list when the board's self id differs from this registration's host id.
    /// Otherwise it excludes this host and keeps peers seen less than 30 seconds ago and no more
    /// than 5 seconds in the future. For example, a peer seen 25 s ago is kept, one seen exactly 30
    /// s ago is dropped, and one stamped 6 s ahead is dropped. Results are sorted by name ignoring
    /// case, then by id in ordinal order.
    /// </summary>
    public static RemoteHost[] Peers(RemoteHelpProductContext context, DateTimeOffset now)
        => context.Board.SelfId != context.Registration.HostId ? Array.Empty<RemoteHost>() : context.Board.Hosts
        .Where(x => x.Id != context.Registration.HostId && now - x.LastSeen < TimeSpan.FromSeconds(30) && x.LastSeen <= now.AddSeconds(5))
        .OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(x => x.Id, StringComparer.Ordinal).ToArray();
    /// <summary>
    /// Requires a context with no availability error, a validity end still in the future, and a
    /// selected host that is still among the filtered peers.
    /// </summary>
    public static bool CanStart(RemoteHelpProductContext? context, RemoteHost? selected, DateTimeOffset now) => context is not null && selected is not null && context.Info.AvailabilityError is null && context.Info.ValidUntil > now && Peers(context, now).Any(x => x.Id == selected.Id);
}
