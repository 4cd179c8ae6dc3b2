/*
 * Three hand-painted WinForms controls drawn with the shared Theme helpers: an options popup, a
 * search box and a status pill. DropdownPopup paints one 40-px row per item, tracks the hovered
 * row from mouse movement, and on a click stores the row index in Chosen and closes; it also
 * closes when it loses activation after being shown. Callers read Chosen once the popup has
 * closed, where -1 means no row was picked. SearchField wraps a borderless TextBox in a painted
 * rounded frame and re-raises its text changes as ValueChanged, and StatusPill extends Chip,
 * sizing itself to its text and hiding when that text is empty.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace TorsaTor
{
    /// <summary>
    /// Themed options popup: white rounded panel with a soft-blue hover row.
    /// Closes when a row is clicked or when the popup is deactivated.
    /// </summary>
    public class DropdownPopup : Form
    {
        const int RowH = 40;
        const int PadV = 6;
        string[] _items;
        int _hover;
        /// <summary>
        /// Remains -1 when the popup closes through deactivation rather than a row click.
        /// </summary>
        public int Chosen;
        /// <summary>
        /// OnDeactivate closes only after Shown has fired, so a deactivation during setup leaves
        /// the popup open.
        /// </summary>
        bool _shown;
        int _shownTick;

        public DropdownPopup(string[] items, int selected)
        {
            _items = items;
            Chosen = -1; _hover = -1;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Theme.White;
            DoubleBuffered = true;
            // Three items give 3*40 + 6*2 = 132 px. Eight items would give 332 px, which is capped
            // to 320. The rows past the cap are reached by scrolling: AutoScrollMinSize holds the
            // full list height, and painting and IndexAt follow AutoScrollPosition.
            int h = items.Length * RowH + PadV * 2;
            AutoScrollMinSize = new Size(0, h);
            AutoScroll = true;
            if (h > 320) h = 320;
            Height = h;

            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Repaints only when the hovered row actually changes, not on every mouse move.
            MouseMove += (s, e) => { int i = IndexAt(e.Y); if (i != _hover) { _hover = i; Invalidate(); } };
            MouseLeave += delegate { _hover = -1; Invalidate(); };
            // A scroll moves the rows under a fixed rounded frame, so the whole popup is repainted.
            Scroll += delegate { Invalidate(); };
            MouseWheel += delegate { Invalidate(); };
            MouseDown += (s, e) => {
                // The subtraction stays correct across TickCount wrap-around, so any press within
                // 200 ms of the popup appearing selects nothing.
                if (Environment.TickCount - _shownTick < 200) return;
                int i = IndexAt(e.Y);
                if (i >= 0) { Chosen = i; Close(); }
            };
            Shown += delegate { _shown = true; _shownTick = Environment.TickCount; };
        }

        int IndexAt(int y)
        {
            // AutoScrollPosition.Y is zero or negative. With y 50 and no scroll, (50-6)/40 is row
            // 1; scrolled by 80 px it is (50-6+80)/40, row 3. Integer division truncates toward
            // zero, so y from 0 to 5 in the top padding also maps to row 0.
            int i = (y - PadV - AutoScrollPosition.Y) / RowH;
            if (i < 0 || i >= _items.Length) return -1;
            return i;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme.SetAA(e.Graphics);
            // The frame is drawn at the full client size with no scroll offset, so it stays fixed
            // while the rows move under it.
            var rc = new RectangleF(0, 0, Width, Height);
            using (var sh = new SolidBrush(Theme.White)) Theme.FillRounded(e.Graphics, rc, 12f, sh);
            using (var p = new Pen(Theme.Line)) Theme.DrawRounded(e.Graphics, new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 12f, p);

            int y = PadV + AutoScrollPosition.Y;
            for (int i = 0; i < _items.Length; i++)
            {
                // Each row is inset 4 px on both sides so the hover fill sits inside the rounded
                // border, and the text starts 14 px further in.
                var cell = new Rectangle(4, y, Width - 8, RowH);
                if (i == _hover)
                {
                    using (var hb = new SolidBrush(Theme.BlueSoft))
                        Theme.FillRounded(e.Graphics, cell, 8f, hb);
                }
                using (var f = Theme.F(10.5f))
                using (var b = new SolidBrush(Theme.Text))
                using (var txt = Theme.SF(StringAlignment.Near, StringAlignment.Center))
                    e.Graphics.DrawString(_items[i], f, b, new RectangleF(cell.X + 14, cell.Y, cell.Width - 20, cell.Height), txt);
                y += RowH;
            }
        }

        /// <summary>
        /// Clicking outside the popup deactivates it, which closes it with Chosen unchanged.
        /// </summary>
        protected override void OnDeactivate(EventArgs e) { base.OnDeactivate(e); if (_shown) Close(); }
    }

    /// <summary>A white rounded search field: magnifier icon, borderless text box and placeholder text.</summary>
    public class SearchField : Control
    {
        public event EventHandler ValueChanged;
        readonly TextBox Box;
        string _ph = "Search";
        bool _hover;

        public SearchField()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Height = Theme.Sp(38);
            Box = new TextBox { BorderStyle = BorderStyle.None, Font = Theme.F(10.5f), ForeColor = Theme.Text, BackColor = Theme.White };
            Box.GotFocus += delegate { Invalidate(); };
            Box.LostFocus += delegate { Invalidate(); };
            // The Text setter and Clear also change Box.Text, so they raise ValueChanged too.
            Box.TextChanged += delegate { Invalidate(); if (ValueChanged != null) ValueChanged(this, EventArgs.Empty); };
            Controls.Add(Box);
            MouseEnter += delegate { _hover = true; Invalidate(); };
            MouseLeave += delegate { _hover = false; Invalidate(); };
            // A click on the painted frame outside the text box moves focus into the box.
            Click += delegate { Box.Focus(); };
        }

        public string PlaceholderText { get { return _ph; } set { _ph = value ?? ""; Invalidate(); } }
        public override string Text { get { return Box.Text; } set { Box.Text = value; Invalidate(); } }
        public void Clear() { Box.Text = ""; }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Setting Height in the constructor raises OnResize before Box is assigned, so layout
            // is skipped until the box exists.
            if (Box == null) return;
            // The box starts at Sp(38) to leave room for the magnifier centred at Sp(20), keeps
            // Sp(14) clear on the right, and is never narrower than 20 px.
            Box.Left = Theme.Sp(38);
            Box.Top = (Height - Box.Height) / 2;
            Box.Width = Width - Theme.Sp(38) - Theme.Sp(14);
            if (Box.Width < 20) Box.Width = 20;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme.SetAA(e.Graphics);
            var G = e.Graphics;
            int pad = Theme.Sp(3);
            var rc = new RectangleF(pad + 0.5f, pad + 0.5f, Width - 1 - pad * 2, Height - 1 - pad * 2);
            // When the inset rectangle would be too small, the frame fills the whole control and
            // no shadow is drawn.
            if (rc.Width <= Theme.Sp(10) || rc.Height <= Theme.Sp(10))
            {
                rc = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            }
            else
            {
                Theme.Shadow(G, rc, 10f, 1);
            }
            using (var w = new SolidBrush(Theme.White)) Theme.FillRounded(G, rc, 10f, w);
            // The ring is blue when the box has focus or the mouse is over the control, and 2 px
            // wide only with focus.
            Color ring = Box.Focused ? Theme.Blue : _hover ? Theme.Blue : Theme.Line;
            using (var rp = new Pen(ring, Box.Focused ? 2f : 1f)) Theme.DrawRounded(G, rc, 10f, rp);

            // magnifier
            float cx = Theme.Sp(20), cy = Height / 2f, r = Theme.Sp(6);
            using (var ip = new Pen(Box.Focused ? Theme.Blue : Theme.Text3, Theme.Spf(1.8f)))
            {
                ip.StartCap = ip.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                G.DrawEllipse(ip, cx - r, cy - r, r * 2, r * 2);
                // The handle runs diagonally from 0.72r to 1.7r; at 0.72r the point lies about
                // 1.02r from the centre, just outside the lens circle.
                G.DrawLine(ip, cx + r * 0.72f, cy + r * 0.72f, cx + r * 1.7f, cy + r * 1.7f);
            }
            // placeholder overlay (when the box is empty)
            if (Box.Text.Length == 0 && !Box.Focused && _ph.Length > 0)
            {
                using (var f = Theme.F(10.5f))
                using (var b = new SolidBrush(Theme.Text3))
                using (var txt = Theme.SF(StringAlignment.Near, StringAlignment.Center))
                    G.DrawString(_ph, f, b, new RectangleF(Theme.Sp(38), 0, Width - Theme.Sp(44), Height), txt);
            }
        }
    }

    /// <summary>A rounded status pill with a leading colour dot.</summary>
    public class StatusPill : Chip
    {
        public Color DotColor = Theme.Green;
        public StatusPill()
        {
            Fill = Theme.BlueLight; Fore = Theme.Text2;
            Font = Theme.F(9.5f);
            Height = Theme.Sp(26);
            // The pill stays hidden until Set is given non-empty text.
            Visible = false;
        }
        /// <summary>Shows <paramref name="t"/> (or hides the pill when null/empty) and resizes it to the text.</summary>
        public void Set(string t)
        {
            Text = t ?? "";
            Visible = Text.Length > 0;
            if (!Visible) return;
            // Sp(64) is kept as the width if measuring throws; otherwise it is the measured text
            // width plus Sp(30), so text 40 px wide with Sp(30) equal to 30 gives a 70 px pill.
            int w = Theme.Sp(64);
            try { using (var g = CreateGraphics()) w = (int)Math.Ceiling(g.MeasureString(Text, Font).Width) + Theme.Sp(30); }
            catch { /* minimum width */ }
            Width = w;
            Invalidate();
        }
        /// <summary>Recolours the leading dot.</summary>
        public void SetTone(Color dot) { DotColor = dot; Invalidate(); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Theme.SetAA(e.Graphics);
            var rc = new RectangleF(0, 0, Width, Height);
            // A radius of half the height makes both ends semicircular.
            using (var f = new SolidBrush(Fill)) Theme.FillRounded(e.Graphics, rc, Height / 2f, f);
            float d = Theme.Sp(7);
            using (var b = new SolidBrush(DotColor)) e.Graphics.FillEllipse(b, Theme.Sp(10), (Height - d) / 2f, d, d);
            using (var tb = new SolidBrush(Fore))
            using (var txt = Theme.SF(StringAlignment.Near, StringAlignment.Center))
                e.Graphics.DrawString(Text, Font, tb, new RectangleF(Theme.Sp(23), 0, Width - Theme.Sp(29), Height), txt);
        }
    }
}
