/*
 * Draws a navigation rail and a router dashboard as owner-painted WinForms controls, and defines
 * an item record for a settings list. NavRail paints four fixed rows and reports clicks through
 * NavSelected. It changes its highlight only when Select is called, so the host has to call Select
 * after handling the event. HomeView stores whatever values the host pushes in through SetStatus,
 * SetSystem and SetOverview, and each call triggers a repaint. OnPaint lays out the router card,
 * three stat cards and the system card from top to bottom, and records the Active card's bounds so
 * that hit testing and ActiveCardCenter can use them later.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace TorsaTor
{
    // Event-args of NavRail.NavSelected carrying the chosen row index.
    public class NavEventArgs : EventArgs { public int Index; }

    // ------------------------------------------------------------------
    public class NavRail : Control
    {
        /// <summary>
        /// The row order is fixed and matches the glyph index in DrawNavGlyph, and NavSelected
        /// reports rows by position in this array.
        /// </summary>
        private static readonly string[] Items = { "Home", "Plan", "Ticket", "Setting" };

        /// <summary>
        /// hover is -1 when the pointer is over no row, so the loop in OnPaint never matches it.
        /// active is only changed by Select.
        /// </summary>
        private int active = 0, hover = -1;
        /// <summary>
        /// Shown in the bottom indicator. An empty string is drawn as a dash.
        /// </summary>
        public string ActiveName = "";
        public event NavSelectedHandler NavSelected;

        public NavRail()
        {
            // UserPaint with AllPaintingInWmPaint and double buffering lets OnPaint draw every
            // pixel without flicker, and ResizeRedraw repaints whenever the width changes, because
            // every row rectangle depends on Width.
            SetStyle(
                ControlStyles.UserPaint
                | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.White;
            Font = Theme.FB(13);
            // The control repaints only when the hovered row actually changes, so moving the
            // pointer within one row does not trigger a redraw for every mouse event.
            MouseMove += delegate(Object s, MouseEventArgs e) { int h = IndexAt(e.Location); if (h != hover) { hover = h; Cursor = h >= 0 ? Cursors.Hand : Cursors.Default; Invalidate(); } };
            MouseLeave += delegate(Object s, EventArgs e) { hover = -1; Cursor = Cursors.Default; Invalidate(); };
            MouseDown += delegate(Object s, MouseEventArgs e)
            {
                // Clicking only raises the event with the row index. The highlight stays on the
                // old row until the handler calls Select.
                int h = IndexAt(e.Location);
                if (h >= 0 && NavSelected != null) { NavEventArgs ev = new NavEventArgs(); ev.Index = h; NavSelected(this, ev); }
            };
        }

        /// <summary>
        /// The index is not checked. A value outside 0 to 3 simply leaves every row unhighlighted,
        /// because no loop index equals it.
        /// </summary>
        public void Select(int i) { active = i; Invalidate(); }

        private int RowH() { return Theme.Sp(44); }
        private int RowTop() { return Theme.Sp(18); }

        private Rectangle RowRect(int i)
        {
            // Rows are stacked with a pitch of RowH plus Sp(6) below a RowTop offset, and are
            // inset by Sp(12) on each side. In Sp units, row 2 starts at 18 + 2 × (44 + 6) = 118.
            return new Rectangle(Theme.Sp(12), RowTop() + i * (RowH() + Theme.Sp(6)), Width - Theme.Sp(24), RowH());
        }

        /// <summary>
        /// Linear hit test over the same rectangles that OnPaint draws, so the clickable area
        /// always matches what is painted. It returns -1 for the gaps between rows and for the
        /// indicator area at the bottom.
        /// </summary>
        private int IndexAt(Point p)
        {
            for (int i = 0; i < Items.Length; i++) if (RowRect(i).Contains(p)) return i;
            return -1;
        }

        /// <summary>
        /// Everything is repainted on each call. This includes the background and the 1-pixel
        /// divider on the right edge, drawn at Width - 1 so it stays inside the client area.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Theme.SetAA(e.Graphics);
            Graphics g = e.Graphics;

            using (SolidBrush bg = new SolidBrush(Theme.White)) g.FillRectangle(bg, ClientRectangle);
            using (Pen line = new Pen(Theme.Line)) g.DrawLine(line, Width - 1, 0, Width - 1, Height);

            for (int i = 0; i < Items.Length; i++)
            {
                Rectangle r = RowRect(i);
                bool sel = (i == active);
                // Selected and hovered rows share the same soft fill. Only the selected row also
                // gets the accent bar and the blue glyph and text.
                if (sel || i == hover)
                {
                    using (SolidBrush b = new SolidBrush(Theme.BlueSoft))
                        Theme.FillRounded(g, new RectangleF(r.X, r.Y, r.Width, r.Height), Theme.Spf(11), b);
                }
                // The accent bar sits at x = 0, outside the row's inset, is Sp(4) wide and is
                // shortened by Sp(8) at the top and bottom.
                if (sel)
                {
                    using (SolidBrush ind = new SolidBrush(Theme.Blue))
                        Theme.FillRounded(g, new RectangleF(0f, r.Y + Theme.Sp(8), Theme.Sp(4), r.Height - Theme.Sp(16)), Theme.Spf(2), ind);
                }

                Color c = sel ? Theme.Blue : Theme.Slate;
                // The square glyph box is Sp(18) on a side, sits Sp(13) in from the row's left
                // edge and is centred vertically in the row.
                RectangleF icr = new RectangleF(r.X + Theme.Sp(13), r.Y + (r.Height - Theme.Sp(18)) / 2f, Theme.Sp(18), Theme.Sp(18));
                DrawNavGlyph(g, i, icr, c);
                // The label's x position is the icon inset (13) plus the icon width (18) plus a
                // gap (11), so the text begins just after the glyph.
                using (Font f = Theme.FB(13))
                    Theme.DrawText(g, Items[i], f, sel ? Theme.Blue : Theme.Slate, r.X + Theme.Sp(13) + Theme.Sp(18) + Theme.Sp(11), r.Y + Theme.Sp(13));
            }

            // "Active router" indicator near the bottom
            Rectangle sr = new Rectangle(Theme.Sp(12), Height - Theme.Sp(66), Width - Theme.Sp(24), Theme.Sp(54));
            using (SolidBrush b = new SolidBrush(Theme.BlueSoft))
                Theme.FillRounded(g, sr, Theme.Spf(12), b);
            using (Font f1 = Theme.F(8.5f))
                Theme.DrawText(g, "ACTIVE ROUTER", f1, Theme.Text3, sr.X + Theme.Sp(12), sr.Y + Theme.Sp(10));
            using (SolidBrush dot = new SolidBrush(Theme.Green))
                g.FillEllipse(dot, sr.X + Theme.Sp(12), sr.Y + Theme.Sp(34), Theme.Sp(8), Theme.Sp(8));
            using (Font f2 = Theme.FB(11))
            {
                // A dash stands in when no router name has been set.
                string nm = ActiveName.Length > 0 ? ActiveName : "—";
                Theme.DrawText(g, nm, f2, Theme.Text, sr.X + Theme.Sp(26), sr.Y + Theme.Sp(29));
            }
        }

        // ---------------- pixel-perfect nav icons (vector, anti-aliased) ----------------
        // i: 0 Home, 1 Plan (packages), 2 Ticket, 3 Setting. Drawn into r, centred.
        private static void DrawNavGlyph(Graphics g, int i, RectangleF r, Color c)
        {
            // Every coordinate below is a fraction of r, so the glyphs scale with the box they are
            // given.
            Theme.SetAA(g);
            // The stroke is 10% of the box width but never thinner than 1.4. For an 18-wide box
            // that gives max(1.4, 1.8) = 1.8.
            float w = Math.Max(1.4f, r.Width * 0.10f);
            using (Pen p = new Pen(c, w))
            {
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round; p.LineJoin = LineJoin.Round;
                if (i == 0)
                {
                    // Home — roof + body
                    g.DrawLines(p, new PointF[] { new PointF(r.X + r.Width * 0.10f, r.Y + r.Height * 0.48f),
                                                  new PointF(r.X + r.Width * 0.50f, r.Y + r.Height * 0.14f),
                                                  new PointF(r.X + r.Width * 0.90f, r.Y + r.Height * 0.48f) });
                    // The walls begin at 0.44 of the height, a little below where the roof line
                    // crosses x = 0.22, so the roof and body read as two separate strokes.
                    g.DrawLines(p, new PointF[] { new PointF(r.X + r.Width * 0.22f, r.Y + r.Height * 0.44f),
                                                  new PointF(r.X + r.Width * 0.22f, r.Y + r.Height * 0.88f),
                                                  new PointF(r.X + r.Width * 0.78f, r.Y + r.Height * 0.88f),
                                                  new PointF(r.X + r.Width * 0.78f, r.Y + r.Height * 0.44f) });
                }
                else if (i == 1)
                {
                    // Plan — three stacked rows (distinct from Ticket's card).
                    // Top row
                    g.DrawLine(p, r.X + r.Width * 0.18f, r.Y + r.Height * 0.26f, r.X + r.Width * 0.86f, r.Y + r.Height * 0.26f);
                    // Middle row
                    g.DrawLine(p, r.X + r.Width * 0.18f, r.Y + r.Height * 0.50f, r.X + r.Width * 0.86f, r.Y + r.Height * 0.50f);
                    // Bottom row, shortest
                    g.DrawLine(p, r.X + r.Width * 0.18f, r.Y + r.Height * 0.74f, r.X + r.Width * 0.62f, r.Y + r.Height * 0.74f);
                }
                else if (i == 2)
                {
                    // Ticket — card
                    RectangleF tr = new RectangleF(r.X + r.Width * 0.10f, r.Y + r.Height * 0.26f, r.Width * 0.80f, r.Height * 0.48f);
                    // Theme.Rounded returns a GraphicsPath that is disposed here once it has been
                    // stroked.
                    using (GraphicsPath gp = Theme.Rounded(tr, r.Height * 0.14f))
                        g.DrawPath(p, gp);
                    // The vertical divider stops at 0.30 and 0.70, just inside the card's top
                    // (0.26) and bottom (0.74) edges.
                    g.DrawLine(p, r.X + r.Width * 0.5f, r.Y + r.Height * 0.30f, r.X + r.Width * 0.5f, r.Y + r.Height * 0.70f);
                }
                else
                {
                    // Settings — cog (ring + radial ticks)
                    float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f;
                    // The ring has a radius of 0.20 of the box around its centre, so its top edge
                    // is at 0.30.
                    g.DrawEllipse(p, cx - r.Width * 0.20f, cy - r.Height * 0.20f, r.Width * 0.40f, r.Height * 0.40f);
                    // Each tick runs from 0.12 to 0.26, which leaves a 0.04 gap before the ring at
                    // 0.30. The other three ticks mirror this on the remaining sides.
                    g.DrawLine(p, cx, r.Y + r.Height * 0.12f, cx, r.Y + r.Height * 0.26f);
                    g.DrawLine(p, cx, r.Y + r.Height * 0.74f, cx, r.Y + r.Height * 0.88f);
                    g.DrawLine(p, r.X + r.Width * 0.12f, cy, r.X + r.Width * 0.26f, cy);
                    g.DrawLine(p, r.X + r.Width * 0.74f, cy, r.X + r.Width * 0.88f, cy);
                }
            }
        }
    }

    // ------------------------------------------------------------------
    public class HomeView : Panel
    {
        public string RouterName = "";
        public string Endpoint = "";
        public event EventHandler ActiveRequested;   // fires when Active card is clicked
        /// <summary>
        /// Returns Point.Empty until the first paint has set activeCardRect. After that it converts
        /// the card's centre from client to screen coordinates.
        /// </summary>
        public Point ActiveCardCenter                // screen coords of the Active card
        {
            get
            {
                if (activeCardRect.IsEmpty) return Point.Empty;
                return PointToScreen(new Point(activeCardRect.Left + activeCardRect.Width / 2,
                                              activeCardRect.Top + activeCardRect.Height / 2));
            }
        }

        private int status = 0;          // 1 connecting, 2 online, 3 offline, otherwise unknown
        private string boardLine = "";
        /// <summary>
        /// These strings are drawn as they are. A dash is the placeholder before any data arrives.
        /// </summary>
        private string cpuText = "—", ramText = "—", uptime = "—", updated = "—";
        /// <summary>
        /// -1 means no reading yet. It shows as a dash and leaves the bar unfilled.
        /// </summary>
        private int cpu = -1, ram = -1;
        /// <summary>
        /// -1 means unknown, and DrawStat draws a dash for any negative count.
        /// </summary>
        private int allCount = -1, activeCount = -1, planCount = -1;
        /// <summary>
        /// Empty until OnPaint runs. It is recomputed on every paint, so it follows the layout
        /// after a resize.
        /// </summary>
        private Rectangle activeCardRect = Rectangle.Empty;
        private bool hoverActive = false;

        public HomeView()
        {
            SetStyle(
                ControlStyles.UserPaint
                | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Bg;
        }

        /// <summary>
        /// Any value other than 1, 2 or 3 falls through to the neutral grey chip with a dash.
        /// </summary>
        public void SetStatus(int s) { status = s; Invalidate(); }

        /// <summary>
        /// Stores the values for the next paint. CPU text is derived from the percentage, while the
        /// RAM text is shown exactly as passed.
        /// </summary>
        public void SetSystem(string board, string uptimeText, int cpuPct, string ramText2, int ramPct, string upt, string upd)
        {
            boardLine = board;
            // A negative CPU reading becomes a dash, otherwise the number followed by a percent
            // sign, for example 42 gives "42%".
            cpu = cpuPct; cpuText = cpuPct < 0 ? "—" : cpuPct + "%";
            ramText = ramText2; ram = ramPct;
            // Both null and empty uptime text show as a dash.
            uptime = uptimeText != null && uptimeText.Length > 0 ? uptimeText : "—";
            updated = upd;
            Invalidate();
        }
        /// <summary>
        /// Negative counts are allowed and show as a dash on their card.
        /// </summary>
        public void SetOverview(int all, int active, int plan) { allCount = all; activeCount = active; planCount = plan; Invalidate(); }

        /// <summary>
        /// The layout runs top to bottom with a running y: date, router card, stat row, then the
        /// system card, which takes whatever height is left.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Theme.SetAA(e.Graphics);
            Graphics g = e.Graphics;
            using (SolidBrush bg = new SolidBrush(Theme.Bg)) g.FillRectangle(bg, ClientRectangle);

            int pad = Theme.Sp(24);
            Size cs = ClientSize;
            int cw = cs.Width - pad * 2;
            // Content width never drops below Sp(320). In a narrower window the cards run past the
            // right edge instead of collapsing.
            if (cw < Theme.Sp(320)) cw = Theme.Sp(320);

            // ---- top bar: date ----
            using (Font f = Theme.F(11.5f))
                Theme.DrawText(g, DateTime.Now.ToString("dddd, dd MMMM yyyy"), f, Theme.Text2, pad + 1, Theme.Sp(16));

            // The date line is drawn with the current culture's day and month names on every
            // paint, so it is only as fresh as the last repaint.
            int y = Theme.Sp(56);

            // ---- router card: name + endpoint + status chip ----
            Rectangle card = new Rectangle(pad, y, cw, Theme.Sp(78));
            // The status chip is right-aligned, Sp(16) in from the card's edge, and centred
            // vertically.
            DrawCard(g, card);
            int iconSize = Theme.Sp(46);
            Rectangle icon = new Rectangle(card.X + Theme.Sp(16), card.Y + (card.Height - iconSize) / 2, iconSize, iconSize);
            using (SolidBrush b = new SolidBrush(Theme.BlueLight))
                Theme.FillRounded(g, new RectangleF(icon.X, icon.Y, icon.Width, icon.Height), Theme.Spf(12), b);
            Icons.Draw(g, Icons.Glyph.Router, new RectangleF(icon.X + icon.Width * 0.24f, icon.Y + icon.Height * 0.24f, icon.Width * 0.52f, icon.Height * 0.52f), Theme.Blue);
            using (Font fn = Theme.FB(14))
                Theme.DrawText(g, (RouterName.Length > 0 ? RouterName : "—"), fn, Theme.Text, icon.Right + Theme.Sp(14), card.Y + Theme.Sp(18));
            using (Font fe = Theme.F(10.5f))
                Theme.DrawText(g, Endpoint, fe, Theme.Text2, icon.Right + Theme.Sp(15), card.Y + Theme.Sp(44));

            // status chip
            DrawStatusChip(g, new Rectangle(card.Right - Theme.Sp(16) - Theme.Sp(104), card.Y + (card.Height - Theme.Sp(28)) / 2, Theme.Sp(104), Theme.Sp(28)));

            // The stats row starts Sp(16) below the router card.
            y += card.Height + Theme.Sp(16);

            // ---- overview stats: All Tickets / Active / Plan ----
            int gap = Theme.Sp(14);
            // Three equal cards share the width minus two gaps. With cw 600 and gap 14, sw is (600
            // - 28) / 3 = 190, and integer division can leave up to 2 pixels unused on the right.
            int sw = (cw - gap * 2) / 3;
            int sh = Theme.Sp(114);
            DrawStat(g, new Rectangle(pad, y, sw, sh), "All Tickets", allCount, "vouchers on this router", Theme.Blue, Theme.BlueLight, 0);
            // The middle card's bounds are kept in a field because the mouse handlers and
            // ActiveCardCenter test against it between paints.
            activeCardRect = new Rectangle(pad + sw + gap, y, sw, sh);
            DrawStat(g, activeCardRect, "Active", activeCount, "online now", Theme.Green, Theme.GreenSoft, 1);
            DrawStat(g, new Rectangle(pad + (sw + gap) * 2, y, sw, sh), "Plan", planCount, "packages on this router", Theme.Amber, Theme.AmberSoft, 2);
            // hover ring on the Active card — click it to open the Active board
            if (hoverActive && !activeCardRect.IsEmpty)
            {
                // The ring is inset by half a pixel so the stroke lines up with DrawCard's border.
                RectangleF hr = new RectangleF(activeCardRect.X + 0.5f, activeCardRect.Y + 0.5f, activeCardRect.Width - 1, activeCardRect.Height - 1);
                using (Pen hp = new Pen(Theme.Green, Theme.Spf(1.6f)))
                    Theme.DrawRounded(g, hr, Theme.Spf(16), hp);
            }

            y += sh + Theme.Sp(16);

            // ---- system card: board, CPU, RAM, uptime ----
            int sheight = cs.Height - y - pad;
            // The system card is at least Sp(210) tall even when the window is shorter, so its
            // contents may extend below the visible area.
            if (sheight < Theme.Sp(210)) sheight = Theme.Sp(210);
            DrawSystem(g, new Rectangle(pad, y, cw, sheight));
        }

        private void DrawCard(Graphics g, Rectangle r)
        {
            // The half-pixel inset puts a 1-pixel stroke on pixel centres. The shadow is drawn
            // first so the white fill covers its inner part.
            RectangleF rr = new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1);
            Theme.Shadow(g, rr, Theme.Spf(16), 2);
            using (SolidBrush b = new SolidBrush(Theme.White))
            using (Pen pen = new Pen(Theme.Line, 1f))
            {
                Theme.FillRounded(g, rr, Theme.Spf(16), b);
                Theme.DrawRounded(g, rr, Theme.Spf(16), pen);
            }
        }

        private void DrawStatusChip(Graphics g, Rectangle r)
        {
            Color accent, fore, soft; string text;
            // Status 2 is green "Online", 1 is amber "Connecting…", 3 is red "Offline", and
            // anything else is a grey dash. The dot and text colours differ only in the default
            // case.
            if (status == 2) { accent = Theme.Green; fore = Theme.Green; soft = Theme.GreenSoft; text = "Online"; }
            else if (status == 1) { accent = Theme.Amber; fore = Theme.Amber; soft = Theme.AmberSoft; text = "Connecting…"; }
            else if (status == 3) { accent = Theme.Red; fore = Theme.Red; soft = Theme.RedSoft; text = "Offline"; }
            else { accent = Theme.Text3; fore = Theme.Text2; soft = Theme.SlateSoft; text = "—"; }

            // The corner radius is half the height, which gives a pill shape. The text box starts
            // after the dot plus a Sp(6) gap and is centred vertically by the StringFormat.
            using (SolidBrush b = new SolidBrush(soft))
                Theme.FillRounded(g, new RectangleF(r.X, r.Y, r.Width, r.Height), r.Height / 2f, b);
            int dot = Theme.Sp(8);
            using (SolidBrush d = new SolidBrush(accent))
                g.FillEllipse(d, r.X + Theme.Sp(12), r.Y + (r.Height - dot) / 2, dot, dot);
            using (Font f = Theme.FB(10.5f))
            using (SolidBrush tb = new SolidBrush(fore))
            using (StringFormat sf = Theme.SF(StringAlignment.Near, StringAlignment.Center))
                g.DrawString(text, f, tb, new RectangleF(r.X + Theme.Sp(12) + dot + Theme.Sp(6),
                                                        r.Y, r.Width, r.Height), sf);
        }

        /// <summary>
        /// Draws one stat card: a left accent strip, a label, a tinted icon box at the top right,
        /// the count in large accent-coloured text and a hint line. kind selects the glyph in
        /// DrawStatGlyph.
        /// </summary>
        private void DrawStat(Graphics g, Rectangle r, string label, int value, string hint, Color accent, Color soft, int kind)
        {
            DrawCard(g, r);
            using (SolidBrush a = new SolidBrush(accent))
                Theme.FillRounded(g, new RectangleF(r.X, r.Y, Theme.Sp(5), r.Height), Theme.Spf(3), a);
            using (Font fl = Theme.F(12))
                Theme.DrawText(g, label, fl, Theme.Text2, r.X + Theme.Sp(18), r.Y + Theme.Sp(15));
            Rectangle iconBox = new Rectangle(r.Right - Theme.Sp(18) - Theme.Sp(34), r.Y + Theme.Sp(14), Theme.Sp(34), Theme.Sp(34));
            using (SolidBrush ib = new SolidBrush(soft))
                Theme.FillRounded(g, iconBox, Theme.Spf(10), ib);
            DrawStatGlyph(g, kind, new RectangleF(iconBox.X + iconBox.Width * 0.26f, iconBox.Y + iconBox.Height * 0.26f, iconBox.Width * 0.48f, iconBox.Height * 0.48f), accent);
            // Negative values, used for "not loaded yet", are drawn as a dash rather than a
            // number.
            string vs = value < 0 ? "—" : value.ToString();
            using (Font fv = Theme.FB(27))
                Theme.DrawText(g, vs, fv, accent, r.X + Theme.Sp(18), r.Y + Theme.Sp(42));
            using (Font fh = Theme.F(10.5f))
                Theme.DrawText(g, hint, fh, Theme.Text3, r.X + Theme.Sp(18), r.Y + Theme.Sp(84));
        }

        // ---------------- pixel-perfect KPI icons (vector, anti-aliased) ----------------
        // kind: 0 = tickets (ticket glyph), 1 = active (ring + check), 2 = plan (list rows)
        // Drawn in full colour, stroked with rounded joins, into the rect r (centred).
        private static void DrawStatGlyph(Graphics g, int kind, RectangleF r, Color c)
        {
            Theme.SetAA(g);
            // The stroke is 12% of the box width, with the same 1.4 floor as the nav glyphs.
            float w = Math.Max(1.4f, r.Width * 0.12f);
            using (Pen p = new Pen(c, w))
            {
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round; p.LineJoin = LineJoin.Round;
                if (kind == 0)
                {
                    // Tickets — rounded ticket outline with a divider
                    RectangleF tr = new RectangleF(r.X, r.Y + r.Height * 0.20f, r.Width, r.Height * 0.60f);
                    using (GraphicsPath gp = Theme.Rounded(tr, r.Height * 0.14f))
                        g.DrawPath(p, gp);
                    g.DrawLine(p, r.X + r.Width * 0.5f, r.Y + r.Height * 0.24f, r.X + r.Width * 0.5f, r.Y + r.Height * 0.76f);
                }
                else if (kind == 1)
                {
                    // Active — ring with a check
                    g.DrawEllipse(p, r.X, r.Y + r.Height * 0.04f, r.Width, r.Height * 0.92f);
                    // The check mark dips to (0.44, 0.70) and rises to (0.76, 0.34), all inside
                    // the ellipse, which spans 0.04 to 0.96 of the height.
                    g.DrawLines(p, new PointF[] { new PointF(r.X + r.Width * 0.26f, r.Y + r.Height * 0.52f),
                                                   new PointF(r.X + r.Width * 0.44f, r.Y + r.Height * 0.70f),
                                                   new PointF(r.X + r.Width * 0.76f, r.Y + r.Height * 0.34f) });
                }
                else
                {
                    // Plan — three package rows (last one short)
                    g.DrawLine(p, r.X + r.Width * 0.06f, r.Y + r.Height * 0.18f, r.X + r.Width * 0.94f, r.Y + r.Height * 0.18f);
                    g.DrawLine(p, r.X + r.Width * 0.06f, r.Y + r.Height * 0.50f, r.X + r.Width * 0.94f, r.Y + r.Height * 0.50f);
                    g.DrawLine(p, r.X + r.Width * 0.06f, r.Y + r.Height * 0.82f, r.X + r.Width * 0.62f, r.Y + r.Height * 0.82f);
                }
            }
        }

        /// <summary>
        /// The header shows the board line. When it is empty it shows "Reading…" while status is 1
        /// and a dash otherwise. A second chip below mirrors the router card's status.
        /// </summary>
        private void DrawSystem(Graphics g, Rectangle r)
        {
            DrawCard(g, r);

            // ---- header: board name + status chip ----
            using (Font fn = Theme.FB(13))
                Theme.DrawText(g, boardLine.Length > 0 ? boardLine : (status == 1 ? "Reading…" : "—"), fn, Theme.Text, r.X + Theme.Sp(20), r.Y + Theme.Sp(16));
            using (Font fv = Theme.F(10.0f))
                Theme.DrawText(g, "Updated " + updated + "   ·   auto-refresh 60s", fv, Theme.Text3, r.X + Theme.Sp(20), r.Y + Theme.Sp(40));
            DrawStatusChip(g, new Rectangle(r.Right - Theme.Sp(20) - Theme.Sp(104), r.Y + Theme.Sp(16), Theme.Sp(104), Theme.Sp(28)));

            // ---- 2-col metrics ----
            int metY = r.Y + Theme.Sp(78);
            int colGap = Theme.Sp(30);
            // Two equal columns fit between Sp(20) margins with a Sp(30) gap. For a 700-wide card
            // in Sp units, each column is (700 - 40 - 30) / 2 = 315.
            int colW = (r.Width - Theme.Sp(40) - colGap) / 2;

            // The CPU colour depends on load through BarColor, while Memory always uses blue.
            DrawMetric(g, r.X + Theme.Sp(20), metY, colW, "CPU", cpuText, cpu, BarColor(cpu));
            DrawMetric(g, r.X + Theme.Sp(20) + colW + colGap, metY, colW, "Memory", ramText, ram, Theme.Blue);

            int up = metY + Theme.Sp(64);
            // The uptime row is drawn only if it starts at least Sp(30) above the card's bottom
            // edge.
            if (up < r.Bottom - Theme.Sp(30))
            {
                using (Font fl = Theme.F(11)) Theme.DrawText(g, "Uptime", fl, Theme.Text2, r.X + Theme.Sp(20), up);
                using (Font fu = Theme.FB(11.5f)) Theme.DrawText(g, uptime, fu, Theme.Text, r.X + Theme.Sp(20) + Theme.Sp(74), up);
            }
        }

        /// <summary>
        /// Draws a label, a value in the given colour and a rounded track. The track is always full
        /// width, and a fill is laid over it in proportion to pct.
        /// </summary>
        private void DrawMetric(Graphics g, int x, int y, int w, string label, string value, int pct, Color color)
        {
            using (Font fl = Theme.F(10.5f))
                Theme.DrawText(g, label, fl, Theme.Text2, x, y);
            using (Font fv = Theme.FB(16))
                Theme.DrawText(g, value, fv, color, x, y + Theme.Sp(18));
            int barH = Theme.Sp(10);
            int barY = y + Theme.Sp(48);
            using (SolidBrush bg = new SolidBrush(Theme.SlateSoft))
                Theme.FillRounded(g, new RectangleF(x, barY, w, barH), barH / 2f, bg);
            // pct of 0 or below leaves the track empty, which also covers the -1 "no reading"
            // value.
            if (pct > 0)
            {
                // Values above 100 are clamped. Multiplying before dividing keeps integer
                // precision, for example w 315 and pct 42 give 315 × 42 / 100 = 132.
                int wFill = w * ((pct > 100 ? 100 : pct)) / 100;
                // Small fills are raised to the bar height so the rounded ends still form a full
                // circle. With barH 10, a 3% fill of 200 becomes 10 instead of 6.
                if (wFill < barH) wFill = barH;
                using (SolidBrush b = new SolidBrush(color))
                    Theme.FillRounded(g, new RectangleF(x, barY, wFill, barH), barH / 2f, b);
            }
        }

        /// <summary>
        /// Negative means no reading and is grey. 85 and above is red, 60 to 84 is amber, and 0 to
        /// 59 is green.
        /// </summary>
        private static Color BarColor(int pct)
        {
            if (pct < 0) return Theme.Text3;
            if (pct >= 85) return Theme.Red;
            if (pct >= 60) return Theme.Amber;
            return Theme.Green;
        }

        // hover ring on Active card
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Hit testing uses the rectangle from the last paint, so nothing reacts before the
            // first paint.
            bool h = !activeCardRect.IsEmpty && activeCardRect.Contains(e.Location);
            // The cursor change and repaint happen only when the pointer crosses the card's edge.
            if (h != hoverActive) { hoverActive = h; Cursor = h ? Cursors.Hand : Cursors.Default; Invalidate(); }
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (hoverActive) { hoverActive = false; Cursor = Cursors.Default; Invalidate(); }
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Fires on release of the left button while the pointer is inside the Active card, and
            // only when a handler is attached.
            if (e.Button == MouseButtons.Left && !activeCardRect.IsEmpty && activeCardRect.Contains(e.Location))
                if (ActiveRequested != null) ActiveRequested(this, EventArgs.Empty);
        }
    }

    // ============================================================
    // Item for the Setting page's full-width list.
    // ------------------------------------------------------------------
    public class SettingItem
    {
        public Icons.Glyph Glyph;
        public string Title, Sub;
        public EventHandler OnClick;
        public bool Dim;
        /// <summary>
        /// The four-argument form creates an item that is not dimmed.
        /// </summary>
        public SettingItem(Icons.Glyph glyph, string title, string sub, EventHandler onClick)
            : this(glyph, title, sub, onClick, false) { }
        public SettingItem(Icons.Glyph glyph, string title, string sub, EventHandler onClick, bool dim)
        { Glyph = glyph; Title = title; Sub = sub; OnClick = onClick; Dim = dim; }
    }

}
