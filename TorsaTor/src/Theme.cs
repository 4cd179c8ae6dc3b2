using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Reflection;

namespace TorsaTor
{
    /// <summary>
    /// Sizes, fonts, colours and rounded shapes shared by every screen. All sizes are written in
    /// 96-DPI design units and go through Sp/Spf, so one Scale set in Program.Main fits the monitor.
    /// </summary>
    public static class Theme
    {
        public static float Scale = 1f;
        const string FontName = "Segoe UI";

        public static int Sp(float v) { return (int)Math.Round(v * Scale); }
        public static float Spf(float v) { return v * Scale; }

        // Point sizes already follow the monitor DPI, so fonts are not multiplied by Scale. Every
        // call makes a new Font: callers dispose theirs, or hand them to a control.
        public static Font F(float size) { return new Font(FontName, size, FontStyle.Regular, GraphicsUnit.Point); }
        public static Font FB(float size) { return new Font(FontName, size, FontStyle.Bold, GraphicsUnit.Point); }

        public static readonly Color Bg = Hex("#F4F8FB");
        public static readonly Color White = Color.White;
        public static readonly Color Card = Color.White;
        public static readonly Color Text = Hex("#0F1E2D");
        public static readonly Color Text2 = Hex("#4A5B6C");
        public static readonly Color Text3 = Hex("#8A99A8");
        public static readonly Color Line = Hex("#DCE5EE");
        public static readonly Color Blue = Hex("#027FB5");
        public static readonly Color BlueDark = Hex("#0A6E9C");
        public static readonly Color BlueDeep = Hex("#075277");
        public static readonly Color BlueLight = Hex("#E3F1F8");
        public static readonly Color BlueSoft = Hex("#EEF6FB");
        public static readonly Color Slate = Hex("#52637A");
        public static readonly Color SlateSoft = Hex("#EDF1F5");
        public static readonly Color Green = Hex("#1F9D55");
        public static readonly Color GreenSoft = Hex("#E3F5EA");
        public static readonly Color Amber = Hex("#E59A0B");
        public static readonly Color AmberSoft = Hex("#FDF3DC");
        public static readonly Color Red = Hex("#D9453D");
        public static readonly Color RedSoft = Hex("#FBE7E5");

        // Older names still used by some forms.
        public static readonly Color Brand = Blue;
        public static readonly Color BrandDark = BlueDark;
        public static readonly Color BrandDeep = BlueDeep;
        public static readonly Color TextPrimary = Text;
        public static readonly Color TextSecondary = Text2;
        public static readonly Color TextMuted = Text3;
        public static readonly Color Stroke = Line;
        public static readonly Color Hover = BlueSoft;
        public static readonly Color Success = Green;
        public static readonly Color Warning = Amber;
        public static readonly Color Danger = Red;

        /// <summary>"#RRGGBB" or "RRGGBB".</summary>
        public static Color Hex(string hex)
        {
            string h = hex.TrimStart('#');
            return Color.FromArgb(Convert.ToInt32(h.Substring(0, 2), 16), Convert.ToInt32(h.Substring(2, 2), 16), Convert.ToInt32(h.Substring(4, 2), 16));
        }

        public static Color Alpha(Color c, int a) { return Color.FromArgb(Math.Max(0, Math.Min(255, a)), c); }

        public static StringFormat SF(StringAlignment h, StringAlignment v)
        {
            StringFormat f = new StringFormat();
            f.Alignment = h;
            f.LineAlignment = v;
            return f;
        }

        public static void SetAA(Graphics g)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        }

        public static void DrawText(Graphics g, string text, Font f, Color c, float x, float y)
        {
            using (SolidBrush b = new SolidBrush(c)) g.DrawString(text ?? "", f, b, x, y);
        }

