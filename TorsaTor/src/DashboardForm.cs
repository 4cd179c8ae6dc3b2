/*
 * Shows a read-only status window for one router. A background fetch pulls resource figures,
 * identity, REST port, clock offset and serial, and a 60-second timer repeats it. The fetch runs
 * on a pool thread and hands its results back to the UI thread with BeginInvoke. There they
 * replace the cached fields and repaint the content panel. The content and header paint handlers
 * draw only from those fields, and the loading and errorText flags choose between live values,
 * placeholders and an error banner.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

namespace TorsaTor
{
    /// <summary>Read-only status dashboard: /system/resource polling, 60 s auto-refresh.</summary>
    public class DashboardForm : Form
    {
        private readonly RouterConfig router;
        private Panel content;
        private System.Windows.Forms.Timer timer;
        /// <summary>
        /// Null until the first fetch succeeds; a later failed fetch leaves the previous snapshot
        /// in place, so old figures stay drawn beneath the error banner.
        /// </summary>
        private SystemResource res;
        /// <summary>
        /// Stays 0 until a fetch succeeds, so before then the info card reads "UTC".
        /// </summary>
        private int gmtOffset;
        private string identity = "";
        private string serial = "";
        /// <summary>
        /// -1 means no port is known yet; painting treats any value of 0 or less as unknown.
        /// </summary>
        private int restPort = -1;
        /// <summary>
        /// Set while a fetch is in flight; RefreshData uses it to drop overlapping requests from
        /// the button, the timer and Load.
        /// </summary>
        private bool loading;
        /// <summary>
        /// A non-empty value means the last fetch failed; it switches the banner on and turns the
        /// header dot red.
        /// </summary>
        private string errorText = "";

        public DashboardForm(RouterConfig router)
        {
            this.router = router;
            BuildUi();
            // The first fetch waits for Load, once the form has a handle: a fetch that finished
            // earlier could not BeginInvoke its result and would leave loading set for good.
            Load += delegate { RefreshData(null); };
        }

        private void BuildUi()
        {
            Text = "Ticket Pro - " + router.Name;
            Width = 940;
            Height = 600;
            MinimumSize = new Size(760, 480);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Bg;
            Font = Theme.F(9.75f);
            DoubleBuffered = true;

            Panel header = new Panel();
            header.Dock = DockStyle.Top;
            header.Height = 76;
            header.Paint += new PaintEventHandler(HeaderPaint);
            header.Resize += delegate { header.Invalidate(); };

            Button btnRefresh = MakeButton("Refresh", false);
            btnRefresh.Width = 96;
            btnRefresh.Click += delegate { RefreshData(null); };
            header.Controls.Add(btnRefresh);
            // Keeps the button 24 px from the right edge and centred vertically; the fixed
            // location below holds only until the first resize.
            header.Resize += delegate { btnRefresh.Location = new Point(header.Width - btnRefresh.Width - 24, (header.Height - btnRefresh.Height) / 2); };
            btnRefresh.Location = new Point(900, 21);

            content = new BufferedPanel();
            content.Dock = DockStyle.Fill;
            content.BackColor = Theme.Bg;
            content.Paint += new PaintEventHandler(ContentPaint);
            content.Resize += delegate { content.Invalidate(); };

            // The Fill panel is added before the Top header, so the header claims its strip during
            // docking and the content gets the rest.
            Controls.Add(content);
            Controls.Add(header);

            timer = new System.Windows.Forms.Timer();
            // 60000 ms matches the "Auto-refresh every 60 s" caption drawn in the info card.
            timer.Interval = 60000;
            timer.Tick += delegate { RefreshData(null); };
            timer.Start();
            FormClosed += delegate { timer.Stop(); };
        }

        private Button MakeButton(string text, bool primary)
        {
            Button b = new Button();
            b.Text = text;
            b.Height = 34;
            b.FlatStyle = FlatStyle.Flat;
            b.Cursor = Cursors.Hand;
            b.Font = Theme.FB(9.75f);
            b.FlatAppearance.BorderSize = primary ? 0 : 1;
            if (primary)
            {
                b.BackColor = Theme.Brand;
                b.ForeColor = Color.White;
            }
            else
            {
                b.BackColor = Theme.Card;
                b.ForeColor = Theme.TextPrimary;
                b.FlatAppearance.BorderColor = Theme.Stroke;
            }
            return b;
        }

        private void HeaderPaint(object sender, PaintEventArgs e)
        {
            Panel p = (Panel)sender;
            Rectangle rect = p.ClientRectangle;
            using (LinearGradientBrush br = new LinearGradientBrush(rect, Theme.Brand, Theme.BrandDeep, LinearGradientMode.Horizontal))
            {
                e.Graphics.FillRectangle(br, rect);
            }
            Rectangle logo = new Rectangle(22, (p.Height - 40) / 2, 40, 40);
            using (SolidBrush brush = new SolidBrush(Color.White))
            {
                Theme.FillRounded(e.Graphics, logo, 9, brush);
            }
            using (SolidBrush brush = new SolidBrush(Theme.Brand))
            using (Font f = Theme.FB(13f))
            using (StringFormat sf = new StringFormat())
            {
                sf.Alignment = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Center;
                e.Graphics.DrawString("NS", f, brush, logo, sf);
            }
            using (SolidBrush brush = new SolidBrush(Color.White))
            using (Font f = Theme.FB(14f))
            {
                e.Graphics.DrawString(router.Name, f, brush, 76, 16);
            }
            using (SolidBrush brush = new SolidBrush(Color.FromArgb(215, 255, 255, 255)))
            using (Font f = Theme.F(9.25f))
            {
                e.Graphics.DrawString(router.Endpoint + "   •   System Monitor", f, brush, 78, 42);
            }
            // Priority is loading (warning), then error (danger), then success. The header is not
            // repainted by the fetch callbacks, so the dot changes on the header's own repaints.
            Color dot = loading ? Theme.Warning : (errorText.Length > 0 ? Theme.Danger : Theme.Success);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush brush = new SolidBrush(dot))
            {
                e.Graphics.FillEllipse(brush, new Rectangle(p.Width - 190, p.Height / 2 - 6, 12, 12));
            }
        }

        private void ContentPaint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int pad = 22;
            int w = content.ClientSize.Width;
            int y = pad;

            // The banner pushes everything below it down by 70 px: its 54 px height plus a 16 px
            // gap.
            if (errorText.Length > 0)
            {
                RectangleF banner = new RectangleF(pad, y, w - pad * 2, 54);
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(253, 235, 235)))
                {
                    Theme.FillRounded(g, banner, 10, fill);
                }
                using (Pen stroke = new Pen(Theme.Danger))
                {
                    Theme.DrawRounded(g, banner, 10, stroke);
                }
                using (Font f = Theme.FB(10f))
                using (SolidBrush brush = new SolidBrush(Theme.Danger))
                {
                    g.DrawString("Connection failed: " + errorText, f, brush, pad + 16, y + 16);
                }
                y += 70;
            }

            int gap = 16;
            // Four equal tiles share the width minus both paddings and three gaps. With w = 900
            // that is (900 - 44 - 48) / 4 = 202 px per tile.
            int statW = (w - pad * 2 - gap * 3) / 4;
            int statH = 108;
            // Each tile shows "…" while a fetch is pending and "—" when there is no data and
            // nothing is loading.
            DrawStat(g, new Rectangle(pad, y, statW, statH), "CPU Load", res != null ? res.CpuLoad + "%" : (loading ? "…" : "—"), res != null ? BarColor(res.CpuLoad) : Theme.TextMuted);
            DrawStat(g, new Rectangle(pad + statW + gap, y, statW, statH), "Memory Used", res != null ? res.UsedPercent + "%" : (loading ? "…" : "—"), res != null ? Theme.Brand : Theme.TextMuted);
            DrawStat(g, new Rectangle(pad + (statW + gap) * 2, y, statW, statH), "Uptime", (res != null && res.Uptime.Length > 0) ? res.Uptime : (loading ? "…" : "—"), Theme.Success);
            DrawStat(g, new Rectangle(pad + (statW + gap) * 3, y, statW, statH), "REST Port", restPort > 0 ? restPort.ToString() : (loading ? "…" : "—"), Theme.Brand);
            y += statH + 20;

            // The card fills the remaining height but never goes below 120 px, even if the window
            // is shorter.
            int cardH = content.ClientSize.Height - y - pad;
            if (cardH < 120) { cardH = 120; }
            RectangleF card = new RectangleF(pad, y, w - pad * 2, cardH);
            using (SolidBrush fill = new SolidBrush(Theme.Card))
            {
                Theme.FillRounded(g, card, 12, fill);
            }
            using (Pen stroke = new Pen(Theme.Stroke))
            {
                Theme.DrawRounded(g, card, 12, stroke);
            }
            float x = pad + 22;
            float ry = y + 18;
            using (Font f = Theme.FB(11f))
            using (SolidBrush brush = new SolidBrush(Theme.TextPrimary))
            {
                g.DrawString("Router Information", f, brush, x, ry);
            }
            ry += 30;
            // Falls back to the configured router name until an identity has been fetched.
            DrawRow(g, x, ref ry, "Identity", identity.Length > 0 ? identity : router.Name);
            DrawRow(g, x, ref ry, "Board", res != null ? res.BoardName : "—");
            DrawRow(g, x, ref ry, "RouterOS", res != null ? res.Version : "—");
            DrawRow(g, x, ref ry, "Serial", serial.Length > 0 ? serial : "—");
            DrawRow(g, x, ref ry, "Endpoint", router.Endpoint);
            DrawRow(g, x, ref ry, "Live REST port", restPort > 0 ? restPort.ToString() : "unknown");
            DrawRow(g, x, ref ry, "Clock GMT offset", FormatOffset(gmtOffset));
            DrawRow(g, x, ref ry, "Memory", res != null ? SystemResource.FormatBytes(res.UsedMemory) + " / " + SystemResource.FormatBytes(res.TotalMemory) : "—");
            using (Font f = Theme.F(8.75f))
            using (SolidBrush brush = new SolidBrush(Theme.TextMuted))
            {
                // The caption is pinned 26 px above the card's bottom edge, whatever the row
                // count.
                g.DrawString(loading ? "Refreshing…" : "Auto-refresh every 60 s", f, brush, pad + 22, y + cardH - 26);
            }
        }

        /// <summary>
        /// Draws the label in secondary colour and the value 180 px to its right in bold. It then
        /// advances the shared y by 26 px, so rows stack in call order.
        /// </summary>
        private void DrawRow(Graphics g, float x, ref float y, string label, string value)
        {
            using (Font f = Theme.F(9.75f))
            using (SolidBrush brush = new SolidBrush(Theme.TextSecondary))
            {
                g.DrawString(label, f, brush, x, y);
            }
            using (Font f = Theme.FB(9.75f))
            using (SolidBrush brush = new SolidBrush(Theme.TextPrimary))
            {
                g.DrawString(value, f, brush, x + 180, y);
            }
            y += 26;
        }

        /// <summary>
        /// Thresholds are inclusive: 85 and above is danger, 60 to 84 is warning, and anything
        /// lower is success.
        /// </summary>
        private static Color BarColor(int pct)
        {
            if (pct >= 85) { return Theme.Danger; }
            if (pct >= 60) { return Theme.Warning; }
            return Theme.Success;
        }

        private void DrawStat(Graphics g, Rectangle r, string label, string value, Color accent)
        {
            RectangleF box = new RectangleF(r.X, r.Y, r.Width, r.Height);
            using (SolidBrush fill = new SolidBrush(Theme.Card))
            {
                Theme.FillRounded(g, box, 12, fill);
            }
            using (Pen stroke = new Pen(Theme.Stroke))
            {
                Theme.DrawRounded(g, box, 12, stroke);
            }
            using (SolidBrush brush = new SolidBrush(accent))
            {
                Theme.FillRounded(g, new RectangleF(r.X, r.Y, 6, r.Height), 3, brush);
            }
            using (Font f = Theme.F(9f))
            using (SolidBrush brush = new SolidBrush(Theme.TextSecondary))
            {
                g.DrawString(label, f, brush, r.X + 18, r.Y + 14);
            }
            using (Font f = Theme.FB(20f))
            using (SolidBrush brush = new SolidBrush(accent))
            {
                g.DrawString(value, f, brush, r.X + 16, r.Y + 38);
            }
        }

        /// <summary>
        /// Formats seconds as a signed hh:mm suffix, with zero shown as plain "UTC". For example,
        /// -16200 gives h = 4 and m = 30, so it returns "UTC-04:30"; 19800 gives "UTC+05:30".
        /// </summary>
        private static string FormatOffset(int sec)
        {
            if (sec == 0) { return "UTC"; }
            int sign = sec < 0 ? -1 : 1;
            int s = Math.Abs(sec);
            int h = s / 3600;
            int m = (s % 3600) / 60;
            return "UTC" + (sign < 0 ? "-" : "+") + h.ToString("00") + ":" + m.ToString("00");
        }

        /// <summary>
        /// The state argument is ignored. The call marks loading, clears the old error and repaints
        /// so placeholders and "Refreshing…" show at once. It then queues the network work off the
        /// UI thread.
        /// </summary>
        private void RefreshData(object state)
        {
            // Drops the call while a fetch is in flight, so a click or a timer tick during a slow
            // fetch does not start a second one.
            if (loading) { return; }
            loading = true;
            errorText = "";
            if (content != null) { content.Invalidate(); }
            ThreadPool.QueueUserWorkItem(delegate(object s)
            {
                MikrotikClient client;
                try
                {
                    client = new MikrotikClient(router);
                    SystemResource r = client.Resource();
                    string id = client.IdentityName();
                    int port = client.WebRestPort();
                    int off = client.ClockGmtOffsetSeconds();
                    string sn = "";
                    // A failed serial lookup is swallowed and leaves the serial empty ("—"), so it
                    // never fails the whole refresh.
                    try { sn = client.RouterboardSerial(); } catch { }
                    // All results are assigned together on the UI thread, so the paint handlers
                    // never see a half-updated set of fields.
                    BeginInvoke((MethodInvoker)delegate
                    {
                        res = r;
                        identity = id;
                        restPort = port;
                        gmtOffset = off;
                        serial = sn;
                        loading = false;
                        errorText = "";
                        content.Invalidate();
                    });
                }
                catch (Exception ex)
                {
                    MethodInvoker onErr = delegate
                    {
                        loading = false;
                        errorText = ex.Message;
                        content.Invalidate();
                    };
                    // BeginInvoke throws if the form's handle is gone, for example after the
                    // window has closed, so that failure is ignored.
                    try { BeginInvoke(onErr); } catch { }
                }
            });
        }

        private class BufferedPanel : Panel
        {
            public BufferedPanel() { DoubleBuffered = true; }
        }
    }
}
