/*
 * Shows a fixed-size modal dialog offering two ways to set up a router, each drawn as a clickable
 * card. Clicking a card calls Pick, which stores "oneclick" or "manual" in Method, sets
 * DialogResult to OK and closes. These are the same strings RouterEditForm.MethodTitle checks.
 * Cancel clears Method and returns Cancel. Controls are placed top-down with a running y offset.
 * MethodCard is a nested panel that paints itself and redraws its colours when the pointer enters
 * or leaves it.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TorsaTor {
    public class RouterAddMethodForm : Form {
        private const string T_ADD = "Add Router";
        private const string T_TITLE = "How to set up this router?";
        private const string T_HINT = "Every step works on ANY RouterOS v7 router — no model, subnet or gateway is assumed.";

        /// <summary>
        /// Null until a card is clicked. Then it holds "oneclick" or "manual". Cancel sets it back
        /// to null.
        /// </summary>
        public string Method;

        public RouterAddMethodForm(string routerDesc) {
            Text = T_ADD;
            ClientSize = new Size(Theme.Sp(560), Theme.Sp(430));
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Card;
            Font = Theme.F(9.75f);
            DoubleBuffered = true;

            Panel header = new Panel();
            header.Dock = DockStyle.Top;
            header.Height = Theme.Sp(60);
            header.BackColor = Theme.Blue;
            // The title is painted by hand on the header band. Anti-aliasing is set first, and the
            // font and brush are disposed after each paint.
            header.Paint += delegate(object s, PaintEventArgs e) {
                Theme.SetAA(e.Graphics);
                using (Font f = Theme.FB(13))
                using (SolidBrush b = new SolidBrush(Color.White))
                    e.Graphics.DrawString(T_ADD, f, b, Theme.Sp(20), Theme.Sp(18));
            };
            Controls.Add(header);

            // y is the vertical cursor. Each block is placed at y, and y then moves down by that
            // block's height plus a gap.
            int y = Theme.Sp(80);
            Label t = new Label();
            t.Text = T_TITLE; t.Font = Theme.FB(12); t.ForeColor = Theme.Text;
            t.AutoSize = true; t.Location = new Point(Theme.Sp(24), y);
            Controls.Add(t); y += Theme.Sp(28);

            // The description row appears only for a non-empty string. Without it the cards sit 26
            // units higher.
            if (!string.IsNullOrEmpty(routerDesc)) {
                Label d = new Label();
                d.Text = routerDesc; d.Font = Theme.F(9); d.ForeColor = Theme.Text2;
                d.AutoSize = true; d.Location = new Point(Theme.Sp(24), y);
                Controls.Add(d); y += Theme.Sp(26);
            }

            y += Theme.Sp(8);
            // The card width leaves a 24-unit margin on each side, matching the left offset every
            // card and the hint use.
            int cw = ClientSize.Width - Theme.Sp(48);
            // The last argument, true, marks this card as the accented one. That changes its fill,
            // border and icon colours in OnPaint.
            MethodCard oneClick = new MethodCard(Icons.Glyph.Cloud, "One Click Install", "Pushes the whole config (bridge, DHCP, hotspot, Wi-Fi), then installs the script + portal.", true);
            oneClick.Location = new Point(Theme.Sp(24), y);
            oneClick.Size = new Size(cw, Theme.Sp(92));
            // MethodCard adds no child controls, so a click anywhere on the card reaches this
            // handler.
            oneClick.Click += delegate { Pick("oneclick"); };
            Controls.Add(oneClick);
            // The card is 92 high, followed by a 12-unit gap before the next card.
            y += Theme.Sp(92 + 12);

            MethodCard manual = new MethodCard(Icons.Glyph.Router, "Manual Setup", "Enter the address yourself. Skips the network config — still installs the script + portal.", false);
            manual.Location = new Point(Theme.Sp(24), y);
            manual.Size = new Size(cw, Theme.Sp(92));
            manual.Click += delegate { Pick("manual"); };
            Controls.Add(manual);
            y += Theme.Sp(92 + 12);

            Label hint = new Label();
            hint.Text = T_HINT; hint.Font = Theme.F(8.25f); hint.ForeColor = Theme.Text3;
            hint.Location = new Point(Theme.Sp(24), y); hint.Size = new Size(cw, Theme.Sp(30));
            Controls.Add(hint);
            y += Theme.Sp(34);

            Button cancel = MakeButton("Cancel", false);
            // Right-aligned: the form width minus a 24-unit margin and the button's own 110-unit
            // width.
            cancel.Location = new Point(ClientSize.Width - Theme.Sp(24) - Theme.Sp(110), y);
            cancel.Width = Theme.Sp(110);
            cancel.Click += delegate {
                Method = null;
                DialogResult = DialogResult.Cancel;
                Close();
            };
            Controls.Add(cancel);
        }

        private void Pick(string m) {
            Method = m;
            DialogResult = DialogResult.OK;
            Close();
        }

        private Button MakeButton(string text, bool primary) {
            Button b = new Button();
            b.Text = text;
            b.Height = Theme.Sp(34);
            b.FlatStyle = FlatStyle.Flat;
            b.Cursor = Cursors.Hand;
            b.Font = Theme.FB(9.75f);
            b.FlatAppearance.BorderSize = primary ? 0 : 1;
            if (primary) {
                b.BackColor = Theme.Blue;
                b.ForeColor = Color.White;
                b.FlatAppearance.MouseOverBackColor = Theme.BlueDark;
            } else {
                b.BackColor = Theme.Card;
                b.ForeColor = Theme.Text;
                b.FlatAppearance.BorderColor = Theme.Line;
                b.FlatAppearance.MouseOverBackColor = Theme.BlueSoft;
            }
            return b;
        }

        /// <summary>
        /// A card painted entirely in OnPaint. It shows a rounded background, an icon square, a
        /// bold heading, a wrapped body text and a chevron on the right.
        /// </summary>
        private class MethodCard : Panel {
            private Icons.Glyph glyph;
            private string head, body;
            private bool accent;
            /// <summary>
            /// Set by MouseEnter and MouseLeave. It switches the card to its hover colours and
            /// hides the shadow.
            /// </summary>
            private bool hover;

            public MethodCard(Icons.Glyph glyph, string head, string body, bool accent) {
                this.glyph = glyph;
                this.head = head;
                this.body = body;
                this.accent = accent;
                // With these styles the control draws itself in OnPaint, double-buffered, and
                // repaints whenever it is resized.
                this.SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                this.BackColor = Theme.Card;
                this.Cursor = Cursors.Hand;
                // Invalidate forces a repaint so the hover colours appear at once.
                this.MouseEnter += delegate { hover = true; Invalidate(); };
                this.MouseLeave += delegate { hover = false; Invalidate(); };
            }

            protected override void OnPaint(PaintEventArgs e) {
                Theme.SetAA(e.Graphics);
                Graphics g = e.Graphics;
                int shadow;
                RectangleF card = Theme.CardInset(Width, Height, out shadow);
                // The shadow is drawn only when CardInset reports a positive shadow size and the
                // card is not hovered.
                if (shadow > 0 && !hover) Theme.Shadow(g, card, Theme.Spf(16f), 2);

                // Hover takes priority over accent, so a hovered accent card uses the hover fill.
                Color pill = hover ? Theme.BlueSoft : accent ? Theme.Hex("#F4FAFE") : Theme.White;
                using (SolidBrush bg = new SolidBrush(pill))
                    Theme.FillRounded(g, card, Theme.Spf(16f), bg);
                Color border = hover ? Theme.Blue : accent ? Theme.Hex("#CFE6F5") : Theme.Line;
                using (Pen p = new Pen(border, hover ? 1.6f : 1f))
                    Theme.DrawRounded(g, card, Theme.Spf(16f), p);

                int pad = Theme.Sp(16);
                float icSz = Theme.Sp(42);
                // The 42-unit icon square is centred vertically: its top is (Height - icSz) / 2.
                RectangleF ic = new RectangleF(pad, (Height - icSz) / 2f, icSz, icSz);
                using (SolidBrush ib = new SolidBrush(accent ? Theme.Blue : Theme.BlueLight))
                using (GraphicsPath sq = Theme.Rounded(ic, Theme.Spf(12f)))
                    g.FillPath(ib, sq);
                // The glyph is inset by gp on every side of the icon square, so its box is icSz -
                // 2·gp wide.
                float gp = Theme.Sp(11);
                Icons.Draw(g, glyph, new RectangleF(ic.X + gp, ic.Y + gp, icSz - gp * 2f, icSz - gp * 2f), accent ? Color.White : Theme.Blue);

                // The text column starts after the icon plus a 14-unit gap. Its width keeps 34
                // units free on the right for the chevron.
                float tx = pad + icSz + Theme.Sp(14);
                float tw = Width - tx - Theme.Sp(34);
                using (Font f = Theme.FB(11.5f))
                using (SolidBrush b = new SolidBrush(Theme.Text))
                    g.DrawString(head, f, b, tx, Theme.Sp(18));
                using (Font f = Theme.F(8.75f))
                using (SolidBrush b = new SolidBrush(Theme.Text2))
                using (StringFormat sf = new StringFormat()) {
                    // If the body text overflows its 40-unit-high box, it is cut at a word
                    // boundary and an ellipsis is added.
                    sf.Trimming = StringTrimming.EllipsisWord;
                    g.DrawString(body, f, b, new RectangleF(tx, Theme.Sp(42), tw, Theme.Sp(40)), sf);
                }

                float cs = Theme.Sp(9);
                // The chevron box is 2·cs square and centred vertically, 26 units from the right
                // edge.
                Icons.Draw(g, Icons.Glyph.Chevron, new RectangleF(Width - Theme.Sp(26), Height / 2f - cs, cs * 2f, cs * 2f),
                    hover ? Theme.Blue : Theme.Text3);
            }
        }
    }
}
