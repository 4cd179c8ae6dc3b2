/*
 * Renders tickets into a grid of cells on A4 pages and saves them as a PDF in which each page is
 * one JPEG picture. Write paints each page onto a 150 dpi bitmap whose transform maps PDF points
 * to pixels, calls DrawSheet with the running ticket index until the list is used up, encodes each
 * bitmap as JPEG and hands the bytes to WriteImagePdf, which builds the catalog, page tree, image
 * and content objects and the cross-reference table by hand. DrawSheet lays out in page points on
 * any Graphics, which is how the on-screen preview reuses it; font helpers turn design sizes into
 * surface points through a factor taken from the surface's DPI.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace TorsaTor {

    /// One page per (cols x rows) sheet; one ticket per cell, in sections:
    /// optional label row (SHOP NAME up top / plan - price after the code),
    /// ticket code, two notice lines in a small light grey. Written straight
    /// to a PDF file; the whole page is a JPEG image, so it prints identically
    /// on every machine.
    public static class VoucherPdf {

        /// <summary>
        /// 595 x 842 points is A4 portrait at 72 points per inch; page layout, the MediaBox and the
        /// preview all work in these units.
        /// </summary>
        public const float PageWpt = 595f;   // A4 portrait, 72 dpi reference
        public const float PageHpt = 842f;
        private const float Margin = 8f;
        /// <summary>
        /// Raster resolution of each page image: Write makes pages of 1240 x 1754 pixels, since 595
        /// * 150 / 72 rounds to 1240 and 842 * 150 / 72 to 1754.
        /// </summary>
        private const int Dpi = 150;

        /// A4 portrait height / width ratio.
        public static float PageRatio {
            get { return PageHpt / PageWpt; }
        }

        public static string Dir() {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "TorsaTor", "vouchers");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return dir;
        }

        /// Writes the PDF and returns its full path. Multi-page as needed.
        public static string Write(List<Ticket> tickets, string planLabel, string shopName, VoucherDesign design) {
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string path = Path.Combine(Dir(), "NS-" + Safe(planLabel) + "-" + stamp + ".pdf");

            int pw = (int)Math.Round(PageWpt * Dpi / 72.0);
            int ph = (int)Math.Round(PageHpt * Dpi / 72.0);
            List<byte[]> pages = new List<byte[]>();

            int idx = 0;
            int n = 1;
            // The n == 1 term makes an empty ticket list still produce one page of empty cells;
            // after each page the loop stops once DrawSheet has consumed every ticket.
            while (idx < tickets.Count || n == 1) {
                using (Bitmap bmp = new Bitmap(pw, ph)) {
                    using (Graphics g = Graphics.FromImage(bmp)) {
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                        g.Clear(Color.White);
                        // Maps PDF points to bitmap pixels, about 2.08 in each direction, so
                        // DrawSheet can lay out in page points whatever the raster size.
                        g.ScaleTransform(pw / PageWpt, ph / PageHpt);   // px -> PDF point space
                        idx = DrawSheet(g, tickets, shopName, design, idx);
                    }
                    pages.Add(JpegBytes(bmp, 92));
                }
                n++;
                if (idx >= tickets.Count) break;
            }

            // The page box stays 595 x 842 points while the image is 1240 x 1754 pixels; the
            // content stream stretches the image over the whole box.
            WriteImagePdf(path, pages, (int)PageWpt, (int)PageHpt, pw, ph);
            return path;
        }

        /// One sheet in PDF-point coordinates with an 8pt margin. Shared by
        /// the PDF writer and the on-screen preview. Returns the next index.
        public static int DrawSheet(Graphics g, List<Ticket> tickets, string shopName,
                                    VoucherDesign design, int startIndex) {
            int cols = VoucherDesign.Clamp(design.A4Cols, 1, 8);
            int rows = VoucherDesign.Clamp(design.A4Rows, 1, 40);
            // With the default 4 x 11 grid each cell is (595 - 16) / 4 = 144.75 by (842 - 16) / 11
            // ≈ 75.09 points.
            float cellW = (PageWpt - 2f * Margin) / cols;
            float cellH = (PageHpt - 2f * Margin) / rows;
            // A GDI+ font in GraphicsUnit.Point is drawn at size * DpiY / 72 world units, so
            // multiplying a design size by 72 / DpiY makes it span exactly that many page points
            // on this surface; at 96 dpi K is 0.75 and a 17 pt code becomes a 12.75 pt Font.
            float K = 72f / g.DpiY;                      // font size factor for THIS surface

            using (Pen border = new Pen(Theme.Hex("#5F708E"), 0.5f))
            {
                int idx = startIndex;
                for (int r = 0; r < rows; r++) {
                    for (int c = 0; c < cols; c++) {
                        float x = Margin + c * cellW;
                        float y = Margin + r * cellH;
                        float x2 = x + cellW;
                        float y2 = y + cellH;
                        // The border is drawn before the ticket check, so cells past the last
                        // ticket still show an empty frame and a partial final sheet keeps the
                        // full grid.
                        g.DrawRectangle(border, x, y, cellW, cellH);
                        if (idx >= tickets.Count) continue;
                        Ticket t = tickets[idx++];
                        float cx = (x + x2) / 2f;
                        float pad = 3.5f;                  // website padding 3.5pt
                        float avail = cellW - 2f * pad;
                        bool hasShop = design.A4ShowShop && !string.IsNullOrEmpty(shopName);
                        bool hasPlan = design.A4ShowPlan && !string.IsNullOrEmpty(t.PlanName);
                        bool showPrice = hasPlan && design.A4ShowPrice && t.Price > 0;
                        bool hasN1 = design.A4ShowNote && !string.IsNullOrEmpty(design.A4Note1);
                        bool hasN2 = design.A4ShowNote && !string.IsNullOrEmpty(design.A4Note2);

                        // 1.6pt gaps between sections
                        float gM = 1.6f, gL = 1.6f;
                        // Each section first gets the largest size, from its design maximum down
                        // to its minimum, that fits the cell width on its own; the code is always
                        // present and has the highest floor, 6 points.
                        float sShop = hasShop ? FitText(g, shopName, avail, design.A4ShopSize, 3.5f, true, false, K) : 0;
                        float sPlan = hasPlan ? FitText(g, t.PlanName + (showPrice ? " - " + t.PriceText : ""),
                                                        avail, design.A4PlanSize, 3.5f, true, false, K) : 0;
                        float sN1 = hasN1 ? FitText(g, design.A4Note1, avail, design.A4NoteSize, 2.5f, false, false, K) : 0;
                        float sN2 = hasN2 ? FitText(g, design.A4Note2, avail, design.A4NoteSize, 2.5f, false, false, K) : 0;
                        float sCode = FitText(g, t.Code, avail, design.A4CodeSize, 6f, true, true, K);

                        float top = y + pad, bot = y2 - pad, avH = bot - top;
                        float scale = 1f; Font fShop = null, fPlan = null, fN1 = null, fN2 = null, fCode = null;
                        float shopH, codeH, planH, n1H, n2H;
                        // Shrinks all sections together by 7% per pass until their stacked heights
                        // plus gaps fit the cell's inner height. Scale falls below 0.4 after 13
                        // shrinks (0.93^13 ≈ 0.389), so that limit ends the loop before the
                        // 25-pass cap, and the fonts of that last pass are used even if they do
                        // not fit.
                        for (int pass = 0; ; pass++) {
                            // Fonts from the previous pass are disposed before being replaced; the
                            // ones left by the final pass are disposed in the finally block below.
                            if (fShop != null) fShop.Dispose(); if (fPlan != null) fPlan.Dispose();
                            if (fN1 != null) fN1.Dispose(); if (fN2 != null) fN2.Dispose(); if (fCode != null) fCode.Dispose();
                            fShop = hasShop ? ScriptFont(shopName, sShop * scale, K, true) : null;
                            fPlan = hasPlan ? ScriptFont(t.PlanName, sPlan * scale, K, true) : null;
                            fN1 = hasN1 ? ScriptFont(design.A4Note1, sN1 * scale, K, false) : null;
                            fN2 = hasN2 ? ScriptFont(design.A4Note2, sN2 * scale, K, false) : null;
                            fCode = MonoFont(sCode * scale, K, true);
                            // The extra 1.6 points reserve room for the rule drawn under the shop
                            // name.
                            shopH = hasShop ? LineH(fShop, K) + gM + 1.6f : 0;
                            codeH = LineH(fCode, K); planH = hasPlan ? LineH(fPlan, K) : 0;
                            n1H = hasN1 ? LineH(fN1, K) : 0; n2H = hasN2 ? LineH(fN2, K) : 0;
                            int groups = (hasShop ? 1 : 0) + 1 + (hasPlan ? 1 : 0) + (hasN1 ? 1 : 0) + (hasN2 ? 1 : 0);
                            float total = shopH + codeH + planH + n1H + n2H + gL * (groups - 1);
                            if (total <= avH || scale < 0.4f || pass > 24) break;
                            scale *= 0.93f;
                        }

                        try {
                            // draw bottom-up so the two notice lines always clear the
                            // bottom border; shop name + rule hang from the top
                            Color dark = Theme.Hex("#16283A"), blue = Theme.Hex("#1B3A5B"), grn = Theme.Hex("#0E7C5B"),
                                  grey = Theme.Hex("#6B8494");
                            // Each notice baseline sits one descent above cur, and cur then moves
                            // one ascent and one gap above that baseline, so the second notice is
                            // placed first, nearest the bottom.
                            float cur = bot;
                            if (hasN2) { float baseY = cur - Desc(fN2, K); DrawBaseline(g, design.A4Note2, fN2, grey, cx, baseY, K); cur = baseY - Ascent(fN2, K) - gL; }
                            if (hasN1) { float baseY = cur - Desc(fN1, K); DrawBaseline(g, design.A4Note1, fN1, grey, cx, baseY, K); cur = baseY - Ascent(fN1, K) - gL; }

                            float curT = top;
                            if (hasShop) {
                                float baseY = curT + Ascent(fShop, K);
                                DrawBaseline(g, shopName, fShop, blue, cx, baseY, K);
                                float ruleY = baseY + Desc(fShop, K) + 0.7f;
                                // sw is a half-length: in a 144.75 point cell avail is 137.75, so
                                // sw = min(68.875, 57.9) = 57.9 and the rule spans about 115.8
                                // points centred on cx.
                                float sw = Math.Min(avail * 0.50f, cellW * 0.4f);
                                using (Pen rule = new Pen(Theme.Blue, 0.7f)) g.DrawLine(rule, cx - sw, ruleY, cx + sw, ruleY);
                                curT = ruleY + gM + 0.8f;
                            }
                            // code, then the plan line, flow down below the shop name
                            float codeCT = curT + gL;
                            float codeBase = codeCT + Ascent(fCode, K);
                            DrawBaseline(g, t.Code, fCode, dark, cx, codeBase, K);
                            if (hasPlan) {
                                float planBase = codeCT + LineH(fCode, K) + gL + Ascent(fPlan, K);
                                if (showPrice) DrawPlanLine(g, fPlan, t.PlanName, t.PriceText, blue, grn, cx, planBase, K);
                                else DrawBaseline(g, t.PlanName, fPlan, blue, cx, planBase, K);
                            }
                        } finally {
                            if (fShop != null) fShop.Dispose(); if (fPlan != null) fPlan.Dispose();
                            if (fN1 != null) fN1.Dispose(); if (fN2 != null) fN2.Dispose(); if (fCode != null) fCode.Dispose();
                        }
                    }
                }
                return idx;
            }
        }

        // baseline centred on cx
        static void DrawBaseline(Graphics g, string s, Font f, Color col, float cx, float baseline, float k) {
            // Near line alignment puts the layout's top at the given point, so starting one ascent
            // above the baseline lands the text's baseline on it; Center alignment centres the
            // string on cx.
            using (StringFormat fmt = new StringFormat()) {
                fmt.Alignment = StringAlignment.Center;
                fmt.LineAlignment = StringAlignment.Near;
                using (SolidBrush b = new SolidBrush(col))
                    g.DrawString(s, f, b, new PointF(cx, baseline - Ascent(f, k)), fmt);
            }
        }

        // "Plan - price" draws its price in GREEN, centred as a unit
        static void DrawPlanLine(Graphics g, Font f, string planPart, string pricePart, Color planCol, Color priceCol,
                                 float cx, float baseline, float k) {
            // Measures the three parts with GenericTypographic, which leaves out GDI+'s default
            // padding, so their summed width can centre the whole line before each part is drawn
            // left to right at an advancing x.
            float vy = baseline - Ascent(f, k);
            string dash = " - ";
            float planW, dashW, priceW;
            using (StringFormat mf = StringFormat.GenericTypographic) {
                planW = g.MeasureString(planPart, f, PointF.Empty, mf).Width;
                dashW = g.MeasureString(dash, f, PointF.Empty, mf).Width;
                priceW = g.MeasureString(pricePart, f, PointF.Empty, mf).Width;
            }
            float total = planW + dashW + priceW;
            float start = cx - total / 2f;
            using (StringFormat fmt = new StringFormat()) {
                fmt.Alignment = StringAlignment.Near;
                fmt.LineAlignment = StringAlignment.Near;
                using (SolidBrush b = new SolidBrush(planCol)) g.DrawString(planPart, f, b, new PointF(start, vy), fmt);
                start += planW;
                using (SolidBrush b = new SolidBrush(planCol)) g.DrawString(dash, f, b, new PointF(start, vy), fmt);
                start += dashW;
                using (SolidBrush b = new SolidBrush(priceCol)) g.DrawString(pricePart, f, b, new PointF(start, vy), fmt);
            }
        }

        static float Em(float design, float k) { return design * k; }
        /// <summary>
        /// f.Size / k undoes the factor applied in Em and gives the size back in page points;
        /// scaling by the family's cell ascent over its em height yields the ascent in those
        /// points.
        /// </summary>
        static float Ascent(Font f, float k) {
            FontFamily ff = f.FontFamily;
            return f.Size / k * ff.GetCellAscent(f.Style) / ff.GetEmHeight(f.Style);
        }
        static float Desc(Font f, float k) {
            FontFamily ff = f.FontFamily;
            return f.Size / k * ff.GetCellDescent(f.Style) / ff.GetEmHeight(f.Style);
        }
        static float LineH(Font f, float k) { return Ascent(f, k) + Desc(f, k); }

        /// <summary>
        /// Tries sizes from max down in 0.25 steps and returns the first whose single-line width
        /// fits available; min itself is never measured and is returned when nothing larger fits,
        /// so with max 17 and min 6 the last size tried is 6.25. An empty sample keeps max and a
        /// non-positive width gives min without measuring.
        /// </summary>
        static float FitText(Graphics g, string sample, float available, float max, float min, bool bold, bool mono, float k) {
            if (string.IsNullOrEmpty(sample)) return max;
            if (available <= 0) return min;
            for (float size = max; size > min; size -= 0.25f) {
                // Each read of GenericTypographic returns a new StringFormat, so it is disposed too.
                using (Font f = mono ? MonoFont(size, k, bold) : ScriptFont(sample, size, k, bold))
                using (StringFormat mf = StringFormat.GenericTypographic) {
                    SizeF sz = g.MeasureString(sample, f, new PointF(0, 0), mf);
                    if (sz.Width <= available) return size;
                }
            }
            return min;
        }

        /// <summary>
        /// Any character in U+1000 to U+109F selects Myanmar Text; if constructing that font
        /// throws, and for all other text, Segoe UI is used. The size passes through Em to become
        /// surface points.
        /// </summary>
        public static Font ScriptFont(string s, float design, float k, bool bold) {
            FontStyle style = bold ? FontStyle.Bold : FontStyle.Regular;
            if (HasMyanmar(s))
            {
                try { return new Font("Myanmar Text", Em(design, k), style, GraphicsUnit.Point); }
                catch { /* fall through to Segoe UI */ }
            }
            return new Font("Segoe UI", Em(design, k), style, GraphicsUnit.Point);
        }

        public static Font MonoFont(float design, float k, bool bold) {
            return new Font("Consolas", Em(design, k),
                bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point);
        }

        static bool HasMyanmar(string s) {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char ch in s) if (ch >= 0x1000 && ch <= 0x109F) return true;
            return false;
        }

        /// <summary>
        /// Keeps ASCII letters and digits and turns each run of other characters into one '-',
        /// trimmed at the ends; "Plan A (30 days)" becomes "Plan-A-30-days", and an empty result
        /// gives "vouchers".
        /// </summary>
        static string Safe(string s) {
            if (string.IsNullOrEmpty(s)) return "vouchers";
            StringBuilder sb = new StringBuilder();
            foreach (char ch in s)
                if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9')) sb.Append(ch);
                else if (sb.Length == 0 || sb[sb.Length - 1] != '-') sb.Append('-');
            string r = sb.ToString().Trim('-');
            return r.Length == 0 ? "vouchers" : r;
        }

        // ---- JPEG + minimal image-only PDF (one JPEG per page) ----

        static byte[] JpegBytes(Bitmap bmp, long quality) {
            ImageCodecInfo jpeg = null;
            foreach (ImageCodecInfo c in ImageCodecInfo.GetImageEncoders())
                if (c.FormatID == ImageFormat.Jpeg.Guid) { jpeg = c; break; }
            EncoderParameters ep = new EncoderParameters(1);
            ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
            using (MemoryStream ms = new MemoryStream()) {
                bmp.Save(ms, jpeg, ep);
                return ms.ToArray();
            }
        }

        // text parts of the PDF must be Latin-1; bytes above 0x7F (image data) survive
        static Encoding Latin1() {
            // Latin-1 maps each char up to 0xFF to a single byte, which keeps the header's high
            // marker bytes intact; when that encoding is unavailable ASCII is used.
            try { return Encoding.GetEncoding("ISO-8859-1"); }
            catch { return Encoding.ASCII; }
        }

        static void WriteImagePdf(string path, List<byte[]> jpegs, int pageW, int pageH, int imgW, int imgH) {
            int nPages = jpegs.Count;
            // Object numbers: 1 is the catalog, 2 the page tree, and page i uses 3 + 3i for the
            // page, 4 + 3i for its image and 5 + 3i for its content stream, so two pages give
            // objects 1 to 8. off is indexed by object number and slot 0 stays unused.
            int total = 2 + 3 * nPages;            // 1 catalog, 2 pages, per page: page+image+content
            long[] off = new long[total + 1];
            Encoding enc = Latin1();
            using (MemoryStream mem = new MemoryStream()) {
                WriteStr(mem, enc, "%PDF-1.4\n%\xe2\xe3\xcf\xd3\n");
                off[1] = mem.Position;
                WriteStr(mem, enc, "1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
                StringBuilder kids = new StringBuilder();
                for (int i = 0; i < nPages; i++) kids.Append((3 + 3 * i) + " 0 R ");
                off[2] = mem.Position;
                WriteStr(mem, enc, "2 0 obj\n<< /Type /Pages /Kids [ " + kids + "] /Count " + nPages + " >>\nendobj\n");
                for (int i = 0; i < nPages; i++) {
                    int po = 3 + 3 * i, io = 4 + 3 * i, co = 5 + 3 * i;
                    // Sets the current matrix to scale the unit-square image to the full page
                    // size, then paints it between save and restore.
                    byte[] cont = enc.GetBytes("q " + pageW + " 0 0 " + pageH + " 0 0 cm /Im0 Do Q");
                    off[po] = mem.Position;
                    WriteStr(mem, enc, po + " 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + pageW + " " + pageH +
                        "] /Resources << /XObject << /Im0 " + io + " 0 R >> >> /Contents " + co + " 0 R >>\nendobj\n");
                    off[io] = mem.Position;
                    WriteStr(mem, enc, io + " 0 obj\n<< /Type /XObject /Subtype /Image /Width " + imgW + " /Height " + imgH +
                        " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length " + jpegs[i].Length + " >>\nstream\n");
                    mem.Write(jpegs[i], 0, jpegs[i].Length);
                    WriteStr(mem, enc, "\nendstream\nendobj\n");
                    off[co] = mem.Position;
                    WriteStr(mem, enc, co + " 0 obj\n<< /Length " + cont.Length + " >>\nstream\n");
                    mem.Write(cont, 0, cont.Length);
                    WriteStr(mem, enc, "\nendstream\nendobj\n");
                }
                long xref = mem.Position;
                // Entry 0 is the free-list head and each following entry is a ten-digit byte
                // offset, so the table holds total + 1 rows, matching /Size in the trailer.
                WriteStr(mem, enc, "xref\n0 " + (total + 1) + "\n0000000000 65535 f \n");
                for (int o = 1; o <= total; o++) WriteStr(mem, enc, off[o].ToString("D10", System.Globalization.CultureInfo.InvariantCulture) + " 00000 n \n");
                WriteStr(mem, enc, "trailer\n<< /Size " + (total + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
                File.WriteAllBytes(path, mem.ToArray());
            }
        }

        static void WriteStr(Stream s, Encoding e, string text) {
            byte[] b = e.GetBytes(text);
            s.Write(b, 0, b.Length);
        }
    }

}
