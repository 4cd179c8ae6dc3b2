using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace TorsaTor
{
    // Shared shell for the secondary windows: the content area on the page background below a
    // blue gradient header. The form is FixedDialog / no minimize-maximize / no taskbar entry,
    // so it reads as a modal window rather than a separate app.
    public class SDialog : Form, IEmbedPage
    {
        protected Panel SBody;            // content scroll area below the header
        private readonly Panel SHeader;
        private bool _backHover;
        private Button _hdrAction;        // optional button in the header (right side)

        public bool Embedded;             // true while hosted inside the main window instead of as a popup
        public event EventHandler BackRequested;   // raised when the header back arrow is clicked in embedded mode

        public SDialog(string title, string subtitle, int w, int h)
        {
            AutoScaleMode = AutoScaleMode.None;    // all sizing is manual
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Ticket Pro  ·  " + title;        // window title bar
            Icon = Theme.LoadIcon();
            BackColor = Theme.Bg;
            ClientSize = new Size(Theme.Sp(w), Theme.Sp(h));
            DoubleBuffered = true;

            SHeader = new Panel();
            SHeader.Dock = DockStyle.Top;
            SHeader.Height = Theme.Sp(74);
            SHeader.Paint += (s, e) =>
            {
                Theme.SetAA(e.Graphics);
                var hr = ((Panel)s).ClientRectangle;
                // A zero-sized client area is skipped so the gradient brush is never built over an
                // empty rectangle.
                if (hr.Width <= 0 || hr.Height <= 0) return;
                using (var br = new LinearGradientBrush(new Rectangle(0, 0, hr.Width, hr.Height),
                    Theme.BlueDark, Theme.Blue, 0f))
                    e.Graphics.FillRectangle(br, hr);

                // left inset: a back arrow when hosted in the main window, otherwise plain padding
                float hx = Theme.Sp(20);
                if (Embedded)
                {
                    // The title moves right to clear the back arrow, which sits in BackRect at
                    // left 10 and 38 across.
                    hx = Theme.Sp(58);
                    var br = BackRect();
                    // The arrow circle is a translucent white disc, lighter while hovered, so it
                    // reads on either end of the gradient.
                    using (var b2 = new SolidBrush(_backHover ? Color.FromArgb(64, 255, 255, 255)
                                                              : Color.FromArgb(38, 255, 255, 255)))
                        e.Graphics.FillEllipse(b2, br);
                    using (var pen = new Pen(Color.White, Theme.Spf(2.2f)))
                    {
                        pen.StartCap = pen.EndCap = LineCap.Round;
                        float cx = br.X + br.Width / 2f, cym = br.Y + br.Height / 2f;
                        e.Graphics.DrawLines(pen, new PointF[]
                        {
                            new PointF(cx + Theme.Spf(3), cym - Theme.Spf(6)),
                            new PointF(cx - Theme.Spf(4), cym),
                            new PointF(cx + Theme.Spf(3), cym + Theme.Spf(6))
                        });
                    }
                }

                using (var f = Theme.FB(16f))
                using (var wb = new SolidBrush(Color.White))
                    e.Graphics.DrawString(title, f, wb, hx, Theme.Sp(13));
                using (var f = Theme.F(10.5f))
                using (var b = new SolidBrush(Color.FromArgb(212, 255, 255, 255)))
                    e.Graphics.DrawString(subtitle, f, b, hx + 1, Theme.Sp(42));
            };
            SHeader.MouseMove += (s, e) =>
            {
                // Hover and click tracking only matter in embedded mode, where the back arrow is
                // drawn.
                if (!Embedded) return;
                bool over = BackRect().Contains(e.Location);
                // Invalidate only when the hover state flips, so plain mouse moves inside or
                // outside the arrow don't repaint the header.
                if (over != _backHover) { _backHover = over; SHeader.Cursor = over ? Cursors.Hand : Cursors.Default; SHeader.Invalidate(); }
            };
            SHeader.MouseLeave += delegate { if (_backHover) { _backHover = false; SHeader.Cursor = Cursors.Default; SHeader.Invalidate(); } };
            SHeader.MouseDown += (s, e) =>
            {
                if (!Embedded) return;
                // The back request fires on mouse down over the arrow; with no subscriber the
                // click does nothing.
                if (BackRect().Contains(e.Location) && BackRequested != null) BackRequested(this, EventArgs.Empty);
            };

            SBody = new Panel();
            SBody.Dock = DockStyle.Fill;
            SBody.BackColor = Theme.Bg;
            SBody.AutoScroll = true;

            // SBody is added before SHeader: WinForms docks the last-added control first, so the
            // header claims the top and the body fills what is left.
            Controls.Add(SBody);
            Controls.Add(SHeader);
        }

        // Put a small primary-styled action button at the right end of the header (e.g. "+ Add").
        public void SetHeaderAction(string text, EventHandler onClick)
        {
            _hdrAction = new Button();
            _hdrAction.Text = text;
            _hdrAction.FlatStyle = FlatStyle.Flat;
            _hdrAction.FlatAppearance.BorderSize = 0;
            _hdrAction.BackColor = Theme.BlueDark;
            _hdrAction.ForeColor = Color.White;
            _hdrAction.Font = Theme.FB(9.5f);
            _hdrAction.Cursor = Cursors.Hand;
            _hdrAction.UseVisualStyleBackColor = false;
            if (onClick != null) _hdrAction.Click += onClick;
            SHeader.Controls.Add(_hdrAction);
            LayoutHeaderAction();
            // Header resizes re-run the layout, so the button stays pinned to the right edge after
            // the dialog changes width.
            SHeader.Resize += delegate { LayoutHeaderAction(); };
        }

        // Right-aligned, vertically centred on the header - runs on creation and on header resize.
        private void LayoutHeaderAction()
        {
            if (_hdrAction == null) return;
            int bw = Theme.Sp(92), bh = Theme.Sp(30);
            // Example: with the header at 500 wide, bw 92 and a 14 inset, the button's left edge
            // lands at 394.
            _hdrAction.SetBounds(SHeader.Width - bw - Theme.Sp(14), (SHeader.Height - bh) / 2, bw, bh);
        }
        // Work that must not block the UI thread runs here.
        protected void Bg(Action work)
        {
            // An exception from work is reported on the UI thread through Fail, so the message box
            // never opens from a pool thread.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                try { work(); }
                catch (Exception ex) { Ui(delegate { Fail(ex.Message); }); }
            });
        }

        /// <summary>
        /// Marshals onto the UI thread without waiting. It is dropped when the handle is missing or
        /// the form is disposed, so late background callbacks after close do nothing.
        /// </summary>
        protected void Ui(Action a)
        {
            try
            {
                if (IsHandleCreated && !IsDisposed)
                    BeginInvoke((MethodInvoker)delegate { a(); });
            }
            catch { }
        }

        protected virtual void Fail(string m) { MessageBox.Show(DialogOwner(), m, "Ticket Pro", MessageBoxButtons.OK, MessageBoxIcon.Warning); }

        // ---------------------------------------------------------------- IEmbedPage (embedded mode)
        // When hosted in the main window it runs embedded instead of as a popup: a borderless,
        // non-top-level form docked into the host page area.
        public void SetEmbedded()
        {
            Embedded = true;
            // A form must stop being top-level before it can be placed inside another control, and
            // the border is removed so it blends into the host page.
            TopLevel = false;
            FormBorderStyle = FormBorderStyle.None;
            // The minimum size is cleared so a docked fill can shrink the page below its popup
            // size.
            MinimumSize = Size.Empty;
            ShowIcon = false;
            Dock = DockStyle.Fill;
            // repaint the header so the back arrow shows
            if (SHeader != null) { try { SHeader.Invalidate(); } catch { } }
        }

        private Rectangle BackRect()
        {
            int d = Theme.Sp(38);
            return new Rectangle(Theme.Sp(10), (SHeader.Height - d) / 2, d, d);
        }

        // The form we are modal to: the nearest TOP-LEVEL form among this form and its parents,
        // falling back to this form itself.
        protected IWin32Window DialogOwner()
        {
            // Walking up the parents matters in embedded mode: this form is then not top-level and
            // cannot own a modal dialog, so the host window owns it instead.
            for (Control c = this; c != null; c = c.Parent)
            {
                Form f = c as Form;
                if (f != null && f.TopLevel) return f;
            }
            return this;
        }

        // In embedded mode this instance must survive: closing is cancelled and turned into a
        // back request instead.
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (Embedded)
            {
                e.Cancel = true;            // stays alive so re-entering this page shows a live instance
                var act = BackRequested;
                // The back request is posted rather than raised inline, so the handler runs after
                // the closing event has finished.
                if (act != null) try { BeginInvoke((MethodInvoker)delegate { act(this, EventArgs.Empty); }); } catch { }
                return;
            }
            base.OnFormClosing(e);
        }

        protected static string Join(IEnumerable<string> lines)
        {
            var sb = new System.Text.StringBuilder();
            // Lines are joined with CRLF and no trailing newline; an empty sequence gives an empty
            // string.
            foreach (var s in lines) { if (sb.Length > 0) sb.Append("\r\n"); sb.Append(s); }
            return sb.ToString();
        }

        // Success screen showing the title and the detail lines.
        protected void ShowComplete(string title, string detail)
        {
            var lines = new List<string>();
            if (!string.IsNullOrEmpty(detail))
                foreach (var l in detail.Replace("\r\n", "\n").Split('\n')) lines.Add(l);
            using (var d = new SuccessDialog(title, lines)) d.ShowDialog(DialogOwner());
        }
    }
}
