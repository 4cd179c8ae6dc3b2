using System;
using System.Runtime.CompilerServices;
using System.Drawing;
using System.Windows.Forms;

namespace TorsaTor
{
    /// <summary>
    /// Small factory for the standard controls of the secondary windows, so every page gets the
    /// same fonts, colours and flat buttons. Sizes arrive already scaled.
    /// </summary>
    public static class SUi
    {
        /// <summary>Flat button: filled blue when primary, white with a grey rim otherwise.</summary>
        public static Button Btn(string text, bool primary, int x, int y, int w, int h)
        {
            Button b = new Button();
            b.Text = text;
            b.FlatStyle = FlatStyle.Flat;
            b.Font = Theme.FB(10.5f);
            b.Cursor = Cursors.Hand;
            b.SetBounds(x, y, w, h);
            if (primary)
            {
                b.BackColor = Theme.Blue; b.ForeColor = Color.White;
                b.FlatAppearance.BorderSize = 0;
                b.FlatAppearance.MouseOverBackColor = Theme.BlueDark;
            }
            else
            {
                b.BackColor = Theme.White; b.ForeColor = Theme.Text;
                b.FlatAppearance.BorderColor = Theme.Line;
                b.FlatAppearance.MouseOverBackColor = Theme.BlueSoft;
            }
            return b;
        }

        /// <summary>Soft-blue secondary action (Scan, Delete, Manual IP).</summary>
        public static Button SoftBtn(string text, int x, int y, int w, int h)
        {
            Button b = Btn(text, false, x, y, w, h);
            b.BackColor = Theme.BlueLight; b.ForeColor = Theme.Blue;
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = Theme.BlueSoft;
            return b;
        }

        /// <summary>A fixed-size label on a transparent back, so a card painted by Card shows through.</summary>
        public static Label Label(string text, Font f, Color c, int x, int y, int w, int h)
        {
            Label l = new Label();
            l.Text = text;
            l.Font = f;
            l.ForeColor = c;
            l.BackColor = Color.Transparent;
            l.AutoSize = false;
            l.SetBounds(x, y, w, h);
            return l;
        }

        public static TextBox Field(string text, int x, int y, int w)
        {
            TextBox t = new TextBox();
            t.Text = text ?? "";
            t.Font = Theme.F(11f);
            t.ForeColor = Theme.Text;
            t.BorderStyle = BorderStyle.FixedSingle;
            t.SetBounds(x, y, w, Theme.Sp(30));
            return t;
        }

        /// <summary>Drop-down list; a selected index outside the items leaves nothing selected.</summary>
        public static ComboBox Combo(string[] items, int selected, int x, int y, int w)
        {
            ComboBox c = new ComboBox();
            c.DropDownStyle = ComboBoxStyle.DropDownList;
            c.FlatStyle = FlatStyle.Flat;
            c.Font = Theme.F(10.5f);
            c.Items.AddRange(items);
            if (selected >= 0 && selected < items.Length) c.SelectedIndex = selected;
            c.SetBounds(x, y, w, Theme.Sp(30));
            return c;
        }

        public static CheckBox Check(string text, bool on, int x, int y, int w)
        {
            CheckBox c = new CheckBox();
            c.Text = text;
            c.Checked = on;
            c.Font = Theme.F(10.5f);
            c.ForeColor = Theme.Text;
            c.BackColor = Color.Transparent;
            c.SetBounds(x, y, w, Theme.Sp(26));
            return c;
        }

        /// <summary>
        /// A white rounded card painted on the parent behind its labels. Each card is kept as a
        /// hidden child of the parent, so a Render that clears the parent's controls also clears
        /// its cards and draws new ones.
        /// </summary>
        public static void Card(Control parent, Rectangle r)
        {
            // Kept in scrolled coordinates, so the card moves with its rows when the parent scrolls.
            Point scroll = Scroll(parent);
            r.Offset(-scroll.X, -scroll.Y);
            parent.Controls.Add(new CardMark(r));
            object seen;
            if (Hooked.TryGetValue(parent, out seen)) { parent.Invalidate(); return; }
            Hooked.Add(parent, null);
            parent.Paint += delegate(object s, PaintEventArgs e)
            {
                Theme.SetAA(e.Graphics);
                Point at = Scroll((Control)s);
                foreach (Control c in ((Control)s).Controls)
                {
                    CardMark m = c as CardMark;
                    if (m == null) continue;
                    RectangleF rf = m.R;
                    rf.Offset(at);
                    Theme.Shadow(e.Graphics, rf, Theme.Spf(14), 1);
                    using (SolidBrush b = new SolidBrush(Theme.White)) Theme.FillRounded(e.Graphics, rf, Theme.Spf(14), b);
                    using (Pen p = new Pen(Theme.Line)) Theme.DrawRounded(e.Graphics, rf, Theme.Spf(14), p);
                }
            };
            parent.Invalidate();
        }

        static Point Scroll(Control c)
        {
            ScrollableControl sc = c as ScrollableControl;
            return sc == null ? Point.Empty : sc.AutoScrollPosition;
        }

        // Parents whose Paint already draws cards; weak, so closed windows are not kept alive.
        static readonly ConditionalWeakTable<Control, object> Hooked = new ConditionalWeakTable<Control, object>();

        sealed class CardMark : Control
        {
            public readonly Rectangle R;
            public CardMark(Rectangle r) { R = r; Visible = false; }
        }
    }
}
