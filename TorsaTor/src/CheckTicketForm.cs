/*
 * Looks up one voucher code and shows its state, with admin resets when the voucher is still on
 * the router. DoCheck fetches data on a background thread through Bg: it asks the router for the
 * hotspot user and, separately, the cloud history for an expired row. It then hands the result to
 * Render for a router voucher or RenderCloud for a cloud-only one, on the UI thread through Ui.
 * Both views rebuild the result panel from scratch with the same header, status chip and AddLine
 * rows. MAC Reset and Full Reset each ask for confirmation, run in the background, then call
 * DoCheck again to show the new state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace TorsaTor
{
    /// <summary>
    /// Look a single voucher up on the router (or in the cloud history once it
    /// has expired) and reset it if it can't log in: clear its MAC lock, or put
    /// the same code back to unused.
    /// </summary>
    public class CheckTicketForm : SDialog
    {
        private readonly RouterConfig router;
        /// <summary>
        /// Built once from the router settings and used by DoCheck; the two reset actions build
        /// their own clients.
        /// </summary>
        private readonly MikrotikClient client;
        private readonly TextBox code;
        private readonly Label status;
        private readonly Panel result;
        /// <summary>
        /// Ticket parsed by the last Render, which can be null; RenderCloud clears it.
        /// </summary>
        private Ticket current;

        public CheckTicketForm(RouterConfig router) : base("Check Ticket", "Look up a code and reset it if it can't log in", 560, 660)
        {
            this.router = router;
            this.client = new MikrotikClient(router);

            // Controls are stacked top to bottom by advancing y, except the Check button, which
            // sits at fixed coordinates beside the code field.
            int x = Theme.Sp(24), w = ClientSize.Width - Theme.Sp(48), y = Theme.Sp(18);
            SBody.Controls.Add(SUi.Label("Ticket code", Theme.FB(11f), Theme.Text, x, y, w, Theme.Sp(18)));
            y += Theme.Sp(22);
            code = SUi.Field("", x, y, w - Theme.Sp(120));
            SBody.Controls.Add(code);
            y += Theme.Sp(4);

            var go = SUi.Btn("Check", true, ClientSize.Width - Theme.Sp(24) - Theme.Sp(110), Theme.Sp(40), Theme.Sp(110), Theme.Sp(38));
            go.Click += (s, e) => DoCheck();
            SBody.Controls.Add(go);
            // Enter in the field runs the same check as the button; SuppressKeyPress keeps the key
            // from being passed on to the text box.
            code.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; DoCheck(); } };

            y += Theme.Sp(38);
            status = SUi.Label("", Theme.F(10.5f), Theme.Text2, x, y, w, Theme.Sp(40));
            SBody.Controls.Add(status);

            y += Theme.Sp(48);
            result = new Panel();
            // The result panel takes all the height left below the status line, less a Sp(20)
            // bottom margin.
            result.SetBounds(x, y, w, ClientSize.Height - y - Theme.Sp(20));
            result.BackColor = Theme.Bg;
            SBody.Controls.Add(result);
        }

        private void DoCheck()
        {
            string c = code.Text.Trim();
            // Blank or whitespace-only input fails here, before any network call.
            if (c.Length == 0) { Fail("Enter a ticket code"); return; }
            status.ForeColor = Theme.Text2;
            status.Text = "Checking on the router… (reading this code only)";
            // Old results are cleared before the background work starts, so a slow lookup never
            // shows data from the previous code.
            result.Controls.Clear();
            Bg(() =>
            {
                // These locals carry the background results into the Ui callback.
                HotspotUser u = null;
                List<HotspotActive> sess = null;
                string err = null;
                CloudDb.ExpiredRow cloud = null;
                try
                {
                    u = client.FindHotspotUser(c);
                    if (u != null)
                    {
                        // Active sessions are only read for a voucher that exists on the router.
                        sess = client.ActiveSessionsFor(c);
                        // Clock offset is needed to turn the voucher's times into
                        // real dates.
                        try { Mkt.RouterOffsetSeconds = client.ClockGmtOffsetSeconds(); } catch { }
                    }
                    // An expired voucher is gone from the router but can still be
                    // traced in the cloud history.
                    string tok = AccountStore.FreshToken();
                    // The cloud lookup runs only with both a token and a user id, and its own
                    // failures are swallowed so that a cloud error never hides a router result;
                    // errors from the router lookups or the account calls still land in err.
                    string uid = AccountStore.Uid();
                    if (!string.IsNullOrEmpty(tok) && !string.IsNullOrEmpty(uid))
                    {
                        try { cloud = CloudDb.FindExpired(tok, uid, router.Id, c); }
                        catch { cloud = null; }
                    }
                }
                catch (Exception ex) { err = ex.Message; }
                Ui(() =>
                {
                    // An error takes priority over any partial data that was gathered.
                    if (err != null) { status.ForeColor = Theme.Red; status.Text = "Check failed: " + err; return; }
                    // The router result wins; the cloud row is only used when the router has no
                    // user for the code.
                    if (u == null)
                    {
                        if (cloud != null && cloud.Found)
                        {
                            status.ForeColor = Theme.Text2;
                            status.Text = "";
                            RenderCloud(c, cloud);
                            return;
                        }
                        status.ForeColor = Theme.Red;
                        status.Text = "No voucher found for this code (not on the router, not in the cloud history)";
                        return;
                    }
                    status.ForeColor = Theme.Text2;
                    status.Text = "";
                    // A null session list is replaced by an empty one, so Render can count
                    // sessions without a null check.
                    Render(u, sess ?? new List<HotspotActive>());
                });
            });
        }

        private void Render(HotspotUser u, List<HotspotActive> sess)
        {
            result.Controls.Clear();
            var tk = Ticket.FromHotspot(u);
            current = tk;
            int w = result.Width, y = 0;

            // When the hotspot user can't be turned into a Ticket, the status falls back to the
            // Disabled flag: a disabled user shows "Expired", any other shows "Active".
            string st = tk == null ? (u.Disabled ? "Expired" : "Active") : tk.Status;
            // Any status other than Expired or Active, for example one from Ticket.Status, is
            // drawn in amber.
            Color stc = st == "Expired" ? Theme.Red : st == "Active" ? Theme.Green : Theme.Amber;
            Color sts = st == "Expired" ? Theme.RedSoft : st == "Active" ? Theme.GreenSoft : Theme.AmberSoft;

            result.Controls.Add(SUi.Label("Code  " + u.Name, Theme.FB(14f), Theme.Text, Theme.Sp(14), y + Theme.Sp(16), w - Theme.Sp(160), Theme.Sp(24)));
            var chip = new Panel();
            chip.SetBounds(w - Theme.Sp(20) - Theme.Sp(120), y + Theme.Sp(16), Theme.Sp(104), Theme.Sp(28));
            chip.BackColor = sts;
            // The chip paints a soft rounded pill, a dot in the strong colour and the status text;
            // the colours and text are captured when the chip is built.
            chip.Paint += (s, e) =>
            {
                Theme.SetAA(e.Graphics);
                using (var b = new SolidBrush(sts)) Theme.FillRounded(e.Graphics, new RectangleF(0, 0, chip.Width, chip.Height), chip.Height / 2f, b);
                using (var d = new SolidBrush(stc)) e.Graphics.FillEllipse(d, Theme.Sp(12), (chip.Height - Theme.Sp(8)) / 2, Theme.Sp(8), Theme.Sp(8));
                using (Font f = Theme.FB(10.5f)) using (var b = new SolidBrush(stc)) using (var sf = Theme.SF(StringAlignment.Near, StringAlignment.Center))
                    e.Graphics.DrawString(st, f, b, new RectangleF(Theme.Sp(24), 0, chip.Width, chip.Height), sf);
            };
            result.Controls.Add(chip);

            y += Theme.Sp(70);

            // ---- Facts -----------------------------------------------
            long liveBytes = 0;
            for (int i = 0; i < sess.Count; i++) liveBytes += sess[i].BytesIn + sess[i].BytesOut;
            // A negative UsedBytes means the router gave no total, so stored counters plus live
            // session bytes are summed. Example: UsedBytes -1, BytesIn 1000, BytesOut 500, one
            // session with 200 in and 300 out gives 2000, shown as "2.0 KB".
            long used = u.UsedBytes >= 0 ? u.UsedBytes : u.BytesIn + u.BytesOut + liveBytes;

            // The MAC comes from the first active session if there is one, otherwise from the user
            // comment's tag; an empty result is shown as not locked.
            string mac = sess.Count > 0 ? sess[0].MacAddress : ExtractMac(u.Comment);
            AddLine(w, ref y, "Plan", tk == null ? u.Profile : tk.PlanName);
            AddLine(w, ref y, "Price", tk == null ? "—" : tk.PriceText);
            AddLine(w, ref y, "Status", st);
            AddLine(w, ref y, "MAC", mac.Length > 0 ? mac : "Not locked (unused)");
            AddLine(w, ref y, "Data used", FormatBytes(used));
            AddLine(w, ref y, "Time left", tk == null ? "—" : tk.RemainingText);
            // Zero or negative times are treated as unset and shown as a dash.
            AddLine(w, ref y, "Expire time", tk == null || tk.ExpireAt <= 0 ? "—" : Mkt.FromEpochMs(tk.ExpireAt).ToString("dd MMM yyyy HH:mm"));
            AddLine(w, ref y, "First login", tk == null || tk.Activation <= 0 ? "—" : Mkt.FromEpochMs(tk.Activation).ToString("dd MMM yyyy HH:mm"));

            y += Theme.Sp(8);

            // ---- Actions ---------------------------------------------
            result.Controls.Add(SUi.Label("Reset (admin)", Theme.FB(11.5f), Theme.Text, 0, y, w, Theme.Sp(20)));
            y += Theme.Sp(22);
            result.Controls.Add(SUi.Label("Use these if the code can't log in again. The code stays the same.", Theme.F(9.5f), Theme.Text2, 0, y, w, Theme.Sp(32)));
            y += Theme.Sp(36);

            var macBtn = SUi.Btn("MAC Reset", false, 0, y, Theme.Sp(140), Theme.Sp(40));
            // Both reset handlers act on the code name captured here, not on the ticket object.
            macBtn.Click += (s, e) => DoMacReset(u.Name);
            result.Controls.Add(macBtn);

            var fullBtn = SUi.Btn("Full Reset", true, Theme.Sp(150), y, Theme.Sp(140), Theme.Sp(40));
            fullBtn.Click += (s, e) => DoFullReset(u.Name);
            result.Controls.Add(fullBtn);

            SUi.Card(result, new Rectangle(0, 0, w - Theme.Sp(20), Theme.Sp(60)));
        }

        /// <summary>
        /// Adds one two-column row: the label is Sp(140) wide at the left, and the value starts at
        /// Sp(150) and is cut with an ellipsis. y advances by Sp(26) through the ref, so successive
        /// calls stack rows.
        /// </summary>
        private void AddLine(int w, ref int y, string label, string value)
        {
            result.Controls.Add(SUi.Label(label, Theme.F(10.5f), Theme.Text2, 0, y, Theme.Sp(140), Theme.Sp(20)));
            var valueLabel = SUi.Label(value, Theme.FB(10.5f), Theme.Text, Theme.Sp(150), y, w - Theme.Sp(170), Theme.Sp(20));
            valueLabel.AutoEllipsis = true;
            result.Controls.Add(valueLabel);
            y += Theme.Sp(26);
        }

        private void DoMacReset(string code)
        {
            // Cancel leaves the voucher untouched.
            if (MessageBox.Show(this, "Clear the MAC lock only. The used data and the remaining time are kept, and the same code can log in again.", "MAC Reset?", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                return;
            Bg(() =>
            {
                // On failure the error is shown and the re-check is skipped; on success DoCheck
                // runs again, reading the code from the text box.
                try { new MikrotikClient(router).ResetVoucherMac(code); }
                catch (Exception ex) { Ui(() => Fail(ex.Message)); return; }
                Ui(() => { ShowComplete("MAC lock cleared", "The used data and remaining time are kept - the same code can log in again."); DoCheck(); });
            });
        }

        private void DoFullReset(string code)
        {
            if (MessageBox.Show(this, "Reset this SAME code back to \"not used yet\". No new code is issued — the clock and the data counter start over.", "Full Reset (back to unused)?", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                return;
            Bg(() =>
            {
                try
                {
                    // The user is read again from the router rather than taken from current,
                    // because FullResetVoucher needs a Ticket built from the router's present
                    // state.
                    var u = new MikrotikClient(router).FindHotspotUser(code);
                    var tk = u == null ? null : Ticket.FromHotspot(u);
                    // Covers both a code that no longer exists and a user that can't be parsed
                    // into a Ticket.
                    if (tk == null) { Ui(() => Fail("Voucher not found")); return; }
                    new MikrotikClient(router).FullResetVoucher(tk);
                }
                catch (Exception ex) { Ui(() => Fail(ex.Message)); return; }
                Ui(() => { ShowComplete("Reset to unused", "The same code is ready again."); DoCheck(); });
            });
        }

        /// <summary>Renders a voucher that has already expired - it is gone from the
        /// router, but its plan, price and usage are kept in the cloud history.
        /// </summary>
        private void RenderCloud(string c, CloudDb.ExpiredRow cloud)
        {
            result.Controls.Clear();
            current = null; // nothing on the router to reset
            // Same layout as Render, but with a fixed red "Expired" chip, no MAC or time rows and
            // no reset buttons.
            int w = result.Width, y = 0;

            result.Controls.Add(SUi.Label("Code  " + c, Theme.FB(14f), Theme.Text, Theme.Sp(14), y + Theme.Sp(16), w - Theme.Sp(160), Theme.Sp(24)));
            var chip = new Panel();
            chip.SetBounds(w - Theme.Sp(20) - Theme.Sp(120), y + Theme.Sp(16), Theme.Sp(104), Theme.Sp(28));
            Color sts = Theme.RedSoft;
            Color stc = Theme.Red;
            chip.BackColor = sts;
            chip.Paint += (s, e) =>
            {
                Theme.SetAA(e.Graphics);
                using (var b = new SolidBrush(sts)) Theme.FillRounded(e.Graphics, new RectangleF(0, 0, chip.Width, chip.Height), chip.Height / 2f, b);
                using (var d = new SolidBrush(stc)) e.Graphics.FillEllipse(d, Theme.Sp(12), (chip.Height - Theme.Sp(8)) / 2, Theme.Sp(8), Theme.Sp(8));
                using (Font f = Theme.FB(10.5f)) using (var b = new SolidBrush(stc)) using (var sf = Theme.SF(StringAlignment.Near, StringAlignment.Center))
                    e.Graphics.DrawString("Expired", f, b, new RectangleF(Theme.Sp(24), 0, chip.Width, chip.Height), sf);
            };
            result.Controls.Add(chip);

            y += Theme.Sp(70);

            AddLine(w, ref y, "Plan", cloud.Plan.Length > 0 ? cloud.Plan : "—");
            // The price uses thousand separators in the current culture, e.g. 1500 becomes "1,500
            // Ks" in English cultures; zero or less shows a dash.
            AddLine(w, ref y, "Price", cloud.Price > 0 ? cloud.Price.ToString("N0") + " Ks" : "—");
            AddLine(w, ref y, "Status", "Expired (from cloud)");
            AddLine(w, ref y, "Data used", FormatBytes(cloud.UsedBytes));
            AddLine(w, ref y, "Expired at", ShortIso(cloud.ExpiredAt));

            y += Theme.Sp(8);
            result.Controls.Add(SUi.Label("This voucher already expired and was banked to the cloud, so it is no longer on the router. Nothing to reset.", Theme.F(9.5f), Theme.Text2, 0, y, w, Theme.Sp(44)));

            SUi.Card(result, new Rectangle(0, 0, w - Theme.Sp(20), Theme.Sp(60)));
        }

        /// <summary>
        /// Formats a cloud timestamp for display: a string without a zone is read as UTC, and the
        /// result is shown in local time. Null or empty gives a dash, and an unparseable string is
        /// returned unchanged.
        /// </summary>
        private static string ShortIso(string iso)
        {
            if (string.IsNullOrEmpty(iso)) return "—";
            DateTime d;
            if (DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out d))
                return d.ToLocalTime().ToString("dd MMM yyyy HH:mm");
            return iso;
        }

        /// <summary>Reads the MAC from the comment's -mc:AA:BB:... tag.</summary>
        private static string ExtractMac(string comment)
        {
            if (string.IsNullOrEmpty(comment)) return "";
            // The capture takes hex digits and colons after "-mc:" and stops at the first other
            // character, so "x -mc:AA:BB:CC:DD:EE:FF -y" gives "AA:BB:CC:DD:EE:FF". A bare "-mc:"
            // gives an empty string.
            Match m = Regex.Match(comment, @"-mc:([0-9A-Fa-f:]*)");
            return m.Success ? m.Groups[1].Value : "";
        }

        /// <summary>
        /// Uses 1024-based units with one decimal up to MB and two for GB. Example: 1536 gives "1.5
        /// KB"; negative values fall into the bytes branch.
        /// </summary>
        private static string FormatBytes(long b)
        {
            if (b < 1024) return b + " B";
            if (b < 1024 * 1024) return (b / 1024.0).ToString("0.0") + " KB";
            if (b < 1024L * 1024 * 1024) return (b / (1024.0 * 1024)).ToString("0.0") + " MB";
            return (b / (1024.0 * 1024 * 1024)).ToString("0.00") + " GB";
        }
    }
}
