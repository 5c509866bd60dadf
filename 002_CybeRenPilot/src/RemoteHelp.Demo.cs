/*
 * Builds a local remote-help preview window in which mouse and keyboard events on a drawn sample
 * screen are numbered and handed to a RemoteHelpSession, alongside helpers for the frame side of
 * the protocol. The form keeps one session and a sequence counter: a confirmed request creates and
 * grants the session, input handlers send numbered events, and a one-second timer heartbeat or any
 * stop path ends it. RemoteHelpFrameChanges suppresses resending an identical frame for a short
 * interval. RemoteHelpHistory finds changed tiles that match a retained earlier frame, merges them
 * into copy rectangles, and applies such copies to rebuild a pixel buffer.
 */
namespace CybeRen.Pilot;

public sealed class RemoteHelpForm : Form
{
    private RemoteHelpSession? session;
    private long sequence;
    private const string tenant = "11111111111141118111111111111111";
    private const string host = "22222222222242228222222222222222";
    private const string viewer = "33333333333343338333333333333333";
    private readonly Label status = new() { AutoSize = true };
    private readonly Button request = new() { Text = "Freigabe im Test anfragen", AutoSize = true };
    private readonly Button stop = new() { Text = "Fernzugriff beenden", AutoSize = true, Enabled = false };
    private readonly Label received = new() { AutoSize = true };
    private readonly RemotePreviewScreen screen = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(14, 24, 43) };
    private readonly DemoInput sink = new();
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 1000 };
    public RemoteHelpForm()
    {
        Text = "USB Connect · Fernzugriff · Getrennte Entwicklungsvorschau";
        ClientSize = new Size(1000, 710); MinimumSize = new(640, 520); Font = Style.Font(10); BackColor = Style.Canvas;
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(22), ColumnCount = 1, RowCount = 5 };
        Controls.Add(root); root.RowStyles.Add(new(SizeType.AutoSize)); root.RowStyles.Add(new(SizeType.AutoSize)); root.RowStyles.Add(new(SizeType.AutoSize)); root.RowStyles.Add(new(SizeType.Percent, 100)); root.RowStyles.Add(new(SizeType.AutoSize));
        root.Controls.Add(new Label { Text = "Fernzugriff. Bildschirm, Maus und Tastatur.", AutoSize = true, Font = Style.Font(19, true), Margin = new(0,0,0,12) });
        root.Controls.Add(new Label { Text = "LOKALE VORSCHAU · Beispieldaten · keine Fernverbindung, keine Bildschirmaufnahme oder echte Eingabe.\nSpäter über deine bestehenden Rechnerkopplungen, Lizenz und Zahlungsabwicklung.", AutoSize = true, MaximumSize = new(900,0), Margin=new(0,0,0,12) });
        var actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, Margin = new(0,0,0,12) };
        actions.Controls.AddRange([request, stop, status]);
        root.Controls.Add(actions); root.Controls.Add(screen); root.Controls.Add(received);
        received.Text = "Noch keine Fernsteuerung freigegeben.";
        screen.Image = DemoScreen(); status.Text = "Freigabe erforderlich";
        // After a Yes confirmation, any previous session is disposed before the new one replaces
        // it, the sequence restarts at zero, and focus moves to the screen so the key handlers
        // below start forwarding keys.
        request.Click += delegate { if (MessageBox.Show(this, "Lokalen Freigabeablauf mit Beispieldaten testen?\n\nEin Test-Rechner darf den dargestellten Beispielbildschirm mit Maus und Tastatur bedienen. Es werden keine Eingaben an Windows weitergegeben.", "Fernsteuerung freigeben · Test", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return; session?.Dispose(); session = new(new(tenant, host, viewer), () => new(tenant, true, true, DateTimeOffset.UtcNow.AddMinutes(30)), sink); session.GrantLocally(true); sequence = 0; request.Enabled = false; stop.Enabled = true; status.Text = "Testfreigabe aktiv · Maus und Tastatur"; timer.Start(); screen.Focus(); };
        stop.Click += delegate { End(); };
        // Normalize yields null for points outside the drawn image, so only moves over the picture
        // are sent.
        screen.MouseMove += (_, e) => { if (RemoteHelpCoordinates.Normalize(e.Location, screen.ClientSize, screen.Image.Size) is { } p) Send(new(++sequence, "move", p.X, p.Y, 0)); };
        // A press is sent only when it lands on the image, and it carries the button code rather
        // than coordinates; the release and wheel below are sent wherever the pointer is.
        screen.MouseDown += (_, e) => { screen.Focus(); if (RemoteHelpCoordinates.Normalize(e.Location, screen.ClientSize, screen.Image.Size) is not null) Send(new(++sequence, "down", 0, 0, Button(e.Button))); };
        screen.MouseUp += (_, e) => Send(new(++sequence, "up", 0, 0, Button(e.Button)));
        // The wheel delta is clamped, so a delta of 1500 is sent as 1200.
        screen.MouseWheel += (_, e) => Send(new(++sequence, "wheel", 0, 0, Math.Clamp(e.Delta, -1200, 1200)));
        screen.TabStop = true; KeyPreview = true;
        // Escape always ends the session; other keys are forwarded only while the screen has focus
        // and the session is active, and are then suppressed locally.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { End(); e.SuppressKeyPress = true; } else if (screen.Focused && session?.Active == true) { Send(new(++sequence, "key-down", 0, 0, (int)e.KeyCode)); e.SuppressKeyPress = true; } };
        KeyUp += (_, e) => { if (screen.Focused && session?.Active == true) { Send(new(++sequence, "key-up", 0, 0, (int)e.KeyCode)); e.SuppressKeyPress = true; } };
        // Losing window activation also ends the session, so switching to another window requires
        // a new grant.
        Deactivate += (_, _) => End(); FormClosed += (_, _) => { End(); timer.Dispose(); screen.Image?.Dispose(); };
        // Ticks every 1000 ms; a missing session or any heartbeat result other than true ends the
        // session.
        timer.Tick += (_, _) => { if (session?.Heartbeat(viewer, session.Id) != true) End(); };
    }
    /// <summary>
    /// Maps left, right and middle to 1, 2 and 3; any other button becomes 0.
    /// </summary>
    private static int Button(MouseButtons button) => button == MouseButtons.Left ? 1 : button == MouseButtons.Right ? 2 : button == MouseButtons.Middle ? 3 : 0;
    /// <summary>
    /// The label changes only when the session accepts the input; the count shown is the sink's
    /// running Apply total.
    /// </summary>
    private void Send(RemoteHelpInput input) { if (session?.Receive(viewer, session.Id, input) == true) received.Text = $"Testeingabe {sink.Count}: {input.Kind} · keine Eingabe an Windows"; }
    /// <summary>
    /// Stops the timer and the session but keeps the object, so the request button must create a
    /// new session before input is accepted again.
    /// </summary>
    private void End() { timer.Stop(); session?.Stop(); request.Enabled = true; stop.Enabled = false; status.Text = "Beendet · erneute Freigabe nötig"; }
    /// <summary>
    /// Draws a fixed 960×540 sample screen; the caller owns the returned bitmap, and the form
    /// disposes it on close.
    /// </summary>
    public static Bitmap DemoScreen()
    {
        var image = new Bitmap(960, 540); using var g = Graphics.FromImage(image); g.Clear(Color.FromArgb(222, 232, 250));
        using var white = new SolidBrush(Color.White); using var navy = new SolidBrush(Style.Navy); using var blue = new SolidBrush(Style.Blue); using var muted = new SolidBrush(Style.Muted);
        g.FillRectangle(navy, 0, 0, 960, 38); using var small = Style.Font(10); using var title = Style.Font(22, true); using var body = Style.Font(13);
        g.DrawString("USB Connect · Büro-PC · VORSCHAU", small, white, 20, 9);
        g.FillRectangle(white, 110, 100, 740, 340); g.DrawString("Deine Geräte. Überall dabei.", title, navy, 145, 132); g.DrawString("Büro-PC     →     Cloud-Arbeitsplatz", body, muted, 148, 202);
        g.FillRectangle(blue, 148, 258, 650, 65); g.DrawString("USB-Lizenzdongle              Verbunden", body, white, 175, 278);
        g.DrawString("Beispielansicht · keine echte Verbindung", small, muted, 148, 365);
        return image;
    }
    /// <summary>
    /// Counts each applied input and ignores ReleaseAll, so nothing reaches the real system.
    /// </summary>
    private sealed class DemoInput : IRemoteHelpInput { public int Count; public void Apply(RemoteHelpInput value) => Count++; public void ReleaseAll() { } }
    private sealed class RemotePreviewScreen : PictureBox
    {
        public RemotePreviewScreen() { SetStyle(ControlStyles.Selectable, true); TabStop = true; }
        /// <summary>
        /// Treating every key as an input key keeps arrows, Tab and similar keys from being used
        /// for focus navigation, so they reach the key handlers.
        /// </summary>
        protected override bool IsInputKey(Keys keyData) => true;
    }
}

