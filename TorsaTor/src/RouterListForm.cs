/*
 * Shows the saved MikroTik routers as cards, each with a status chip, an Open button, edit and
 * delete buttons and a right-click menu, and swaps the list for an embedded dashboard once a
 * connection succeeds. RefreshList rebuilds every card from RouterStore, then Reflow lays them out
 * and StartProbes checks reachability in the background. Cloud pulls, probes, connect attempts and
 * automation cleanup run on the thread pool and post their results back with BeginInvoke, so the
 * row list and probe maps are updated on the UI thread. Actions that change a router write it with
 * UpsertStore, drop its probe entries so it is checked again, mirror it to the cloud when signed
 * in, and rebuild the list. A sign-out sets SignedOut and closes the window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace TorsaTor {
    public class RouterListForm : Form {
        // ======= labels =======
        const string SUBTITLE   = "MikroTik RouterOS devices";
        const string ST_CONNECTED = "Connected";
        /// <summary>
        /// Chip precedence in UpdateChips: Active wins for the router in activeId, Saved means
        /// there is no probe entry yet, and the last three labels map probe states 0, 1 and 2.
        /// </summary>
        const string ST_ACTIVE    = "Active";
        const string ST_SAVED     = "Saved";
        const string ST_ONLINE    = "Online";
        const string ST_OFFLINE   = "Offline";
        const string ST_CHECKING  = "Checking…";
        const string B_OPEN     = "Open";
        const string T_EDIT     = "Edit";
        const string T_DELETE   = "Delete";
        const string EMPTY_TITLE = "No routers yet";
        const string EMPTY_DESC  = "Tap \"Add Router\" to save your first MikroTik device, then connect to it.";
        const string HINT        = "RouterOS v7 required. Enable \"www\" (or \"www-ssl\") in IP → Services.";
        const string DEL_TITLE   = "Delete router?";
        /// <summary>
        /// The {0} slot here and in the other messages is filled with string.Replace, not
        /// string.Format, so a router name containing braces cannot break the formatting.
        /// </summary>
        const string DEL_MSG     = "\"{0}\" will be removed from this device.";
        const string TOAST_SAVED   = "Router saved";
        const string TOAST_DELETED = "Router deleted";
        const string LIMIT_TITLE   = "Router limit reached";
        /// <summary>
        /// Filled with AccountStore.MaxRouters() by AddRouter when the saved count has reached that
        /// limit.
        /// </summary>
        const string LIMIT_MSG     = "This account can save up to {0} router(s). Upgrade your license to add more.";
        const string OPEN_ACCOUNT  = "Open Account";
        const string CF_TITLE      = "Can’t connect";
        /// <summary>
        /// ShowConnectFailed picks this or CF_REMOTE according to the path the user chose in the
        /// access dialog.
        /// </summary>
        const string CF_LOCAL      = "Couldn’t reach “{0}” on the local network. Make sure this device is on the same Wi‑Fi / LAN as the router, then try again.";
        const string CF_REMOTE     = "Couldn’t reach “{0}” through the cloud. Check that the router is online, then try again.";
        /// Set when the user chooses "Sign out…" from the My Account dialog (no tray).
        /// The caller (Program.Main) listens for this and re-shows the login form.
        public bool SignedOut;

        // ======= UI =======
        RouterHeader header;
        /// <summary>
        /// Holds the cards, the empty box and the hint; it is hidden while a dashboard is embedded.
        /// </summary>
        Panel body;
        /// <summary>
        /// Hosts the embedded HomeForm and is brought in front of the list while a dashboard is
        /// open.
        /// </summary>
        Panel shellHost;
        /// <summary>
        /// Non-null exactly while a dashboard is embedded; ShowHomeEmbedded refuses to open a
        /// second one until CloseHomeEmbedded has cleared it.
        /// </summary>
        HomeForm embeddedHome;
        EmptyBox empty;
        Label hint;
        /// <summary>
        /// One-shot timer that closes the current toast after 1600 ms; each new toast restarts it.
        /// </summary>
        System.Windows.Forms.Timer toastTimer;
        ToastPopup toast;

        /// <summary>
        /// The controls of one router card. R is the config instance captured by all of the card's
        /// handlers when it was built, and Busy makes LayoutRow reserve room for the spinner.
        /// </summary>
        class Row {
            public RouterConfig R;
            public NstpCard Card;
            public IconBadge Icon;
            public Label Name, Host;
            public StatusChip Status;
            public PrimaryButton Open;
            public Spinner Conn;
            public IconCircleButton Edit, Delete;
            public bool Busy;
        }

        /// <summary>
        /// Kept in the order RouterStore.Load returns and rebuilt from scratch on every
        /// RefreshList.
        /// </summary>
        readonly List<Row> rows = new List<Row>();

        // ===== auto-recheck probes (disturb nothing else) =====
        readonly Dictionary<string, byte> probeState = new Dictionary<string, byte>(); // 0 checking, 1 up, 2 down
        /// <summary>
        /// Time of the last posted probe result, in milliseconds since the Unix epoch; StartProbes
        /// skips a router whose entry is less than 15000 ms old.
        /// </summary>
        readonly Dictionary<string, long> probeAt    = new Dictionary<string, long>();
        /// <summary>
        /// 0 when idle and 1 while a pull runs.
        /// </summary>
        int pulling = 0;        // Interlocked: single-flight remote router pull
        /// <summary>
        /// Each probe batch captures this value; a batch whose captured value no longer matches
        /// stops early and no longer refreshes the chips.
        /// </summary>
        int probeGen = 0;       // bump to invalidate stale probe results
        /// <summary>
        /// Set after a successful connect; that router is skipped by probes and shows Active until
        /// the dashboard closes or the router is deleted.
        /// </summary>
        string activeId = null; // router currently being connected to

        /// <summary>
        /// Last body width Reflow worked with.
        /// </summary>
        int lastW = -1;

        /// <summary>
        /// Only builds the controls; the list is loaded in the Shown handler.
        /// </summary>
        public RouterListForm() {
            BuildUi();
        }

        // =================================================================
        // UI
        // =================================================================
        void BuildUi() {
            // CloseHomeEmbedded restores this title after the dashboard has appended the router
            // name.
            Text = "Ticket Pro";
            Icon = Theme.LoadIcon();
            // Sizes here are computed through Theme.Sp, so WinForms autoscaling is turned off.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Normal;
            // Generous responsive default; ceiling is capped to the monitor below.
            ClientSize = new Size(Theme.Sp(1080), Theme.Sp(640));
            // Size already includes the borders, so the window cannot shrink below the default
            // just set.
            MinimumSize = Size;
            // Must come after MinimumSize, because the ceiling is applied only when the screen is
            // at least that large.
            ApplyFullScreenCeiling();
            MaximizeBox = true;
            MinimizeBox = true;
            ShowIcon = true;
            BackColor = Theme.Bg;
            Font = Theme.F(10);
            // Double-buffer so maximize / drag / re-theme don't repaint the
            // whole client every frame.
            DoubleBuffered = true;
            // Lets the form see key events before the focused child control.
            KeyPreview = true;

            header = new RouterHeader();
            header.Dock = DockStyle.Top;
            header.Logo = Theme.LoadImage("brand_mark_white.png");
            header.AddClicked += (s, e) => AddRouter();
            header.AccountClicked += (s, e) => OpenAccount();
            // A manual refresh passes true, so the header spins and a toast reports the outcome.
            header.RefreshClicked += (s, e) => StartCloudPull(true);

            body = new BuffPanel();
            body.Dock = DockStyle.Fill;
            body.BackColor = Theme.Bg;
            body.AutoScroll = true;

            // Shown by RefreshList only when the store holds no routers.
            empty = new EmptyBox();
            empty.Visible = false;
            hint = new Label();
            hint.Text = HINT;
            hint.AutoSize = false;
            hint.TextAlign = ContentAlignment.MiddleCenter;
            hint.Font = Theme.F(11);
            hint.ForeColor = Theme.Text3;
            hint.BackColor = Color.Transparent;

            body.Controls.Add(empty);
            body.Controls.Add(hint);
            Controls.Add(body);
            // Docking follows reverse z-order, so the header, added after the body, docks first at
            // the top and the body fills what remains below it.
            Controls.Add(header);

            // Embedded router-dashboard host (hidden until a router is picked).
            shellHost = new Panel();
            shellHost.Dock = DockStyle.Fill;
            shellHost.BackColor = Theme.Bg;
            shellHost.Visible = false;
            // Hidden until ShowHomeEmbedded; BringToFront then gives it the client area.
            Controls.Add(shellHost);

            // Initial layout for the body's starting width.
            if (body.ClientSize.Width != lastW) { lastW = body.ClientSize.Width; Reflow(); }

            Resize += (s, e) => {
                if (body != null) Reflow();
            };
            // The local store is shown first; the cloud pull then rebuilds the list again when it
            // finishes.
            Shown += (s, e) => { Reflow(); RefreshList(); StartCloudPull(); PromoGate.MaybeShow(this); };

            toastTimer = new System.Windows.Forms.Timer();
            toastTimer.Interval = 1600;
            // Stops itself on the first tick, so each toast is closed only once.
            toastTimer.Tick += (s, e) => { toastTimer.Stop(); if (toast != null) { toast.Close(); toast = null; } };

            // Refresh from the cloud whenever the user comes back to the app.
            Activated += (s, e) => {
                if (shellHost.Visible) return; // home is open; leave it alone
                StartCloudPull();
            };
        }

        /// <summary>Refresh this user's router list from the cloud in the background,
        /// then rebuild the chips. No-op when signed out. Single-flight + UI-invoked.</summary>
        void StartCloudPull() { StartCloudPull(false); }

        /// <summary>
        /// Pulls on a pool thread and then, on the UI thread, clears the probe maps and rebuilds
        /// the list; with spin set, the header spinner and a toast report the outcome.
        /// </summary>
        void StartCloudPull(bool spin) {
            // Signed out: there is no account to pull for.
            if (string.IsNullOrEmpty(AccountStore.Uid())) return;
            if (Interlocked.CompareExchange(ref pulling, 1, 0) != 0) return; // already pulling
            // The spinner is only for the manual refresh from the header.
            if (spin) { try { header.StartSpin(); } catch { } }
            ThreadPool.QueueUserWorkItem(delegate {
                // Stays -1 when Pull throws, so the UI step treats it as a failure.
                int n = -1;
                try {
                    n = RouterSync.Pull();
                } catch {
                } finally {
                    // Released before the UI step is posted, so a new pull can start even if
                    // posting fails.
                    Interlocked.Exchange(ref pulling, 0);
                }
                try {
                    MethodInvoker ui = delegate {
                        if (spin) { try { header.StopSpin(); } catch { } }
                        if (n < 0) {
                            if (spin) Toast("Couldn’t refresh — check your connection");
                            return;
                        }
                        // Every router is probed again against the freshly pulled data.
                        probeState.Clear(); probeAt.Clear();
                        RefreshList();
                        if (spin) Toast("Refreshed");
                    };
                    // BeginInvoke throws once the window handle is gone, for example after the
                    // form has closed; that case is swallowed.
                    BeginInvoke(ui);
                } catch { }
            });
        }

        int HeaderHeight() { return Theme.Sp(84); }

        /// <summary>
        /// Caps MaximumSize to the bounds of the monitor showing the form, and only when those
        /// bounds are positive and no smaller than MinimumSize.
        /// </summary>
        void ApplyFullScreenCeiling() {
            try {
                Rectangle b = Screen.FromControl(this).Bounds;
                if (b.Width > 0 && b.Height > 0 && b.Width >= MinimumSize.Width && b.Height >= MinimumSize.Height) {
                    MaximumSize = new Size(b.Width, b.Height);
                }
            } catch { }
        }

        // =================================================================
        // Layout
        // =================================================================
        void Reflow() {
            // Centres a column of cards, at most Sp(1000) wide, inside the body. With a scale of 1
            // and bw = 1400, innerW is first 1368, is capped to 1000, and pad becomes 200; with bw
            // = 150, innerW is raised to 200.
            int bw = body.ClientSize.Width;
            // The body has no width, so there is nothing to place.
            if (bw <= 0) return;
            lastW = bw;

            int pad = Theme.Sp(16);
            int innerW = bw - pad * 2;
            int maxW = Theme.Sp(1000);
            if (innerW > maxW) { innerW = maxW; pad = (bw - innerW) / 2; }
            if (innerW < Theme.Sp(200)) innerW = Theme.Sp(200);

            // Cards are 124 tall with a 12 gap, so at a scale of 1 three rows start at y = 16, 152
            // and 288.
            int cardH = Theme.Sp(124);
            int y = Theme.Sp(16);
            for (int i = 0; i < rows.Count; i++) {
                Row row = rows[i];
                row.Card.SetBounds(pad, y, innerW, cardH);
                LayoutRow(row, innerW, cardH);
                y += cardH + Theme.Sp(12);
            }
            // With no cards, the empty box sits 56 down and is 250 tall, and the hint follows
            // below it.
            if (rows.Count == 0) {
                int eh = Theme.Sp(250);
                empty.SetBounds(pad, Theme.Sp(16) + Theme.Sp(40), innerW, eh);
                y = Theme.Sp(16) + Theme.Sp(40) + eh;
            }
            // The hint sits 20 below the last content; the scroll extent adds 64 in total, and its
            // width of 0 means only vertical scrolling.
            hint.SetBounds(pad, y + Theme.Sp(20), innerW, Theme.Sp(40));
            y += Theme.Sp(20) + Theme.Sp(44);
            body.AutoScrollMinSize = new Size(0, y);
        }

        /// <summary>
        /// Places a card's children relative to the card. At a scale of 1 and cardW = 1000, textX =
        /// 68, textW = 820, deleteX = 944, editX = 892, and the buttons row starts at y = 68 and
        /// ends at 110, inside the 124-tall card.
        /// </summary>
        void LayoutRow(Row row, int cardW, int cardH) {
            int pad = Theme.Sp(14);
            row.Icon.SetBounds(pad, pad, Theme.Sp(42), Theme.Sp(42));
            int textX = pad + Theme.Sp(42) + Theme.Sp(12);
            int statusW = Theme.Sp(92);
            // Leaves room for the status chip on the right; the width never drops below 60.
            int textW = cardW - textX - pad - statusW - Theme.Sp(6);
            if (textW < Theme.Sp(60)) textW = Theme.Sp(60);

            row.Name.SetBounds(textX, pad + Theme.Sp(2), textW, Theme.Sp(24));
            row.Host.SetBounds(textX, pad + Theme.Sp(28), textW, Theme.Sp(18));
            row.Status.SetBounds(cardW - pad - statusW, pad + Theme.Sp(12), statusW, Theme.Sp(18));

            int btnY = pad + Theme.Sp(42) + Theme.Sp(12);
            int btnH = Theme.Sp(42);
            int deleteX = cardW - pad - Theme.Sp(42);
            int editX   = deleteX - Theme.Sp(10) - Theme.Sp(42);
            row.Delete.SetBounds(deleteX, btnY, Theme.Sp(42), btnH);
            row.Edit.SetBounds(editX, btnY, Theme.Sp(42), btnH);

            int openRight = editX - Theme.Sp(10);
            // While connecting, the spinner takes a 26-pixel slot left of Edit. In the example
            // above it sits at x = 858, and the Open button shrinks from 868 to 836 wide.
            if (row.Busy) {
                row.Conn.Visible = true;
                row.Conn.SetBounds(editX - Theme.Sp(8) - Theme.Sp(26), btnY + (btnH - Theme.Sp(26)) / 2, Theme.Sp(26), Theme.Sp(26));
                openRight = editX - Theme.Sp(8) - Theme.Sp(26) - Theme.Sp(8);
            } else row.Conn.Visible = false;
            row.Open.SetBounds(pad, btnY, openRight - pad, btnH);
        }

        // =================================================================
        // Data / chips
        // =================================================================
        void RefreshList() {
            // Disposing the old cards and rebuilding them all means every handler captures the
            // freshly loaded config.
            List<RouterConfig> all = RouterStore.Load();
            // tear down old rows: each card is disposed with its child controls, and so is the
            // quick menu they share (no control disposes it), so rebuilds do not pile up window
            // handles. A spinner still running on a card is stopped, as its timer outlives it.
            for (int i = 0; i < rows.Count; i++) {
                body.Controls.Remove(rows[i].Card);
                rows[i].Conn.Stop(); rows[i].Card.ContextMenuStrip.Dispose(); rows[i].Card.Dispose();
            }
            // FindRow uses this list, so any row found before the rebuild is now disposed.
            rows.Clear();
            for (int i = 0; i < all.Count; i++) {
                Row row = BuildRow(all[i]);
                rows.Add(row);
                body.Controls.Add(row.Card);
            }
            empty.Visible = (all.Count == 0);
            // Layout comes first, then the chips show the current probe maps, and StartProbes
            // marks the routers that are due as Checking.
            Reflow();
            UpdateChips();
            StartProbes();
        }

        /// <summary>
        /// Every handler closes over r, the instance from this load, so actions that change r
        /// change the same object that UpsertStore later saves.
        /// </summary>
        Row BuildRow(RouterConfig r) {
            Row row = new Row();
            row.R = r;

            // A right-click raises Click as well; it is left to the quick menu below.
            EventHandler open = (s, e) => { MouseEventArgs me = e as MouseEventArgs; if (me == null || me.Button == MouseButtons.Left) OpenRouter(r); };
            row.Card = new NstpCard();
            row.Card.Cursor = Cursors.Hand;
            row.Card.Click += open;

            row.Icon = new IconBadge(Icons.Glyph.Router, Theme.BlueLight, Theme.Blue);
            row.Icon.Cursor = Cursors.Hand;
            row.Icon.Click += open;

            row.Name = new Label();
            row.Name.Text = r.Name;
            row.Name.AutoSize = false;
            row.Name.Font = Theme.FB(15);
            row.Name.ForeColor = Theme.Text;
            row.Name.BackColor = Color.Transparent;
            row.Name.AutoEllipsis = true;
            row.Name.Cursor = Cursors.Hand;
            row.Name.Click += open;
        
            row.Host = new Label();
            // Shown as host:port; remote endpoints are not shown here.
            row.Host.Text = r.Host + ":" + r.Port;
            row.Host.AutoSize = false;
            row.Host.Font = Theme.F(11);
            row.Host.ForeColor = Theme.Text2;
            row.Host.BackColor = Color.Transparent;
            row.Host.AutoEllipsis = true;
            row.Host.Cursor = Cursors.Hand;
            row.Host.Click += open;

            row.Status = new StatusChip();

            row.Open = new PrimaryButton(B_OPEN);
            row.Open.Font = Theme.FB(13);
            // The button opens directly, since it carries no quick menu.
            row.Open.Click += (s, e) => OpenRouter(r);

            row.Conn = new Spinner();

            row.Edit = new IconCircleButton(Icons.Glyph.Edit, Theme.BlueSoft, Theme.Blue);
            // Square buttons with corner radius 12 rather than circles.
            row.Edit.Round = false; row.Edit.Radius = Theme.Spf(12);
            row.Edit.Click += (s, e) => OpenEditor(r);

            row.Delete = new IconCircleButton(Icons.Glyph.Delete, Theme.RedSoft, Theme.Red);
            row.Delete.Round = false; row.Delete.Radius = Theme.Spf(12);
            row.Delete.Click += (s, e) => ConfirmDelete(r);

            // Right-click quick menu (the WPF app's "extra" options).
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Font = Theme.F(9.75f);
            menu.Items.Add("One Click Install", null, (s, e) => RunOneClick(r));
            // The doubled ampersand shows as a single "&" in the menu text instead of marking a
            // mnemonic.
            menu.Items.Add("Install scripts && portal", null, (s, e) => RunScriptInstall(r));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Plans", null, (s, e) => OpenPlans(r));
            menu.Items.Add("Tickets", null, (s, e) => OpenTickets(r));
            menu.Items.Add("Portal design", null, (s, e) => OpenPortalDesign(r));
            menu.Items.Add(new ToolStripSeparator());
            // The label is fixed when the card is built; ToggleRemote rebuilds the list, so the
            // label follows the new state.
            menu.Items.Add(r.RemoteReady ? "Disable Remote access" : "Set up Remote access", null, (s, e) => ToggleRemote(r));
            menu.Items.Add(T_EDIT, null, (s, e) => OpenEditor(r));
            menu.Items.Add(T_DELETE, null, (s, e) => ConfirmDelete(r));
            // One menu is shared by the card and three of its children; RefreshList disposes it
            // through the card's ContextMenuStrip.
            row.Card.ContextMenuStrip = menu;
            row.Icon.ContextMenuStrip = menu;
            row.Name.ContextMenuStrip = menu;
            row.Host.ContextMenuStrip = menu;

            row.Card.Controls.Add(row.Icon);
            row.Card.Controls.Add(row.Name);
            row.Card.Controls.Add(row.Host);
            row.Card.Controls.Add(row.Status);
            row.Card.Controls.Add(row.Open);
            row.Card.Controls.Add(row.Conn);
            row.Card.Controls.Add(row.Edit);
            row.Card.Controls.Add(row.Delete);
            return row;
        }

        /// <summary>
        /// Sets each chip from activeId and the probe map, in the precedence given by the labels
        /// above.
        /// </summary>
        void UpdateChips() {
            for (int i = 0; i < rows.Count; i++) {
                Row row = rows[i];
                bool active = (activeId != null && activeId == row.R.Id);
                if (active) { row.Status.Set(Theme.Amber, Theme.Amber, ST_ACTIVE); continue; }
                byte st;
                if (!probeState.TryGetValue(row.R.Id, out st)) { row.Status.Set(Theme.Text3, Theme.Text3, ST_SAVED); continue; }
                if (st == 0) row.Status.Set(Theme.Amber, Theme.Amber, ST_CHECKING);
                else if (st == 1) row.Status.Set(Theme.Green, Theme.Green, ST_ONLINE);
                else row.Status.Set(Theme.Red, Theme.Red, ST_OFFLINE);
            }
        }

        // =================================================================
        // Auto re-check
        // =================================================================
        static long NowMs() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds; }

        /// <summary>
        /// Probes every stored router that is due, except the active one, on one pool thread, one
        /// router after another. A router can take up to 2.5 s locally plus 4 s remotely.
        /// </summary>
        void StartProbes() {
            // Reads the store rather than rows, so routers that have no card yet are probed as
            // well.
            List<RouterConfig> all = RouterStore.Load();
            long now = NowMs();
            List<RouterConfig> due = new List<RouterConfig>();
            for (int i = 0; i < all.Count; i++) {
                RouterConfig r = all[i];
                if (activeId != null && activeId == r.Id) continue;
                long at;
                // A router is due if it was never probed or its last result is at least 15000 ms
                // old; one probed at t = 100000 is due again from t = 115000.
                if (!probeAt.TryGetValue(r.Id, out at) || now - at >= 15000) due.Add(r);
            }
            // Nothing is due, but the chips are still refreshed for the new rows.
            if (due.Count == 0) { UpdateChips(); return; }
            for (int i = 0; i < due.Count; i++) probeState[due[i].Id] = 0; // checking
            UpdateChips();
            // Incremented on the UI thread before the batch is queued, so older batches can see
            // they are stale.
            probeGen++;
            int gen = probeGen;
            ThreadPool.QueueUserWorkItem(delegate(object state) {
                List<RouterConfig> d = (List<RouterConfig>)state;
                for (int i = 0; i < d.Count; i++) {
                    RouterConfig r = d[i];
                    // Runs off the UI thread; Probe catches its own exceptions.
                    bool up = Probe(r);
                    try {
                        // The result is stored on the UI thread, where a cloud pull clears both
                        // maps; stored from here it could straddle that clear and leave a fresh
                        // probe time without a state, so the chip stayed "Saved". The generation
                        // is checked there, because another batch can start between queueing and
                        // running.
                        MethodInvoker ui = delegate { probeState[r.Id] = up ? (byte)1 : (byte)2; probeAt[r.Id] = NowMs(); if (gen == probeGen) UpdateChips(); };
                        // Swallowed if the form's handle is gone; the loop then continues for the
                        // rest of the batch.
                        BeginInvoke(ui);
                    } catch { }
                    // A newer batch has started, so this one quits once the result for the
                    // current router is posted.
                    if (gen != probeGen) return;
                }
            }, due);
        }

        /// <summary>
        /// Tries the local address with a 2500 ms timeout, then the remote endpoint with 4000 ms if
        /// remote access is set up; any exception counts as unreachable.
        /// </summary>
        static bool Probe(RouterConfig r) {
            try {
                // Probing works on clones, so UseRemote on the stored config is left alone.
                RouterConfig lt = r.Clone(); lt.UseRemote = false;
                if (new MikrotikClient(lt).Reachable(2500)) return true;
                // Not reachable locally: try the remote-access endpoint if it is set up.
                if (r.RemoteReady) {
                    RouterConfig rw = r.Clone(); rw.UseRemote = true; rw = rw.EndpointView();
                    if (new MikrotikClient(rw).Reachable(4000)) return true;
                }
            } catch { }
            return false;
        }

        // =================================================================
        // Actions
        // =================================================================
        void OpenRouter(RouterConfig r) { ShowAccessDialog(r); }

        /// <summary>Saved router → let the user pick how to connect, instead of guessing.
        /// Cloud access is Ticket Pro cloud, so it needs a signed-in account.</summary>
        void ShowAccessDialog(RouterConfig r) {
            // Either an admin account or a valid license counts as signed in for the cloud option.
            bool loggedIn = AccountStore.IsAdmin() || AccountStore.LicenseValid();
            AccessModeDialog d = new AccessModeDialog(r, loggedIn);
            DialogResult result = d.ShowDialog(this);
            // Any other result, such as a cancelled dialog, does nothing.
            if (result == DialogResult.OK && d.Choice == AccessModeDialog.Mode.Local) ConnectAndOpen(r, false);
            else if (result == DialogResult.OK && d.Choice == AccessModeDialog.Mode.Remote) ConnectAndOpen(r, true);
        }

        /// <summary>Force a connection over the chosen path (local LAN or remote tunnel),
        /// bypassing auto-detect, then open the dashboard on that path.</summary>
        void ConnectAndOpen(RouterConfig r, bool remote) {
            // Checks only the chosen path (remote 4000 ms, local 3000 ms) on a pool thread, then
            // opens the dashboard on the UI thread.
            Row row = FindRow(r.Id);
            // The spinner shows and Open is disabled so the attempt is not started twice from this
            // card.
            if (row != null) { row.Busy = true; row.Open.Enabled = false; row.Conn.Start(); LayoutRow(row, row.Card.Width, row.Card.Height); }
            ThreadPool.QueueUserWorkItem(delegate {
                RouterConfig chosen = null;
                bool ok = false;
                try {
                    if (remote) {
                        // The dashboard receives this remote endpoint view, not the stored config.
                        RouterConfig rw = r.Clone(); rw.UseRemote = true; rw = rw.EndpointView();
                        ok = new MikrotikClient(rw).Reachable(4000);
                        if (ok) chosen = rw;
                    } else {
                        RouterConfig lt = r.Clone(); lt.UseRemote = false;
                        ok = new MikrotikClient(lt).Reachable(3000);
                        if (ok) chosen = lt;
                    }
                } catch { ok = false; }
                try {
                    MethodInvoker ui = delegate {
                        // The row is looked up again because a cloud pull may have rebuilt the
                        // list while the check ran.
                        Row ro = FindRow(r.Id);
                        if (ro != null) { ro.Busy = false; ro.Open.Enabled = true; ro.Conn.Stop(); LayoutRow(ro, ro.Card.Width, ro.Card.Height); }
                        if (!ok || chosen == null) { ShowConnectFailed(r, remote); return; }
                        // The chosen path is stored on the shared config and saved, so it is
                        // remembered.
                        r.UseRemote = remote;
                        UpsertStore(r);
                        // Set before UpdateChips so the chip shows Active, and probes skip this
                        // router from now on.
                        activeId = r.Id;
                        UpdateChips();
                        ShowHomeEmbedded(chosen);
                    };
                    BeginInvoke(ui);
                } catch { }
            });
        }

        /// <summary>
        /// Hides the list and hosts a HomeForm for the chosen config inside shellHost.
        /// </summary>
        void ShowHomeEmbedded(RouterConfig chosen) {
            if (embeddedHome != null) return; // previous dashboard not closed yet
            header.Visible = false;
            body.Visible = false;
            embeddedHome = new HomeForm(chosen);
            embeddedHome.Embedded = true;
            // A form must stop being top-level before it can be added to another control's
            // Controls.
            embeddedHome.TopLevel = false;
            embeddedHome.FormBorderStyle = FormBorderStyle.None;
            embeddedHome.MinimumSize = Size.Empty;
            embeddedHome.MaximizeBox = false;
            embeddedHome.ShowIcon = false;
            embeddedHome.Dock = DockStyle.Fill;
            // A sign-out from the dashboard's account page also exits it: then this window closes
            // as signed out, so the caller shows the sign-in screen instead of an empty list.
            embeddedHome.ExitRequested += (s, e) => { CloseHomeEmbedded(); if (!AccountStore.IsSignedIn()) { SignedOut = true; Close(); } };
            // It is added to shellHost before Show, so it appears inside this window.
            shellHost.Controls.Add(embeddedHome);
            shellHost.Visible = true;
            shellHost.BringToFront();
            embeddedHome.Show();
            // Called after Show, once the form is on screen.
            embeddedHome.LoadNow();
            Text = "Ticket Pro  ·  " + chosen.Name;
        }

        // Debug helper: invoke the embed path directly (no network) to verify layout.
        public void DebugEmbed(RouterConfig r) { ShowHomeEmbedded(r); }

        /// <summary>
        /// Stops the dashboard's timers before disposing it, then brings back the list and rechecks
        /// the router it had open.
        /// </summary>
        void CloseHomeEmbedded() {
            if (embeddedHome != null) {
                embeddedHome.StopTimers();
                shellHost.Controls.Remove(embeddedHome);
                embeddedHome.Dispose();
                embeddedHome = null;
            }
            shellHost.Visible = false;
            header.Visible = true;
            body.Visible = true;
            Text = "Ticket Pro";
            // The old active router's probe entries are dropped and it stops being active, so it
            // is checked again on the next RefreshList.
            if (!string.IsNullOrEmpty(activeId)) { probeState.Remove(activeId); probeAt.Remove(activeId); activeId = null; }
            // Rebuilds the cards, which also starts the probes again.
            RefreshList();
            Reflow();
        }

        /// <summary>
        /// Fills the message with the router name for the path that failed.
        /// </summary>
        void ShowConnectFailed(RouterConfig r, bool remote) {
            string msg = remote
                ? CF_REMOTE.Replace("{0}", r.Name)
                : CF_LOCAL.Replace("{0}", r.Name);
            ConfirmDialog.Info(this, CF_TITLE, msg);
        }

        /// <summary>
        /// Returns the first row with that Id, or null when the list no longer has it.
        /// </summary>
        Row FindRow(string id) {
            for (int i = 0; i < rows.Count; i++) if (rows[i].R.Id == id) return rows[i];
            return null;
        }

        /// <summary>
        /// A limit of 0 or less means no cap; with max = 3 and 3 saved, the limit dialog shows
        /// instead of the add form.
        /// </summary>
        void AddRouter() {
            int max = AccountStore.MaxRouters(), have = RouterStore.Load().Count;
            if (max > 0 && have >= max) {
                // A true answer opens the account dialog.
                if (ConfirmDialog.Ask(this, LIMIT_TITLE, LIMIT_MSG.Replace("{0}", max.ToString()), "Account", "Close", false))
                    OpenAccount();
                return;
            }
            RouterAddForm d = new RouterAddForm();
            // The form is disposed whatever happens; nothing changes unless it reports that a
            // router was added.
            using (d) { d.FitToFrame(this); d.ShowDialog(this); if (!d.Added) return; }
            Toast(TOAST_SAVED); RefreshList();
            StartCloudPull(); // sync + mirror the new router to the user's account
        }
        void OpenEditor(RouterConfig r) { Editor(r); }
        void Editor(RouterConfig existing) { Editor(existing, null); }
        /// <summary>
        /// Saves the edited config, drops its probe entries, and mirrors it to the account when
        /// signed in; a new router waits for the mirror and may then go straight to One Click.
        /// </summary>
        void Editor(RouterConfig existing, string method) {
            RouterEditForm d = new RouterEditForm(existing, method);
            using (d) {
                DialogResult res = d.ShowDialog(this);
                // A cancel, or a dialog that produced no config, leaves everything as it was.
                if (res != DialogResult.OK || d.Result == null) return;
                // New only when no existing config was passed in.
                bool isNew = (existing == null);
                UpsertStore(d.Result);
                probeState.Remove(d.Result.Id); probeAt.Remove(d.Result.Id);   // rechecked at its saved address
                RefreshList(); Toast(TOAST_SAVED);
                RouterConfig redir = d.Result;
                if (!string.IsNullOrEmpty(AccountStore.Uid())) {
                    if (isNew) {
                        // One-Click needs the router's cloud code/route, which
                        // only exist after the mirror — so wait (brief) rather
                        // than mirroring in the background first.
                        Cursor = Cursors.WaitCursor;
                        // The finally block restores the cursor even if the mirror throws.
                        try { redir = RouterSync.MirrorNewSync(d.Result); }
                        finally { Cursor = Cursors.Default; }
                        // The mirrored copy replaces the local entry and carries the cloud code
                        // and route that One Click needs.
                        UpsertStore(redir);
                        RefreshList(); Toast(TOAST_SAVED);
                    } else RouterSync.Mirror(d.Result, false);
                }
                // redir is the mirrored copy when signed in, otherwise the config from the editor.
                if (isNew && redir.SetupMethod == "oneclick") RunOneClick(redir);
            }
        }

        // One-click bridge + DHCP + hotspot + wireless config.
        void RunOneClick(RouterConfig r) {
            // A cancelled confirmation leaves the router untouched.
            if (!ConfirmDialog.Ask(this, "One Click Install", "Run One Click Install on \"" + r.Name + "\"?\n\nThis pushes the bridge / DHCP / hotspot / Wi-Fi config to the router. Wi-Fi clients will drop for a moment while it applies. The router keeps the script running even if this PC loses the link.",
                "Run", "Cancel", false)) return;
            // Restored after the provisioning dialog unless it turned remote access on.
            bool saved = r.UseRemote;
            ProvisionForm pf = new ProvisionForm(r, true);
            using (pf) pf.ShowDialog(this);
            if (pf.UpdatedRemote != null) { // remote access was just enabled
                r.RemoteHost = pf.UpdatedRemote.RemoteHost;
                r.RemoteRestPort = pf.UpdatedRemote.RemoteRestPort;
                r.RemoteFtpPort = pf.UpdatedRemote.RemoteFtpPort;
                r.RemoteWinboxPort = pf.UpdatedRemote.RemoteWinboxPort;
                r.UseRemote = true;
            } else r.UseRemote = saved;
            // The old host is kept in Alts, without duplicates, before the new address replaces
            // it.
            if (pf.UpdatedHost.Length > 0 && pf.UpdatedHost != r.Host) {
                if (!string.IsNullOrEmpty(r.Host) && !r.Alts.Contains(r.Host)) r.Alts.Add(r.Host);
                r.Host = pf.UpdatedHost;
            }
            // A port of 0 means the dialog reported no change.
            if (pf.UpdatedPort > 0) r.Port = pf.UpdatedPort;
            // A new admin code is shown once in its own dialog.
            if (pf.AdminCode.Length > 0) {
                List<string> lines = new List<string> { pf.AdminCode, "", "Unlimited admin login for this router's hotspot.", "Note it down." };
                using (SuccessDialog sd = new SuccessDialog("Admin login code created", lines)) sd.ShowDialog(this);
            }
            // The changes to r (the instance held by this card) are written to the store.
            UpsertStore(r);
            // Mirrored as well, or the next cloud pull brings back the address from before.
            if (!string.IsNullOrEmpty(AccountStore.Uid())) RouterSync.Mirror(r, false);
            // The router is probed again at its new address.
            probeState.Remove(r.Id); probeAt.Remove(r.Id);
            RefreshList();
        }

        /// <summary>
        /// After the modal install dialog closes, the router is probed again and the list is
        /// rebuilt.
        /// </summary>
        void RunScriptInstall(RouterConfig r) {
            ScriptInstallForm f = new ScriptInstallForm(r);
            using (f) f.ShowDialog(this);
            probeState.Remove(r.Id); probeAt.Remove(r.Id);
            RefreshList();
        }

        /// <summary>
        /// Plans, tickets and portal design open as modal dialogs and are disposed when they close.
        /// </summary>
        void OpenPlans(RouterConfig r) {
            PlanListForm f = new PlanListForm(r);
            using (f) f.ShowDialog(this);
        }
        void OpenTickets(RouterConfig r) {
            TicketListForm f = new TicketListForm(r);
            using (f) f.ShowDialog(this);
        }
        void OpenPortalDesign(RouterConfig r) {
            PortalDesignForm f = new PortalDesignForm(r);
            using (f) f.ShowDialog(this);
        }

        // "Remote access" toggle: set up or turn off behind-NAT access on the
        // router.
        void ToggleRemote(RouterConfig r) {
            const string T = "Remote access";
            if (r.RemoteRevoked) {
                ConfirmDialog.Info(this, T, "This router was transferred to another account. Remote access isn't available here anymore. Delete it and re-add to use it now."); return;
            }
            if (!r.RemoteReady) {
                // Setup needs a signed-in account.
                if (string.IsNullOrEmpty(AccountStore.Uid())) { ConfirmDialog.Info(this, T, "Sign in to your Ticket Pro account to use Remote Access."); return; }
                if (!ConfirmDialog.Ask(this, "Set up Remote access", "Set up Remote Access for \"" + r.Name + "\"?\n\nThe router will dial a secure WireGuard tunnel out to the cloud hub, so you can reach it from anywhere. Local access keeps working too.", "Set up", "Cancel", false)) return;
                Cursor = Cursors.WaitCursor;
                string err = null; RouterConfig nr = null;
                // The exception message is kept for the error dialog.
                try { nr = RemoteProvision.Enable(r, r, true); } catch (Exception e) { err = e.Message; }
                Cursor = Cursors.Default;
                if (nr != null) {
                    r.RemoteHost = nr.RemoteHost; r.RemoteRestPort = nr.RemoteRestPort;
                    r.RemoteFtpPort = nr.RemoteFtpPort; r.RemoteWinboxPort = nr.RemoteWinboxPort;
                    // Switches to the remote path, saves locally and mirrors the new endpoint to
                    // the account.
                    r.UseRemote = true; UpsertStore(r); RouterSync.Mirror(r, false);
                    Toast("Remote access ready");
                } else ConfirmDialog.Info(this, T, "Could not set up Remote Access:\n\n" + (err ?? "unknown error"));
            } else {
                if (!ConfirmDialog.Ask(this, T, "Turn off Remote Access for \"" + r.Name + "\"?", "Turn off", "Cancel", true)) return;
                Cursor = Cursors.WaitCursor;
                RemoteProvision.Disable(r);
                Cursor = Cursors.Default;
                // All remote fields are zeroed and the local path is selected again.
                r.RemoteHost = ""; r.RemoteRestPort = 0; r.RemoteFtpPort = 0; r.RemoteWinboxPort = 0; r.UseRemote = false;
                UpsertStore(r); Toast("Remote access removed");
            }
            // Either way the router is probed again and its menu label is rebuilt.
            probeState.Remove(r.Id); probeAt.Remove(r.Id);
            RefreshList();
        }

        /// <summary>
        /// Replaces the first stored entry with the same Id, or appends r if none matches.
        /// </summary>
        void UpsertStore(RouterConfig r) {
            List<RouterConfig> all = RouterStore.Load(true);
            if (all == null) return;   // a store that cannot be read is not saved over, as in RouterStore.Upsert
            bool found = false;
            for (int i = 0; i < all.Count; i++) if (all[i].Id == r.Id) { all[i] = r; found = true; break; }
            if (!found) all.Add(r);
            RouterStore.Save(all);
        }

        /// <summary>
        /// Starts the automation cleanup first, then removes the entry from the store, the probe
        /// maps and the account, and rebuilds the list.
        /// </summary>
        void ConfirmDelete(RouterConfig r) {
            string msg = DEL_MSG.Replace("{0}", r.Name);
            if (!ConfirmDialog.Ask(this, DEL_TITLE, msg, T_DELETE, "Cancel", true)) return;
            // Works on a clone taken now, so deleting the entry afterwards does not affect it.
            CleanupRouterAutomation(r);
            List<RouterConfig> all = RouterStore.Load(true);
            // Only the first entry with a matching Id is removed. A store that cannot be read
            // (null) is not saved over: Save leaves it as it is.
            if (all != null) for (int i = 0; i < all.Count; i++) if (all[i].Id == r.Id) { all.RemoveAt(i); break; }
            RouterStore.Save(all);
            // Deleting the active router also clears the Active state.
            if (activeId == r.Id) activeId = null;
            probeState.Remove(r.Id); probeAt.Remove(r.Id);
            // Remove it from the user's account too, or the next pull brings it back.
            if (!string.IsNullOrEmpty(AccountStore.Uid())) RouterSync.DeleteRemote(r.Id);
            RefreshList(); Toast(TOAST_DELETED);
        }

        /// <summary>Strip the uploaded automation (auto-suspend /
        /// auto-expire scheduler and related scripts) from a router that is
        /// being deleted, so it stops running there. Best-effort, in the
        /// background; never blocks or fails the delete.</summary>
        void CleanupRouterAutomation(RouterConfig r) {
            // Removes the expiry automation from the router, trying local access first (3000 ms)
            // and the remote endpoint second (4000 ms).
            if (r == null) return;
            RouterConfig snap = r.Clone();
            ThreadPool.QueueUserWorkItem(delegate(object state) {
                try {
                    // Each attempt clones the snapshot, so the local and remote tries start from
                    // the same values.
                    RouterConfig sr = ((RouterConfig)state).Clone();
                    sr.UseRemote = false;
                    MikrotikClient cli = new MikrotikClient(sr);
                    // Not reachable locally and no remote access set up: nothing more is tried.
                    if (!cli.Reachable(3000)) {
                        if (!((RouterConfig)state).RemoteReady) return;
                        RouterConfig rr = ((RouterConfig)state).Clone();
                        rr.UseRemote = true;
                        cli = new MikrotikClient(rr.EndpointView());
                        if (!cli.Reachable(4000)) return;
                    }
                    // Runs on whichever client answered.
                    cli.RemoveExpiryAutomation();
                } catch { }
            }, snap);
        }

        /// <summary>
        /// Shows the account dialog modally; a sign-out there closes this window as signed out.
        /// </summary>
        void OpenAccount() {
            bool signOut = false;
            using (AccountForm f = new AccountForm()) {
                // Sidebar "Sign out…" closes this dialog and tells the caller
                // to re-show Login. Program.Main listens for SignedOut.
                f.SignOutRequested += (s, e) => { signOut = true; try { f.Close(); } catch { } };
                f.ShowDialog(this);
            }
            // Program.Main sees SignedOut after this window closes.
            if (signOut) { SignedOut = true; Close(); return; }
            // The account may have changed the license or routers, so the list is rebuilt.
            RefreshList();
        }

        // ---- Toast ----
        void Toast(string msg) {
            try {
                // Closes any earlier toast before the new one opens.
                if (toast != null) { toast.Close(); toast = null; }
                toast = new ToastPopup(msg);
                Rectangle wa = Screen.FromControl(this).WorkingArea;
                // Centered; the popup grows to fit longer messages.
                toast.Show(this);
                // Positioned after Show, so the toast's final size is used.
                toast.Location = new Point(
                    wa.Left + (wa.Width - toast.Width) / 2,
                    wa.Bottom - toast.Height - Theme.Sp(40));
                // Restarting the timer gives every new toast the full 1600 ms.
                toastTimer.Stop(); toastTimer.Start();
            } catch { }
        }
    }
}