        /// <summary>
        /// Rounded rectangle path. The radius is clamped to half the short side, so a small or
        /// empty rectangle still gives a valid (possibly degenerate) path instead of throwing.
        /// </summary>
        public static GraphicsPath Rounded(RectangleF r, float radius)
        {
            GraphicsPath p = new GraphicsPath();
            float d = Math.Min(radius * 2, Math.Min(r.Width, r.Height));
            if (d <= 0.5f) { p.AddRectangle(r); return p; }
            p.AddArc(r.X, r.Y, d, d, 180, 90);
            p.AddArc(r.Right - d, r.Y, d, d, 270, 90);
            p.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90);
            p.AddArc(r.X, r.Bottom - d, d, d, 90, 90);
            p.CloseFigure();
            return p;
        }

        /// <summary>Square top corners, rounded bottom corners (header strips).</summary>
        public static GraphicsPath BottomRounded(RectangleF r, float radius)
        {
            GraphicsPath p = new GraphicsPath();
            float d = Math.Min(radius * 2, Math.Min(r.Width, r.Height));
            if (d <= 0.5f) { p.AddRectangle(r); return p; }
            p.AddLine(r.X, r.Y, r.Right, r.Y);
            p.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90);
            p.AddArc(r.X, r.Bottom - d, d, d, 90, 90);
            p.CloseFigure();
            return p;
        }

        public static void FillRounded(Graphics g, RectangleF r, float radius, Brush b)
        {
            using (GraphicsPath p = Rounded(r, radius)) g.FillPath(b, p);
        }

        public static void DrawRounded(Graphics g, RectangleF r, float radius, Pen pen)
        {
            using (GraphicsPath p = Rounded(r, radius)) g.DrawPath(pen, p);
        }

        /// <summary>
        /// Soft drop shadow under a rounded card: growing, slightly lowered outlines with rising
        /// alpha, the same drawing as LoginForm's card shadow. depth is the number of rings.
        /// </summary>
        public static void Shadow(Graphics g, RectangleF r, float radius, int depth)
        {
            for (int i = depth; i >= 1; i--)
            {
                RectangleF rr = r;
                rr.Inflate(i, i);
                rr.Offset(0, 1);
                int alpha = 8 + (depth - i) * 4;
                using (SolidBrush sh = new SolidBrush(Color.FromArgb(alpha, 20, 60, 90)))
                    FillRounded(g, rr, radius + i, sh);
            }
        }

        /// <summary>
        /// The card rectangle inside a w×h control, inset to leave room for the shadow. margin is
        /// 0 when the control is too small for a shadow, and the card then fills it.
        /// </summary>
        public static RectangleF CardInset(int w, int h, out int margin)
        {
            margin = Sp(3);
            RectangleF r = new RectangleF(margin + 0.5f, margin + 0.5f, w - 1 - margin * 2, h - 1 - margin * 2);
            if (r.Width <= Sp(10) || r.Height <= Sp(10))
            {
                margin = 0;
                r = new RectangleF(0.5f, 0.5f, Math.Max(0, w - 1), Math.Max(0, h - 1));
            }
            return r;
        }

        /// <summary>The application icon from the embedded resources; null when absent.</summary>
        public static Icon LoadIcon()
        {
            try
            {
                using (Stream s = Resource("nstp.ico")) return s == null ? null : new Icon(s);
            }
            catch (Exception) { return null; }
        }

        /// <summary>An embedded image by file name; null when absent. Never throws.</summary>
        public static Image LoadImage(string name)
        {
            try
            {
                // The bitmap keeps reading its stream, so the stream is not disposed here.
                Stream s = Resource(name);
                return s == null ? null : Image.FromStream(s);
            }
            catch (Exception) { return null; }
        }

        static Stream Resource(string name)
        {
            Assembly a = typeof(Theme).Assembly;
            foreach (string n in a.GetManifestResourceNames())
                if (n.EndsWith(name, StringComparison.OrdinalIgnoreCase)) return a.GetManifestResourceStream(n);
            return null;
        }
    }
}