public sealed class RemoteHelpFrameChanges
{
    private string? jpeg; private int width; private int height; private long last;
    public bool ShouldSend(string next, int nextWidth, int nextHeight, long now)
    {
        // Returns false only for the same image data and size seen less than 3000 units after the
        // last send; for example last=10000 gives false at 12999 but true at 13000. A now earlier
        // than last always sends, and every send records the new state.
        if (jpeg is not null && jpeg == next && width == nextWidth && height == nextHeight && now >= last && now - last < 3000) return false;
        jpeg = next; width = nextWidth; height = nextHeight; last = now; return true;
    }
}
public static class RemoteHelpHistory
{
    public const int Capacity = 16;
    /// <summary>
    /// Returns 0 while at most 16 entries exist; otherwise returns the second-smallest key, so keys
    /// 1 through 17 yield 2 and the oldest entry is kept.
    /// </summary>
    public static long Evict<T>(Dictionary<long, T> history) => history.Count > Capacity ? history.Keys.Where(key => key != history.Keys.Min()).Min() : 0;
    /// <summary>
    /// Compares the first three bytes of a four-byte pixel at the given offset, allowing a
    /// difference of up to 3 in each; the fourth byte is not checked.
    /// </summary>
    private static bool Near(byte[] a, byte[] b, int at) => Math.Abs(a[at] - b[at]) <= 3 && Math.Abs(a[at + 1] - b[at + 1]) <= 3 && Math.Abs(a[at + 2] - b[at + 2]) <= 3;
    private static bool Match(byte[] before, byte[] after, int width, Rectangle tile)
    {
        // Checks the four corners and the centre first as a cheap rejection, then requires
        // ChangedBounds over the whole tile to be empty for a match.
        foreach (var corner in new Point[] { new(tile.X, tile.Y), new(tile.Right - 1, tile.Y), new(tile.X, tile.Bottom - 1), new(tile.Right - 1, tile.Bottom - 1), new(tile.X + tile.Width / 2, tile.Y + tile.Height / 2) })
            if (!Near(before, after, (corner.Y * width + corner.X) * 4)) return false;
        return RemoteHelpMotion.ChangedBounds(before, after, width, tile).IsEmpty;
    }
    public static RemoteHelpCopy[] Restore(Dictionary<long, byte[]> history, byte[] baseline, byte[] pixels, int width, int height, RemoteHelpCopy[] existing)
    {
        // Copies already chosen count against MaxCopies, and if none remain no restore is
        // attempted.
        var remainingRestores = RemoteHelpDeltaEncoder.MaxCopies - existing.Length; if (remainingRestores <= 0) return [];
        var matches = new List<(long, Rectangle)>();
        // Newest keys come first, so a tile matching several frames is taken from the most recent
        // one.
        var candidates = history.OrderByDescending(x => x.Key).ToArray();
        // Scans the frame in tile steps with edge tiles clipped, skipping tiles that overlap an
        // existing copy or are unchanged from the baseline.
        for (var y = 0; y < height; y += RemoteHelpDeltaEncoder.TileSize) for (var x = 0; x < width; x += RemoteHelpDeltaEncoder.TileSize) { var tile = new Rectangle(x, y, Math.Min(RemoteHelpDeltaEncoder.TileSize, width - x), Math.Min(RemoteHelpDeltaEncoder.TileSize, height - y)); if (existing.Any(c => new Rectangle(c.X, c.Y, c.Width, c.Height).IntersectsWith(tile))) continue; if (RemoteHelpMotion.ChangedBounds(baseline, pixels, width, tile).IsEmpty) continue; foreach (var candidate in candidates) if (Match(candidate.Value, pixels, width, tile)) { matches.Add((candidate.Key, tile)); break; } }
        var restored = new List<RemoteHelpCopy>();
        foreach (var group in matches.GroupBy(x => x.Item1))
        {
            // Tiles arrive in row-major order, so a tile that starts exactly where the previous
            // strip ends on the same row and height extends it; two tiles of width w at x=0 and
            // x=w become one strip of width 2w.
            var horizontal = new List<Rectangle>(); foreach (var (_, rect) in group) if (horizontal.Count > 0 && horizontal[^1].Y == rect.Y && horizontal[^1].Height == rect.Height && horizontal[^1].Right == rect.X) { var prior = horizontal[^1]; horizontal[^1] = new(prior.X, prior.Y, prior.Width + rect.Width, prior.Height); } else horizontal.Add(rect);
            var merged = new List<Rectangle>();
            foreach (var tile in horizontal)
            {
                // A strip with the same X and width that starts at another strip's bottom edge is
                // stacked onto it.
                var found = merged.FindIndex(old => old.X == tile.X && old.Width == tile.Width && old.Bottom == tile.Y);
                if (found >= 0) { var old = merged[found]; merged[found] = new(old.X, old.Y, old.Width, old.Height + tile.Height); } else merged.Add(tile);
            }
            // Source and destination coordinates are equal, so each copy restores the region from
            // the same place in the matched history frame.
            restored.AddRange(merged.Select(rect => new RemoteHelpCopy(rect.X, rect.Y, rect.X, rect.Y, rect.Width, rect.Height, group.Key)));
        }
        // The largest areas are kept when more merged rectangles exist than the remaining copy
        // budget.
        return restored.OrderByDescending(x => x.Width * x.Height).Take(remainingRestores).ToArray();
    }
    public static byte[] Apply(byte[] previous, Dictionary<long, byte[]> history, int width, RemoteHelpCopy[] copies)
    {
        // Copies read from the unmodified previous buffer or from history, never from the result,
        // so overlapping copies do not see each other's writes.
        var result = (byte[])previous.Clone();
        foreach (var copy in copies)
        {
            // Sequence 0 means the previous frame; any other sequence must be in history, or the
            // dictionary lookup throws KeyNotFoundException.
            var source = copy.SourceSequence == 0 ? previous : history[(copy.SourceSequence)];
            // Copies one row at a time at four bytes per pixel, using the frame width as the row
            // stride.
            for (var row = 0; row < copy.Height; row++) Array.Copy(source, ((copy.SourceY + row) * width + copy.SourceX) * 4, result, ((copy.Y + row) * width + copy.X) * 4, copy.Width * 4);
        }
        return result;
    }
}
