/*
 * Draws a set of small line-art icons with GDI+ into a rectangle and color that the caller gives.
 * Draw maps a Glyph value to one static drawing method, and each of those methods can also be
 * called directly. Every drawing method first calls Theme.SetAA on the caller's Graphics. Shapes
 * are placed as fractions of the rectangle's width and height, so icons scale with r; most methods
 * take their pen width from Stroke. Each method creates and disposes its own Pen or SolidBrush and
 * keeps no state between calls.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace TorsaTor
{
    /// <summary>
    /// Vectorlu %100 kendi ikon seriMiz. Stroke tabanlı, yuvarlak uçlu,
    /// incelikli; tüm ikonlar belirtilen dairede çizilir.
    /// Renk çağıranda verilir.
    /// </summary>
    public static class Icons
    {
        /// <summary>
        /// Lists the icons that Draw can render, 24 values; each has exactly one case in Draw's
        /// switch.
        /// </summary>
        public enum Glyph
        {
            Router,   // Mikrotik/router
            Add,      // +
            Person,   // kullanıcı
            Edit,     // kalem
            Delete,   // çöp
            Wifi,     // kablosuz
            Cloud,    // Cloudflare
            Chevron,  // sağ ok
            Exit,     // çıkış okunu duvara koy
            Wallet,   // cüzdan
            Winbox,   // router penceresi
            Globe,    // dünya / Global
            Shield,   // kalkan
            Key,      // anahtar
            Brush,    // fırça
            Wrench,   // İngiliz anahtarı
            Ticket,   // bilet
            Printer,  // yazıcı
            File,     // dosya
            Search,   // büyüteç
            Chart,    // bar grafiği
            Bolt,     // şimşek
            Download, // inme oku
            Refresh   // yenile
        }

        /// <summary>
        /// Renders the glyph for kind inside r with color c. There is no default branch, so a value
        /// outside the enum, such as a casted int, draws nothing and raises no error; r is not
        /// checked for empty or negative size.
        /// </summary>
        public static void Draw(Graphics g, Glyph kind, RectangleF r, Color c)
        {
            switch (kind)
            {
                case Glyph.Router: Router(g, r, c); break;
                case Glyph.Add: Plus(g, r, c); break;
                case Glyph.Person: Person(g, r, c); break;
                case Glyph.Edit: Pencil(g, r, c); break;
                case Glyph.Delete: Trash(g, r, c); break;
                case Glyph.Wifi: Wifi(g, r, c); break;
                case Glyph.Cloud: Cloud(g, r, c); break;
                case Glyph.Chevron: Chevron(g, r, c); break;
                case Glyph.Exit: Exit(g, r, c); break;
                case Glyph.Wallet: Wallet(g, r, c); break;
                case Glyph.Winbox: Winbox(g, r, c); break;
                case Glyph.Globe: Globe(g, r, c); break;
                case Glyph.Shield: Shield(g, r, c); break;
                case Glyph.Key: Key(g, r, c); break;
                case Glyph.Brush: Brush(g, r, c); break;
                case Glyph.Wrench: Wrench(g, r, c); break;
                case Glyph.Ticket: Ticket(g, r, c); break;
                case Glyph.Printer: Printer(g, r, c); break;
                case Glyph.File: FileGlyph(g, r, c); break;
                case Glyph.Search: Search(g, r, c); break;
                case Glyph.Chart: Chart(g, r, c); break;
                case Glyph.Bolt: Bolt(g, r, c); break;
                case Glyph.Download: Download(g, r, c); break;
                case Glyph.Refresh: RefreshGlyph(g, r, c); break;
            }
        }

        // Yenile: neredeyse tam bir daire yay + ucunda ok başı.
        public static void RefreshGlyph(Graphics g, RectangleF r, Color c)
        {
            Theme.SetAA(g);
            float s = Stroke(r);
            // The arc box is a square of 80% of the shorter side, centered in r, so the ring stays
            // circular in a non-square rect; for r = 20x16, size = 12.8 and the box is inset by
            // 3.6 horizontally and 1.6 vertically.
            float size = Math.Min(r.Width, r.Height) * 0.8f;
            RectangleF arc = new RectangleF(r.X + (r.Width - size) / 2, r.Y + (r.Height - size) / 2, size, size);
            using (Pen p = new Pen(c, s))
            {
                p.StartCap = LineCap.Round;
                p.EndCap = LineCap.Round;
                // Yay 55°'den başlayıp saat yönünde 265° ilerler; ~95° açıklık kalır.
                g.DrawArc(p, arc, 55, 265);
            }
            // Ok başı yayın başlangıç noktasına (55°) konur.
            float cx = arc.X + size / 2;
            // The center and radius are recomputed here so the arrowhead can be anchored on the
            // arc's circle rather than at a corner of its box.
            float cy = arc.Y + size / 2;
            float rad = size / 2;
            // Math.Cos and Math.Sin take radians, and screen y grows downward, so a positive sine
            // moves the point down; this matches GDI+ arc angles, which run clockwise from the +x
            // axis. For size 20 the anchor lands at about (cx + 5.74, cy + 8.19), low on the
            // right.
            double angle = 55.0 * Math.PI / 180.0;
            float ax = cx + (float)(rad * Math.Cos(angle));
            float ay = cy + (float)(rad * Math.Sin(angle));
            // The 2.6 floor keeps the head visible on tiny icons; size 8 gives 8 * 0.3 = 2.4, so
            // 2.6 is used, while size 20 gives 6.
            float head = Math.Max(2.6f, size * 0.3f);
            // The triangle offsets are fixed multiples of head around (ax, ay) and are not rotated
            // by the angle, so changing the 55-degree start also needs new offsets to keep the
            // head aligned with the arc.
            PointF[] tri = new[]
            {
                new PointF(ax + head * 0.1f, ay - head * 0.95f),
                new PointF(ax + head * 1.0f, ay + head * 0.05f),
                new PointF(ax - head * 0.35f, ay + head * 0.55f)
            };
            // The head is filled with a brush rather than stroked, so its size does not depend on
            // the pen width s.
            using (SolidBrush b = new SolidBrush(c))
                g.FillPolygon(b, tri);
        }

        /// <summary>
        /// Sets the common pen width at 10% of the shorter side, with a floor of 1.4. For a 20x20
        /// rect this gives 2; for 10x10 the raw 1.0 is raised to 1.4.
        /// </summary>
        static float Stroke(RectangleF r)
        {
            return Math.Max(1.4f, Math.Min(r.Width, r.Height) * 0.1f);
        }

        // Router: yükseltilmiş gövde + iki anten + port noktaları.
        public static void Router(Graphics g, RectangleF r, Color c)
        {
            Theme.SetAA(g);
            float s = Stroke(r);
            using (Pen p = new Pen(c, s))
            {
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round; p.LineJoin = LineJoin.Round;
                float x = r.X, w = r.Width;
                // The body fills the lower 58% of r, and by is its top edge; on 24x24, bh = 13.92
                // and the body starts 10.08 below r.Y.
                float bh = r.Height * 0.58f;
                float by = r.Y + r.Height - bh;
                RectangleF body = new RectangleF(x, by, w, bh);
                // The corner radius is tied to the body height, 28% of it (3.9 on 24x24), so
                // rounding scales with the box and not with r's width.
                using (GraphicsPath bp = Theme.Rounded(body, bh * 0.28f)) g.DrawPath(p, bp);
                // Both antennas start on the body's top edge at 32% and 68% of the width and splay
                // outward to 20% and 80% near the top, giving a symmetric V.
                g.DrawLine(p, r.X + r.Width * 0.32f, by, r.X + r.Width * 0.20f, r.Y + r.Height * 0.14f);
                g.DrawLine(p, r.X + r.Width * 0.68f, by, r.X + r.Width * 0.80f, r.Y + r.Height * 0.14f);
                using (SolidBrush db = new SolidBrush(c))
                {
                    // The port dots have a 2-pixel minimum diameter and are centered vertically in
                    // the body at 22% and 40% of the width; on 24x24, d = 2.16.
                    float d = Math.Max(2f, r.Width * 0.09f);
                    g.FillEllipse(db, x + w * 0.22f - d / 2, by + bh / 2 - d / 2, d, d);
                    g.FillEllipse(db, x + w * 0.40f - d / 2, by + bh / 2 - d / 2, d, d);
                }
            }
        }

        public static void Plus(Graphics g, RectangleF r, Color c)
        {
            Theme.SetAA(g);
            // Uses its own thicker stroke, 16% of the shorter side with a 1.8 floor, instead of
            // Stroke. On 20x20, s = 3.2, and the round caps reach 1.6 past the 10%/90% ends, so
            // they stay within r at 0.4 and 19.6.
            float s = Math.Max(1.8f, Math.Min(r.Width, r.Height) * 0.16f);
            using (Pen p = new Pen(c, s))
            {
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round;
                float cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
                g.DrawLine(p, cx, r.Y + r.Height * 0.10f, cx, r.Y + r.Height * 0.90f);
                g.DrawLine(p, r.X + r.Width * 0.10f, cy, r.X + r.Width * 0.90f, cy);
            }
        }

        public static void Person(Graphics g, RectangleF r, Color c)
        {
            Theme.SetAA(g);
            float s = Stroke(r);
            using (Pen p = new Pen(c, s))
            {
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round;
                // The head radius is based on width only (diameter 52% of width), so in a rect
                // taller or shorter than it is wide the head and shoulders move relative to each
                // other.
                float d = r.Width * 0.26f;
                g.DrawEllipse(p, r.X + r.Width / 2 - d, r.Y + r.Height * 0.06f, d * 2, d * 2);
                // The shoulder box runs from 52% to 114% of the height, past r's bottom, but only
                // its upper half is drawn, so the curve's lowest points sit at the box's middle,
                // 83% of the height.
                RectangleF arc = new RectangleF(r.X + r.Width * 0.16f, r.Y + r.Height * 0.52f,
                                                r.Width * 0.68f, r.Height * 0.62f);
                // Starting at 180 degrees and sweeping 180 traces the top half of the ellipse,
                // left to right through 270 at the top.
                g.DrawArc(p, arc, 180, 180);
            }
        }

        public static void Pencil(Graphics g, RectangleF r, Color c)
        {
            Theme.SetAA(g);
            float s = Stroke(r);
            using (Pen p = new Pen(c, s))
            {
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round; p.LineJoin = LineJoin.Round;
                // The five points form an open outline: the top edge, the long right side down to
                // the tip, then back up the left side to 66% height; the last point is not joined
                // back to the first.
                PointF[] pts = new[]
                {
                    new PointF(r.X + r.Width * 0.62f, r.Y + r.Height * 0.16f),
                    new PointF(r.X + r.Width * 0.86f, r.Y + r.Height * 0.40f),
                    new PointF(r.X + r.Width * 0.38f, r.Y + r.Height * 0.88f),
                    new PointF(r.X + r.Width * 0.12f, r.Y + r.Height * 0.92f),
                    new PointF(r.X + r.Width * 0.16f, r.Y + r.Height * 0.66f)
                };
                g.DrawLines(p, pts);
                // This stroke runs parallel to the first segment (both step equally in x and y)
                // and is offset toward the tip, marking a band across the pencil's head end.
                g.DrawLine(p, r.X + r.Width * 0.55f, r.Y + r.Height * 0.24f,
                              r.X + r.Width * 0.78f, r.Y + r.Height * 0.47f);
            }
        }

        public static void Trash(Graphics g, RectangleF r, Color c)
        {
            Theme.SetAA(g);
            float s = Stroke(r);
            using (Pen p = new Pen(c, s))
            {
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round; p.LineJoin = LineJoin.Round;
                // The lid line, the handle and the top of the bin body all share this y, so the
                // bin hangs from the lid.
                float lidY = r.Y + r.Height * 0.26f;
                g.DrawLine(p, r.X + r.Width * 0.12f, lidY, r.X + r.Width * 0.88f, lidY);
                g.DrawLine(p, r.X + r.Width * 0.38f, lidY, r.X + r.Width * 0.38f, r.Y + r.Height * 0.12f);
                g.DrawLine(p, r.X + r.Width * 0.62f, lidY, r.X + r.Width * 0.62f, r.Y + r.Height * 0.12f);
                g.DrawLine(p, r.X + r.Width * 0.38f, r.Y + r.Height * 0.12f,
                              r.X + r.Width * 0.62f, r.Y + r.Height * 0.12f);
                // The body starts at the lid line, is 60% wide and 62% tall, so its bottom lands
                // at 88% of the height; the corner radius is based on width only.
                RectangleF body = new RectangleF(r.X + r.Width * 0.2f, lidY,
                                                 r.Width * 0.6f, r.Height * 0.62f);
                using (GraphicsPath gp = Theme.Rounded(body, r.Width * 0.08f))
                    g.DrawPath(p, gp);
            }
        }

        public static void Wifi(Graphics g, RectangleF r, Color c)
        {
            Theme.SetAA(g);
            float s = Stroke(r);
            using (Pen p = new Pen(c, s))
            {
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round;
                float cx = r.X + r.Width / 2;
                // The common center sits low at 78% of the height, so the arcs open upward and the
                // dot marks their center.
                float cy = r.Y + r.Height * 0.78f;
                // Radii are 18%, 36% and 54% of the width; on a square rect the outer arc's top
                // reaches 78% - 54% = 24% of the height.
                for (int i = 1; i <= 3; i++)
                {
                    float rad = r.Width * (0.18f * i);
                    // Sweeping from 215 to 325 degrees is symmetric about 270, straight up; on the
                    // outer arc the ends fall near 6% and 94% of the width, inside r.
                    g.DrawArc(p, cx - rad, cy - rad, rad * 2, rad * 2, 215, 110);
                }
                using (SolidBrush b = new SolidBrush(c))
                {
                    // The 2.4 floor keeps the dot from vanishing at small sizes; above 20 pixels
                    // wide, 12% of the width takes over.
                    float d = Math.Max(2.4f, r.Width * 0.12f);
                    g.FillEllipse(b, cx - d / 2, cy - d / 2, d, d);
                }
            }
        }

        public static void Cloud(Graphics g, RectangleF r, Color c)
        {
            Theme.SetAA(g);
            float s = Stroke(r);
            // No caps or joins are set on this pen, so arc and line ends use the default flat cap.
            using (Pen p = new Pen(c, s))
            {
                // Bulutu üç yay + taban çizgisiyle: düz, ikon tarzı.
                float W = r.Width, H = r.Height;
                // left and w are used only to place the base line: its ends fall at about 13% and
                // 87% of the width.
                float left = r.X + W * 0.08f, w = W * 0.84f;
                // baseY plus bh puts the base line at 82% of the height; the three arcs are
                // separate strokes, so whether the outline looks joined depends on their boxes and
                // sweeps meeting near these points.
                float baseY = r.Y + H * 0.42f, bh = H * 0.400f;
                // sol yay (büyük)
                g.DrawArc(p, r.X + W * 0.10f, r.Y + H * 0.34f, W * 0.44f, H * 0.52f, 150f, 210f);
                // orta yay (en yüksek)
                g.DrawArc(p, r.X + W * 0.36f, r.Y + H * 0.12f, W * 0.42f, H * 0.48f, 190f, 200f);
                // alt taban
                g.DrawLine(p, left + w * 0.06f, baseY + bh, left + w * 0.94f, baseY + bh);
                // sağ yay
                g.DrawArc(p, r.X + W * 0.60f, r.Y + H * 0.36f, W * 0.34f, H * 0.40f, 270f, 150f);
            }
        }

        public static void Chevron(Graphics g, RectangleF r, Color c)
        {
            Theme.SetAA(g);
            float s = Stroke(r);
            using (Pen p = new Pen(c, s))
            {
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round;
                // An open three-point polyline pointing right, with its apex at 65% of the width
                // and mid-height; the ends are at 35% of the width, 22% and 78% of the height.
                PointF[] pts = new[]
                {
                    new PointF(r.X + r.Width * 0.35f, r.Y + r.Height * 0.22f),
                    new PointF(r.X + r.Width * 0.65f, r.Y + r.Height * 0.50f),
                    new PointF(r.X + r.Width * 0.35f, r.Y + r.Height * 0.78f)
                };
                g.DrawLines(p, pts);
            }
        }

        // Çıkış: kapıdan dışarı çıkan ok.
        public static void Exit(Graphics g, RectangleF r, Color c)
        {
            Theme.SetAA(g);
            float s = Stroke(r);
            using (Pen p = new Pen(c, s))
            {
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round; p.LineJoin = LineJoin.Round;
                // midY is shared by the arrow shaft and the arrowhead so that both meet at the
                // tip.
                float midY = r.Y + r.Height / 2;
                // kapı (yarım dikdörtgen, sol taraftan açık)
                g.DrawLine(p, r.X + r.Width * 0.58f, r.Y + r.Height * 0.14f, r.X + r.Width * 0.88f, r.Y + r.Height * 0.14f);
                g.DrawLine(p, r.X + r.Width * 0.88f, r.Y + r.Height * 0.14f, r.X + r.Width * 0.88f, r.Y + r.Height * 0.86f);
                g.DrawLine(p, r.X + r.Width * 0.58f, r.Y + r.Height * 0.86f, r.X + r.Width * 0.88f, r.Y + r.Height * 0.86f);
                // ok
                g.DrawLine(p, r.X + r.Width * 0.56f, midY, r.X + r.Width * 0.10f, midY);
                // The head's arms rise and fall by 20% of the height from the tip at 10% of the
                // width, the same point where the shaft ends, so the arrow points left and away
                // from the door.
                g.DrawLines(p, new[]
                {
                    new PointF(r.X + r.Width * 0.30f, midY - r.Height * 0.20f),
                    new PointF(r.X + r.Width * 0.10f, midY),
                    new PointF(r.X + r.Width * 0.30f, midY + r.Height * 0.20f)
                });
            }
        }

        // Cüzdan: kapaklı, üstte kayış, sağ köşede düğme. Bakiyeler için.
        public static void Wallet(Graphics g, RectangleF r, Color c)
        {
            Theme.SetAA(g);
            float s = Stroke(r);
            using (Pen p = new Pen(c, s))
            {
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round; p.LineJoin = LineJoin.Round;
                // The body spans 8% to 92% of the width and 22% to 80% of the height; its top edge
                // is at 22% of the height, the same y as the strap drawn after it, so the strap
                // retraces part of that edge.
                RectangleF body = new RectangleF(r.X + r.Width * 0.08f, r.Y + r.Height * 0.22f,
                                                 r.Width * 0.84f, r.Height * 0.58f);
                using (GraphicsPath gp = Theme.Rounded(body, r.Width * 0.12f))
                    g.DrawPath(p, gp);
                // üstte kayış
                g.DrawLine(p, r.X + r.Width * 0.50f, r.Y + r.Height * 0.22f, r.X + r.Width * 0.84f, r.Y + r.Height * 0.22f);
                // sağ köşede küçük yuvarlak düğme (dolu)
                using (SolidBrush b = new SolidBrush(c))
                {
                    // The button is at least 2.2 pixels wide and sits at 66% of the width and 51%
                    // of the height, which is the body's vertical middle (22% + 58% / 2).
                    float d = Math.Max(2.2f, r.Width * 0.13f);
                    g.FillEllipse(b, r.X + r.Width * 0.66f - d / 2, r.Y + r.Height * 0.51f - d / 2, d, d);
                }
            }
        }

        // Winbox: pencere kare + üst bar + iki çubuk (terminal).
        public static void Winbox(Graphics g, RectangleF r, Color c)
        {
            Theme.SetAA(g);
            float s = Stroke(r);
            using (Pen p = new Pen(c, s))
            {
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round; p.LineJoin = LineJoin.Round;
                // The window spans 14% to 72% of the height, so the later bar drawn at 72% lies on
                // the window's bottom edge, while the title line at 34% crosses its full width.
                RectangleF body = new RectangleF(r.X + r.Width * 0.06f, r.Y + r.Height * 0.14f,
                                                 r.Width * 0.88f, r.Height * 0.58f);
                using (GraphicsPath gp = Theme.Rounded(body, r.Width * 0.12f))
                    g.DrawPath(p, gp);
                // üst bar
                g.DrawLine(p, r.X + r.Width * 0.06f, r.Y + r.Height * 0.34f, r.X + r.Width * 0.94f, r.Y + r.Height * 0.34f);
                // iki mini çubuk (terminal/konsol hissi)
                g.DrawLine(p, r.X + r.Width * 0.30f, r.Y + r.Height * 0.72f, r.X + r.Width * 0.70f, r.Y + r.Height * 0.72f);
                // A short bar at 46% of the height, from 28% to 40% of the width, sits just under
                // the title line like a prompt.
                g.DrawLine(p, r.X + r.Width * 0.28f, r.Y + r.Height * 0.46f, r.X + r.Width * 0.40f, r.Y + r.Height * 0.46f);
            }
        }

        public static void Globe(Graphics g, RectangleF r, Color c)
        {
            Theme.SetAA(g);
            float s = Stroke(r);
            using (Pen p = new Pen(c, s))
            {
                // The diameter comes from the shorter side, so the globe stays round in a
                // non-square rect; the meridian ellipse is 56% as wide and the full height,
                // sharing the same center.
                float d = Math.Min(r.Width, r.Height) * 0.82f;
                float cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
                g.DrawEllipse(p, cx - d / 2, cy - d / 2, d, d);                 // dış daire
                g.DrawEllipse(p, cx - d * 0.28f, cy - d / 2, d * 0.56f, d);     // dikey elips (meridyen)
                g.DrawLine(p, cx - d / 2, cy, cx + d / 2, cy);                  // ekvator
            }
        }

        public static void Shield(Graphics g, RectangleF r, Color c)
        {
            Theme.SetAA(g);
            float s = Stroke(r);
            using (Pen p = new Pen(c, s))
            {
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round; p.LineJoin = LineJoin.Round;
                PointF[] pts = new[]
                {
                    new PointF(r.X + r.Width * 0.5f, r.Y + r.Height * 0.08f),
                    new PointF(r.X + r.Width * 0.88f, r.Y + r.Height * 0.26f),
                    new PointF(r.X + r.Width * 0.78f, r.Y + r.Height * 0.72f),
                    new PointF(r.X + r.Width * 0.5f, r.Y + r.Height * 0.92f),
                    new PointF(r.X + r.Width * 0.22f, r.Y + r.Height * 0.72f),
                    new PointF(r.X + r.Width * 0.12f, r.Y + r.Height * 0.26f)
                };
                // Repeating pts[0] at the end closes the outline with DrawLines, so the round
                // joins apply at every corner except the start, where the two round caps overlap
                // instead.
                g.DrawLines(p, new PointF[] { pts[0], pts[1], pts[2], pts[3], pts[4], pts[5], pts[0] });
            }
        }

        public static void Key(Graphics g, RectangleF r, Color c)
        {
            Theme.SetAA(g);
            float s = Stroke(r);
            using (Pen p = new Pen(c, s))
            {
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round;
                // The ring's diameter uses the width for both axes, so it stays a circle; its
                // center is near 27% of the width and 31% of the height on a square rect.
                float ring = r.Width * 0.34f;
                g.DrawEllipse(p, r.X + r.Width * 0.10f, r.Y + r.Height * 0.14f, ring, ring);
                // The shaft starts near the ring's lower-right side and runs to the bottom-right
                // corner area.
                g.DrawLine(p, r.X + r.Width * 0.40f, r.Y + r.Height * 0.42f, r.X + r.Width * 0.90f, r.Y + r.Height * 0.86f);
                // Both teeth start on the shaft (at x = 66% the shaft's y is about 65%, at x = 78%
                // about 75%) and point up-right, away from it.
                g.DrawLine(p, r.X + r.Width * 0.66f, r.Y + r.Height * 0.64f, r.X + r.Width * 0.76f, r.Y + r.Height * 0.54f);
                g.DrawLine(p, r.X + r.Width * 0.78f, r.Y + r.Height * 0.76f, r.X + r.Width * 0.88f, r.Y + r.Height * 0.66f);
            }
        }

        public static void Brush(Graphics g, RectangleF r, Color c)
        {
            Theme.SetAA(g);
            float s = Stroke(r);
            using (Pen p = new Pen(c, s))
            {
                // The handle ends at 34%, 64%, the first and last point of the tip outline, so the
                // handle and tip meet at one vertex.
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round; p.LineJoin = LineJoin.Round;
                // Fırça kolu (üstten alta çapraz)
                g.DrawLine(p, r.X + r.Width * 0.86f, r.Y + r.Height * 0.12f, r.X + r.Width * 0.34f, r.Y + r.Height * 0.64f);
                // Fırça ucu (trapez)
                g.DrawLines(p, new[]
                {
                    new PointF(r.X + r.Width * 0.34f, r.Y + r.Height * 0.64f),
                    new PointF(r.X + r.Width * 0.44f, r.Y + r.Height * 0.74f),
                    new PointF(r.X + r.Width * 0.20f, r.Y + r.Height * 0.92f),
                    new PointF(r.X + r.Width * 0.10f, r.Y + r.Height * 0.82f),
                    new PointF(r.X + r.Width * 0.34f, r.Y + r.Height * 0.64f)
                });
            }
        }

        public static void Wrench(Graphics g, RectangleF r, Color c)
        {
            Theme.SetAA(g);
            float s = Stroke(r);
            using (Pen p = new Pen(c, s))
            {
                // The jaw circle uses 42% of the width for both axes, so it stays round; the shaft
                // goes diagonally down-right and the crosspiece at the far end has direction (1,
                // -1), perpendicular to the shaft's (1, 1).
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round; p.LineJoin = LineJoin.Round;
                // Yarım daire (anahtar ağzı)
                float d = r.Width * 0.42f;
                // The arc starts at 40° and sweeps 250°, leaving a gap that forms the jaw opening.
                // The shaft starts at 0.42, near the arc's 40° end; the arc's bounding box ends at 0.48.
                g.DrawArc(p, r.X + r.Width * 0.06f, r.Y + r.Height * 0.04f, d, d, 40f, 250f);
                // İniş
                g.DrawLine(p, r.X + r.Width * 0.42f, r.Y + r.Height * 0.42f, r.X + r.Width * 0.86f, r.Y + r.Height * 0.86f);
                // Çapraz çıkıntı
                g.DrawLine(p, r.X + r.Width * 0.62f, r.Y + r.Height * 0.86f, r.X + r.Width * 0.92f, r.Y + r.Height * 0.56f);
            }
        }

        public static void Ticket(Graphics g, RectangleF r, Color c)
        {
            Theme.SetAA(g);
            float s = Stroke(r);
            using (Pen p = new Pen(c, s))
            {
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round; p.LineJoin = LineJoin.Round;
                // Bilet kartı (yatay)
                RectangleF body = new RectangleF(r.X + r.Width * 0.06f, r.Y + r.Height * 0.22f, r.Width * 0.88f, r.Height * 0.56f);
                // The card runs from 22% to 78% of the height, and the dotted divider runs from
                // 26% to 74%, so it stays inside the card's top and bottom edges.
                using (GraphicsPath gp = Theme.Rounded(body, r.Width * 0.12f))
                    g.DrawPath(p, gp);
                // Ortadan ayrılma çizgisi (kesik çizgi tarzı)
                using (Pen dash = new Pen(c, s))
                {
                    // A second pen of the same width carries the dot style so that the main pen
                    // keeps solid lines; this pen has no round caps set.
                    dash.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
                    g.DrawLine(dash, r.X + r.Width * 0.50f, r.Y + r.Height * 0.26f, r.X + r.Width * 0.50f, r.Y + r.Height * 0.74f);
                }
            }
        }

        public static void Printer(Graphics g, RectangleF r, Color c)
        {
            Theme.SetAA(g);
            float s = Stroke(r);
            using (Pen p = new Pen(c, s))
            {
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round; p.LineJoin = LineJoin.Round;
                // Üst bant (kâğıt çıkışı)
                g.DrawLine(p, r.X + r.Width * 0.30f, r.Y + r.Height * 0.16f, r.X + r.Width * 0.70f, r.Y + r.Height * 0.16f);
                // The two uprights drop from the top band to 34% of the height, where the body's
                // top edge begins, forming an open-bottomed paper tray.
                g.DrawLine(p, r.X + r.Width * 0.30f, r.Y + r.Height * 0.16f, r.X + r.Width * 0.30f, r.Y + r.Height * 0.34f);
                g.DrawLine(p, r.X + r.Width * 0.70f, r.Y + r.Height * 0.16f, r.X + r.Width * 0.70f, r.Y + r.Height * 0.34f);
                // Gövde
                RectangleF box = new RectangleF(r.X + r.Width * 0.08f, r.Y + r.Height * 0.34f, r.Width * 0.84f, r.Height * 0.34f);
                // The body fills 34% to 68% of the height, with a corner radius of 10% of the
                // width.
                using (GraphicsPath gp = Theme.Rounded(box, r.Width * 0.10f))
                    g.DrawPath(p, gp);
                // Alttan çıkan kâğıt
                g.DrawLine(p, r.X + r.Width * 0.30f, r.Y + r.Height * 0.68f, r.X + r.Width * 0.70f, r.Y + r.Height * 0.68f);
                // The paper's top edge at 68% lies on the body's bottom edge; the paper is drawn
                // as four separate lines instead of a rectangle path.
                g.DrawLine(p, r.X + r.Width * 0.70f, r.Y + r.Height * 0.68f, r.X + r.Width * 0.70f, r.Y + r.Height * 0.88f);
                // The bottom edge at 88% stays inside r with room for the round caps.
                g.DrawLine(p, r.X + r.Width * 0.30f, r.Y + r.Height * 0.88f, r.X + r.Width * 0.70f, r.Y + r.Height * 0.88f);
                // Sol kenarı tamamlar (kâğıt tarafı)
                g.DrawLine(p, r.X + r.Width * 0.30f, r.Y + r.Height * 0.68f, r.X + r.Width * 0.30f, r.Y + r.Height * 0.88f);
            }
        }

        public static void FileGlyph(Graphics g, RectangleF r, Color c)
        {
            Theme.SetAA(g);
            float s = Stroke(r);
            using (Pen p = new Pen(c, s))
            {
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round; p.LineJoin = LineJoin.Round;
                // Sayfa kenarları (sağ üst köşe kırık)
                g.DrawLines(p, new[]
                {
                    new PointF(r.X + r.Width * 0.24f, r.Y + r.Height * 0.10f),
                    new PointF(r.X + r.Width * 0.62f, r.Y + r.Height * 0.10f),
                    new PointF(r.X + r.Width * 0.80f, r.Y + r.Height * 0.30f),
                    new PointF(r.X + r.Width * 0.80f, r.Y + r.Height * 0.90f),
                    new PointF(r.X + r.Width * 0.24f, r.Y + r.Height * 0.90f),
                    new PointF(r.X + r.Width * 0.24f, r.Y + r.Height * 0.10f)
                });
                // Köşe kesik
                g.DrawLine(p, r.X + r.Width * 0.62f, r.Y + r.Height * 0.10f, r.X + r.Width * 0.62f, r.Y + r.Height * 0.30f);
                // Together with the diagonal from 62%, 10% to 80%, 30% in the outline, these two
                // lines close the folded-corner triangle.
                g.DrawLine(p, r.X + r.Width * 0.62f, r.Y + r.Height * 0.30f, r.X + r.Width * 0.80f, r.Y + r.Height * 0.30f);
            }
        }

        public static void Search(Graphics g, RectangleF r, Color c)
        {
            Theme.SetAA(g);
            float s = Stroke(r);
            using (Pen p = new Pen(c, s))
            {
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round;
                // The lens diameter uses the width for both axes; its center is at 40%, 40% and
                // its radius is 28% on a square rect.
                float rr = r.Width * 0.56f;
                g.DrawEllipse(p, r.X + r.Width * 0.12f, r.Y + r.Height * 0.12f, rr, rr);
                // The handle starts at 60%, 60%, about where the lens rim crosses the 45-degree
                // diagonal (40% + 28% x 0.707, about 59.8%), so the two meet on a square rect.
                g.DrawLine(p, r.X + r.Width * 0.60f, r.Y + r.Height * 0.60f, r.X + r.Width * 0.88f, r.Y + r.Height * 0.88f);
            }
        }

        public static void Chart(Graphics g, RectangleF r, Color c)
        {
            Theme.SetAA(g);
            float s = Stroke(r);
            using (Pen p = new Pen(c, s))
            {
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round;
                // Zemin
                g.DrawLine(p, r.X + r.Width * 0.16f, r.Y + r.Height * 0.86f, r.X + r.Width * 0.90f, r.Y + r.Height * 0.86f);
                // The axes form an L with the baseline at 86% of the height and the vertical axis
                // rising to 14%.
                g.DrawLine(p, r.X + r.Width * 0.16f, r.Y + r.Height * 0.86f, r.X + r.Width * 0.16f, r.Y + r.Height * 0.14f);
                // Barlar
                g.DrawLine(p, r.X + r.Width * 0.34f, r.Y + r.Height * 0.86f, r.X + r.Width * 0.34f, r.Y + r.Height * 0.56f);
                // The bars are thick stroked lines standing on the baseline; their heights are
                // 30%, 50% and 22% of the height from left to right.
                g.DrawLine(p, r.X + r.Width * 0.52f, r.Y + r.Height * 0.86f, r.X + r.Width * 0.52f, r.Y + r.Height * 0.36f);
                g.DrawLine(p, r.X + r.Width * 0.70f, r.Y + r.Height * 0.86f, r.X + r.Width * 0.70f, r.Y + r.Height * 0.64f);
            }
        }

        public static void Bolt(Graphics g, RectangleF r, Color c)
        {
            Theme.SetAA(g);
            // Şimşek: dolu çokgen
            using (SolidBrush b = new SolidBrush(c))
            {
                // Six vertices trace the zigzag; FillPolygon closes the shape itself, and no pen
                // or Stroke is used, so only r sets the size.
                PointF[] pts = new[]
                {
                    new PointF(r.X + r.Width * 0.56f, r.Y + r.Height * 0.06f),
                    new PointF(r.X + r.Width * 0.22f, r.Y + r.Height * 0.54f),
                    new PointF(r.X + r.Width * 0.46f, r.Y + r.Height * 0.54f),
                    new PointF(r.X + r.Width * 0.40f, r.Y + r.Height * 0.94f),
                    new PointF(r.X + r.Width * 0.80f, r.Y + r.Height * 0.42f),
                    new PointF(r.X + r.Width * 0.54f, r.Y + r.Height * 0.42f)
                };
                // Because the shape is filled instead of stroked, its edges do not thicken on
                // large icons as the stroked icons do.
                g.FillPolygon(b, pts);
            }
        }

        public static void Download(Graphics g, RectangleF r, Color c)
        {
            Theme.SetAA(g);
            float s = Stroke(r);
            using (Pen p = new Pen(c, s))
            {
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round; p.LineJoin = LineJoin.Round;
                // Aşağı ok gövdesi + taban
                g.DrawLine(p, r.X + r.Width * 0.50f, r.Y + r.Height * 0.12f, r.X + r.Width * 0.50f, r.Y + r.Height * 0.62f);
                // The head's apex at 64% sits just below the shaft's end at 62%, so with round
                // caps the shaft meets the tip without a gap.
                g.DrawLines(p, new[]
                {
                    new PointF(r.X + r.Width * 0.30f, r.Y + r.Height * 0.44f),
                    new PointF(r.X + r.Width * 0.50f, r.Y + r.Height * 0.64f),
                    new PointF(r.X + r.Width * 0.70f, r.Y + r.Height * 0.44f)
                });
                // The tray line at 84% of the height spans 20% to 80% of the width, below the
                // arrow tip.
                g.DrawLine(p, r.X + r.Width * 0.20f, r.Y + r.Height * 0.84f, r.X + r.Width * 0.80f, r.Y + r.Height * 0.84f);
            }
        }
    }
}
