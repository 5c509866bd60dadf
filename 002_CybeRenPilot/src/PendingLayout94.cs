/*
 * Renders ModernForm with a synthetic snapshot holding one host and one device, then checks at
 * client widths 1220 and 800 that the device card has exactly two buttons that stay inside it and
 * do not overlap, saving a screenshot for each width. It reaches the form's private fields and
 * RenderState through reflection, so renaming those members makes the null-forgiven lookups fail
 * with a NullReferenceException. Any failed check throws; success prints PASS and returns 0.
 */
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace CybeRen.Pilot;

public static class PendingLayout94 {
    public static int Run(string output) {
        Directory.CreateDirectory(output);
        using var form = new ModernForm(true, false);
        form.Show();
        Application.DoEvents();
        var type = typeof(ModernForm);
        var snapshot = type.GetField("snapshot", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var selected = type.GetField("selected", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var rendered = type.GetField("rendered", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var render = type.GetMethod("RenderState", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var seen = DateTimeOffset.UtcNow;
        var device = new DeviceReport("jabra-layout", "Jabra EVOLVE 20 · Layoutprüfung", "0B0E:0301",
            "USB", "4-1", true, false, false, false, "");
        var host = new RemoteHost("layout", "Notebook · Beispieldaten", "", seen, [device], "", default, null);
        // device.Id also appears in the snapshot's last list, besides being attached to the host.
        snapshot.SetValue(form, new AgentSnapshot(new Registration("layout", "layout", "https://usb-relay.example/usb-product-control-test"),
            new Board("layout", 3, [host], []), [], "Darstellungsprüfung · keine Geräteaktion",
            seen, seen.AddMonths(6), "Prüfung", true, [], false, [device.Id]));
        // Selects the host by its id "layout", so the render shows that host's card.
        selected.SetValue(form, "layout");
        foreach (var width in new[] { 1220, 800 }) {
            form.ClientSize = new Size(width, 780);
            rendered.SetValue(form, "");
            render.Invoke(form, null);
            Application.DoEvents();
            var cards = (FlowLayoutPanel)type.GetField("cards", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;
            // Single throws unless the panel holds exactly one card.
            var card = cards.Controls.OfType<SoftPanel>().Single();
            var buttons = card.Controls.OfType<ModernButton>().ToArray();
            if (buttons.Length != 2 || buttons.Any(b => b.Left < 0 || b.Top < 0 || b.Right > card.ClientSize.Width || b.Bottom > card.ClientSize.Height)
                || buttons[0].Bounds.IntersectsWith(buttons[1].Bounds))
                throw new IOException("Pending device buttons clipped or overlap at width " + width);
            // The bitmap covers the whole form, not just its client area, and is saved as, for
            // example, pending-800.png.
            using var bitmap = new Bitmap(form.Width, form.Height);
            form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
            bitmap.Save(Path.Combine(output, "pending-" + width + ".png"));
        }
        form.Close();
        Console.WriteLine("PASS actual pending-device controls fit and remain separate at regular/compact widths; synthetic preview only.");
        return 0;
    }
}
