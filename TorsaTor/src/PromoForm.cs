/*
 * Shows a list of promo ads one slide at a time in a borderless window, with a banner picture, a
 * title, a description, indicator dots and two buttons. The card height is sized once to fit the
 * tallest description among all ads, so the window does not resize between slides. Banner pictures
 * are downloaded on background threads when a slide first becomes current, then handed back to the
 * UI thread, which fills the cache and repaints; until then a gradient is drawn. Slides change
 * through the arrow keys, clicks, the right button and a six-second timer. Manual moves restart
 * the timer, and a manual move past the last slide closes the form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

namespace TorsaTor {
    /// <summary>
    /// Borderless carousel of promo slides. All geometry is computed once in LayoutCard and reused by
    /// painting and hit-testing, so the two always agree.
    /// </summary>
    public class PromoForm : Form {
        /// <summary>
        /// Design units; each use goes through Theme.Sp before it becomes a pixel size.
        /// </summary>
        const int DW = 400;          // design width
        const int DBANNER = 210;     // design banner height
        const int DPAD = 18;         // design inner padding
        const int DRADIUS = 18;

        readonly List<PromoAd> ads;
        /// <summary>
        /// Indexed like ads and null until that slide's download completes with an image.
        /// </summary>
        readonly Image[] cache;      // downloaded banner images (by index)
        /// <summary>
        /// True while a download thread runs for that index; it blocks duplicate downloads and
        /// drives the "Loading..." label.
        /// </summary>
        readonly bool[] loading;
        /// <summary>
        /// Current slide, kept within 0..Count-1 by Go.
        /// </summary>
        int idx;
        readonly System.Windows.Forms.Timer auto;
        /// <summary>
        /// Margin between the client edge and the card on all four sides.
        /// </summary>
        int gutter;
        Rectangle cardRect, bannerRect;
        Rectangle closeR, btn1R, btn2R, prevR, nextR;
        int dotsY;

        /// <summary>
        /// The list is kept as given, and the two arrays are sized from its count here, so the list
        /// must not change length afterwards.
        /// </summary>
        public PromoForm(List<PromoAd> adsIn) {
            ads = adsIn;
            cache = new Image[adsIn.Count];
            loading = new bool[adsIn.Count];

            // Sizes are scaled by hand through Theme.Sp in LayoutCard, so WinForms auto-scaling is
            // switched off.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            Text = "Ticket Pro";
            Icon = Theme.LoadIcon();
            BackColor = Color.White;
            DoubleBuffered = true;
            // Lets OnKeyDown see Escape and the arrow keys at form level.
            KeyPreview = true;

            LayoutCard();

            // The handler uses auto, which is created on the following lines; this works because
            // Shown fires only after the constructor has returned.
            Shown += delegate { EnsureImage(idx); auto.Start(); };
            auto = new System.Windows.Forms.Timer();
            auto.Interval = 6000;
            auto.Tick += delegate {
                // With a single ad there is nothing to rotate, so the first tick stops the timer.
                // On the last of several ads, Go ignores the automatic move, so the timer never
                // closes the form.
                if (ads.Count > 1) Go(idx + 1, false); else auto.Stop();
            };
            // The timer belongs to no container, so closing the form alone would leave it
            // ticking and holding the closed form; it is stopped and released here.
            FormClosed += delegate { auto.Stop(); auto.Dispose(); };
            // The downloaded banners belong to this form only, so they are released with it.
            FormClosed += delegate { for (int i = 0; i < cache.Length; i++) if (cache[i] != null) cache[i].Dispose(); };
        }

        /// <summary>
        /// Callers wrap these fonts in using and dispose them after each use.
        /// </summary>
        Font fTitle() { return Theme.FB(16); }
        Font fDesc() { return Theme.F(11.5f); }
        Font fBtn() { return Theme.FB(11.5f); }

        /// <summary>
        /// Card width minus padding on both sides; at a scale of 1 this is 400 - 36 = 364.
        /// </summary>
        int InnerW() { return Theme.Sp(DW) - Theme.Sp(DPAD) * 2; }

        /// <summary>
        /// The card height is the banner plus the tallest text block over all ads. At a scale of 1,
        /// with one description measuring 40 px: need = 6+22+8+40+14+16+12+46+18 = 182, h = 210+182
        /// = 392, and ClientSize = 428 x 420 with the 14 px gutter.
        /// </summary>
        void LayoutCard() {
            gutter = Theme.Sp(14);
            int w = Theme.Sp(DW);
            int maxNeed = 0;
            int iw = InnerW();
            for (int i = 0; i < ads.Count; i++) {
                string d = ads[i].Desc ?? "";
                int descH = 0;
                // An empty description adds no height, but the fixed spacings still count.
                if (d.Length > 0)
                    using (Font fd = fDesc()) descH = TextRenderer.MeasureText(d, fd, new Size(iw, 0), TextFormatFlags.WordBreak).Height;
                int need = Theme.Sp(6) + Theme.Sp(22) + Theme.Sp(8) + descH + Theme.Sp(14)
                         + Theme.Sp(16) + Theme.Sp(12) + Theme.Sp(46) + Theme.Sp(DPAD);
                if (need > maxNeed) maxNeed = need;
            }
            // With no ads, maxNeed stays 0 and the card is only the banner.
            int h = Theme.Sp(DBANNER) + maxNeed;
            ClientSize = new Size(w + gutter * 2, h + gutter * 2);

            cardRect = new Rectangle(gutter, gutter, w, h);
            bannerRect = new Rectangle(cardRect.X, cardRect.Y, cardRect.Width, Theme.Sp(DBANNER));

            // close pill top-right on banner
            int cw = Theme.Sp(30);
            // The close pill is inset 12 from the banner's top-right corner.
            closeR = new Rectangle(bannerRect.Right - Theme.Sp(12) - cw, bannerRect.Y + Theme.Sp(12), cw, cw);

            int bh = Theme.Sp(46);
            // Two equal buttons split the inner width around a 10 px gap, for example (364 - 10) /
            // 2 = 177 each.
            int bw = (iw - Theme.Sp(10)) / 2;
            // The buttons and dots are anchored to the card bottom. On slides with shorter
            // descriptions, the spare height appears as a gap above the dots.
            int btnY = cardRect.Bottom - Theme.Sp(DPAD) - bh;
            btn1R = new Rectangle(cardRect.X + Theme.Sp(DPAD), btnY, bw, bh);
            btn2R = new Rectangle(btn1R.Right + Theme.Sp(10), btnY, bw, bh);

            dotsY = btnY - Theme.Sp(16) - Theme.Sp(4);

            // prev/next circular buttons overlaid on banner at vertical middle
            int nw = Theme.Sp(34);
            // Prev and next are centred vertically on the banner; at a scale of 1 the top is 105 -
            // 17 = 88.
            prevR = new Rectangle(bannerRect.X + Theme.Sp(10), bannerRect.Y + bannerRect.Height / 2 - nw / 2, nw, nw);
            nextR = new Rectangle(bannerRect.Right - Theme.Sp(10) - nw, bannerRect.Y + bannerRect.Height / 2 - nw / 2, nw, nw);
        }

        /// <summary>
        /// Out-of-range indices are ignored, and a cached or in-flight index is skipped. If the
        /// download returns null, loading is cleared and the cache stays empty, so a later visit
        /// tries again.
        /// </summary>
        void EnsureImage(int i) {
            if (i < 0 || i >= ads.Count) return;
            if (cache[i] != null || loading[i]) return;
            loading[i] = true;
            string url = ads[i].ImageUrl;
            var t = new Thread(delegate() {
                Image im = Promo.LoadImage(url, 7000);
                try {
                    // The result is stored on the UI thread. If the window handle is already gone,
                    // BeginInvoke throws and the empty catch drops the result.
                    this.BeginInvoke((MethodInvoker)delegate() {
                        if (i < cache.Length) { cache[i] = im; loading[i] = false; }
                        this.Invalidate();
                    });
                } catch { }
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Below zero clamps to the first slide, so Left on slide 0 stays there and only restarts
        /// the timer. With 3 ads and idx 2, Go(3, true) closes the form, while Go(3, false) from
        /// the timer does nothing.
        /// </summary>
        void Go(int n, bool manual) {
            if (ads.Count == 0) return;
            if (n < 0) n = 0;
            if (n > ads.Count - 1) { if (manual) Close(); return; }
            idx = n;
            // Stopping and starting again restarts the full six-second countdown after a manual
            // move.
            if (manual) { auto.Stop(); auto.Start(); }
            // Only the slide now shown is fetched; its neighbours are not prefetched.
            EnsureImage(idx);
            Invalidate();
        }

        /// <summary>
        /// The arrow keys work even with one ad, so Right on a single slide closes the form.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e) {
            if (e.KeyCode == Keys.Escape) { Close(); return; }
            if (e.KeyCode == Keys.Right) { Go(idx + 1, true); return; }
            if (e.KeyCode == Keys.Left) { Go(idx - 1, true); return; }
            base.OnKeyDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e) {
            Point p = e.Location;
            // The first region hit wins. Prev and next only react with more than one ad, matching
            // when they are painted.
            if (closeR.Contains(p)) { Close(); return; }
            if (ads.Count > 1 && prevR.Contains(p)) { Go(idx - 1, true); return; }
            if (ads.Count > 1 && nextR.Contains(p) && !btn2R.Contains(p)) { Go(idx + 1, true); return; }
            if (btn1R.Contains(p)) { Close(); return; }
            if (btn2R.Contains(p)) { ActionButton(); return; }
            base.OnMouseUp(e);
        }

        /// <summary>
        /// Shows the hand cursor over the same regions that OnMouseUp acts on.
        /// </summary>
        void UpdateHoverCursor(object s, MouseEventArgs e) {
            bool link = closeR.Contains(e.Location) || btn1R.Contains(e.Location) || btn2R.Contains(e.Location)
                        || (ads.Count > 1 && (prevR.Contains(e.Location) || nextR.Contains(e.Location)));
            Cursor = link ? Cursors.Hand : Cursors.Default;
        }

        /// <summary>
        /// When BtnUrl is set, the link opens only if it parses as an absolute http or https URI.
        /// Either way the carousel then moves on, and on the last of several ads the manual Go past
        /// the end closes the form. Without a URL, the button reads Next or closes the form.
        /// </summary>
        void ActionButton() {
            PromoAd a = ads[idx];
            if (!string.IsNullOrEmpty(a.BtnUrl)) {
                Uri u;
                if (Uri.TryCreate(a.BtnUrl, UriKind.Absolute, out u)
                    && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps)) {
                    // A failure to launch is swallowed, and the slide still advances.
                    try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); } catch { }
                }
                if (ads.Count == 1) Close(); else Go(idx + 1, true);
                return;
            }
            if (idx < ads.Count - 1) Go(idx + 1, true); else Close();
        }

        /// <summary>
        /// Drawing order: shadow, white card, banner clipped to the rounded card, overlays, text,
        /// dots, then buttons.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            Theme.SetAA(g);
            // Anti-aliasing is set first; with no ads nothing else is drawn.
            if (ads.Count == 0) return;
            PromoAd ad = ads[idx];

            // card + shadow + clip
            Theme.Shadow(g, cardRect, Theme.Sp(DRADIUS), 3);
            using (GraphicsPath p = Theme.Rounded(cardRect, Theme.Sp(DRADIUS)))
            using (SolidBrush bg = new SolidBrush(Color.White))
                g.FillPath(bg, p);

            using (GraphicsPath card = Theme.Rounded(cardRect, Theme.Sp(DRADIUS))) {
                // The rounded clip is undone by Restore, so the overlays and text after it are
                // drawn unclipped.
                GraphicsState st = g.Save();
                g.SetClip(card, CombineMode.Intersect);

                // banner image (cover + center crop) or fallback gradient
                Image im = (idx < cache.Length) ? cache[idx] : null;
                if (im != null) {
                    DrawCover(g, im, bannerRect);
                } else {
                    using (LinearGradientBrush b = new LinearGradientBrush(bannerRect, Theme.Hex("#0F766E"), Theme.Hex("#1FB6C9"), 35f))
                        g.FillRectangle(b, bannerRect);
                    using (Font f2 = Theme.F(10)) {
                        using (SolidBrush w = new SolidBrush(Color.FromArgb(230, 255, 255, 255))) {
                            // The label shows only while a download is running; after a failed
                            // download the banner is the bare gradient.
                            string lbl = loading[idx] ? "Loading..." : "";
                            if (lbl.Length > 0) {
                                SizeF ms = g.MeasureString(lbl, f2);
                                g.DrawString(lbl, f2, w, bannerRect.X + bannerRect.Width / 2f - ms.Width / 2f,
                                    bannerRect.Y + bannerRect.Height / 2f - ms.Height / 2f);
                            }
                        }
                    }
                }
                g.Restore(st);
            }

            // close pill (top-right, white X on dark circle)
            using (SolidBrush dark = new SolidBrush(Color.FromArgb(120, 0, 0, 0)))
                g.FillEllipse(dark, closeR);
            using (Pen w = new Pen(Color.White, Theme.Spf(2f))) {
                // A 10 px inset on a 30 px pill leaves a 10 px cross.
                int m = Theme.Sp(10);
                g.DrawLine(w, closeR.X + m, closeR.Y + m, closeR.Right - m, closeR.Bottom - m);
                g.DrawLine(w, closeR.Right - m, closeR.Y + m, closeR.X + m, closeR.Bottom - m);
            }

            // circular prev/next overlays on banner
            if (ads.Count > 1) {
                DrawCircleArrow(g, prevR, true);
                DrawCircleArrow(g, nextR, false);
            }

            int x = cardRect.X + Theme.Sp(DPAD);
            int y = bannerRect.Bottom + Theme.Sp(6);

            // headline
            string title = string.IsNullOrEmpty(ad.Title) ? "" : ad.Title;
            if (title.Length > 0) {
                using (Font f = fTitle())
                using (SolidBrush b = new SolidBrush(Theme.Text))
                    g.DrawString(title, f, b, x, y);
            }
            // The title advances y by a fixed amount even when it is empty, so the layout stays
            // the same as in LayoutCard.
            y += Theme.Sp(22) + Theme.Sp(8);

            // description (natural height)
            string desc = ad.Desc ?? "";
            if (desc.Length > 0) {
                // The text is drawn into a tall box, but y advances by the measured wrapped
                // height, the same measurement LayoutCard uses.
                Rectangle tr = new Rectangle(x, y, InnerW(), Theme.Sp(200));
                using (Font fd = fDesc()) {
                    TextRenderer.DrawText(g, desc, fd, tr, Theme.Text2,
                        TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                    int th = TextRenderer.MeasureText(desc, fd, new Size(InnerW(), 0), TextFormatFlags.WordBreak).Height;
                    y += th + Theme.Sp(14);
                }
            }

            // dots
            if (ads.Count > 1) {
                // Dots are centred on the card; with 3 ads, total = 3*7 + 2*6 = 33, so the row
                // starts 16 left of centre.
                int dw = Theme.Sp(7), gap = Theme.Sp(6);
                int total = ads.Count * dw + (ads.Count - 1) * gap;
                int dx = cardRect.X + cardRect.Width / 2 - total / 2;
                int dy = dotsY;
                for (int i = 0; i < ads.Count; i++) {
                    Rectangle d = new Rectangle(dx + i * (dw + gap), dy, dw, dw);
                    using (SolidBrush b = new SolidBrush(i == idx ? Theme.Blue : Theme.Line))
                        g.FillEllipse(b, d);
                }
            }

            // dual buttons: Close (secondary) / Open or Next (primary)
            DrawButton(g, btn1R, "Close", false);
            // The label comes from RightLabel, whose cases match the branches ActionButton takes
            // on a click.
            DrawButton(g, btn2R, RightLabel(), true);
        }

        /// <summary>
        /// With a URL, the label is BtnText or "Open". Otherwise "OK" and "Done" are the cases
        /// where ActionButton closes the form, and "Next" is where it advances.
        /// </summary>
        string RightLabel() {
            PromoAd a = ads[idx];
            if (!string.IsNullOrEmpty(a.BtnUrl)) {
                if (!string.IsNullOrEmpty(a.BtnText)) return a.BtnText;
                return "Open";
            }
            if (ads.Count == 1) return "OK";
            if (idx < ads.Count - 1) return "Next";
            return "Done";
        }

        void DrawButton(Graphics g, Rectangle r, string text, bool primary) {
            Color textColor = primary ? Color.White : Theme.Slate;
            using (GraphicsPath p = Theme.Rounded(r, Theme.Sp(10))) {
                // The primary button gets a top-to-bottom gradient (90 degrees) with white text;
                // the secondary one is a flat fill.
                if (primary) {
                    using (LinearGradientBrush b = new LinearGradientBrush(r, Theme.Blue, Theme.BlueDark, 90f))
                        g.FillPath(b, p);
                } else {
                    using (SolidBrush b = new SolidBrush(Theme.SlateSoft))
                        g.FillPath(b, p);
                }
            }
            using (Font f = fBtn())
            using (StringFormat sf = Theme.SF(StringAlignment.Center, StringAlignment.Center))
            using (SolidBrush b = new SolidBrush(textColor))
                g.DrawString(text, f, b, r, sf);
        }

        void DrawCircleArrow(Graphics g, Rectangle r, bool left) {
            using (SolidBrush d = new SolidBrush(Color.FromArgb(110, 0, 0, 0)))
                g.FillEllipse(d, r);
            using (Pen p = new Pen(Color.White, Theme.Spf(2.2f))) {
                p.StartCap = p.EndCap = LineCap.Round;
                float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f;
                // a is the chevron's horizontal extent and b its half-height. The left arrow runs
                // from (cx+2.5, cy-7) to (cx-2.5, cy) to (cx+2.5, cy+7) at a scale of 1.
                float a = Theme.Sp(5), b = Theme.Sp(7);
                if (left) { g.DrawLine(p, cx + a / 2, cy - b, cx - a / 2, cy); g.DrawLine(p, cx - a / 2, cy, cx + a / 2, cy + b); }
                else { g.DrawLine(p, cx - a / 2, cy - b, cx + a / 2, cy); g.DrawLine(p, cx + a / 2, cy, cx - a / 2, cy + b); }
            }
        }

        // scale the image to cover the rect, center-crop
        static void DrawCover(Graphics g, Image img, Rectangle rect) {
            if (img == null || rect.Width <= 0 || rect.Height <= 0) return;
            float sx = (float)rect.Width / img.Width;
            float sy = (float)rect.Height / img.Height;
            // The larger ratio makes the image fill both dimensions. For an 800x600 image in a
            // 400x210 rect, sc = max(0.5, 0.35) = 0.5, so it is drawn 400x300 with dy = -45,
            // overhanging the rect by 45 above and below.
            float sc = Math.Max(sx, sy);
            int dw = (int)Math.Ceiling(img.Width * sc), dh = (int)Math.Ceiling(img.Height * sc);
            int dx = rect.X + (rect.Width - dw) / 2;
            int dy = rect.Y + (rect.Height - dh) / 2;
            // The caller's interpolation mode is put back afterwards, leaving the Graphics
            // unchanged.
            InterpolationMode old = g.InterpolationMode;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(img, new Rectangle(dx, dy, dw, dh));
            g.InterpolationMode = old;
        }
        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            // Hover cursor tracking is wired up once the window handle exists.
            this.MouseMove += new MouseEventHandler(UpdateHoverCursor);
        }
    }
}
