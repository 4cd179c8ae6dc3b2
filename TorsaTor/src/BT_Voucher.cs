/*
 * Renders ticket vouchers in two forms. BtVoucherView paints an on-screen preview scaled to its
 * own height, and VoucherPrint turns the same tickets and VoucherDesign settings into ESC/POS
 * bytes or a Windows print job. Every path lays out each ticket the same way, from top to bottom:
 * the optional shop name, the code, the plan and price text from PlanPrice, the notice lines, then
 * a feed gap and a cut marker. The preview stops at the first ticket that no longer fits. The byte
 * stream writes every ticket and cuts once after the last. The Windows job spreads the tickets
 * over as many pages as needed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace TorsaTor
{
    /// <summary>
    /// Preview control. Callers set Design, ShopName and Tickets and then call Redraw, because
    /// assigning those fields does not repaint anything by itself.
    /// </summary>
    public class BtVoucherView : Control
    {
        public VoucherDesign Design = new VoucherDesign();
        public string ShopName = "";
        public List<Ticket> Tickets = new List<Ticket>();

        public BtVoucherView()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Bg;
        }

        public void Redraw() { Invalidate(); }

        /// <summary>
        /// Scale factor against a reference height of 470 pixels, so the whole layout grows and
        /// shrinks with the control. A 235-pixel-high control gives 0.5, and Dp(10) becomes 5. A
        /// zero or negative height falls back to 1.
        /// </summary>
        float K()
        {
            return Height > 0 ? Height / 470f : 1f;
        }

        float Dp(float v) { return v * K(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme.SetAA(e.Graphics);
            Graphics g = e.Graphics;
            // Controls under 4 pixels in either direction draw nothing, which also avoids a paper
            // rectangle of zero or negative size.
            if (Width < 4 || Height < 4) return;

            float w = Width, h = Height;
            RectangleF paper = new RectangleF(0.5f, 0.5f, w - 1, h - 1);

            using (var back = new SolidBrush(Color.White))
                Theme.FillRounded(g, paper, Dp(10), back);
            using (var pen = new Pen(Theme.Hex("#D9E4EC"), 1.2f))
                Theme.DrawRounded(g, paper, Dp(10), pen);

            float cx = w / 2f;
            float left = Dp(14);
            float right = w - Dp(14);
            float y = Dp(12);
            float bottom = h - Dp(10);
            bool showShop = Design.BtShowShop && !string.IsNullOrEmpty(ShopName);
            // Font sizes are in pixels (GraphicsUnit.Pixel below) and follow K. The design's plan
            // and code scales multiply base sizes of 12 and 22, with 1..3 and 1..8 passed to
            // VoucherDesign.Clamp as bounds.
            float planPt = Dp(12) * VoucherDesign.Clamp(Design.BtPlanScale, 1, 3);
            float codePt = Dp(22) * VoucherDesign.Clamp(Design.BtCodeScale, 1, 8);
            float pricePt = Dp(12);
            float notePt = Dp(9);

            using (var shopF = new Font("Segoe UI", planPt, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var codeF = new Font("Consolas", codePt, Design.BtBoldCode ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel))
            using (var priceF = new Font("Segoe UI", pricePt, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var noteF = new Font("Segoe UI", notePt, FontStyle.Regular, GraphicsUnit.Pixel))
            using (var cut = new Pen(Theme.Hex("#5B6B78"), Math.Max(1f, Dp(1.6f))))
            {
                cut.DashPattern = new float[] { 7f, 4f };
                foreach (Ticket t in Tickets)
                {
                    // Height of one ticket's text, taken from the fonts' line heights. The shop
                    // line counts only when it is shown, and each notice line adds one note-font
                    // height.
                    float need = (showShop ? shopF.GetHeight(g) : 0) + codeF.GetHeight(g) + priceF.GetHeight(g)
                                + noteF.GetHeight(g) * Design.BtNoticeLines.Count;
                    // A ticket is drawn whole or not at all. The first ticket that would pass the
                    // bottom margin ends the preview, and later tickets are not tried.
                    if (y + need > bottom) break;

                    if (showShop) { DrawTop(g, ShopName, shopF, Color.Black, cx, y); y += shopF.GetHeight(g) + Dp(3); }
                    DrawTop(g, t.Code, codeF, Color.Black, cx, y); y += codeF.GetHeight(g) + Dp(3);
                    DrawTop(g, VoucherPrint.PlanPrice(t), priceF, Color.Black, cx, y); y += priceF.GetHeight(g) + Dp(3);
                    foreach (string line in Design.BtNoticeLines)
                    {
                        DrawTop(g, line, noteF, Color.Black, cx, y);
                        y += noteF.GetHeight(g) + Dp(3);
                    }

                    // Feed gap of a fixed Dp(6) plus Dp(4) per feed step. With feed 3 and K at 1,
                    // y moves down 6 + 12 = 18 pixels.
                    y += Dp(6) + Dp(4) * VoucherDesign.Clamp(Design.BtFeed, 0, 10);
                    // The dashed cut line and scissors appear only while y is still above the
                    // bottom margin, so the last ticket on a full preview may end without a cut
                    // marker.
                    if (y < bottom)
                    {
                        // The scissors start Dp(6) above the line so their Dp(12)-high icon sits
                        // roughly centered on the cut. The dashed line begins Dp(14) further right
                        // to clear the icon.
                        DrawScissors(g, left, y - Dp(6), Dp(12), Theme.Hex("#5B6B78"));
                        g.DrawLine(cut, left + Dp(14), y, right, y);
                        y += Dp(12);
                    }
                }
            }
        }

        /// <summary>
        /// Draws a small scissors icon in an s-by-s box whose top-left corner is (x, y): two
        /// crossing blade strokes on the right and two round handles on the left.
        /// </summary>
        static void DrawScissors(Graphics g, float x, float y, float s, Color c)
        {
            using (var p = new Pen(c, Math.Max(1f, s * 0.13f)))
            {
                p.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                p.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                g.DrawLine(p, x + s * 0.34f, y + s * 0.02f, x + s * 1.00f, y + s * 0.62f);
                g.DrawLine(p, x + s * 0.34f, y + s * 0.62f, x + s * 1.00f, y + s * 0.02f);
            }
            using (var b = new SolidBrush(c))
            {
                // Handle radius is 15% of s. For s = 12, the handles are 3.6-pixel discs centered
                // at 16% and 48% of the height, touching the left edge x.
                float r = s * 0.15f;
                g.FillEllipse(b, x, y + s * 0.16f - r, r * 2, r * 2);
                g.FillEllipse(b, x, y + s * 0.48f - r, r * 2, r * 2);
            }
        }

        /// <summary>
        /// Draws s centered horizontally on cx with its top at y; the caller advances y itself.
        /// </summary>
        static void DrawTop(Graphics g, string s, Font f, Color c, float cx, float y)
        {
            using (var sf = new StringFormat())
            {
                sf.Alignment = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Near;
                using (var br = new SolidBrush(c))
                    g.DrawString(s, f, br, new PointF(cx, y), sf);
            }
        }
    }

    /// <summary>
    /// Voucher output for thermal receipt printers, as ESC/POS bytes or through a Windows printer.
    /// </summary>
    public static class VoucherPrint
    {
        /// <summary>
        /// Builds the second voucher line. With a positive price it is "plan - price", or only
        /// PriceText when the plan name is empty. With a zero or negative price only the plan name
        /// is shown, which may be empty. A null ticket gives an empty string.
        /// </summary>
        public static string PlanPrice(Ticket t)
        {
            if (t == null) return "";
            string plan = t.PlanName ?? "";
            return t.Price > 0 ? (plan.Length > 0 ? plan + " - " + t.PriceText : t.PriceText) : plan;
        }

        /// <summary>
        /// ESC and GS are the ESC/POS command prefixes used in the byte sequences below.
        /// </summary>
        const int ESC = 0x1B, GS = 0x1D;
        const string CutMark = "- - - - - - - - - - - - - - - -";

        /// <summary>Real ESC/POS bytes for thermal receipt printers.</summary>
        public static byte[] EscPos(List<Ticket> tickets, VoucherDesign design, string shopName)
        {
            using (var o = new MemoryStream())
            {
                // ESC @ initializes the printer once at the start of the job, clearing modes left
                // over from earlier output.
                o.Write(new byte[] { ESC, (byte)'@' }, 0, 2);
                for (int i = 0; i < tickets.Count; i++)
                {
                    Ticket t = tickets[i];
                    // ESC a 1 centers text, and it is sent again for every ticket.
                    o.Write(new byte[] { ESC, (byte)'a', 1 }, 0, 3);
                    if (design.BtShowShop && !string.IsNullOrEmpty(shopName))
                    {
                        // GS ! sets the character size, then ESC E 1 turns bold on. Both are reset
                        // right after the shop line so they do not carry into the code line.
                        o.Write(new byte[] { GS, (byte)'!', (byte)ScaleByte(design.BtPlanScale) }, 0, 3);
                        o.Write(new byte[] { ESC, (byte)'E', 1 }, 0, 3);
                        Line(o, shopName);
                        o.Write(new byte[] { ESC, (byte)'E', 0 }, 0, 3);
                        o.Write(new byte[] { GS, (byte)'!', 0x00 }, 0, 3);
                    }
                    // The code line gets its own size from BtCodeScale and optional bold. Both are
                    // reset afterwards so the price and notice lines print at normal size.
                    o.Write(new byte[] { GS, (byte)'!', (byte)ScaleByte(design.BtCodeScale) }, 0, 3);
                    if (design.BtBoldCode)
                        o.Write(new byte[] { ESC, (byte)'E', 1 }, 0, 3);
                    Line(o, t.Code);
                    if (design.BtBoldCode)
                        o.Write(new byte[] { ESC, (byte)'E', 0 }, 0, 3);
                    o.Write(new byte[] { GS, (byte)'!', 0x00 }, 0, 3);
                    Line(o, PlanPrice(t));
                    foreach (string line in design.BtNoticeLines)
                        Line(o, line);
                    // A printed dash row marks where to tear between tickets, since the paper is
                    // cut only after the last ticket.
                    Line(o, CutMark);
                    int feed = VoucherDesign.Clamp(design.BtFeed, 0, 10);
                    for (int f = 0; f < feed; f++)
                        o.WriteByte(0x0A);
                    // Only the last ticket gets two extra line feeds and GS V 66 0, the ESC/POS
                    // feed-and-cut command, so a batch comes out as one strip cut once at the end.
                    if (i == tickets.Count - 1)
                    {
                        o.Write(new byte[] { 0x0A, 0x0A }, 0, 2);
                        o.Write(new byte[] { GS, (byte)'V', 66, 0x00 }, 0, 4);
                    }
                }
                return o.ToArray();
            }
        }

        /// <summary>
        /// Sample job of one ticket with a fixed code and plan name, printed with a newly created
        /// VoucherDesign. The result therefore depends only on the shop name and VoucherDesign's
        /// defaults.
        /// </summary>
        public static byte[] TestPage(string shopName)
        {
            var list = new List<Ticket>();
            Ticket t = new Ticket();
            t.Code = "1234 5678";
            t.PlanName = "Test Print";
            list.Add(t);
            return EscPos(list, new VoucherDesign(), shopName);
        }

        /// <summary>
        /// Packs a scale into the GS ! size byte, whose high nibble is the width multiplier minus
        /// one and whose low nibble is the height multiplier minus one. Scale 2 gives (2 - 1) *
        /// 0x11 = 0x11, double width and height; scale 1 gives 0x00.
        /// </summary>
        static int ScaleByte(int scale)
        {
            return (VoucherDesign.Clamp(scale, 1, 8) - 1) * 0x11;
        }

        static void Line(MemoryStream o, string s)
        {
            // Text is sent as ASCII, so characters outside it become '?'. A null string prints as
            // an empty line, and each call ends with one line feed.
            byte[] b = Encoding.ASCII.GetBytes(s ?? "");
            o.Write(b, 0, b.Length);
            o.WriteByte(0x0A);
        }

        /// <summary>Windows GDI receipt print through the saved printer.</summary>
        public static string PrintReceipt(string printerName, List<Ticket> tickets, VoucherDesign design, string shopName)
        {
            // Returns null on success and otherwise a message for the user, both for setup
            // problems and for exceptions thrown while printing.
            if (string.IsNullOrEmpty(printerName))
                return "No printer saved (Setting → Printer)";
            try
            {
                PrintDocument pd = new PrintDocument();
                pd.PrinterSettings.PrinterName = printerName;
                // IsValid is false when the named printer is not installed, and it is checked
                // before any paper setup.
                if (!pd.PrinterSettings.IsValid)
                    return "Printer not available: " + printerName;
                try
                {
                    // Custom paper of 315 by 1200 hundredths of an inch (about 3.15 by 12 inches)
                    // with 0.08-inch margins. If the driver rejects it, the empty catch keeps the
                    // default paper and printing goes on.
                    pd.DefaultPageSettings.PaperSize = new PaperSize("Receipt", 315, 1200);
                    pd.DefaultPageSettings.Margins = new Margins(8, 8, 8, 8);
                }
                catch { }

                // idx lives outside the handler, so it carries the next ticket from one PrintPage
                // call to the next, and each page starts where the previous one stopped.
                int idx = 0;
                bool showShop = design.BtShowShop && !string.IsNullOrEmpty(shopName);
                pd.PrintPage += delegate (object s, PrintPageEventArgs e)
                {
                    Graphics g = e.Graphics;
                    RectangleF b = e.MarginBounds;
                    float left = b.Left, width = b.Width;
                    float y = b.Top + 6;

                    // Sizes here are in points. The code font starts at 18 and grows by 4 per
                    // scale step, so scale 3 gives 26. The plan font starts at 11 and grows by 2,
                    // so scale 2 gives 13.
                    float codePt = 18f + (VoucherDesign.Clamp(design.BtCodeScale, 1, 8) - 1) * 4f;
                    float planPt = 11f + (VoucherDesign.Clamp(design.BtPlanScale, 1, 3) - 1) * 2f;

                    using (Font shopF = new Font("Segoe UI", planPt, FontStyle.Bold))
                    using (Font codeF = new Font("Consolas", codePt, design.BtBoldCode ? FontStyle.Bold : FontStyle.Regular))
                    using (Font priceF = new Font("Segoe UI", 10, FontStyle.Bold))
                    using (Font noteF = new Font("Segoe UI", 8.5f))
                    using (Pen cut = new Pen(Color.FromArgb(70, 70, 70), 1.6f))
                    {
                        cut.DashPattern = new float[] { 8f, 4f };
                        bool more = false;
                        int first = idx;
                        while (idx < tickets.Count)
                        {
                            Ticket t = tickets[idx];
                            // Row height estimate: the line heights of the fonts that will be
                            // drawn, plus 24 for spacing and the cut gap.
                            float rowH = codeF.GetHeight(g) + priceF.GetHeight(g) + 24;
                            if (showShop) rowH += shopF.GetHeight(g);
                            foreach (string line in design.BtNoticeLines)
                                rowH += noteF.GetHeight(g);

                            // A voucher that does not fit moves to the next page. The first voucher
                            // of a page is drawn even when it is taller than the whole page (its
                            // lower lines fall off the page), so the job ends instead of asking for
                            // an empty page each time.
                            if (y + rowH > b.Bottom && idx > first) { more = true; break; }

                            if (showShop) DrawCenter(g, shopName, shopF, Brushes.Black, left, width, ref y);
                            DrawCenter(g, t.Code, codeF, Brushes.Black, left, width, ref y);
                            DrawCenter(g, PlanPrice(t), priceF, Brushes.Black, left, width, ref y);
                            foreach (string line in design.BtNoticeLines)
                                DrawCenter(g, line, noteF, Brushes.Black, left, width, ref y);

                            int feed = VoucherDesign.Clamp(design.BtFeed, 0, 10);
                            // Feed gap of 12 plus 8 per feed step, so feed 2 adds 28 units below
                            // the last notice line.
                            y += 12 + feed * 8;
                            // As in the preview, the cut line and its 16-unit gap appear only
                            // while y is above the bottom margin.
                            if (y < b.Bottom)
                            {
                                g.DrawLine(cut, left, y, left + width, y);
                                y += 16;
                            }
                            idx++;
                        }
                        // Setting HasMorePages makes the print system raise PrintPage again, and
                        // the handler resumes at idx.
                        e.HasMorePages = more;
                    }
                };
                pd.Print();
                return null;
            }
            catch (Exception ex)
            {
                // Any exception from setting up or running the job is returned as its message
                // instead of being thrown.
                return ex.Message;
            }
        }

        /// <summary>
        /// Draws s centered across the given width in a box a little taller than one line. It then
        /// moves y down by the line height plus 4 through the ref parameter, so successive calls
        /// stack lines. A null string draws as empty.
        /// </summary>
        static void DrawCenter(Graphics g, string s, Font f, Brush b, float left, float width, ref float y)
        {
            using (var sf = new StringFormat())
            {
                sf.Alignment = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Near;
                g.DrawString(s ?? "", f, b, new RectangleF(left, y, width, f.GetHeight(g) + 6), sf);
            }
            y += f.GetHeight(g) + 4;
        }
    }
}
