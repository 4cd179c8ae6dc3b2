using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace TorsaTor {
    /// Turns a PortalDesign into the pages RouterOS serves from the hotspot profile's
    /// html-directory, and uploads them over FTP. The pages use RouterOS's own $(...) variables;
    /// the preview is the same login page with those variables filled in locally.
    public static class TemplateInstaller {
        const string LOGO = "logo.png", BG = "bg.jpg";       // names PortalImages.Fit's formats match

        // The router's plans with prices, for the login page's price list ("" when none).
        public static string BuildPlanList(List<Plan> plans) {
            if (plans == null || plans.Count == 0) return "";
            StringBuilder sb = new StringBuilder("<div class=\"plans\">");
            foreach (Plan p in plans) sb.Append("<div class=\"plan\"><span>").Append(H(p.Name)).Append("</span><b>").Append(H(p.PriceText)).Append("</b></div>");
            return sb.Append("</div>").ToString();
        }

        public static string BuildPreviewHtml(PortalDesign d, string planHtml) {
            string html = LoginPage(d, planHtml, DataUri(d.LogoPath, "image/png"), DataUri(d.BgPath, "image/jpeg"));
            // No router fills the variables here: conditional blocks (the error box) go, links
            // lead nowhere, and values are blank.
            html = Regex.Replace(html, @"\$\(if [^)]*\)[\s\S]*?\$\(endif\)", "");
            html = Regex.Replace(html, @"\$\(link-[^)]*\)", "#");
            return Regex.Replace(html, @"\$\([^)]*\)", "");
        }

        /// login.html first (MikrotikClient.TemplateInstalled looks for it), then the other pages
        /// the hotspot serves, then the pictures that are set. A null plan list means no prices.
        public static Dictionary<string, byte[]> BuildFiles(PortalDesign d, string planHtmlOrNull) {
            bool logo = Exists(d.LogoPath), bg = Exists(d.BgPath);
            Dictionary<string, byte[]> f = new Dictionary<string, byte[]>();
            f["login.html"] = U(LoginPage(d, planHtmlOrNull, logo ? LOGO : null, bg ? BG : null));
            string b = bg ? BG : null;
            f["alogin.html"] = U(Page(d, b, "<meta http-equiv=\"refresh\" content=\"2; url=$(link-redirect)\">",
                "<h1>You are connected</h1><p class=\"sub\">Taking you on in a moment\u2026</p><a class=\"btn\" href=\"$(link-redirect)\">Continue</a>"));
            f["status.html"] = U(Page(d, b, "$(if refresh-timeout)<meta http-equiv=\"refresh\" content=\"$(refresh-timeout-secs)\">$(endif)",
                "<h1>You are connected</h1><table>" + Row("Code", "$(username)") + Row("IP address", "$(ip)") + Row("Connected", "$(uptime)") +
                "$(if session-time-left)" + Row("Time left", "$(session-time-left)") + "$(endif)" + Row("Down / up", "$(bytes-out-nice) / $(bytes-in-nice)") +
                "</table><form action=\"$(link-logout)\" name=\"logout\" method=\"post\"><input type=\"hidden\" name=\"erase-cookie\" value=\"on\"><button type=\"submit\">Log out</button></form>"));
            f["logout.html"] = U(Page(d, b, "", "<h1>You are logged out</h1><table>" + Row("Code", "$(username)") + Row("IP address", "$(ip)") +
                Row("Session", "$(uptime)") + Row("Down / up", "$(bytes-out-nice) / $(bytes-in-nice)") +
                "</table><form action=\"$(link-login)\" name=\"login\" method=\"post\"><button type=\"submit\">Log in again</button></form>"));
            f["error.html"] = U(Page(d, b, "", "<h1>Something went wrong</h1><div class=\"err\">$(error)</div><a class=\"btn\" href=\"$(link-login)\">Back to login</a>"));
            f["rlogin.html"] = U(Bounce("Hotspot login required"));
            f["redirect.html"] = U(Bounce("Hotspot redirect"));
            if (logo) f[LOGO] = File.ReadAllBytes(d.LogoPath);
            if (bg) f[BG] = File.ReadAllBytes(d.BgPath);
            return f;
        }

        /// Stores every file in every directory over one FTP session to the router's host and FTP
        /// port. Any failure surfaces as FtpException; the lines name what was uploaded.
        public static List<string> Upload(RouterConfig r, List<string> dirs, Dictionary<string, byte[]> files) {
            if (dirs == null || dirs.Count == 0) throw new FtpException("no hotspot directory to upload to");
            List<string> lines = new List<string>();
            FtpUploader ftp = new FtpUploader(r.Host, r.User, r.Password, r.FtpPort, 15000);
            try {
                ftp.Connect();
                foreach (string dir in dirs) {
                    ftp.EnsureDir(dir);
                    foreach (KeyValuePair<string, byte[]> kv in files) {
                        ftp.Store(kv.Key, kv.Value);
                        lines.Add(dir + "/" + kv.Key + " (" + kv.Value.Length + " bytes)");
                    }
                }
            } catch (FtpException) { throw; }
            // A dropped connection shows up as an IO or socket error; callers catch FtpException.
            catch (Exception e) { throw new FtpException("upload failed: " + e.Message); }
            finally { ftp.Quit(); }
            return lines;
        }

        // ---- pages ----

        // A plain POST of username + password to $(link-login-only): login-by is http-pap, and a
        // voucher's code is both its user name and its password.
        static string LoginPage(PortalDesign d, string planHtml, string logoSrc, string bgSrc) {
            StringBuilder sb = new StringBuilder();
            if (logoSrc != null) sb.Append("<img class=\"logo\" src=\"").Append(logoSrc).Append("\" alt=\"\">");
            sb.Append("<div class=\"brand\">").Append(H(d.Brand)).Append("</div><h1>").Append(H(d.Title)).Append("</h1><p class=\"sub\">").Append(H(d.Subtitle)).Append("</p>");
            if (!string.IsNullOrEmpty(d.Notice)) sb.Append("<div class=\"notice\">").Append(H(d.Notice)).Append("</div>");
            sb.Append("$(if error)<div class=\"err\">$(error)</div>$(endif)");
            sb.Append("<form name=\"login\" action=\"$(link-login-only)\" method=\"post\" onsubmit=\"this.password.value=this.username.value\">");
            sb.Append("<input type=\"hidden\" name=\"dst\" value=\"$(link-orig)\"><input type=\"hidden\" name=\"popup\" value=\"true\"><input type=\"hidden\" name=\"password\">");
            sb.Append("<input type=\"text\" name=\"username\" value=\"$(username)\" placeholder=\"Voucher code\" autocomplete=\"off\" autocapitalize=\"characters\">");
            sb.Append("<button type=\"submit\">").Append(H(d.Button)).Append("</button></form>");
            if (d.ShowPrices && !string.IsNullOrEmpty(planHtml)) sb.Append(planHtml);
            List<string> contact = new List<string>();
            if (!string.IsNullOrEmpty(d.Phone)) contact.Add("Phone: <a href=\"tel:" + H(d.Phone) + "\">" + H(d.Phone) + "</a>");
            if (!string.IsNullOrEmpty(d.Telegram)) contact.Add("Telegram: " + H(d.Telegram));
            if (!string.IsNullOrEmpty(d.Facebook)) contact.Add("Facebook: " + H(d.Facebook));
            if (contact.Count > 0) sb.Append("<div class=\"contact\">").Append(string.Join("<br>", contact.ToArray())).Append("</div>");
            return Page(d, bgSrc, "", sb.ToString());
        }

        static string Page(PortalDesign d, string bgSrc, string head, string body) {
            string accent = d.AccentHex(), button = d.ButtonHex();
            string box = d.Layout == "glass" ? "background:rgba(255,255,255,.16);color:#FFFFFF;border:1px solid rgba(255,255,255,.35);-webkit-backdrop-filter:blur(12px);backdrop-filter:blur(12px)"
                       : d.Layout == "dark" ? "background:rgba(17,24,39,.92);color:#F3F4F6"
                       : "background:#FFFFFF;color:#111827";
            return "<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">" +
                "<meta http-equiv=\"pragma\" content=\"no-cache\"><meta http-equiv=\"expires\" content=\"-1\">" + head +
                "<title>" + H(d.Brand) + "</title><style>*{box-sizing:border-box}" +
                "body{margin:0;min-height:100vh;display:flex;align-items:center;justify-content:center;padding:16px;font-family:'Segoe UI',Roboto,Arial,sans-serif;background:" +
                d.PageHex() + (bgSrc == null ? "" : " url('" + bgSrc + "') center/cover no-repeat fixed") + "}" +
                ".box{width:100%;max-width:380px;padding:28px 24px;border-radius:18px;text-align:center;box-shadow:0 10px 30px rgba(0,0,0,.18);" + box + "}" +
                ".logo{max-width:120px;max-height:80px;margin-bottom:8px}.brand{font-weight:700;letter-spacing:2px;font-size:13px;color:" + accent + "}" +
                "h1{margin:8px 0 4px;font-size:24px}.sub{margin:0 0 18px;font-size:14px;opacity:.8}" +
                "input[type=text]{width:100%;padding:12px;border:1px solid rgba(128,128,128,.45);border-radius:10px;font-size:18px;text-align:center;letter-spacing:2px;background:#FFFFFF;color:#111827}" +
                "button,.btn{display:block;width:100%;margin-top:12px;padding:12px;border:0;border-radius:10px;font-size:16px;font-weight:600;text-decoration:none;background:" + button + ";color:" + Ink(button) + "}" +
                ".notice{margin:0 0 14px;padding:8px;border-radius:8px;font-size:13px;border:1px solid " + accent + "}" +
                ".err{margin:0 0 12px;padding:8px;border-radius:8px;font-size:13px;background:#FDECEA;color:#D9453D}" +
                ".plans{margin-top:16px;text-align:left}.plan{display:flex;justify-content:space-between;padding:8px 4px;border-bottom:1px solid rgba(128,128,128,.25)}.plan b{color:" + accent + "}" +
                "table{width:100%;text-align:left;font-size:14px;margin-bottom:6px}td{padding:4px}.contact{margin-top:14px;font-size:13px}.contact a{color:inherit}" +
                ".foot{margin-top:16px;font-size:12px;opacity:.65}</style></head>\n<body><div class=\"box\">" + body +
                (string.IsNullOrEmpty(d.Footer) ? "" : "<div class=\"foot\">" + H(d.Footer) + "</div>") + "</div></body></html>\n";
        }

        // rlogin.html and redirect.html: the $(if http-...) lines make RouterOS answer with a
        // 302 to $(link-redirect); the meta refresh covers browsers that ignore it.
        static string Bounce(string status) {
            return "$(if http-status == 302)" + status + "$(endif)\n$(if http-header == \"Location\")$(link-redirect)$(endif)\n" +
                "<html><head><meta http-equiv=\"refresh\" content=\"0; url=$(link-redirect)\"><meta http-equiv=\"pragma\" content=\"no-cache\">" +
                "<meta http-equiv=\"expires\" content=\"-1\"></head><body></body></html>\n";
        }

        static string Row(string label, string value) { return "<tr><td>" + label + "</td><td><b>" + value + "</b></td></tr>"; }

        // Text from the design is HTML-escaped, and '$' too, so RouterOS reads none of it as a
        // variable.
        static string H(string s) { return WebUtility.HtmlEncode(s ?? "").Replace("$", "&#36;"); }

        // White text on a dark button, dark text on a light one.
        static string Ink(string hex) {
            int v = Convert.ToInt32(hex.Substring(1), 16);
            return (0.299 * (v >> 16) + 0.587 * ((v >> 8) & 255) + 0.114 * (v & 255)) / 255.0 > 0.6 ? "#111827" : "#FFFFFF";
        }

        static bool Exists(string path) { return !string.IsNullOrEmpty(path) && File.Exists(path); }

        static string DataUri(string path, string mime) {
            return Exists(path) ? "data:" + mime + ";base64," + Convert.ToBase64String(File.ReadAllBytes(path)) : null;
        }

        static byte[] U(string s) { return new UTF8Encoding(false).GetBytes(s); }
    }
}
