/*
 * Shows the first sheet of the current tickets as a live preview, painting a white card with a
 * light border and then the A4 page scaled to fit and centred inside it. Callers set Design,
 * ShopName and Tickets, then call Redraw to repaint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TorsaTor {

    /// Live print preview. VoucherPdf.DrawSheet draws the first sheet in
    /// PDF-point coordinates, which is then scaled to fit the control and
    /// centred.
    public class VoucherSheetView : Control {

        public VoucherDesign Design = new VoucherDesign();
        public string ShopName = "";
        public List<Ticket> Tickets = new List<Ticket>();

        public VoucherSheetView() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Bg;
        }

        public void Redraw() { Invalidate(); }

        protected override void OnPaint(PaintEventArgs e) {
            Theme.SetAA(e.Graphics);
            Graphics g = e.Graphics;
            if (Width < 4 || Height < 4) return;

            RectangleF front = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            using (SolidBrush bg = new SolidBrush(Color.White))
                g.FillRectangle(bg, front);
            using (Pen pg = new Pen(Theme.Hex("#D9E4EC"), 1.2f))
                g.DrawRectangle(pg, 0.5f, 0.5f, Width - 1, Height - 1);

            // The smaller ratio keeps the whole page visible: a 300 x 400 control gives min(0.504,
            // 0.475) = 0.475, so the page is about 282.6 wide, with ox ≈ 8.7 and oy = 0.
            float fit = Math.Min(Width / VoucherPdf.PageWpt, Height / VoucherPdf.PageHpt);
            if (fit <= 0) return;
            float ox = (Width - VoucherPdf.PageWpt * fit) / 2f;
            float oy = (Height - VoucherPdf.PageHpt * fit) / 2f;

            GraphicsState gs = g.Save();
            g.TranslateTransform(ox, oy);
            g.ScaleTransform(fit, fit);
            // Clipping to the page keeps cell borders and text inside the scaled sheet; the saved
            // state restores the transform and clip afterwards.
            g.SetClip(new RectangleF(0, 0, VoucherPdf.PageWpt, VoucherPdf.PageHpt));
            VoucherPdf.DrawSheet(g, Tickets, ShopName, Design, 0);
            g.Restore(gs);
        }
    }

}
