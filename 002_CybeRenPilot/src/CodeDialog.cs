/*
 * Shows a window with an invite code from an InviteResponse: a heading, a hint with the expiry
 * converted to local time and shown as hours and minutes, a read-only text box holding the code so
 * it can be selected, and a full-width button that copies that code.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CybeRen.Pilot
{
    public sealed class CodeDialog : Form
    {
        public CodeDialog(InviteResponse invite)
        {
            Text = "Weiteren Rechner koppeln"; ClientSize = new Size(620, 265); BackColor = Style.Canvas;
            StartPosition = FormStartPosition.CenterParent; Font = Style.Font(10f);
            Controls.Add(Style.Text("Dein nächster Rechner ist gleich dabei.", 25, 26, 570, 42, 17f, true));
            Controls.Add(Style.Text("USB Connect dort installieren und diesen Code einfügen.\nEinmalig verwendbar · gültig bis " + invite.Expires.ToLocalTime().ToString("HH:mm") + " Uhr", 25, 83, 570, 51, 10f, false, Style.Muted));
            Controls.Add(new TextBox { Left = 25, Top = 152, Width = 570, ReadOnly = true, Text = invite.Code, Font = Style.Font(11f) });
            var copy = new ModernButton { Text = "Code kopieren", Left = 25, Top = 205, Width = 570 };
            // The handler captures invite, so the clipboard receives exactly the code shown in the
            // text box.
            copy.Click += (_, _) => Clipboard.SetText(invite.Code); Controls.Add(copy);
        }
    }
}
