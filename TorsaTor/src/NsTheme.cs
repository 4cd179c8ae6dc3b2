/*
 * Provides shared window chrome and two small modal dialogs. Header builds a top-docked panel that
 * paints a gradient strip with a title and an optional subtitle, sized through Theme.Sp.
 * ConfirmDialog sizes itself to its word-wrapped message and maps its primary and secondary
 * buttons to OK and Cancel. ManualIpDialog collects an IPv4 address and a port: it enables
 * Continue only while the address validates, and it reports results through public fields once
 * Confirmed is set. Both dialogs add the header last, after positioning their other controls below
 * the header height.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TorsaTor
{
    /// <summary>Shared chrome and modal dialogs built on the Theme helpers.</summary>
    internal static class NsTheme
    {
        /// <summary>Full-width header strip with a left-to-right gradient, title and optional subtitle.</summary>
        public static Panel Header(string title, string sub, int heightDesign)
        {
            Panel p = new Panel();
            p.Dock = DockStyle.Top;
            p.Height = Theme.Sp(heightDesign);
            p.Paint += delegate(object s, PaintEventArgs e)
            {
                Theme.SetAA(e.Graphics);
                Rectangle r = ((Panel)s).ClientRectangle;
                // LinearGradientBrush throws on a zero-width or zero-height rectangle, so painting
                // is skipped while the panel is collapsed.
                if (r.Width <= 0 || r.Height <= 0) { return; }
                using (LinearGradientBrush br = new LinearGradientBrush(new Rectangle(0, 0, r.Width, r.Height), Theme.BlueDark, Theme.Blue, 0f))
                {
                    e.Graphics.FillRectangle(br, r);
                }
                // Without a subtitle the title sits lower, at 16 instead of 11 design units, so it
                // stays roughly centred in the strip.
                if (string.IsNullOrEmpty(sub))
                {
                    using (Font fb = Theme.FB(14f))
                    using (SolidBrush b = new SolidBrush(Color.White))
                    {
                        e.Graphics.DrawString(title, fb, b, Theme.Sp(22f), Theme.Sp(16f));
                    }
                }
                else
                {
                    using (Font fb2 = Theme.FB(14.5f))
                    using (SolidBrush b2 = new SolidBrush(Color.White))
                    {
                        e.Graphics.DrawString(title, fb2, b2, Theme.Sp(22f), Theme.Sp(11f));
                    }
                    using (Font f = Theme.F(10f))
                    using (SolidBrush b3 = new SolidBrush(Color.FromArgb(215, 255, 255, 255)))
                    {
                        e.Graphics.DrawString(sub, f, b3, Theme.Sp(23f), Theme.Sp(39f));
                    }
                }
            };
            return p;
        }

        /// <summary>Filled MD3 button (delegates to <see cref="SUi.Btn"/>).</summary>
        public static Button Filled(string text, Color fill, Color fore, int x, int y, int w, int h)
        {
            Button b = SUi.Btn(text, true, x, y, w, h);
            b.BackColor = fill;
            b.ForeColor = fore;
            // The hover colour is always BlueDark, whatever fill colour was passed in.
            b.FlatAppearance.MouseOverBackColor = Theme.BlueDark;
            return b;
        }
    }

    /// <summary>Small centred message / confirmation card.</summary>
    public class ConfirmDialog : Form
    {
        /// <summary>Returns true when the user picked the primary (confirming) action.</summary>
        public static bool Ask(IWin32Window owner, string title, string message, string primary, string secondary, bool danger)
        {
            using (ConfirmDialog d = new ConfirmDialog(title, message, primary, secondary, danger))
            {
                // Closing with the title-bar X yields Cancel, so only the primary button, or a key
                // mapped to it, returns true.
                return d.ShowDialog(owner) == DialogResult.OK;
            }
        }

        /// <summary>Single-button message, used as the shell's replacement for MessageBox.Show.</summary>
        public static void Info(IWin32Window owner, string title, string message)
        {
            using (ConfirmDialog d = new ConfirmDialog(title, message, "OK", null, false))
            {
                d.ShowDialog(owner);
            }
        }

        public ConfirmDialog(string title, string message, string primary, string secondary, bool danger)
        {
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Ticket Pro";
            Icon = Theme.LoadIcon();
            BackColor = Theme.Bg;
            DoubleBuffered = true;

            int W = Theme.Sp(440f);
            int pad = Theme.Sp(24f);
            int hdrH = Theme.Sp(66f);
            int actH = Theme.Sp(46f);

            int msgW = W - pad * 2;
            Font msgFont = Theme.F(10.5f);
            // The height comes from the wrapped text at the label's own width plus 6 design units,
            // so long messages grow the dialog instead of being clipped.
            int msgH = TextRenderer.MeasureText(message, msgFont, new Size(msgW, 0), TextFormatFlags.WordBreak).Height + Theme.Sp(6f);

            // The client height stacks header, 22 gap, message, 24 gap, button row and a 22 bottom
            // margin; actionY below reverses the last two terms to place the buttons.
            int H = hdrH + Theme.Sp(22f) + msgH + Theme.Sp(24f) + actH + Theme.Sp(22f);
            ClientSize = new Size(W, H);

            Label msg = new Label();
            msg.Text = message;
            msg.Font = msgFont;
            msg.ForeColor = Theme.Text;
            msg.AutoSize = false;
            msg.SetBounds(pad, hdrH + Theme.Sp(22f), msgW, msgH);
            Controls.Add(msg);
            // A label does not dispose the font it is given, so the dialog releases it.
            Disposed += delegate { msgFont.Dispose(); };

            int actionY = H - actH - Theme.Sp(22f);
            Button primaryBtn = danger
                ? NsTheme.Filled(primary, Theme.Red, Color.White, W - pad - Theme.Sp(178f), actionY, Theme.Sp(178f), actH)
                : SUi.Btn(primary, true, W - pad - Theme.Sp(178f), actionY, Theme.Sp(178f), actH);
            primaryBtn.DialogResult = DialogResult.OK;
            Controls.Add(primaryBtn);
            AcceptButton = primaryBtn;

            if (!string.IsNullOrEmpty(secondary))
            {
                Button secondaryBtn = SUi.Btn(secondary, false, pad, actionY, Theme.Sp(150f), actH);
                secondaryBtn.DialogResult = DialogResult.Cancel;
                Controls.Add(secondaryBtn);
                CancelButton = secondaryBtn;
            }
            else
            {
                // With no secondary button, Escape clicks the primary button, which carries
                // DialogResult.OK, so the dialog returns OK either way.
                CancelButton = primaryBtn;
            }

            // The 66 here must match hdrH above, since the header's height comes from the same
            // design value through Theme.Sp.
            Controls.Add(NsTheme.Header(title, null, 66));
        }
    }

    /// <summary>
    /// Discovery fallback: the user can type the router's IPv4 address and REST port.
    /// The port defaults to 80.
    /// </summary>
    public class ManualIpDialog : Form
    {
        /// <summary>
        /// Confirmed, Ip and Port are meaningful only after Confirm has run. Until then Ip is empty
        /// and Port keeps its default of 80.
        /// </summary>
        public bool Confirmed;
        public string Ip = "";
        public int Port = 80;

        private readonly OutlinedField fIp;
        private readonly OutlinedField fPort;
        private readonly Button ok;

        public ManualIpDialog() : this("") { }

        public ManualIpDialog(string prefillIp)
        {
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Ticket Pro";
            Icon = Theme.LoadIcon();
            BackColor = Theme.Bg;
            DoubleBuffered = true;

            int W = Theme.Sp(460f);
            int pad = Theme.Sp(24f);
            int hdrH = Theme.Sp(74f);
            int fieldH = Theme.Sp(58f);
            int noteH = Theme.Sp(70f);
            int btnH = Theme.Sp(46f);
            int cancelH = Theme.Sp(44f);
            // The total height sums header, note block, the two field slots (70 and 72), the
            // Continue button and 58 more for the Cancel row below it.
            int H = hdrH + noteH + Theme.Sp(70f) + Theme.Sp(72f) + btnH + Theme.Sp(58f);
            ClientSize = new Size(W, H);

            int content = W - pad * 2;

            Label note = new Label();
            note.Text = "Discovery found nothing? Type the router's IPv4 address and its REST port (default 80).";
            note.Font = Theme.F(10f);
            note.ForeColor = Theme.Text2;
            note.SetBounds(pad, hdrH + Theme.Sp(16f), content, Theme.Sp(52f));
            Controls.Add(note);

            int fieldY = hdrH + Theme.Sp(62f);
            fIp = new OutlinedField("IP address", true);
            fIp.SetBounds(pad, fieldY, content, fieldH);
            if (!string.IsNullOrEmpty(prefillIp)) { fIp.Text = prefillIp; }
            // Only the IP field re-validates on change; the port is checked only when Confirm
            // runs.
            fIp.ValueChanged += delegate { CheckIp(); };
            Controls.Add(fIp);

            fieldY += Theme.Sp(70f);
            fPort = new OutlinedField("REST port", true);
            fPort.Text = "80";
            fPort.SetBounds(pad, fieldY, content, fieldH);
            Controls.Add(fPort);

            int actionY = fieldY + Theme.Sp(72f);
            ok = SUi.Btn("Continue", true, pad, actionY, content, btnH);
            // Validates the prefilled text as given, while later edits are trimmed by CheckIp.
            ok.Enabled = IsValidIpv4(prefillIp);
            ok.Click += delegate { Confirm(); };
            Controls.Add(ok);
            AcceptButton = ok;

            Button cancel = SUi.Btn("Cancel", false, pad, actionY + Theme.Sp(58f), content, cancelH);
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(cancel);
            CancelButton = cancel;

            Controls.Add(NsTheme.Header("Manual IP", "Enter the router address by hand", 74));
        }

        private void CheckIp()
        {
            ok.Enabled = IsValidIpv4(fIp.Text.Trim());
        }

        private void Confirm()
        {
            string ip = fIp.Text.Trim();
            // The address is checked again here, not left to the button's enabled state.
            if (!IsValidIpv4(ip)) { return; }
            int port;
            // A port that is not a number or falls outside 1..65535 silently becomes 80 rather
            // than blocking confirmation.
            if (!int.TryParse(fPort.Text.Trim(), out port) || port < 1 || port > 65535) { port = 80; }
            Ip = ip;
            Port = port;
            Confirmed = true;
            // Setting DialogResult to OK is what makes ShowDialog return OK; Close then ends the
            // modal loop.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>Dotted IPv4 with four octets 0..255.</summary>
        public static bool IsValidIpv4(string s)
        {
            if (string.IsNullOrEmpty(s)) { return false; }
            string[] parts = s.Split('.');
            if (parts.Length != 4) { return false; }
            for (int i = 0; i < 4; i++)
            {
                string p = parts[i];
                if (p.Length == 0 || p.Length > 3) { return false; }
                int v;
                if (!int.TryParse(p, out v)) { return false; }
                if (v < 0 || v > 255) { return false; }
            }
            return true;
        }
    }
}
