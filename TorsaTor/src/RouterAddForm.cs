/*
 * Runs a router-adding wizard inside one fixed-size window. Each Show method builds a fresh page
 * and passes it to SetStage, which disposes the old page, stores the step key in current and
 * repaints the header. Slow work (network scan, login test, cloud save, install job) runs on
 * thread-pool threads and comes back through Ui, which posts to the UI thread with BeginInvoke;
 * the callbacks check closed, and the scan callback also checks current, so late results do not
 * touch pages that are gone. Values gathered along the way (picked router, name, user, password,
 * serial) live in fields and feed PrepareConfig. The running flag blocks Back and closing while
 * the install job runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

namespace TorsaTor
{
    /// <summary>
    /// Add Router as an in-place flow inside one fixed window (no oversized dialog):
    ///   scan -> login (name/user/pass) -> method ->  One Click Install | Manual Setup
    /// One Click Install runs the install job on the router, then saves + syncs the
    /// router. Manual Setup only saves the router with the typed address.
    /// Back returns one level; the window is fixed size.
    /// </summary>
    public class RouterAddForm : Form
    {
        /// <summary>
        /// Becomes true once a router config has been stored by either method. The run page's Done
        /// button closes with OK only when it is set.
        /// </summary>
        public bool Added = false;

        // --- flow state ---
        private DiscoveredRouter selected;
        /// <summary>
        /// Step key compared by GoBack, FitToFrame and the scan callback. The values used are
        /// "scan", "login", "method", "power", "manual", "run" and "done".
        /// </summary>
        private string current = "scan";
        /// <summary>
        /// True only while the install job runs. It is set on the UI thread and cleared on the
        /// worker thread, and while it is true both GoBack and OnFormClosing refuse to act.
        /// </summary>
        private bool running = false;
        /// <summary>
        /// Consumed by OnPick, which clears it and skips the login page for the next pick.
        /// </summary>
        private bool postPower = false;          // re-scan after a Power-cycle step
        /// <summary>
        /// Set only when a close actually proceeds. Every background callback checks it before
        /// touching controls.
        /// </summary>
        private volatile bool closed = false;

        // --- login / connection inputs ---
        private string rname = "", ruser = "admin", rpass = "", rSn = "";

        // --- chrome ---
        private readonly Panel headerPanel;
        /// <summary>
        /// Holds the current page, and during cloud round-trips the busy overlay on top of it.
        /// </summary>
        private readonly Panel stage;
        /// <summary>
        /// Both header texts are drawn by HeaderPaint; SetStage replaces them on every step.
        /// </summary>
        private string headerTitle = "Add Router";
        /// <summary>
        /// The initial value matches what ShowScan passes, so the first paint already shows the
        /// scan subtitle.
        /// </summary>
        private string stepSub = "Scanning the network…";

        // --- scan widgets ---
        private Label scanStatus;
        private Panel scanList;
        private Button btnRescan;
        /// <summary>
        /// Top of the next result row inside scanList. It is reset to 0 per scan and advanced by
        /// row height plus gap.
        /// </summary>
        private int scanY = 0;

        // --- login widgets ---
        private OutlinedField fName, fUser, fPass;
        /// <summary>
        /// Reused for progress text (amber) and for errors (red) by DoLogin.
        /// </summary>
        private Label loginErr;
        private Button btnConnect;

        // --- manual widgets ---
        private OutlinedField mHost, mPort;
        private Label manualErr;

        // --- one click runner widgets ---
        private ProgressRing ring;
        private Label runStatus;
        private TextBox runLog;
        /// <summary>
        /// Collects every log line of the install job. It is locked because the job adds lines from
        /// a worker thread while the UI thread joins them for display.
        /// </summary>
        private readonly List<string> runLines = new List<string>();
        private Label doneInfo;
        private Button doneBtn;

        // --- busy overlay (save + cloud round-trips) ---
        private Panel busyOverlay;

        public RouterAddForm()
        {
            // Scaling is done by hand through Theme.Sp, so automatic form scaling is turned off to
            // avoid scaling twice.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Ticket Pro  ·  Add Router";
            Icon = Theme.LoadIcon();
            BackColor = Theme.Bg;
            DoubleBuffered = true;
            // A 560 x 700 client area in Sp units. FitToFrame may only shrink this later.
            ClientSize = new Size(Theme.Sp(560), Theme.Sp(700));

            // ---------- header ----------
            headerPanel = new Panel();
            headerPanel.Dock = DockStyle.Top;
            headerPanel.Height = Theme.Sp(74);
            headerPanel.Paint += HeaderPaint;
            // The back chevron is painted, not a control, so hover and click are hit-tested
            // against the same BackRect used for drawing.
            headerPanel.MouseMove += (s, e) => headerPanel.Cursor = BackRect().Contains(e.Location) ? Cursors.Hand : Cursors.Default;
            headerPanel.MouseDown += (s, e) => { if (BackRect().Contains(e.Location)) GoBack(); };

            // ---------- content stage ----------
            stage = new Panel();
            stage.Dock = DockStyle.Fill;
            stage.BackColor = Theme.Bg;

            // The fill panel is added before the top-docked header. WinForms docks later-added
            // controls first, so the header takes its strip and the stage fills the rest.
            Controls.Add(stage);
            Controls.Add(headerPanel);

            // The first step is built and its scan started while the form is being constructed.
            ShowScan();
        }

        // Fit a fixed-size host to any window by shrinking (never growing) this dialog,
        // then rebuild the scan step so its layout matches the new bounds.
        public void FitToFrame(Form owner)
        {
            try
            {
                // Worked example in Sp units: an owner 520 wide gives maxW 464, so the 560-wide
                // dialog shrinks to 464. An owner 380 wide gives 324, which is raised to the 360
                // floor.
                int margin = Theme.Sp(56);
                int maxW = owner.ClientSize.Width - margin;
                int maxH = owner.ClientSize.Height - margin;
                if (maxW < Theme.Sp(360)) maxW = Theme.Sp(360);
                if (maxH < Theme.Sp(300)) maxH = Theme.Sp(300);

                // Math.Min means the dialog can shrink but never grow past its built size.
                int w = Math.Min(ClientSize.Width, maxW);
                int h = Math.Min(ClientSize.Height, maxH);
                if (w != ClientSize.Width || h != ClientSize.Height)
                {
                    ClientSize = new Size(w, h);
                    // Only the scan page is rebuilt for the new size. ShowScan starts a fresh
                    // scan, and the older scan's result is dropped by the list identity check in
                    // StartScan.
                    if (current == "scan") ShowScan();
                }
            }
            catch { }
        }

        // ===================== header =====================

        private Rectangle BackRect()
        {
            // A 38-unit square, 12 units in from the left and centred vertically in the header.
            // Painting and hit-testing both call this, so they stay in step.
            int d = Theme.Sp(38);
            return new Rectangle(Theme.Sp(12), (headerPanel.Height - d) / 2, d, d);
        }

        private void HeaderPaint(object s, PaintEventArgs e)
        {
            Theme.SetAA(e.Graphics);
            Rectangle r = headerPanel.ClientRectangle;
            // LinearGradientBrush throws on an empty rectangle, so painting stops while the header
            // has no size.
            if (r.Width <= 0 || r.Height <= 0)
            {
                return;
            }
            using (LinearGradientBrush b = new LinearGradientBrush(new Rectangle(0, 0, r.Width, r.Height), Theme.BlueDark, Theme.Blue, 0f))
            {
                e.Graphics.FillRectangle(b, r);
            }
            using (Font f = Theme.FB(15))
            using (SolidBrush tb = new SolidBrush(Color.White))
            {
                e.Graphics.DrawString(headerTitle, f, tb, Theme.Sp(58), Theme.Sp(14));
            }
            // NsMyanmar.Has picks its own font when the subtitle needs it; otherwise the theme
            // font is used.
            using (Font f = NsMyanmar.Has(stepSub) ? NsMyanmar.F(10) : Theme.F(10))
            using (SolidBrush sb = new SolidBrush(Color.FromArgb(212, 255, 255, 255)))
            {
                e.Graphics.DrawString(stepSub, f, sb, Theme.Sp(59), Theme.Sp(42));
            }
            // back "<" chevron on a soft circle
            Rectangle br = BackRect();
            using (SolidBrush sb = new SolidBrush(Color.FromArgb(38, 255, 255, 255)))
            {
                e.Graphics.FillEllipse(sb, br);
            }
            using (Pen pen = new Pen(Color.White, Theme.Spf(2.2f)))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                float cx = br.X + br.Width / 2f, cy = br.Y + br.Height / 2f;
                // Three points form the "<": two outer points 3 units right of centre and 6 units
                // above and below it, with the tip 4 units left of centre.
                e.Graphics.DrawLines(pen, new PointF[] {
                    new PointF(cx + Theme.Spf(3), cy - Theme.Spf(6)),
                    new PointF(cx - Theme.Spf(4), cy),
                    new PointF(cx + Theme.Spf(3), cy + Theme.Spf(6)) });
            }
        }

        /// <summary>
        /// Each step throws away (disposes) the previous page and its controls; the widget fields
        /// left from older pages keep pointing at those disposed controls.
        /// </summary>
        private void SetStage(string which, string subtitle, string title, Panel page)
        {
            current = which;
            // A null subtitle becomes empty. An empty or null title keeps the previous header
            // title.
            stepSub = subtitle ?? "";
            if (!string.IsNullOrEmpty(title))
            {
                headerTitle = title;
            }
            // The old page is disposed (which takes it out of stage), since leaving the collection
            // does not free its handles; no page is shown twice (each Show method builds a new one).
            for (int i = stage.Controls.Count - 1; i >= 0; i--) stage.Controls[i].Dispose();
            // The loop also disposes the busy overlay if it is still on the stage, so Clear only
            // empties what is left.
            stage.Controls.Clear();
            page.Dock = DockStyle.Fill;
            stage.Controls.Add(page);
            // The header texts changed above, so it is repainted to show them.
            headerPanel.Invalidate();
        }

        /// Back: one level up, never while a push/install is running.
        private void GoBack()
        {
            // While the install job runs, the back chevron does nothing.
            if (running)
            {
                return;
            }
            if (current == "login")
            {
                ShowScan();
            }
            else if (current == "method")
            {
                // Pages reached from a pick go back to login; without a pick the method step falls
                // back to scan.
                if (selected != null)
                {
                    ShowLogin();
                }
                else
                {
                    ShowScan();
                }
            }
            else if (current == "manual")
            {
                ShowMethod();
            }
            else
            {
                // Every other step key ("scan", "power", "run" after the job, "done") closes the
                // window. So Back on the power-cycle page closes instead of returning.
                Close();
            }
        }

        // ===================== 1. scan =====================

        private void ShowScan()
        {
            Panel root = new Panel();
            root.Dock = DockStyle.Fill;
            root.BackColor = Theme.Bg;
            int m = Theme.Sp(16);
            // Widths come from the current ClientSize, which is why FitToFrame rebuilds this page
            // after shrinking.
            int w = ClientSize.Width - 2 * m;
            int y = m;
            scanStatus = new Label();
            scanStatus.Text = "Scanning the network…";
            scanStatus.Font = Theme.FB(11.5f);
            scanStatus.ForeColor = Theme.Text;
            scanStatus.AutoSize = false;
            scanStatus.SetBounds(m, y, w, Theme.Sp(24));
            root.Controls.Add(scanStatus);
            y += Theme.Sp(30);
            Label sub = new Label();
            sub.Text = "Turn the router on and keep this PC on the same LAN. Discovery needs no login (Winbox MNDP).";
            sub.Font = Theme.F(9.5f);
            sub.ForeColor = Theme.Text2;
            sub.AutoSize = false;
            sub.SetBounds(m, y, w, Theme.Sp(20));
            root.Controls.Add(sub);
            y += Theme.Sp(30);

            // The list takes the height left after the 74-unit header, the texts above it and 130
            // units below. The 130 breaks down as 12 gap, 46 button, 8 gap, 44 button and 20
            // bottom margin.
            int listH = ClientSize.Height - Theme.Sp(74) - y - Theme.Sp(130);
            scanList = new Panel();
            scanList.AutoScroll = true;
            scanList.BackColor = Theme.Bg;
            scanList.SetBounds(m, y, w, listH);
            root.Controls.Add(scanList);
            y += listH + Theme.Sp(12);

            btnRescan = SUi.Btn("Scan again", true, m, y, w, Theme.Sp(46));
            // Each click clears the list and starts a new background scan.
            btnRescan.Click += delegate { StartScan(); };
            root.Controls.Add(btnRescan);
            y += Theme.Sp(54);

            Button manual = SUi.SoftBtn("Manual IP", m, y, w, Theme.Sp(44));
            // Opens the Manual IP dialog instead of using a scanned router.
            manual.Click += delegate { ManualIp(); };
            root.Controls.Add(manual);

            // SetStage runs first so current is "scan" before StartScan queues work. The
            // callback's current check then passes for this page.
            SetStage("scan", "Scanning the network…", "Add Router", root);
            StartScan();
        }

        private void StartScan()
        {
            scanStatus.Text = "Scanning the network…";
            scanStatus.ForeColor = Theme.Text;
            // Rows of the last scan are disposed (which takes them out of the list).
            for (int i = scanList.Controls.Count - 1; i >= 0; i--) scanList.Controls[i].Dispose();
            scanList.Controls.Clear();
            scanY = 0;
            // The button stays disabled until this scan reports back, so it cannot start
            // overlapping scans.
            btnRescan.Enabled = false;
            btnRescan.Text = "Scanning…";
            // The list of this scan is captured so the callback can tell whether the page was
            // rebuilt since.
            Panel list = scanList;
            ThreadPool.QueueUserWorkItem(delegate
            {
                List<DiscoveredRouter> found = new List<DiscoveredRouter>();
                // Any exception from the scan leaves the empty list, which is then shown as "No
                // router answered".
                try { found = RouterScanner.Scan(9000); } catch { }
                Ui(delegate
                {
                    // The scan can finish after the user has left the scan step, closed the
                    // window or started another scan (FitToFrame rebuilds the page at once);
                    // dropping the result here keeps it from writing into controls of a page that
                    // is no longer shown, or twice into the same list.
                    if (closed || current != "scan" || list != scanList)
                    {
                        return;
                    }
                    btnRescan.Enabled = true;
                    btnRescan.Text = "Scan again";
                    // The button is restored before the empty case returns, so the user can
                    // rescan.
                    if (found.Count == 0)
                    {
                        scanStatus.ForeColor = Theme.Text2;
                        scanStatus.Text = "No router answered. Scan again, or enter a Manual IP.";
                        return;
                    }
                    scanStatus.ForeColor = Theme.Green;
                    scanStatus.Text = found.Count + " router(s) found - tap one to continue.";
                    // Rows are added in the order the scan returned them.
                    for (int i = 0; i < found.Count; i++)
                    {
                        AddScanItem(found[i]);
                    }
                });
            });
        }

        private void AddScanItem(DiscoveredRouter d)
        {
            // Row width follows the list's client width minus 4 units.
            int w = scanList.ClientSize.Width - Theme.Sp(4);
            int rowH = Theme.Sp(74);
            NstpCard row = new NstpCard();
            row.SetBounds(0, scanY, w, rowH);
            // Rows are stacked with a 6-unit gap. For example, the third row starts at 2 × (74 +
            // 6) = 160 units.
            scanY += rowH + Theme.Sp(6);

            Label name = new Label();
            // The title prefers the router's identity, then its IP, then the literal "Router".
            name.Text = string.IsNullOrEmpty(d.Identity) ? (string.IsNullOrEmpty(d.Ip) ? "Router" : d.Ip) : d.Identity;
            name.Font = Theme.FB(12f);
            name.ForeColor = Theme.Text;
            name.SetBounds(Theme.Sp(16), Theme.Sp(12), w - Theme.Sp(48), Theme.Sp(22));
            row.Controls.Add(name);
            Label meta = new Label();
            meta.Text = (string.IsNullOrEmpty(d.Ip) ? "IP unknown" : d.Ip) + (string.IsNullOrEmpty(d.Version) ? "" : "  ·  RouterOS " + d.Version);
            meta.Font = Theme.F(10f);
            meta.ForeColor = Theme.Text2;
            meta.SetBounds(Theme.Sp(16), Theme.Sp(36), w - Theme.Sp(48), Theme.Sp(18));
            row.Controls.Add(meta);
            // The third line shows Board, or Platform when Board is empty. Uptime is appended only
            // when it is above zero.
            string board = string.IsNullOrEmpty(d.Board) ? d.Platform : d.Board;
            if (d.UptimeSec > 0)
            {
                board = board + "  ·  up " + d.UptimeText;
            }
            Label sub = new Label();
            sub.Text = board;
            sub.Font = Theme.F(9f);
            sub.ForeColor = Theme.Text3;
            sub.SetBounds(Theme.Sp(16), Theme.Sp(54), w - Theme.Sp(48), Theme.Sp(16));
            row.Controls.Add(sub);

            // Labels sit on top of the card and take their own clicks, so the same handler is
            // attached to the card and to every label.
            EventHandler pick = delegate { OnPick(d); };
            row.Click += pick;
            name.Click += pick;
            meta.Click += pick;
            sub.Click += pick;
            scanList.Controls.Add(row);
        }

        private void ManualIp()
        {
            using (ManualIpDialog dlg = new ManualIpDialog())
            {
                // Both the OK result and the dialog's Confirmed flag are required; anything else
                // leaves the scan page as it is.
                if (dlg.ShowDialog(this) != DialogResult.OK || !dlg.Confirmed)
                {
                    return;
                }
                DiscoveredRouter m = new DiscoveredRouter();
                m.Ip = dlg.Ip;
                m.Port = dlg.Port;
                // A manual entry has no identity, so OnPick leaves the name as it was and
                // SelectedDesc shows only the IP.
                m.Platform = "MikroTik";
                OnPick(m);
            }
        }

        private void OnPick(DiscoveredRouter d)
        {
            selected = d;
            // A name the user already typed is kept. The identity only fills an empty name.
            if (string.IsNullOrEmpty(rname))
            {
                rname = string.IsNullOrEmpty(d.Identity) ? "" : d.Identity;
            }
            if (postPower)
            {
                // After a power cycle the router was already logged in to:
                // picking it again goes straight to the method step.
                postPower = false;
                ShowMethod();
                return;
            }
            // The normal path goes from a pick to login; only the post-power-cycle pick skips it.
            ShowLogin();
        }

        // ===================== 2. login (no window growth: one input page, background connect) =====================

        private void ShowLogin()
        {
            Panel root = new Panel();
            root.Dock = DockStyle.Fill;
            root.BackColor = Theme.Bg;
            int m = Theme.Sp(18);
            int w = ClientSize.Width - 2 * m;
            int y = Theme.Sp(18);

            Label title = new Label();
            title.Text = "Log in to the router";
            title.Font = Theme.FB(13f);
            title.ForeColor = Theme.Text;
            title.AutoSize = false;
            title.SetBounds(m, y, w, Theme.Sp(24));
            root.Controls.Add(title);
            y += Theme.Sp(30);
            Label sub = new Label();
            // Shows what was picked (identity, IP, version) under the title.
            sub.Text = SelectedDesc();
            sub.Font = Theme.F(10f);
            sub.ForeColor = Theme.Text2;
            sub.AutoSize = false;
            sub.SetBounds(m, y, w, Theme.Sp(20));
            root.Controls.Add(sub);
            y += Theme.Sp(32);

            fName = new OutlinedField("Router name", true);
            fName.SetBounds(m, y, w, Theme.Sp(58));
            // Fields are refilled from the stored values, so Back and then a new pick keeps what
            // the user typed.
            fName.Text = rname;
            root.Controls.Add(fName);
            y += Theme.Sp(70);
            fUser = new OutlinedField("Username", true);
            fUser.SetBounds(m, y, w, Theme.Sp(58));
            // An empty stored username is shown as "admin".
            fUser.Text = string.IsNullOrEmpty(ruser) ? "admin" : ruser;
            root.Controls.Add(fUser);
            y += Theme.Sp(70);
            fPass = new OutlinedField("Password", true);
            fPass.SetBounds(m, y, w, Theme.Sp(58));
            // SetPassword(true) switches the field to password mode before it is filled.
            fPass.SetPassword(true);
            fPass.Text = rpass;
            root.Controls.Add(fPass);
            y += Theme.Sp(72);

            loginErr = new Label();
            loginErr.Text = "";
            loginErr.Font = Theme.F(10f);
            loginErr.ForeColor = Theme.Red;
            loginErr.AutoSize = false;
            loginErr.SetBounds(m, y, w, Theme.Sp(40));
            root.Controls.Add(loginErr);
            // The 40-unit-high error label leaves room for a two-line "Could not connect" message.
            y += Theme.Sp(48);

            btnConnect = SUi.Btn("Connect", true, m, y, w, Theme.Sp(48));
            // Connect validates the inputs and tests the login in the background.
            btnConnect.Click += delegate { DoLogin(); };
            root.Controls.Add(btnConnect);

            SetStage("login", "Enter the router login (default admin)", "Add Router", root);
        }

        private string SelectedDesc()
        {
            if (selected == null)
            {
                return "";
            }
            List<string> bits = new List<string>();
            if (!string.IsNullOrEmpty(selected.Identity))
            {
                bits.Add(selected.Identity);
            }
            if (!string.IsNullOrEmpty(selected.Ip))
            {
                bits.Add(selected.Ip);
            }
            if (!string.IsNullOrEmpty(selected.Version))
            {
                bits.Add("RouterOS " + selected.Version);
            }
            return bits.Count == 0 ? "Manual IP" : string.Join("  ·  ", bits.ToArray());
        }

        private void DoLogin()
        {
            // The inputs are copied into the fields before validation, so they survive a failed
            // attempt.
            rname = fName.Text.Trim();
            ruser = fUser.Text.Trim();
            if (ruser.Length == 0)
            {
                ruser = "admin";
            }
            // The password is taken as typed, without trimming.
            rpass = fPass.Text;

            if (rname.Length == 0)
            {
                loginErr.Text = "Enter a router name.";
                return;
            }
            // A pick without an IP cannot be tested; the user is pointed to Manual IP instead.
            if (selected == null || selected.Ip.Length == 0)
            {
                loginErr.Text = "No address to connect to - use Manual IP.";
                return;
            }

            // This config is used only for the connection test; the stored config is built later
            // by PrepareConfig.
            RouterConfig cfg = new RouterConfig();
            cfg.Name = rname;
            cfg.Host = selected.Ip;
            cfg.Port = selected.Port;
            cfg.User = ruser;
            cfg.Password = rpass;

            loginErr.ForeColor = Theme.Amber;
            loginErr.Text = "Connecting to " + cfg.Endpoint + " …";
            // Connect is disabled so a second click cannot queue another test before this one
            // reports back.
            btnConnect.Enabled = false;

            ThreadPool.QueueUserWorkItem(delegate
            {
                string err = null;
                string id = null;
                string sn = "";
                bool needPower = false;
                // The client is declared outside the try so the device-mode check below can reuse
                // it after a successful test.
                MikrotikClient c = null;
                try
                {
                    c = new MikrotikClient(cfg);
                    // The value TestConnection returns is kept as id. Any exception here becomes
                    // the error text shown to the user.
                    id = c.TestConnection();
                    // board serial -> router-list Sn
                    try { sn = c.RouterboardSerial(); } catch { }
                }
                catch (Exception ex)
                {
                    err = ex.Message;
                }
                if (err == null && c != null)
                {
                    // Device Mode gate - only when the router actually reports hotspot as off.
                    // Unknown (failed read) is not treated as a refusal.
                    bool? hot = null;
                    try { hot = c.DeviceModeHotspot(); } catch { hot = null; }
                    // Only an explicit false sends the flow to the power step; true or null goes
                    // straight to the method step. A failed request for advanced mode still shows
                    // the power step.
                    if (hot == false)
                    {
                        try { c.RequestDeviceModeAdvanced(); } catch { }
                        needPower = true;
                    }
                }

                Ui(delegate
                {
                    // The callback does nothing once the window is closing.
                    if (closed)
                    {
                        return;
                    }
                    // Connect is enabled again on both outcomes; on success the page is replaced
                    // right after.
                    btnConnect.Enabled = true;
                    if (err != null)
                    {
                        loginErr.ForeColor = Theme.Red;
                        loginErr.Text = "Could not connect: " + err;
                        return;
                    }
                    // The serial is stored only after a successful login and is later copied into
                    // the config by PrepareConfig.
                    rSn = sn;
                    if (string.IsNullOrEmpty(rname) && !string.IsNullOrEmpty(id))
                    {
                        rname = id;
                    }
                    if (needPower)
                    {
                        // Power-cycle step first (same form size); after cycling, back to
                        // the scan list: discover -> pick -> method.
                        ShowPower();
                        return;
                    }
                    // A successful login that needs no power cycle goes to the method step.
                    ShowMethod();
                });
            });
        }

        // ===================== 3. choose method =====================

        private void ShowMethod()
        {
            Panel root = new Panel();
            root.Dock = DockStyle.Fill;
            root.BackColor = Theme.Bg;
            int m = Theme.Sp(18);
            int w = ClientSize.Width - 2 * m;
            int y = Theme.Sp(18);
            Label title = new Label();
            title.Text = "How should this router be set up?";
            title.Font = Theme.FB(13f);
            title.ForeColor = Theme.Text;
            title.AutoSize = false;
            title.SetBounds(m, y, w, Theme.Sp(24));
            root.Controls.Add(title);
            y += Theme.Sp(28);
            Label sub = new Label();
            sub.Text = SelectedDesc();
            sub.Font = Theme.F(10f);
            sub.ForeColor = Theme.Text2;
            sub.AutoSize = false;
            sub.SetBounds(m, y, w, Theme.Sp(20));
            root.Controls.Add(sub);
            y += Theme.Sp(34);

            // The primary card starts the cloud save and then the install job.
            root.Controls.Add(OptionCard(m, y, w, "One Click Install",
                "Push the full bridge / DHCP / hotspot / Wi-Fi config, then install the expiry script and portal. Best for a new or factory router.", true,
                delegate { StartOneClick(); }));
            // 112 units is the 100-unit card plus a 12-unit gap.
            y += Theme.Sp(112);
            // The secondary card opens the manual address page, which saves without running the
            // job.
            root.Controls.Add(OptionCard(m, y, w, "Manual Setup",
                "Save this router with the address you type and install the script + portal. Use it when the network config is already done.", false,
                delegate { ShowManual(); }));

            SetStage("method", "Choose the setup method", "Add Router", root);
        }

        private Panel OptionCard(int x, int y, int w, string title, string desc, bool primary, EventHandler onClick)
        {
            // Each card is 100 units high: a title at 16 and a two-line description at 44.
            int h = Theme.Sp(100);
            NstpCard card = new NstpCard();
            card.SetBounds(x, y, w, h);
            card.Cursor = Cursors.Hand;
            Label t = new Label();
            t.Text = title;
            t.Font = Theme.FB(12.5f);
            t.ForeColor = primary ? Theme.Blue : Theme.Text;
            t.SetBounds(Theme.Sp(18), Theme.Sp(16), w - Theme.Sp(36), Theme.Sp(24));
            card.Controls.Add(t);
            Label d = new Label();
            d.Text = desc;
            d.Font = Theme.F(9.5f);
            d.ForeColor = Theme.Text2;
            d.SetBounds(Theme.Sp(18), Theme.Sp(44), w - Theme.Sp(36), Theme.Sp(46));
            card.Controls.Add(d);
            // The card is passed as sender. A null onClick makes the card inert.
            EventHandler fire = delegate { if (onClick != null) onClick(card, EventArgs.Empty); };
            // The handler goes on the card and both labels, since labels take their own clicks.
            card.Click += fire;
            t.Click += fire;
            d.Click += fire;
            return card;
        }
        private void ShowPower()
        {
            Panel root = new Panel();
            root.Dock = DockStyle.Fill;
            root.BackColor = Theme.Bg;
            PowerCyclePanel panel = new PowerCyclePanel();
            panel.Dock = DockStyle.Fill;
            // Continue on the power-cycle panel returns to the scan page with postPower set.
            panel.ContinueClicked += delegate { AfterPowerCycle(); };
            root.Controls.Add(panel);
            // Step key "power" is not handled by GoBack, so Back from here closes the window.
            SetStage("power", "Device mode update — ပြီးပါပြီး", "Power cycle required", root);
        }

        private void AfterPowerCycle()
        {
            // The flag is set before scanning, so the next pick (scanned or Manual IP) goes
            // straight to the method step with the name, user and password kept from the earlier
            // login.
            postPower = true;
            ShowScan();
        }

        // ===================== 4a. manual setup =====================

        private void ShowManual()
        {
            Panel root = new Panel();
            root.Dock = DockStyle.Fill;
            root.BackColor = Theme.Bg;
            int m = Theme.Sp(18);
            int w = ClientSize.Width - 2 * m;
            int y = Theme.Sp(18);

            Label title = new Label();
            title.Text = "Manual setup - address";
            title.Font = Theme.FB(13f);
            title.ForeColor = Theme.Text;
            title.AutoSize = false;
            title.SetBounds(m, y, w, Theme.Sp(24));
            root.Controls.Add(title);
            y += Theme.Sp(28);
            Label sub = new Label();
            sub.Text = "The script and portal are installed; the network config is left as it is.";
            sub.Font = Theme.F(10f);
            sub.ForeColor = Theme.Text2;
            sub.AutoSize = false;
            sub.SetBounds(m, y, w, Theme.Sp(36));
            root.Controls.Add(sub);
            y += Theme.Sp(46);

            mHost = new OutlinedField("Host / IP", true);
            mHost.SetBounds(m, y, w, Theme.Sp(58));
            // Prefilled with the picked IP, or a fixed fallback address when there is none.
            mHost.Text = DefaultHost();
            root.Controls.Add(mHost);
            y += Theme.Sp(70);
            mPort = new OutlinedField("REST port", true);
            mPort.SetBounds(m, y, w, Theme.Sp(58));
            // Prefilled with the picked port when it is positive, else 80.
            mPort.Text = (selected != null && selected.Port > 0 ? selected.Port : 80).ToString();
            root.Controls.Add(mPort);
            y += Theme.Sp(74);

            manualErr = new Label();
            manualErr.Text = "";
            manualErr.Font = Theme.F(10f);
            manualErr.ForeColor = Theme.Red;
            manualErr.AutoSize = false;
            manualErr.SetBounds(m, y, w, Theme.Sp(36));
            root.Controls.Add(manualErr);
            y += Theme.Sp(44);

            Button save = SUi.Btn("Save router", true, m, y, w, Theme.Sp(48));
            save.Click += delegate { DoManualSave(); };
            root.Controls.Add(save);

            SetStage("manual", "Manual Setup", "Add Router", root);
        }

        private string DefaultHost()
        {
            string ip = selected != null ? selected.Ip : "";
            // The literal is used only when no router is picked or the pick has no IP.
            return string.IsNullOrEmpty(ip) ? "192.168.8.1" : ip;
        }

        /// Manual Setup: validate the typed address, then save the router (cloud-checked when signed in).
        private void DoManualSave()
        {
            string host = mHost.Text.Trim();
            int port;
            // A port that does not parse or falls outside 1–65535 is replaced by 80 without a
            // message. For example, "abc", "0" and "70000" all become 80.
            if (!int.TryParse(mPort.Text.Trim(), out port) || port < 1 || port > 65535)
            {
                port = 80;
            }
            // The host check runs after the port fix-up; only an empty host stops the save.
            if (host.Length == 0)
            {
                manualErr.Text = "Enter a host / IP.";
                return;
            }
            // The config records "manual" as its setup method, together with the login from the
            // earlier step.
            RouterConfig cfg = PrepareConfig("manual", host, port);
            // The callback runs only after a successful save, local or cloud. A failed cloud save
            // stays on this page.
            CloudSave(cfg, delegate(RouterConfig r)
            {
                Added = true;
                ShowDone(r, "Manual Setup complete", "");
            });
        }

        /// One Click Install: save the router first; the install only starts once the save succeeded.
        private void StartOneClick()
        {
            // One Click uses the scanned or dialog address and port, not the manual page's fields.
            RouterConfig cfg = PrepareConfig("oneclick", selected.Ip, selected.Port);
            CloudSave(cfg, delegate(RouterConfig r) { RunOneClickStage(r); });
        }

        // ===================== 4b. one click -> install =====================

        private void RunOneClickStage(RouterConfig cfg)
        {
            Panel root = new Panel();
            root.Dock = DockStyle.Fill;
            root.BackColor = Theme.Bg;
            int m = Theme.Sp(18);
            int w = ClientSize.Width - 2 * m;
            // topH is the stage height, the client height minus the 74-unit header. With a
            // 700-unit client: topH 626, btnY 626 − 16 − 46 = 564, logTop 18 + 300 + 12 = 330,
            // logH 564 − 12 − 330 = 222.
            int topH = ClientSize.Height - Theme.Sp(74);
            int cardH = Theme.Sp(300);
            int cardY = Theme.Sp(18);
            int logTop = cardY + cardH + Theme.Sp(12);
            int btnH = Theme.Sp(46);
            int btnY = topH - Theme.Sp(16) - btnH;
            int logH = btnY - Theme.Sp(12) - logTop;
            // On a shrunken window the log keeps at least 90 units even when that pushes it past
            // btnY.
            if (logH < Theme.Sp(90))
            {
                logH = Theme.Sp(90);
            }

            NstpCard card = new NstpCard();
            card.SetBounds(m, cardY, w, cardH);
            root.Controls.Add(card);
            int ringSize = Theme.Sp(150);
            ring = new ProgressRing();
            // The 150-unit ring is centred horizontally in the card.
            ring.SetBounds((card.Width - ringSize) / 2, Theme.Sp(30), ringSize, ringSize);
            card.Controls.Add(ring);
            runStatus = new Label();
            runStatus.Text = "Preparing…";
            runStatus.Font = Theme.FB(14f);
            runStatus.ForeColor = Theme.Text;
            runStatus.TextAlign = ContentAlignment.MiddleCenter;
            runStatus.SetBounds(Theme.Sp(20), Theme.Sp(226), card.Width - Theme.Sp(40), Theme.Sp(44));
            card.Controls.Add(runStatus);

            NstpCard logCard = new NstpCard();
            logCard.SetBounds(m, logTop, w, logH);
            root.Controls.Add(logCard);
            runLog = new TextBox();
            runLog.Multiline = true;
            runLog.ReadOnly = true;
            runLog.ScrollBars = ScrollBars.Vertical;
            runLog.BackColor = Theme.BlueSoft;
            runLog.ForeColor = Theme.Text;
            runLog.BorderStyle = BorderStyle.FixedSingle;
            runLog.Font = Theme.F(9f);
            runLog.TabStop = false;
            runLog.SetBounds(Theme.Sp(14), Theme.Sp(14), logCard.Width - Theme.Sp(28), logCard.Height - Theme.Sp(28));
            logCard.Controls.Add(runLog);

            doneBtn = SUi.Btn("Done", true, m, btnY, w, btnH);
            // Done stays disabled until the job finishes, whatever its outcome.
            doneBtn.Enabled = false;
            doneBtn.Click += delegate
            {
                // Added is set before Done is enabled, so Done closes with OK after a success or a
                // failure.
                if (Added)
                {
                    DialogResult = DialogResult.OK;
                    Close();
                }
            };
            root.Controls.Add(doneBtn);

            // SetStage comes before running is set, so Back works until the page is up and is
            // blocked from then on.
            SetStage("run", "One Click Install running…", "One Click Install", root);
            running = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                // The job blocks this worker thread. Its two callbacks report progress (percent
                // plus status line) and log lines, and each is posted to the UI thread.
                OneClickRunner.JobResult res = OneClickRunner.RunJob(cfg, true, delegate(int pct, string line)
                {
                    Ui(delegate
                    {
                        // Each null check keeps an update from touching a widget field that is
                        // still unset.
                        if (ring != null)
                        {
                            ring.Percent = pct;
                        }
                        if (runStatus != null)
                        {
                            runStatus.Text = line;
                        }
                    });
                }, delegate(string line)
                {
                    // The line is added on the worker thread under the lock, before posting.
                    lock (runLines) runLines.Add(line);
                    Ui(delegate
                    {
                        if (runLog != null)
                        {
                            // The whole log is rebuilt from runLines on each line. The caret is
                            // then moved to the end so the box scrolls to the newest line.
                            lock (runLines) runLog.Text = string.Join("\r\n", runLines.ToArray());
                            runLog.SelectionStart = runLog.TextLength;
                            runLog.ScrollToCaret();
                        }
                    });
                });
                // Address changes made by the job are kept regardless of install outcome
                if (res.UpdatedRemote != null)
                {
                    // All four remote values are copied, and remote use is switched on.
                    cfg.RemoteHost = res.UpdatedRemote.RemoteHost;
                    cfg.RemoteRestPort = res.UpdatedRemote.RemoteRestPort;
                    cfg.RemoteFtpPort = res.UpdatedRemote.RemoteFtpPort;
                    cfg.RemoteWinboxPort = res.UpdatedRemote.RemoteWinboxPort;
                    cfg.UseRemote = true;
                }
                // A changed host replaces the stored one. For example, Host "A" updated to "B"
                // leaves Alts containing "A" and Host "B".
                if (res.UpdatedHost.Length > 0 && res.UpdatedHost != cfg.Host)
                {
                    if (!string.IsNullOrEmpty(cfg.Host) && !cfg.Alts.Contains(cfg.Host))
                    {
                        cfg.Alts.Add(cfg.Host);   // previous address stays as an alternative
                    }
                    cfg.Host = res.UpdatedHost;
                }
                // The port is replaced only when the job reports a positive one.
                if (res.UpdatedPort > 0)
                {
                    cfg.Port = res.UpdatedPort;
                }
                // A second local save, after the one in CloudSave, stores the addresses the job
                // changed.
                RouterStore.Upsert(cfg);
                // The cloud mirror runs only for a signed-in account.
                if (!string.IsNullOrEmpty(AccountStore.Uid()))
                {
                    RouterSync.Mirror(cfg, false, null);
                }

                // Added is set before the outcome is checked, so a failed install still counts as
                // added for the Done button.
                Added = true;
                // running is cleared on the worker thread before the UI update. From this point
                // Back and closing work again.
                running = false;
                Ui(delegate
                {
                    // The ring and the status line switch to green with a tick on success, or red
                    // with the job's error text on failure.
                    if (res.Success)
                    {
                        if (ring != null)
                        {
                            ring.SetTone(Theme.Green);
                        }
                        if (runStatus != null)
                        {
                            runStatus.ForeColor = Theme.Success;
                            runStatus.Text = "Install complete ✓";
                        }
                    }
                    else
                    {
                        if (ring != null)
                        {
                            ring.SetTone(Theme.Red);
                        }
                        if (runStatus != null)
                        {
                            runStatus.ForeColor = Theme.Danger;
                            runStatus.Text = "Failed · " + res.Error;
                        }
                    }
                    // Done is enabled on both outcomes; on failure it is the way out of this page.
                    if (doneBtn != null)
                    {
                        doneBtn.Enabled = true;
                    }
                    // A success goes on to the done page; a failure stays on this page, whose
                    // status line and log say why, with its Done button now enabled.
                    if (res.Success) ShowDone(cfg, "One Click Install complete", res.AdminCode);
                });
            });
        }

        /// Manual Setup / One Click: build the config with the typed login + picked method.
        private RouterConfig PrepareConfig(string m, string host, int port)
        {
            RouterConfig c = new RouterConfig();
            c.Name = rname;
            c.Host = host;
            c.Port = port;
            // An empty username is stored as "admin".
            c.User = string.IsNullOrEmpty(ruser) ? "admin" : ruser;
            c.Password = rpass;
            c.SetupMethod = m;
            // The serial read at login goes into the stored config.
            c.Sn = rSn;
            return c;
        }

        /// When NOT signed in, save locally straight away. When signed in, sync the new router
        /// with the cloud in the background and continue only if that succeeded.
        private void CloudSave(RouterConfig r, Action<RouterConfig> onOk)
        {
            // With no signed-in account, the router is saved locally and onOk runs at once on the
            // calling thread.
            if (string.IsNullOrEmpty(AccountStore.Uid()))
            {
                RouterStore.Upsert(r);
                onOk(r);
                return;
            }
            // The overlay covers the current page while the cloud call runs, so its controls
            // cannot be used.
            ShowBusy("Checking cloud…");
            ThreadPool.QueueUserWorkItem(delegate
            {
                bool ok = false;
                RouterConfig eff = r;
                // An exception counts as failure. On success the caller continues with the config
                // returned by MirrorNewSync, not the one passed in.
                try { eff = RouterSync.MirrorNewSync(r, out ok); } catch { ok = false; }
                Ui(delegate
                {
                    // Once closing has begun, neither the overlay nor the callback is touched.
                    if (closed)
                    {
                        return;
                    }
                    HideBusy();
                    if (!ok)
                    {
                        // On failure the user stays on the same page and can try again; onOk does
                        // not run.
                        ShowConnError();
                        return;
                    }
                    onOk(eff);
                });
            });
        }

        private void ShowBusy(string msg)
        {
            // Any earlier overlay is removed first, so at most one overlay exists.
            HideBusy();
            Panel ov = new Panel();
            ov.Dock = DockStyle.Fill;
            ov.BackColor = Theme.Bg;
            NstpCard card = new NstpCard();
            int cw = Theme.Sp(300);
            int ch = Theme.Sp(150);
            // The 300 × 150 card is centred in the stage, and each offset is clamped to 0 when the
            // stage is smaller.
            int cx = (stage.ClientSize.Width - cw) / 2;
            int cy = (stage.ClientSize.Height - ch) / 2;
            if (cx < 0) cx = 0;
            if (cy < 0) cy = 0;
            card.SetBounds(cx, cy, cw, ch);
            Spinner sp = new Spinner();
            int ss = Theme.Sp(42);
            sp.SetBounds((cw - ss) / 2, Theme.Sp(28), ss, ss);
            card.Controls.Add(sp);
            Label lab = new Label();
            lab.Text = msg;
            lab.Font = Theme.FB(11f);
            lab.ForeColor = Theme.Text;
            lab.TextAlign = ContentAlignment.MiddleCenter;
            lab.SetBounds(Theme.Sp(16), Theme.Sp(84), cw - Theme.Sp(32), Theme.Sp(44));
            card.Controls.Add(lab);
            ov.Controls.Add(card);
            busyOverlay = ov;
            stage.Controls.Add(ov);
            // The overlay is added after the page, and BringToFront puts it above the page.
            ov.BringToFront();
        }

        private void HideBusy()
        {
            if (busyOverlay != null)
            {
                // Removal is wrapped in try; the overlay is then disposed and the field cleared,
                // so a second call does nothing.
                try { stage.Controls.Remove(busyOverlay); } catch { }
                busyOverlay.Dispose();
                busyOverlay = null;
            }
        }

        private void ShowConnError()
        {
            MessageBox.Show(this, "Pls Check Your Connection, Try Again", "Add Router",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private void ShowDone(RouterConfig cfg, string title, string adminCode)
        {
            Panel root = new Panel();
            root.Dock = DockStyle.Fill;
            root.BackColor = Theme.Bg;
            int m = Theme.Sp(18);
            int w = ClientSize.Width - 2 * m;
            NstpCard card = new NstpCard();
            card.SetBounds(m, Theme.Sp(18), w, Theme.Sp(240));
            root.Controls.Add(card);
            Label ck = new Label();
            ck.Text = "✓";
            ck.Font = Theme.FB(40f);
            ck.ForeColor = Theme.Green;
            ck.TextAlign = ContentAlignment.MiddleCenter;
            ck.SetBounds(0, Theme.Sp(24), card.Width, Theme.Sp(64));
            card.Controls.Add(ck);
            Label t = new Label();
            t.Text = title;
            t.Font = Theme.FB(14f);
            t.ForeColor = Theme.Text;
            t.TextAlign = ContentAlignment.MiddleCenter;
            t.SetBounds(Theme.Sp(18), Theme.Sp(90), card.Width - Theme.Sp(36), Theme.Sp(26));
            card.Controls.Add(t);
            doneInfo = new Label();
            // The summary shows name, host and port, then a saved line. The admin code line
            // appears only when the job returned one; Manual Setup passes an empty code.
            string info = cfg.Name + "  ·  " + cfg.Host + ":" + cfg.Port + "\nSaved ✓";
            if (!string.IsNullOrEmpty(adminCode))
            {
                info = info + "\nAdmin login code: " + adminCode;
            }
            doneInfo.Text = info;
            doneInfo.Font = Theme.F(10.5f);
            doneInfo.ForeColor = Theme.Text2;
            doneInfo.TextAlign = ContentAlignment.MiddleCenter;
            doneInfo.SetBounds(Theme.Sp(18), Theme.Sp(122), card.Width - Theme.Sp(36), Theme.Sp(100));
            card.Controls.Add(doneInfo);
            // doneBtn now points at this page's button, which closes with OK without checking
            // Added.
            doneBtn = SUi.Btn("Done", true, m, Theme.Sp(276), w, Theme.Sp(48));
            doneBtn.Click += delegate
            {
                DialogResult = DialogResult.OK;
                Close();
            };
            root.Controls.Add(doneBtn);
            // Step key "done" is not handled by GoBack, so Back closes the window.
            SetStage("done", title, "Add Router", root);
        }

        // ===================== misc =====================

        private void Ui(Action a)
        {
            try
            {
                // Actions are dropped when the form has no handle or is disposed. BeginInvoke does
                // not wait, so the worker thread carries on at once.
                if (IsHandleCreated && !IsDisposed)
                {
                    BeginInvoke((MethodInvoker)delegate { a(); });
                }
            }
            catch { }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (running)
            {
                // The close is refused while running is true, so the form stays open until the
                // job's worker thread clears the flag.
                e.Cancel = true; // never abandon an in-flight push
                return;
            }
            // closed is set only when the close is allowed to proceed; later callbacks then skip
            // their UI work.
            closed = true;
            base.OnFormClosing(e);
        }
    }
}
