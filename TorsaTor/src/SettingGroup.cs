/*
 * Draws a list of setting items as rows inside one rounded white card with a shadow, highlights
 * the row under the mouse and runs that row's OnClick when the mouse is released over it. The
 * height is fixed in the constructor as item count times row height. IndexAt turns a mouse
 * position into a row index for both mouse handlers, and the hover field is shared between those
 * handlers and OnPaint.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TorsaTor
{
    // ===================================================================
    // 설정 그룹 — 설정 항목의 흰 카드 묶음.
    // 항목 행끼리 hairline 구분선, 부드러운 그림자, 행 hover + 클릭.
    // ===================================================================

    public class SettingGroup : Control
    {
        private readonly List<SettingItem> items;
        /// <summary>
        /// -1 means no row is under the mouse.
        /// </summary>
        private int hover = -1;

        public SettingGroup(List<SettingItem> items)
        {
            this.items = items;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Bg;
            // Height is computed once here, so items added to the list later get no room.
            Height = items.Count * RowHeight();

            MouseMove += delegate(object s, MouseEventArgs e)
            {
                int h = IndexAt(e.Location);
                // Repaints only when the hovered row changes, so moving inside one row causes no
                // redraw.
                if (h != hover) { hover = h; Cursor = h >= 0 ? Cursors.Hand : Cursors.Default; Invalidate(); }
            };
            MouseLeave += delegate { hover = -1; Cursor = Cursors.Default; Invalidate(); };
            MouseUp += delegate(object s, MouseEventArgs e)
            {
                int h = IndexAt(e.Location);
                // Fires on release at the release point; rows with no handler ignore clicks.
                if (h >= 0 && items[h].OnClick != null) items[h].OnClick(this, System.EventArgs.Empty);
            };
        }

        private static int RowHeight() { return Theme.Sp(62); }

        private int IndexAt(Point pt)
        {
            int rh = RowHeight();
            // Integer division truncates toward zero, so without this check y = -10 would map to
            // row 0.
            if (pt.Y < 0 || rh <= 0) return -1;
            // With a 62-pixel row, y = 130 gives 130 / 62 = 2, the third row; points below the
            // last row give -1.
            int i = pt.Y / rh;
            return (i >= 0 && i < items.Count) ? i : -1;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme.SetAA(e.Graphics);
            Graphics g = e.Graphics;
            using (SolidBrush bg = new SolidBrush(Theme.Bg)) g.FillRectangle(bg, ClientRectangle);

            int m;
            RectangleF card = Theme.CardInset(Width, Height, out m);
            // The shadow is drawn only when CardInset reports a margin to hold it.
            if (m > 0) Theme.Shadow(g, card, Theme.Spf(16), 2);

            int rh = RowHeight();
            using (GraphicsPath clip = Theme.Rounded(card, Theme.Spf(16)))
            {
                // Clipping to the rounded card keeps the hover fill and the rows inside the
                // corners. The rim is drawn after Restore so it is not clipped.
                GraphicsState gs = g.Save();
                g.SetClip(clip, CombineMode.Replace);
                using (SolidBrush wb = new SolidBrush(Theme.White)) g.FillPath(wb, clip);

                for (int i = 0; i < items.Count; i++)
                {
                    int y = i * rh;
                    if (i == hover)
                        using (SolidBrush hb = new SolidBrush(Theme.BlueSoft)) g.FillRectangle(hb, 0, y, Width, rh);
                    DrawRow(g, items[i], y, rh);
                    // Separators go only between rows and start at Sp(66), to the right of the
                    // icon chip.
                    if (i < items.Count - 1)
                        using (Pen line = new Pen(Theme.Line, 1f)) g.DrawLine(line, Theme.Sp(66), y + rh, Width - Theme.Sp(16), y + rh);
                }
                g.Restore(gs);
            }
            using (Pen rim = new Pen(Theme.Line, 1f)) Theme.DrawRounded(g, card, Theme.Spf(16), rim);
        }

        private void DrawRow(Graphics g, SettingItem it, int y, int rh)
        {
            Color chipIn = it.Dim ? Theme.SlateSoft : Theme.BlueLight;
            Color glCol = it.Dim ? Theme.Text3 : Theme.Blue;
            Color titCol = it.Dim ? Theme.Text2 : Theme.Text;

            float chip = Theme.Sp(40);
            RectangleF cr = new RectangleF(Theme.Sp(14), y + (rh - chip) / 2f, chip, chip);
            using (SolidBrush cb = new SolidBrush(chipIn)) Theme.FillRounded(g, cr, Theme.Spf(12), cb);
            // The glyph takes the middle 48% of the chip, with a 26% inset on each side.
            Icons.Draw(g, it.Glyph, new RectangleF(cr.X + chip * 0.26f, cr.Y + chip * 0.26f, chip * 0.48f, chip * 0.48f), glCol);

            float tx = Theme.Sp(14) + chip + Theme.Sp(14);
            using (Font tf = Theme.FB(12.5f)) Theme.DrawText(g, it.Title, tf, titCol, tx, y + Theme.Sp(13));
            using (Font sf = Theme.F(9.75f)) Theme.DrawText(g, it.Sub, sf, Theme.Text2, tx + 1, y + Theme.Sp(35));

            float chev = Theme.Sp(20);
            Icons.Draw(g, Icons.Glyph.Chevron, new RectangleF(Width - chev - Theme.Sp(14), y + rh / 2f - Theme.Sp(8), Theme.Sp(14), Theme.Sp(16)), Theme.Text3);
        }
    }
}
