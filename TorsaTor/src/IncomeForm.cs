using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace TorsaTor {
    /// <summary>
    /// Income of this router: the daily totals the backend's recordExpire sums up as expired
    /// vouchers are drained, for a quick period (chips) or a picked date range (period card).
    /// </summary>
    public class IncomeForm : SDialog {
        readonly RouterConfig router;
        readonly IncomeChip[] chips;
        readonly IncomePeriodCard period;
        readonly IncomeTotalCard total;
        readonly Label status;
        readonly Panel list;
        DateTime from = DateTime.Today, to = DateTime.Today;
        int reads;   // only the newest read may fill the page when periods are clicked quickly

        public IncomeForm(RouterConfig router) : base("Income", "Daily totals from expired vouchers", 560, 640) {
            this.router = router;
            SetHeaderAction("Refresh", delegate { Reload(); });
            int x = Theme.Sp(16), w = ClientSize.Width - Theme.Sp(32);
            int y = Theme.Sp(16), gap = Theme.Sp(8);
            // Periods ending today (see Pick): today, the last 7 and 30 days, and this month
            // from its 1st.
            string[] names = { "Today", "7 days", "30 days", "This month" };
            int cw = (w - gap * 3) / 4;
            chips = new IncomeChip[names.Length];
            for (int i = 0; i < names.Length; i++) {
                IncomeChip c = new IncomeChip(names[i], x + i * (cw + gap), y, cw);
                int ix = i;
                c.Click += delegate { Pick(ix); };
                chips[i] = c; SBody.Controls.Add(c);
            }
            y += Theme.Sp(44);
            period = new IncomePeriodCard(); period.SetBounds(x, y, w, period.Height);
            period.Click += delegate { PickRange(); };
            SBody.Controls.Add(period);
            y += period.Height + Theme.Sp(8);
            total = new IncomeTotalCard(); total.SetBounds(x, y, w, total.Height);
            SBody.Controls.Add(total);
            y += total.Height + Theme.Sp(10);
            status = SUi.Label("", Theme.F(10.5f), Theme.Text2, x, y, w, Theme.Sp(20));
            SBody.Controls.Add(status);
            y += Theme.Sp(26);
            list = new Panel(); list.SetBounds(x, y, w, ClientSize.Height - Theme.Sp(74) - y - Theme.Sp(12));
            list.BackColor = Theme.Bg; list.AutoScroll = true;
            SBody.Controls.Add(list);
            // First read once shown: Ui drops a reply that comes back before the window has a handle.
            Shown += delegate { Pick(0); };
        }

        void Pick(int ix) {
            to = DateTime.Today;
            from = ix == 0 ? to : ix == 1 ? to.AddDays(-6) : ix == 2 ? to.AddDays(-29) : new DateTime(to.Year, to.Month, 1);
            for (int i = 0; i < chips.Length; i++) { chips[i].Selected = i == ix; chips[i].Invalidate(); }
            Reload();
        }

        // Custom range: a From date, then a To date; a range picked backwards is swapped.
        void PickRange() {
            DateTime a, b;
            using (IncomeDateDialog d = new IncomeDateDialog("From", from)) { if (d.ShowDialog(DialogOwner()) != DialogResult.OK) return; a = d.Value; }
            using (IncomeDateDialog d = new IncomeDateDialog("To", to < a ? a : to)) { if (d.ShowDialog(DialogOwner()) != DialogResult.OK) return; b = d.Value; }
            from = a < b ? a : b; to = a < b ? b : a;
            for (int i = 0; i < chips.Length; i++) { chips[i].Selected = false; chips[i].Invalidate(); }
            Reload();
        }

        void Reload() {
            period.PeriodText = from == to ? from.ToString("d MMM yyyy") : from.ToString("d MMM yyyy") + "  –  " + to.ToString("d MMM yyyy");
            period.Invalidate();
            status.ForeColor = Theme.Text2; status.Text = "Reading income…";
            list.Controls.Clear();
            // The stored days are "yyyy-MM-dd" strings, compared as text by IncomeBetween.
            string f = from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), t = to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            int mine = ++reads;
            Bg(delegate {
                string tok = AccountStore.FreshToken(), uid = AccountStore.Uid();
                List<CloudDb.IncomeRow> rows = null;
                if (!string.IsNullOrEmpty(tok) && !string.IsNullOrEmpty(uid)) rows = CloudDb.IncomeBetween(tok, uid, router.Id, f, t);
                Ui(delegate {
                    if (mine != reads) return;
                    long sum = 0; int n = 0;
                    if (rows != null) foreach (CloudDb.IncomeRow r in rows) { sum += r.Total; n += r.Tickets; }
                    total.Amount = sum.ToString("N0") + " Ks"; total.CountText = n + " voucher(s)"; total.Invalidate();
                    // IncomeBetween gives an empty list on a failed read too, so "none" is all
                    // that can be said here.
                    status.Text = rows == null ? "Sign in to your account to see income." : rows.Count == 0 ? "No expired vouchers in this period." : rows.Count + " day(s), newest first";
                    if (rows == null) return;
                    int y = 0;
                    foreach (CloudDb.IncomeRow r in rows) {
                        IncomeRowCard c = new IncomeRowCard(r.Day, r.Tickets, r.Total);
                        c.SetBounds(0, y, list.Width - Theme.Sp(20), c.Height);
                        list.Controls.Add(c);
                        y += c.Height + Theme.Sp(4);
                    }
                });
            });
        }
    }
}
