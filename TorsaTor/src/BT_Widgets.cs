/*
 * Two owner-drawn setting controls with transparent backgrounds. VToggle is a caption with an
 * on/off switch, and VSlider is an integer picker with a track, a thumb and − and + buttons. Both
 * repaint and raise their change event in response to mouse input. All sizes come from Theme.Sp
 * and Theme.Spf.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorsaTor
{
    /// <summary>Toggle row with a caption and a switch.</summary>
    public class VToggle : Control
    {
        /// <summary>
        /// Assigning Checked directly neither repaints nor raises CheckedChanged; only a mouse
        /// press does both.
        /// </summary>
        public bool Checked;
        public string Caption = "";
        public event EventHandler CheckedChanged;

        public VToggle(string caption, bool on)
        {
            Caption = caption;
            Checked = on;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Height = Theme.Sp(36);
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Any mouse button pressed anywhere on the row flips the state. The control invalidates
        /// before notifying listeners, and they already see the new Checked.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            Checked = !Checked;
            Invalidate();
            if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty);
            base.OnMouseDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme.SetAA(e.Graphics);
            Graphics g = e.Graphics;
            using (Font f = Theme.F(10))
            using (SolidBrush tb = new SolidBrush(Theme.Text))
                g.DrawString(Caption, f, tb, 0, (Height - Theme.Sp(18)) / 2f);

            // The switch is a pill-shaped track at the right edge, with a corner radius of half
            // its height. The white knob sits 3 units inside the track, at the right end when on
            // and at the left end when off.
            float sw = Theme.Sp(46), sh = Theme.Sp(26);
            float x = Width - sw;
            float trackTop = (Height - sh) / 2f;
            RectangleF track = new RectangleF(x, trackTop, sw, sh);
            using (SolidBrush tb = new SolidBrush(Checked ? Theme.Blue : Theme.Line))
                Theme.FillRounded(g, track, sh / 2f, tb);

            float r = sh / 2f - Theme.Spf(3);
            float cx = Checked ? x + sw - sh / 2f : x + sh / 2f;
            using (SolidBrush w = new SolidBrush(Color.White))
                g.FillEllipse(w, cx - r, trackTop + sh / 2f - r, r * 2, r * 2);
        }
    }

    /// <summary>Integer slider with − and + buttons.</summary>
    public class VSlider : Control
    {
        /// <summary>
        /// Min and Max are public fields, and changing them later does not reclamp the current
        /// value.
        /// </summary>
        public int Min;
        public int Max = 10;
        public string Caption = "";
        private int _value;
        public event EventHandler ValueChanged;

        public VSlider(string caption, int min, int max, int value)
        {
            Caption = caption;
            Min = min;
            Max = max;
            _value = Clamp(value);
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Height = Theme.Sp(54);
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// The setter clamps into Min..Max and returns early when the clamped value equals the
        /// current one, so dragging over the same position raises no ValueChanged.
        /// </summary>
        public int Value
        {
            get { return _value; }
            set
            {
                int v = Clamp(value);
                if (v == _value) return;
                _value = v;
                Invalidate();
                if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
            }
        }

        int Clamp(int v) { return v < Min ? Min : (v > Max ? Max : v); }

        float TrackL() { return Theme.Spf(40); }
        float TrackR() { return Width - Theme.Spf(40); }

        /// <summary>
        /// Maps a mouse x linearly onto the track between TrackL and TrackR, held to its ends. With
        /// Min 0 and Max 10, a point 30% along gives 0 + round(3.0) = 3. Math.Round rounds an exact
        /// .5 to the even neighbour, so 2.5 becomes 2. When the control is too narrow for a track,
        /// Min is returned.
        /// </summary>
        int ValueAtX(int x)
        {
            float a = TrackL(), b = TrackR();
            if (b <= a) return Min;
            float t = (x - a) / (b - a);
            if (t < 0) t = 0;
            if (t > 1) t = 1;
            return Min + (int)Math.Round(t * (Max - Min));
        }

        /// <summary>
        /// Presses in the outer 36-unit zones step by one, down on the left and up on the right,
        /// matching the − and + glyphs. Anywhere else jumps straight to the value under the
        /// pointer.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.X < Theme.Sp(36)) { Value = _value - 1; return; }
            if (e.X > Width - Theme.Sp(36)) { Value = _value + 1; return; }
            Value = ValueAtX(e.X);
        }

        /// <summary>
        /// Dragging with the left button keeps following the pointer; moves without that button are
        /// ignored.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
                Value = ValueAtX(e.X);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme.SetAA(e.Graphics);
            Graphics g = e.Graphics;
            using (Font f = Theme.F(9.5f))
            using (SolidBrush tb = new SolidBrush(Theme.Text2))
                g.DrawString(Caption, f, tb, 0, 0);

            string num = _value.ToString();
            using (Font f = Theme.FB(11))
            using (SolidBrush bb = new SolidBrush(Theme.Blue))
            using (StringFormat sf = Theme.SF(StringAlignment.Far, StringAlignment.Near))
                g.DrawString(num, f, bb, new RectangleF(0, 0, Width, Theme.Sp(18)), sf);

            float yMid = Theme.Spf(34);
            using (Font f = Theme.FB(13))
            using (SolidBrush bb = new SolidBrush(Theme.Blue))
            using (StringFormat sf = Theme.SF(StringAlignment.Center, StringAlignment.Center))
            {
                g.DrawString("−", f, bb, new RectangleF(Theme.Spf(8), yMid - Theme.Spf(13), Theme.Spf(26), Theme.Spf(26)), sf);
                g.DrawString("+", f, bb, new RectangleF(Width - Theme.Spf(34), yMid - Theme.Spf(13), Theme.Spf(26), Theme.Spf(26)), sf);
            }

            float l = TrackL(), r = TrackR();
            RectangleF track = new RectangleF(l, yMid - Theme.Spf(3), r - l, Theme.Spf(6));
            using (SolidBrush tb = new SolidBrush(Theme.Line))
                Theme.FillRounded(g, track, Theme.Spf(3), tb);
            // Fill fraction of the track. When Max is not above Min it is 0, so the division never
            // divides by zero.
            float t = Max > Min ? (float)(_value - Min) / (Max - Min) : 0;
            float fx = l + t * (r - l);
            RectangleF fill = new RectangleF(l, yMid - Theme.Spf(3), fx - l, Theme.Spf(6));
            using (SolidBrush bb = new SolidBrush(Theme.Blue))
                Theme.FillRounded(g, fill, Theme.Spf(3), bb);
            using (SolidBrush w = new SolidBrush(Color.White))
            using (Pen p = new Pen(Theme.Blue, Theme.Spf(2)))
            {
                // The thumb is a white circle of radius 9 with a 2-unit blue outline, centered on
                // the end of the fill.
                float rr = Theme.Spf(9);
                g.FillEllipse(w, fx - rr, yMid - rr, rr * 2, rr * 2);
                g.DrawEllipse(p, fx - rr, yMid - rr, rr * 2, rr * 2);
            }
        }
    }
}
