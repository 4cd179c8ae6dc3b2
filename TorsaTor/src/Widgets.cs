using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TorsaTor
{
    /// <summary>Double-buffered panel for scrolling lists (the public twin of DashboardForm's BufferedPanel).</summary>
    public class BuffPanel : Panel
    {
        public BuffPanel() { DoubleBuffered = true; }
    }

    /// <summary>White rounded card with a soft shadow; child controls sit on it.</summary>
    public class NstpCard : Panel
    {
        public NstpCard()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.White;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // The corners outside the rounded card show the parent's colour.
            Color outside = Parent != null ? Parent.BackColor : Theme.Bg;
            using (SolidBrush b = new SolidBrush(outside)) e.Graphics.FillRectangle(b, ClientRectangle);
            Theme.SetAA(e.Graphics);
            int m;
            RectangleF r = Theme.CardInset(Width, Height, out m);
            if (m > 0) Theme.Shadow(e.Graphics, r, Theme.Spf(16), 2);
            using (SolidBrush b = new SolidBrush(Theme.White)) Theme.FillRounded(e.Graphics, r, Theme.Spf(16), b);
            using (Pen p = new Pen(Theme.Line)) Theme.DrawRounded(e.Graphics, r, Theme.Spf(16), p);
        }
    }

    /// <summary>Bold section caption above a group of fields.</summary>
    public class SectionLabel : Label
    {
        public SectionLabel(string text)
        {
            Text = text;
            UseMnemonic = false;   // "Plan & Code" shows its ampersand
            Font = Theme.FB(10.5f);
            ForeColor = Theme.Text2;
            BackColor = Color.Transparent;
            AutoSize = false;
            Size = new Size(Theme.Sp(300), Theme.Sp(22));
        }
    }

    /// <summary>Blue filled call-to-action with rounded corners, used as a form's AcceptButton.</summary>
    public class PrimaryButton : Button
    {
        /// <summary>Optional symbol (such as a check mark) drawn before the text.</summary>
        public string Glyph = "";
        bool hover;

        public PrimaryButton(string text)
        {
            Text = text;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            BackColor = Color.Transparent;
            ForeColor = Color.White;
            Font = Theme.FB(11f);
            Cursor = Cursors.Hand;
            Height = Theme.Sp(46);
            MouseEnter += delegate { hover = true; Invalidate(); };
            MouseLeave += delegate { hover = false; Invalidate(); };
            EnabledChanged += delegate { Invalidate(); };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Color outside = Parent != null ? Parent.BackColor : Theme.Bg;
            using (SolidBrush ob = new SolidBrush(outside.A == 0 ? Theme.White : outside)) g.FillRectangle(ob, ClientRectangle);
            Theme.SetAA(g);
            RectangleF r = new RectangleF(0, 0, Width - 1, Height - 1);
            Color fill = !Enabled ? Theme.Alpha(Theme.Blue, 120) : hover ? Theme.BlueDark : Theme.Blue;
            using (SolidBrush b = new SolidBrush(fill)) Theme.FillRounded(g, r, Theme.Spf(12), b);
            string t = string.IsNullOrEmpty(Glyph) ? Text : Glyph + "  " + Text;
            using (SolidBrush tb = new SolidBrush(ForeColor))
            using (StringFormat sf = Theme.SF(StringAlignment.Center, StringAlignment.Center))
                g.DrawString(t, Font, tb, new RectangleF(0, 0, Width, Height), sf);
        }
    }

    /// <summary>A rounded pill with text; StatusPill derives and paints its own dot.</summary>
    public class Chip : Control
    {
        public Color Fill = Theme.BlueLight, Fore = Theme.Blue;

        public Chip()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Font = Theme.FB(9.5f);
            Height = Theme.Sp(26);
        }

        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme.SetAA(e.Graphics);
            RectangleF rc = new RectangleF(0, 0, Width, Height);
            using (SolidBrush f = new SolidBrush(Fill)) Theme.FillRounded(e.Graphics, rc, Height / 2f, f);
            using (SolidBrush tb = new SolidBrush(Fore))
            using (StringFormat sf = Theme.SF(StringAlignment.Center, StringAlignment.Center))
                e.Graphics.DrawString(Text, Font, tb, rc, sf);
        }
    }

    /// <summary>
    /// Gradient page header with a round back arrow on the left, title and subtitle (the
    /// full-page forms: account, plan editor, ticket creator).
    /// </summary>
    public class PageHeader : Control
    {
        string _title = "", _sub = "";
        bool _backHover;
        public event EventHandler BackClicked;

        public PageHeader()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = Theme.Sp(84);
            MouseMove += delegate(object s, MouseEventArgs e) { bool h = BackRect().Contains(e.Location); if (h != _backHover) { _backHover = h; Cursor = h ? Cursors.Hand : Cursors.Default; Invalidate(); } };
            MouseLeave += delegate { if (_backHover) { _backHover = false; Invalidate(); } };
            MouseDown += delegate(object s, MouseEventArgs e) { if (BackRect().Contains(e.Location) && BackClicked != null) BackClicked(this, EventArgs.Empty); };
        }

        public string Title { get { return _title; } set { _title = value ?? ""; Invalidate(); } }
        public string Subtitle { get { return _sub; } set { _sub = value ?? ""; Invalidate(); } }

        Rectangle BackRect() { int d = Theme.Sp(38); return new Rectangle(Theme.Sp(16), (Height - d) / 2, d, d); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.SetAA(g);
            if (Width <= 0 || Height <= 0) return;
            using (LinearGradientBrush br = new LinearGradientBrush(ClientRectangle, Theme.BlueDark, Theme.Blue, 0f)) g.FillRectangle(br, ClientRectangle);
            Rectangle b = BackRect();
            using (SolidBrush bb = new SolidBrush(Color.FromArgb(_backHover ? 64 : 38, 255, 255, 255))) g.FillEllipse(bb, b);
            using (Pen pen = new Pen(Color.White, Theme.Spf(2.2f)))
            {
                pen.StartCap = pen.EndCap = LineCap.Round;
                float cx = b.X + b.Width / 2f, cy = b.Y + b.Height / 2f;
                g.DrawLines(pen, new PointF[] { new PointF(cx + Theme.Spf(3), cy - Theme.Spf(6)), new PointF(cx - Theme.Spf(4), cy), new PointF(cx + Theme.Spf(3), cy + Theme.Spf(6)) });
            }
            float tx = b.Right + Theme.Spf(14);
            using (Font f = Theme.FB(16f)) using (Font fs = Theme.F(10.5f))
            {
                float th = f.GetHeight(g), sh = _sub.Length > 0 ? fs.GetHeight(g) + Theme.Spf(2) : 0;
                float ty = (Height - th - sh) / 2f;
                Theme.DrawText(g, _title, f, Color.White, tx, ty);
                if (_sub.Length > 0) Theme.DrawText(g, _sub, fs, Color.FromArgb(212, 255, 255, 255), tx + 1, ty + th + Theme.Spf(2));
            }
        }
    }

    /// <summary>
    /// Home's gradient header: logo, title and subtitle on the left; the host form places its
    /// IconCircleButtons on the right.
    /// </summary>
    public class NstpHeader : Panel
    {
        string _title = "", _sub = "";
        public Image Logo;

        public NstpHeader()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = Theme.Sp(96);
        }

        public string Title { get { return _title; } set { _title = value ?? ""; Invalidate(); } }
        public string Subtitle { get { return _sub; } set { _sub = value ?? ""; Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.SetAA(g);
            if (Width <= 0 || Height <= 0) return;
            using (LinearGradientBrush br = new LinearGradientBrush(ClientRectangle, Theme.BlueDark, Theme.Blue, 0f)) g.FillRectangle(br, ClientRectangle);
            float x = Theme.Spf(22);
            if (Logo != null)
            {
                int h = Theme.Sp(44), w = (int)(Logo.Width * ((double)h / Logo.Height));
                g.DrawImage(Logo, new Rectangle((int)x, (Height - h) / 2, w, h));
                x += w + Theme.Spf(14);
            }
            using (Font f = Theme.FB(17f)) using (Font fs = Theme.F(10.5f))
            {
                float th = f.GetHeight(g), sh = fs.GetHeight(g);
                float ty = (Height - th - sh - Theme.Spf(2)) / 2f;
                Theme.DrawText(g, _title, f, Color.White, x, ty);
                Theme.DrawText(g, _sub, fs, Color.FromArgb(220, 255, 255, 255), x + 1, ty + th + Theme.Spf(2));
            }
        }
    }

    /// <summary>The licence page's gradient hero: logo, title, a badge pill and two lines of text.</summary>
    public class LicenseHero : Control
    {
        public string Title = "", Badge = "", Line1 = "", Line2 = "";
        public Image Logo;

        public LicenseHero()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        /// <summary>The height the hero needs at width w (the logo row, the texts and padding).</summary>
        public int ContentHeight(int w)
        {
            int h = Theme.Sp(28) + (Logo != null ? Theme.Sp(56) + Theme.Sp(12) : 0);
            h += Theme.Sp(34) + Theme.Sp(36) + Theme.Sp(30);
            using (Font f = Theme.F(10.5f))
                h += TextRenderer.MeasureText(Line2 ?? "", f, new Size(Math.Max(1, w - Theme.Sp(48)), 0), TextFormatFlags.WordBreak).Height;
            return h + Theme.Sp(30);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.SetAA(g);
            if (Width <= 0 || Height <= 0) return;
            using (SolidBrush bg = new SolidBrush(Parent != null ? Parent.BackColor : Theme.Bg)) g.FillRectangle(bg, ClientRectangle);
            float r = Theme.Spf(24);
            using (GraphicsPath p = Theme.BottomRounded(new RectangleF(0, 0, Width, Height), r))
            using (LinearGradientBrush br = new LinearGradientBrush(ClientRectangle, Theme.BlueDark, Theme.Blue, LinearGradientMode.Vertical)) g.FillPath(br, p);
            float y = Theme.Spf(28);
            if (Logo != null)
            {
                int h = Theme.Sp(56), w = (int)(Logo.Width * ((double)h / Logo.Height));
                g.DrawImage(Logo, new Rectangle((Width - w) / 2, (int)y, w, h));
                y += h + Theme.Spf(12);
            }
            using (StringFormat c = Theme.SF(StringAlignment.Center, StringAlignment.Near))
            using (SolidBrush wb = new SolidBrush(Color.White))
            using (SolidBrush sb = new SolidBrush(Color.FromArgb(225, 255, 255, 255)))
            {
                using (Font f = Theme.FB(18f)) g.DrawString(Title, f, wb, new RectangleF(0, y, Width, Theme.Spf(34)), c);
                y += Theme.Spf(34);
                using (Font fb = Theme.FB(9.5f))
                {
                    float bw = g.MeasureString(Badge, fb).Width + Theme.Spf(24);
                    RectangleF pill = new RectangleF((Width - bw) / 2f, y + Theme.Spf(4), bw, Theme.Spf(24));
                    using (SolidBrush pb = new SolidBrush(Color.FromArgb(46, 255, 255, 255))) Theme.FillRounded(g, pill, pill.Height / 2f, pb);
                    using (StringFormat cc = Theme.SF(StringAlignment.Center, StringAlignment.Center)) g.DrawString(Badge, fb, wb, pill, cc);
                }
                y += Theme.Spf(36);
                using (Font f = Theme.FB(13f)) g.DrawString(Line1, f, wb, new RectangleF(Theme.Spf(24), y, Width - Theme.Spf(48), Theme.Spf(30)), c);
                y += Theme.Spf(30);
                using (Font f = Theme.F(10.5f)) g.DrawString(Line2, f, sb, new RectangleF(Theme.Spf(24), y, Width - Theme.Spf(48), Height - y), c);
            }
        }
    }

    /// <summary>
    /// Circular percentage ring with the number in the middle (provisioning, scans, long
    /// voucher loads). The drawing follows Dialogs' power-cycle ring.
    /// </summary>
    public class ProgressRing : Control
    {
        int _pct;
        Color _tone = Theme.Blue;

        public ProgressRing()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
        }

        /// <summary>0-100; values outside are clamped.</summary>
        public int Percent { get { return _pct; } set { _pct = Math.Max(0, Math.Min(100, value)); Invalidate(); } }

        public void SetTone(Color c) { _tone = c; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.SetAA(g);
            float d = Math.Min(Width, Height), stroke = Math.Max(Theme.Spf(4), d / 14f);
            float r = d / 2f - stroke;
            if (r <= 0) return;
            RectangleF rect = new RectangleF(Width / 2f - r, Height / 2f - r, r * 2, r * 2);
            using (Pen track = new Pen(Theme.BlueLight, stroke)) g.DrawEllipse(track, rect);
            if (_pct > 0)
            {
                using (Pen arc = new Pen(_tone, stroke))
                {
                    arc.StartCap = arc.EndCap = LineCap.Round;
                    g.DrawArc(arc, rect, -90, 360f * _pct / 100f);
                }
            }
            using (Font f = Theme.FB(Math.Max(8f, d / Theme.Spf(5.2f))))
            using (SolidBrush b = new SolidBrush(Theme.Text))
            using (StringFormat sf = Theme.SF(StringAlignment.Center, StringAlignment.Center))
                g.DrawString(_pct + "%", f, b, new RectangleF(0, 0, Width, Height), sf);
        }
    }

    /// <summary>
    /// Outlined text field: a white rounded box with its small label inside at the top and the
    /// text below it, an optional unit suffix on the right and password masking.
    /// </summary>
    public class OutlinedField : Control
    {
        public readonly TextBox Box;
        public event EventHandler ValueChanged;
        readonly string _label;
        string _suffix = "";
        bool _focus;

        /// <summary>Every caller asks for a single line (true), which is all the field offers.</summary>
        public OutlinedField(string label, bool singleLine)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            _label = label ?? "";
            Height = Theme.Sp(56);
            Box = new TextBox();
            Box.BorderStyle = BorderStyle.None;
            Box.Font = Theme.F(11f);
            Box.ForeColor = Theme.Text;
            Box.BackColor = Theme.White;
            Box.GotFocus += delegate { _focus = true; Invalidate(); };
            Box.LostFocus += delegate { _focus = false; Invalidate(); };
            Box.TextChanged += delegate { if (ValueChanged != null) ValueChanged(this, EventArgs.Empty); };
            Controls.Add(Box);
            Click += delegate { Box.Focus(); };
        }

        public override string Text { get { return Box.Text; } set { Box.Text = value ?? ""; } }

        public void SetPassword(bool on) { Box.UseSystemPasswordChar = on; }

        public void SetSuffix(string s) { _suffix = s ?? ""; LayoutBox(); Invalidate(); }

        protected override void OnResize(EventArgs e) { base.OnResize(e); LayoutBox(); }

        void LayoutBox()
        {
            if (Box == null) return;
            int sfx = 0;
            if (_suffix.Length > 0) using (Font f = Theme.F(10f)) sfx = TextRenderer.MeasureText(_suffix, f).Width + Theme.Sp(8);
            Box.Left = Theme.Sp(14);
            Box.Width = Math.Max(20, Width - Theme.Sp(28) - sfx);
            // Below the label line, centred in what is left of the box.
            Box.Top = Theme.Sp(22) + (Height - Theme.Sp(22) - Box.Height) / 2;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            FieldBox.Paint(g, this, _label, _focus);
            if (_suffix.Length > 0)
                using (Font f = Theme.F(10f))
                using (SolidBrush b = new SolidBrush(Theme.Text3))
                using (StringFormat sf = Theme.SF(StringAlignment.Far, StringAlignment.Center))
                    g.DrawString(_suffix, f, b, new RectangleF(0, Theme.Spf(22), Width - Theme.Spf(14), Height - Theme.Spf(22)), sf);
        }
    }

    /// <summary>The box and inner label OutlinedField and DropdownField share.</summary>
    static class FieldBox
    {
        public static RectangleF Paint(Graphics g, Control c, string label, bool hot)
        {
            Theme.SetAA(g);
            RectangleF box = new RectangleF(0.5f, 0.5f, c.Width - 1, c.Height - 1);
            using (SolidBrush b = new SolidBrush(c.Enabled ? Theme.White : Theme.SlateSoft)) Theme.FillRounded(g, box, Theme.Spf(10), b);
            using (Pen p = new Pen(hot ? Theme.Blue : Theme.Line, hot ? 2f : 1f)) Theme.DrawRounded(g, box, Theme.Spf(10), p);
            using (Font f = Theme.FB(8.5f)) Theme.DrawText(g, label, f, hot ? Theme.Blue : Theme.Text2, Theme.Spf(12), Theme.Spf(6));
            return box;
        }
    }

    /// <summary>
    /// A labelled select box in OutlinedField's look; a click opens the themed DropdownPopup
    /// under it. Text is the selected item ("" when nothing is selected).
    /// </summary>
    public class DropdownField : Control
    {
        readonly string _label;
        string[] _items = new string[0];
        int _sel = -1;
        string _ph = "";
        bool _hover;
        public event EventHandler SelectionChanged;

        public DropdownField(string label)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            _label = label ?? "";
            Height = Theme.Sp(56);
            Cursor = Cursors.Hand;
            MouseEnter += delegate { _hover = true; Invalidate(); };
            MouseLeave += delegate { _hover = false; Invalidate(); };
            Click += delegate { Open(); };
        }

        public int SelectedIndex { get { return _sel; } }
        public override string Text { get { return _sel >= 0 && _sel < _items.Length ? _items[_sel] : ""; } }

        /// <summary>Replaces the items; the selection is cleared.</summary>
        public void SetItems(string[] items) { _items = items ?? new string[0]; _sel = -1; Invalidate(); }

        /// <summary>Selects index i (-1 or out of range clears) and raises SelectionChanged when it changes.</summary>
        public void Select(int i)
        {
            if (i < -1 || i >= _items.Length) i = -1;
            if (i == _sel) return;
            _sel = i;
            Invalidate();
            if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty);
        }

        public void SetPlaceholderText(string s) { _ph = s ?? ""; Invalidate(); }

        void Open()
        {
            if (!Enabled || _items.Length == 0) return;
            DropdownPopup p = new DropdownPopup(_items, _sel);
            Point at = PointToScreen(new Point(0, Height + Theme.Sp(2)));
            p.Width = Width;
            p.Location = at;
            p.FormClosed += delegate { if (p.Chosen >= 0) Select(p.Chosen); };
            p.Show(FindForm());
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            RectangleF box = FieldBox.Paint(g, this, _label, _hover);
            string t = Text.Length > 0 ? Text : _ph;
            using (Font f = Theme.F(11f))
            using (SolidBrush b = new SolidBrush(Text.Length > 0 ? Theme.Text : Theme.Text3))
            using (StringFormat sf = Theme.SF(StringAlignment.Near, StringAlignment.Center))
            {
                sf.Trimming = StringTrimming.EllipsisCharacter;
                sf.FormatFlags = StringFormatFlags.NoWrap;
                g.DrawString(t, f, b, new RectangleF(Theme.Spf(12), Theme.Spf(22), Width - Theme.Spf(44), Height - Theme.Spf(24)), sf);
            }
            float cx = Width - Theme.Spf(22), cy = box.Y + box.Height / 2f;
            using (Pen p = new Pen(Theme.Text2, Theme.Spf(1.8f)))
            {
                p.StartCap = p.EndCap = LineCap.Round;
                g.DrawLines(p, new PointF[] { new PointF(cx - Theme.Spf(5), cy - Theme.Spf(2.5f)), new PointF(cx, cy + Theme.Spf(2.5f)), new PointF(cx + Theme.Spf(5), cy - Theme.Spf(2.5f)) });
            }
        }
    }
}
