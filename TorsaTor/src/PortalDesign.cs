using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace TorsaTor {
    /// The hotspot login page the customer sees: wording, contacts, colours, layout and
    /// pictures. Kept as JSON beside the other stores; TemplateInstaller turns it into the
    /// router's HTML files.
    public class PortalDesign {
        public string Brand = "TICKET PRO";
        public string Title = "Welcome";
        public string Subtitle = "Enter your voucher code to connect";
        public string Button = "Connect";                  // button text
        public string Footer = "Powered by Ticket Pro";
        public string Phone = "", Telegram = "", Facebook = "", Notice = "";
        public string Primary = "#027FB5", ButtonColor = "#027FB5", PageColor = "#F4F8FB";
        public string Layout = "card";                     // card | glass | dark
        public string LogoPath, BgPath, TemplateId;        // null when unset
        public bool ShowPrices = true;

        /// A colour chip of the form's Theme row. Its name shadows TorsaTor.Theme inside this
        /// class, so the global one must be written out in full here.
        public class Theme {
            public string Name, Accent, Button, Page;
            public Theme(string name, string accent, string button, string page) { Name = name; Accent = accent; Button = button; Page = page; }
        }

        // At most seven: the form gives each chip 64 px of a 480 px row.
        public static readonly List<Theme> Themes = new List<Theme> {
            new Theme("Blue", "#027FB5", "#027FB5", "#F4F8FB"),
            new Theme("Teal", "#0FA3A3", "#0FA3A3", "#F0FAFA"),
            new Theme("Green", "#1E9E62", "#1E9E62", "#F1FAF5"),
            new Theme("Purple", "#6E5DD8", "#6E5DD8", "#F5F3FD"),
            new Theme("Orange", "#E8703A", "#E8703A", "#FDF5F0"),
            new Theme("Red", "#D9453D", "#D9453D", "#FDF2F1"),
            new Theme("Dark", "#0FA3A3", "#0FA3A3", "#0E1726"),
        };

        public static PortalDesign Default() { return new PortalDesign(); }

        // Every field is a string or a bool, so a shallow copy is a full one.
        public PortalDesign Clone() { return (PortalDesign)MemberwiseClone(); }

        /// "#RRGGBB" in upper case from "#rrggbb" or "rrggbb"; null for anything else, which the
        /// form's colour picker refuses.
        public static string NormHex(string h) {
            string s = (h ?? "").Trim().TrimStart('#');
            return Regex.IsMatch(s, "^[0-9A-Fa-f]{6}$") ? "#" + s.ToUpperInvariant() : null;
        }

        // A stored colour that is no longer valid falls back to the default design's.
        public string AccentHex() { return NormHex(Primary) ?? "#027FB5"; }
        public string ButtonHex() { return NormHex(ButtonColor) ?? AccentHex(); }
        public string PageHex() { return NormHex(PageColor) ?? "#F4F8FB"; }

        public static string FilePath() {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorsaTor");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return Path.Combine(dir, "portal_design.json");
        }

        public static PortalDesign Load() {
            PortalDesign d = new PortalDesign();
            try {
                if (!File.Exists(FilePath())) return d;
                object o = Json.Parse(File.ReadAllText(FilePath(), Encoding.UTF8));
                if (Json.AsObj(o) == null) return d;
                d.Brand = Json.S(o, "brand", d.Brand); d.Title = Json.S(o, "title", d.Title);
                d.Subtitle = Json.S(o, "subtitle", d.Subtitle); d.Button = Json.S(o, "button", d.Button);
                d.Footer = Json.S(o, "footer", d.Footer); d.Phone = Json.S(o, "phone", d.Phone);
                d.Telegram = Json.S(o, "telegram", d.Telegram); d.Facebook = Json.S(o, "facebook", d.Facebook);
                d.Notice = Json.S(o, "notice", d.Notice);
                d.Primary = Json.S(o, "primary", d.Primary); d.ButtonColor = Json.S(o, "buttonColor", d.ButtonColor);
                d.PageColor = Json.S(o, "pageColor", d.PageColor); d.Layout = Json.S(o, "layout", d.Layout);
                d.ShowPrices = Json.B(o, "showPrices", d.ShowPrices);
                // Json.S never gives null, so an empty path or id reads back as unset.
                d.LogoPath = Unset(Json.S(o, "logoPath")); d.BgPath = Unset(Json.S(o, "bgPath"));
                d.TemplateId = Unset(Json.S(o, "templateId"));
            } catch { /* defaults stand */ }
            return d;
        }

        public static void Save(PortalDesign d) {
            string[] keys = { "brand", "title", "subtitle", "button", "footer", "phone", "telegram", "facebook", "notice",
                              "primary", "buttonColor", "pageColor", "layout", "logoPath", "bgPath", "templateId" };
            string[] vals = { d.Brand, d.Title, d.Subtitle, d.Button, d.Footer, d.Phone, d.Telegram, d.Facebook, d.Notice,
                              d.Primary, d.ButtonColor, d.PageColor, d.Layout, d.LogoPath, d.BgPath, d.TemplateId };
            StringBuilder sb = new StringBuilder("{\n");
            for (int i = 0; i < keys.Length; i++) sb.Append("  \"").Append(keys[i]).Append("\": \"").Append(Json.Escape(vals[i])).Append("\",\n");
            sb.Append("  \"showPrices\": ").Append(d.ShowPrices ? "true" : "false").Append("\n}\n");
            // Save errors are ignored like the other stores'; the design in memory still applies.
            try { File.WriteAllText(FilePath(), sb.ToString(), new UTF8Encoding(false)); } catch { }
            // Pictures the saved design no longer uses (cleared, replaced, or the unfitted copies
            // the form makes before PortalImages.Fit) leave the portal folder now.
            try {
                foreach (string f in Directory.GetFiles(Path.Combine(Path.GetDirectoryName(FilePath()), "portal")))
                    if (f != d.LogoPath && f != d.BgPath) File.Delete(f);
            } catch { }
        }

        static string Unset(string s) { return s.Length == 0 ? null : s; }
    }

    /// One ready-made login page of PortalTemplates' library.
    public class PortalTemplate {
        public string Id, Name, Category, Layout, Primary, Button, Page, Title, Subtitle, ButtonLabel, Footer, Brand;
        // Embedded resource names for the store's thumbnail and the page background. No art is
        // embedded yet, so both resolve to null and the store draws a plain tile.
        public string ThumbRes, BgRes;

        public PortalTemplate(string id, string name, string category, string layout, string primary, string button, string page,
                              string title, string subtitle, string buttonLabel, string footer, string brand) {
            Id = id; Name = name; Category = category; Layout = layout; Primary = primary; Button = button; Page = page;
            Title = title; Subtitle = subtitle; ButtonLabel = buttonLabel; Footer = footer; Brand = brand;
            ThumbRes = "portal/" + id + "-thumb.jpg"; BgRes = "portal/" + id + ".jpg";
        }
    }

    /// Pictures for the login page, fitted to what a phone needs before they go to the router.
    public static class PortalImages {
        /// Writes a scaled copy of a logo (PNG, keeps transparency) or background (JPEG) into
        /// %APPDATA%\TorsaTor\portal and returns its path. A "-fit" file is returned as it is, so
        /// Save & Install can pass kept paths through again; null, empty or missing paths too.
        public static string Fit(string path, bool background) {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return path;
            if (Path.GetFileNameWithoutExtension(path).EndsWith("-fit")) return path;
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorsaTor", "portal");
            Directory.CreateDirectory(dir);
            string dest = Path.Combine(dir, Path.GetFileNameWithoutExtension(path) + "-fit" + (background ? ".jpg" : ".png"));
            int max = background ? 1600 : 320;
            using (Image src = Image.FromFile(path)) {
                double k = Math.Min(1.0, (double)max / Math.Max(src.Width, src.Height));
                int w = Math.Max(1, (int)(src.Width * k)), h = Math.Max(1, (int)(src.Height * k));
                using (Bitmap bmp = new Bitmap(w, h))
                using (Graphics g = Graphics.FromImage(bmp)) {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(src, 0, 0, w, h);
                    if (!background) { bmp.Save(dest, ImageFormat.Png); return dest; }
                    // Quality 80 keeps a full-screen background small enough for a slow hotspot.
                    ImageCodecInfo jpg = Array.Find(ImageCodecInfo.GetImageEncoders(), c => c.FormatID == ImageFormat.Jpeg.Guid);
                    using (EncoderParameters ep = new EncoderParameters(1)) {
                        ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 80L);
                        bmp.Save(dest, jpg, ep);
                    }
                }
            }
            return dest;
        }
    }
}
