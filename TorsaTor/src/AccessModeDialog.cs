using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TorsaTor
{
    /// <summary>"How do you want to connect?" — Local vs Remote.</summary>
    public class AccessModeDialog : Form
    {
        /// <summary>
        /// Choice stays None unless a card is picked, so callers must treat None as "nothing
        /// chosen" for every kind of close.
        /// </summary>
        public enum Mode { None, Local, Remote }
        public Mode Choice = Mode.None;

        const string ACC_TITLE = "Connect to router";
        const string ACC_SUB = "{0}";                       // router name, reserved
        const string ACC_LOCAL_T = "Local Access";
        const string ACC_LOCAL_D = "Directly over this network (Wi‑Fi / LAN)";
        const string ACC_REMOTE_T = "Remote Access";
        const string ACC_REMOTE_D = "From anywhere through the cloud";
        const string ACC_BADGE = "READY";
        const string REMOTE_TRANSFERRED = "This router was transferred to another account. Remote access isn’t available here anymore.";
        const string REMOTE_NOT_READY = "Remote access isn’t set up for this router yet.";
        private readonly RouterConfig router;
        private readonly bool licensed;

        /// <summary>
        /// The license flag is fixed at construction; the card colours and the click outcome both
        /// use this snapshot, so a license activated later only shows up in a new dialog.
        /// </summary>
        public AccessModeDialog(RouterConfig router, bool licensed)
        {
            this.router = router;
            this.licensed = licensed;
            BuildUi();
        }

        private void BuildUi()
        {
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Ticket Pro";
            Icon = Theme.LoadIcon();
            BackColor = Theme.Bg;
            DoubleBuffered = true;
            KeyPreview = true;
            // Escape is handled here, with KeyPreview on, so it cancels even while a card has
            // focus and clears Choice the same way the Cancel button does.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { Choice = Mode.None; DialogResult = DialogResult.Cancel; Close(); } };

            // Every size goes through Theme.Sp so the layout scales as one unit; AutoScaleMode is
            // off so WinForms does not scale it a second time.
            int W = Theme.Sp(430), pad = Theme.Sp(20), headerH = Theme.Sp(60), cardH = Theme.Sp(78), gap = Theme.Sp(12), btnH = Theme.Sp(46);
            int cardsTop = headerH + Theme.Sp(18);
            // The height is the header, a gap, two cards with a gap between, the button row and a
            // bottom margin, so the rounded region fits the content exactly.
            int H = cardsTop + cardH + gap + cardH + Theme.Sp(16) + btnH + Theme.Sp(18);
            ClientSize = new Size(W, H);

            // ---- Two option cards ----
            bool revoked = false;
            // Read once, so the READY badge and the click check agree even if the router changes
            // while the dialog is open.
            bool remoteReady = router.RemoteReady;
            // With revoked always false here, this reduces to the licensed flag.
            bool remoteEnabledCard = licensed && !revoked;

            // Local Access = Icons.Wifi on Theme.BlueLight fill / Theme.Blue glyph
            var localCard = new OptionCard { Kind = Icons.Glyph.Wifi, IconFill = Theme.BlueLight, IconGlyph = Theme.Blue, Head = ACC_LOCAL_T, Desc = ACC_LOCAL_D, EnabledCard = true };
            localCard.SetBounds(pad, cardsTop, W - 2 * pad, cardH);
            localCard.Click += (s, e) => { Choice = Mode.Local; DialogResult = DialogResult.OK; Close(); };
            Controls.Add(localCard);

            // Remote Access = Icons.Cloud; green tile when enabled, slate tile when disabled
            int row2Top = cardsTop + cardH + gap;
            var remote = new OptionCard
            {
                Kind = Icons.Glyph.Cloud,
                IconFill = remoteEnabledCard ? Theme.GreenSoft : Theme.SlateSoft,
                IconGlyph = remoteEnabledCard ? Theme.Green : Theme.Text3,
                Head = ACC_REMOTE_T, Desc = ACC_REMOTE_D,
            };
            remote.SetBounds(pad, row2Top, W - 2 * pad, cardH);
            // An unlicensed card stays clickable; EnabledCard only changes its painting, and the
            // click leads to the license window.
            if (!licensed) { remote.EnabledCard = false; remote.HeadColor = Theme.Text; }   // un-licensed: disabled card, full-contrast title
            else if (remoteReady) remote.ShowBadge = true;            // armed: READY badge beside title
            // The flags are captured when the dialog is built, so the click acts on the same state
            // the card shows.
            remote.Click += (s, e) => OnRemoteClick(remoteReady, revoked, remote);
            Controls.Add(remote);

            // ---- Cancel ----  (white surface + border = "secondary")
            int btnTop = row2Top + cardH + Theme.Sp(16);
            var cancel = SUi.Btn("Cancel", false, pad, btnTop, W - 2 * pad, btnH);
            cancel.DialogResult = DialogResult.Cancel;
            cancel.Click += (s, e) => Choice = Mode.None;
            Controls.Add(cancel);
            // CancelButton lets Enter and Escape on the button's side end with DialogResult.Cancel
            // without extra handlers.
            CancelButton = cancel;

            // ---- Blue header with close + drag ----
            var header = NsTheme.Header(router.Name, "", 60);
            // The form has no border, so dragging the header is the only way to move it.
            EnableHeaderDrag(header);
            // The header is added last, after the content controls.
            Controls.Add(header);

            // This runs after ClientSize is final, because the region is cut from the current
            // client size and would clip content if the size changed later.
            RoundCorners(Theme.Sp(18));
        }

        private void EnableHeaderDrag(Control h)
        {
            // The drag state lives in the closure, one per header, and is reset on mouse-up.
            Point down = Point.Empty; bool drag = false;
            h.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) { drag = true; down = e.Location; } };
            // Left and Top are moved by the change from the press point, which stays fixed under
            // the cursor.
            h.MouseMove += (s, e) => { if (drag) { Left += e.X - down.X; Top += e.Y - down.Y; } };
            h.MouseUp += (s, e) => drag = false;
        }

        private void RoundCorners(int radius)
        {
            // Failures are swallowed, so a path or region error leaves a square window instead of
            // breaking the dialog.
            try { using (var path = Theme.Rounded(new RectangleF(0, 0, ClientSize.Width, ClientSize.Height), radius)) Region = new Region(path); } catch { }
        }

        /// <summary>
        /// Remote Access tap:
        ///   !licensed  → close the dialog, open License window on top
        ///   revoked    → inline note (transfer took this router away)
        ///   !remoteOK  → inline note (remote access not set up)
        ///   else       → pick remote
        /// </summary>
        private void OnRemoteClick(bool remoteReady, bool revoked, OptionCard card)
        {
            // This dialog closes first so the license window opens over the owner, not stacked
            // over this one; the caller then sees Cancel.
            if (!licensed)
            {
                Choice = Mode.None;
                DialogResult = DialogResult.Cancel;
                Close();
                // Close on a modal dialog only takes effect once this handler returns, so the
                // dialog is hidden now, before the license window opens.
                Hide();
                // Owner may be null if the dialog was shown without one; the license window then
                // has no owner.
                try { using (var u = new LicenseForm(true)) u.ShowDialog(Owner); } catch { }
                return;
            }
            // An inline note keeps the dialog open so the user can still pick Local.
            if (revoked) { ConfirmDialog.Info(this, ACC_REMOTE_T, REMOTE_TRANSFERRED); return; }
            if (!remoteReady) { ConfirmDialog.Info(this, ACC_REMOTE_T, REMOTE_NOT_READY); return; }
            Choice = Mode.Remote;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// One segment of the Local/Remote chooser. GDI-painted panel: white card with a coloured
        /// ring and tint on hover, 44px circle hosting an icon, a one-line bold title and a
        /// one-line grey description, chevron trailing.
        /// </summary>
        private class OptionCard : Control
        {
            public Icons.Glyph Kind;
            public Color IconFill, IconGlyph;
            public string Head, Desc;
            public bool EnabledCard = true;
            public bool ShowBadge;                 // “READY” capsule after the title (armed Remote card)
            public Color HeadColor = Theme.Text;   // unlicensed Remote keeps a full-contrast title
            public bool hover;

            public OptionCard()
            {
                // UserPaint with double buffering stops flicker while hover repaints the card;
                // ResizeRedraw repaints it whenever its bounds change.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Theme.White;
                Cursor = Cursors.Hand;
                Height = Theme.Sp(80);
                MouseEnter += (s, e) => { hover = true; Invalidate(); };
                MouseLeave += (s, e) => { hover = false; Invalidate(); };
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Theme.SetAA(e.Graphics);
                var g = e.Graphics;
                // The half-pixel inset and the width and height minus one keep the outline stroke
                // inside the control, so its edges are not clipped.
                var box = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
                // Hover tint and ring appear only on enabled cards, so a disabled card gives no
                // hover feedback.
                using (var bg = new SolidBrush(hover && EnabledCard ? Theme.BlueSoft : Theme.White)) Theme.FillRounded(g, box, Theme.Spf(14), bg);
                using (var pen = new Pen(hover && EnabledCard ? Theme.Blue : Theme.Slate, hover && EnabledCard ? 2f : 1.5f)) Theme.DrawRounded(g, box, Theme.Spf(14), pen);

                int padX = Theme.Sp(16), iconSize = Theme.Sp(44);
                var circle = new RectangleF(padX, (Height - iconSize) / 2f, iconSize, iconSize);
                using (var fill = new SolidBrush(IconFill)) g.FillEllipse(fill, circle);
                // The glyph fills the middle 52% of the circle, with a 24% margin on each side
                // (0.24 + 0.52 + 0.24 = 1).
                Icons.Draw(g, Kind, new RectangleF(circle.X + iconSize * 0.24f, circle.Y + iconSize * 0.24f, iconSize * 0.52f, iconSize * 0.52f), IconGlyph);

                int x = padX + iconSize + Theme.Sp(14);
                int chevronW = Theme.Sp(20);
                using (var bold = Theme.FB(15f)) using (var b = new SolidBrush(EnabledCard ? HeadColor : Theme.Text3)) g.DrawString(Head, bold, b, x, Height / 2f - Theme.Sp(16));
                // Armed Remote Access carries a green READY capsule to the right of its bold title.
                if (ShowBadge)
                {
                    using (var badgeFont = Theme.FB(10.5f)) using (var headFont = Theme.FB(15f))
                    {
                        var sz = g.MeasureString(ACC_BADGE, badgeFont);
                        int bw = (int)sz.Width + Theme.Sp(16), bh = Theme.Sp(18);
                        // The badge starts 8 scaled px after the measured title width; the title
                        // is measured in its own font again here, disposed with the badge font.
                        var badgeRc = new RectangleF(x + g.MeasureString(Head, headFont).Width + Theme.Sp(8), Height / 2f - Theme.Sp(15), bw, bh);
                        using (var path = Theme.Rounded(badgeRc, bh / 2f)) using (var bg = new SolidBrush(Theme.GreenSoft)) g.FillPath(bg, path);
                        using (var bt = new SolidBrush(Theme.Green)) using (var fmt = Theme.SF(StringAlignment.Center, StringAlignment.Center)) g.DrawString(ACC_BADGE, badgeFont, bt, badgeRc, fmt);
                    }
                }
                using (var small = Theme.F(12.5f)) using (var s = new SolidBrush(EnabledCard ? Theme.Text2 : Theme.Text3))
                    g.DrawString(Desc, small, s, x, Height / 2f + Theme.Sp(3));
                // chevron ›
                using (var pen = new Pen(Theme.Text3, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    // The chevron is centred in a 20 px slot inside the right padding, mirroring
                    // the icon's left padding.
                    float cx = Width - padX - chevronW / 2f, cy = Height / 2f;
                    g.DrawLines(pen, new[] { new PointF(cx - Theme.Sp(3), cy - Theme.Sp(5)), new PointF(cx + Theme.Sp(3), cy), new PointF(cx - Theme.Sp(3), cy + Theme.Sp(5)) });
                }
            }
        }
    }
}
