/*
 * Shows a card where the user picks how remote access connects (automatic, Microsoft AVD or
 * direct), explains the chosen mode and hands it to caller-supplied save or restore callbacks. The
 * combo box index and ConnectionMode are cast to each other in both directions, so the item order
 * must match the enum's integer values. Describe rewrites the texts and then calls Arrange, which
 * stacks the controls vertically at DPI-scaled sizes and sets the card's own height from the
 * result. Run disables the controls while a callback is awaited. Tests checks AvdMarking
 * persistence, AvdPolicy284 profiles, and assignment validation, then renders the card to PNG
 * files at several DPIs and widths.
 */
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
namespace CybeRen.Pilot;
internal sealed class ConnectionModeCard : SoftPanel
{
    /// <summary>
    /// Ratio of the given DPI to 96, applied to every pixel constant and font size; 144 DPI gives
    /// 1.5.
    /// </summary>
    private readonly float scale;
    private readonly ComboBox choice = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList
    };
    private readonly Label title = new(), purpose = new(), current = new(), explanation = new(),
        account = new();
    private readonly ModernButton apply = new()
    {
        Text = "Speichern und verbinden"
    };
    private readonly LinkLabel reset = new()
    {
        Text = "Automatische Auswahl wiederherstellen",
        AutoSize = false
    };
    /// <summary>
    /// Whether a Microsoft workplace is already assigned; it selects between two explanation texts
    /// for the Microsoft and automatic modes.
    /// </summary>
    private readonly bool configured;
    private readonly Func<ConnectionMode, Task> save;
    private readonly Func<Task> restore;
    /// <summary>
    /// Set while a save or restore callback is running; it makes Run ignore a second click and
    /// keeps Describe from enabling the reset link.
    /// </summary>
    private bool busy;
    /// <summary>
    /// The mode passed at construction; it is not updated after a save, so the reset link state is
    /// always judged against this value.
    /// </summary>
    private readonly ConnectionMode saved;
    internal ConnectionModeCard(ConnectionMode mode, bool configured, int dpi,
        Func<ConnectionMode, Task> save, Func<Task> restore)
    {
        saved = mode;
        this.configured = configured;
        this.save = save;
        this.restore = restore;
        scale = dpi / 96f;
        Width = S(760);
        Margin = new Padding(0, 0, 0, S(16));
        title.Text = "Fernzugriff auswählen";
        title.Font = Style.Font(12 * scale, true);
        purpose.Text = "Bildschirm, Maus und Tastatur des Zielrechners";
        purpose.Font = Style.Font(9 * scale);
        purpose.ForeColor = Style.Muted;
        current.Text = "Gespeichert: " + ModeName(mode);
        current.Font = Style.Font(9 * scale);
        current.ForeColor = Style.Muted;
        choice.Items.AddRange(new object[]
        {
            "Automatisch (empfohlen)",
            "Microsoft AVD",
            "Direkter Fernzugriff"
        });
        choice.Font = Style.Font(10 * scale);
        choice.AccessibleName = "Verbindungsart des Fernzugriffs";
        explanation.Font = Style.Font(10 * scale);
        explanation.ForeColor = Style.Ink;
        account.Font = Style.Font(9 * scale);
        account.ForeColor = Style.Muted;
        apply.Font = Style.Font(10 * scale, true);
        apply.AccessibleName = "Fernzugriffsart speichern und verbinden";
        reset.Font = Style.Font(9 * scale);
        reset.LinkColor = Style.Blue;
        reset.ActiveLinkColor = Style.Blue;
        foreach (Label label in new[]
        {
            title,
            purpose,
            current,
            explanation,
            account
        })
        {
            label.BackColor = Color.White;
        }
        Controls.AddRange(new Control[]
        {
            title,
            purpose,
            current,
            choice,
            explanation,
            account,
            apply,
            reset
        });
        // The handler is attached before SelectedIndex is set, so the change from no selection to
        // the saved mode already runs Describe.
        choice.SelectedIndexChanged += (_, _) => Describe();
        // Relies on the item order above matching the enum values, for example Direct must sit at
        // index 2 if its value is 2.
        choice.SelectedIndex = (int)mode;
        apply.Click += async (_, _) => await Run(false);
        reset.LinkClicked += async (_, _) => await Run(true);
        SizeChanged += (_, _) => Arrange();
        Describe();
        Arrange();
    }
    internal static string ModeName(ConnectionMode mode) => mode switch
    {
        ConnectionMode.Microsoft => "Microsoft AVD",
        ConnectionMode.Direct => "Direkter Fernzugriff",
        _ => "Automatisch"
    };
    /// <summary>
    /// Rounds a 96-DPI pixel value to the current scale; at 144 DPI, S(760) gives 1140 and S(16)
    /// gives 24.
    /// </summary>
    private int S(int value) => (int)Math.Round(value * scale);
    internal ConnectionMode Selected => (ConnectionMode)choice.SelectedIndex;
    private void Describe()
    {
        explanation.Text = Selected switch
        {
            ConnectionMode.Microsoft => configured
                ? "Öffnet den zugeordneten Microsoft-Arbeitsplatz im USB-Connect-Fenster."
                : "Benötigt einen zugeordneten Microsoft-Arbeitsplatz. Die Zuordnung wird vor dem Speichern geprüft.",
            ConnectionMode.Direct => "Verbindet direkt mit USB Connect am Ziel. Dort muss ein zugänglicher Windows-Desktop vorhanden sein.",
            _ => configured
                ? "Für diesen Rechner wird der zugeordnete Microsoft-Arbeitsplatz geöffnet."
                : "Verwendet einen eingerichteten Microsoft-Zugang, sonst den direkten Fernzugriff."
        };
        // && binds tighter than ||, so the pool note is added for Microsoft, or for Automatic only
        // when a workplace is configured.
        if (Selected == ConnectionMode.Microsoft || Selected == ConnectionMode.Automatic && configured)
        {
            explanation.Text += " Bei AVD-Pools kann Microsoft einen anderen Zielserver auswählen.";
        }
        account.Text = Selected == ConnectionMode.Direct
            ? "Die gespeicherte Microsoft-Anmeldung bleibt beim Wechsel erhalten."
            : "Eine gespeicherte Microsoft-Anmeldung wird weiterverwendet. Bei Bedarf fragt Microsoft erneut nach deiner Anmeldung.";
        // The reset link is offered only when the saved mode is not already Automatic and no
        // callback is running.
        reset.Enabled = !busy && saved != ConnectionMode.Automatic;
        // Text lengths change with the selection, so the measured label heights and the card
        // height are recomputed.
        Arrange();
    }
    private async Task Run(bool automatic)
    {
        // Guards against reentry, since the async click handlers can fire again while an earlier
        // await is pending.
        if (busy)
        {
            return;
        }
        busy = true;
        choice.Enabled = apply.Enabled = reset.Enabled = false;
        apply.Text = "Wird vorbereitet …";
        // Exceptions from the callbacks are not caught here; they leave Run after the finally
        // block has restored the controls.
        try
        {
            if (automatic)
            {
                await restore();
            }
            else
            {
                await save(Selected);
            }
        }
        finally
        {
            // Skips touching the child controls if the card was disposed while the callback was
            // awaited.
            if (!IsDisposed)
            {
                busy = false;
                apply.Enabled = choice.Enabled = true;
                reset.Enabled = saved != ConnectionMode.Automatic;
                apply.Text = "Speichern und verbinden";
            }
        }
    }
    private void Arrange()
    {
        // Below 200 scaled pixels there is no usable column width, so the previous layout is kept.
        if (Width < S(200))
        {
            return;
        }
        var x = S(20);
        var width = Width - 2 * x;
        var y = S(18);
        // Place writes the captured y, so the starting value set above is the title's top; at
        // scale 1 the title sits at 18 with height 27, and the next y is 18 + 27 + 2 = 47.
        y = Place(title, S(27), 2);
        y = Place(purpose, Measure(purpose), 6);
        y = Place(current, S(23), 12);
        y = Place(choice, choice.PreferredHeight, 12);
        y = Place(explanation, Measure(explanation), 8);
        y = Place(account, Measure(account), 16);
        // The button is placed by hand so its width can be capped at 250 scaled pixels; the y step
        // of 50 covers its 40-pixel height plus a 10-pixel gap.
        apply.SetBounds(x, y, Math.Min(width, S(250)), S(40));
        y += S(50);
        // The return value is discarded, but the local function still advances the captured y by
        // the link height, which the card height below includes.
        Place(reset, S(26), 0);
        Height = y + S(16);
        // Gives the control the full column width at the current y and advances y by its height
        // plus the scaled gap.
        int Place(Control control, int height, int gap = 8)
        {
            control.SetBounds(x, y, width, height);
            y += height + S(gap);
            return y;
        }
        // Measures the wrapped text height for the column width, plus 4 scaled pixels so
        // descenders are not clipped.
        int Measure(Label label) => TextRenderer.MeasureText(label.Text, label.Font, new Size(width, 0),
            TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height + S(4);
    }
    internal static int Tests(string folder)
    {
        Directory.CreateDirectory(folder);
        var checks = 0;

        // A failed check throws with its name and ends the test run; each pass raises the count
        // written to the JSON summary.
        void Check(bool value, string name)
        {
            if (!value)
            {
                throw new IOException(name);
            }
            ++checks;
        }
        var marks = new AvdMarking(Path.Combine(folder, "marks"));
        var mark = new AvdMarking.Mark("test-server", Guid.NewGuid(), Guid.NewGuid());
        Check(marks.Mode(mark) == ConnectionMode.Automatic,
            "Unconfigured choice is automatic");
        marks.ResetToStandard(mark);
        // A fresh AvdMarking on the same folder must read the override back as Direct, so this
        // checks that ResetToStandard is persisted and not only held in memory.
        Check(new AvdMarking(Path.Combine(folder, "marks")).Mode(mark) == ConnectionMode.Direct,
            "Migrates existing standard override");
        marks.ResetChoice(mark);
        Check(marks.Mode(mark) == ConnectionMode.Automatic && !marks.UsesStandard(mark) && !marks.Contains(mark),
            "Restore automatic removes direct override");
        marks.Set(mark, true);
        Check(marks.Mode(mark) == ConnectionMode.Microsoft, "Microsoft explicit choice");
        marks.ResetChoice(mark);
        Check(marks.Mode(mark) == ConnectionMode.Automatic,
            "Restore automatic removes explicit Microsoft choice");
        marks.ResetChoice(mark);
        // A second ResetChoice on an already automatic mark must leave it automatic.
        Check(marks.Mode(mark) == ConnectionMode.Automatic, "Restore automatic is idempotent");
        marks.Set(mark, true);
        var otherAccount = mark with
        {
            Tenant = Guid.NewGuid()
        };
        // A mark that differs only in Tenant must not reach the first mark's stored Microsoft
        // choice.
        marks.ResetToStandard(otherAccount);
        marks.ResetChoice(otherAccount);
        Check(marks.Mode(mark) == ConnectionMode.Microsoft,
            "Other account cannot reset this choice");
        var one = new AvdBinding284(Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"),
            Guid.NewGuid().ToString("D"), Guid.NewGuid().ToString("D"), "", "de-DE", true, 1,
            DateTimeOffset.UtcNow);
        var two = one with
        {
            HostId = Guid.NewGuid().ToString("N"),
            ResourceId = Guid.NewGuid().ToString("D")
        };
        // The two bindings differ only in host and resource id, so they must share one profile but
        // keep distinct addresses.
        Check(AvdPolicy284.Profile(one) == AvdPolicy284.Profile(two),
            "Desktops in same workspace reuse Microsoft profile");
        Check(AvdPolicy284.Address(one) != AvdPolicy284.Address(two),
            "Two desktops retain different explicit destinations");
        var fingerprint = AvdPolicy284.Profile(one);
        Check(fingerprint != AvdPolicy284.Profile(one with
        {
            TenantId = Guid.NewGuid().ToString("N")
        }), "Customer profiles remain separate");
        var host = new RemoteHost(AvdRoute283.Target, "Sample-01-0", "",
            DateTimeOffset.UtcNow, [], "");
        var registration = new Registration(
            "8a9737d32a5246a88dcf7452d208e9e4",
            AvdRoute283.Tenant,
            "https://control-endpoint.example/test");
        var board = new Board("8a9737d32a5246a88dcf7452d208e9e4", 3, [host], []);
        var origin = new RemoteHelpProductContext(registration, board,
            new RemoteHelpProductInfo("test", "internal", DateTimeOffset.UtcNow.AddHours(1)));
        var snapshot = origin.Registration;
        var boardSnapshot = origin.Board;
        // Derives the stored key for this host from an agent snapshot; the null-forgiving Value
        // means a null key throws and fails the test.
        var directKey = AvdMarking.Key(new AgentSnapshot(snapshot, boardSnapshot, [], "",
            DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddHours(1), "", true, null, false,
            null), host)!.Value;
        var portal = new PortalTarget222(AvdRoute283.Tenant,
            AvdRoute283.Target, false);
        marks.ResetToStandard(directKey);
        // A stored direct override for the host key must make the validation prefer the standard
        // route over the known Microsoft route.
        Check(AvdAssignmentValidation.UsesStandard(origin, portal, marks),
            "Existing direct override suppresses Microsoft route");
        marks.ResetChoice(directKey);
        Check(!AvdAssignmentValidation.UsesStandard(origin, portal, marks)
            && AvdRoute283.Allowed(origin, portal, DateTimeOffset.UtcNow),
            "Automatic restores known Microsoft route");
        // Renders every mode at 100, 150 and 200 percent scaling, each at a narrow and a wide
        // width.
        foreach (var dpi in new[]
        {
            96,
            144,
            192
        })
        {
            foreach (var width in new[]
            {
                360,
                760
            })
            {
                foreach (var mode in Enum.GetValues<ConnectionMode>())
                {
                    using var card = new ConnectionModeCard(mode, true, dpi, _ => Task.CompletedTask,
                        () => Task.CompletedTask);
                    // Scales the logical width to device pixels; 360 at 144 DPI gives 540.
                    card.Width = (int)Math.Round(width * dpi / 96.0);
                    using var form = new Form();
                    form.ClientSize = new Size(card.Width + 40, card.Height + 40);
                    form.BackColor = Style.Canvas;
                    // Form auto-scaling is turned off so only the card's own scale factor affects
                    // the layout under test.
                    form.AutoScaleMode = AutoScaleMode.None;
                    card.Location = new Point(20, 20);
                    form.Controls.Add(card);
                    form.Show();
                    // Processes pending window messages so layout and painting finish before the
                    // bounds are checked and the bitmap is drawn.
                    Application.DoEvents();
                    Check(card.Selected == mode, "Selection matches saved mode");
                    // Each child's bounds must lie inside the card's client area; a label that
                    // grows past the computed height fails this check.
                    Check(card.Controls.Cast<Control>().All(c =>
                        card.ClientRectangle.Contains(c.Bounds)), "All controls visible at DPI and width");
                    using var image = new Bitmap(form.Width, form.Height);
                    form.DrawToBitmap(image, new Rectangle(0, 0, form.Width, form.Height));
                    image.Save(Path.Combine(folder, $"connection-{dpi}-{width}-{mode}.png"));
                    form.Close();
                }
            }
        }
        // Written only after every check has passed, because any failure has already thrown.
        File.WriteAllText(Path.Combine(folder, "connection-mode.json"),
            Wire.Serialize(new
            {
                Passed = true,
                Checks = checks,
                NoLoginOrServiceChanges = true
            }));
        return 0;
    }
}
