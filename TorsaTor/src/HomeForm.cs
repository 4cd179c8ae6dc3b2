/*
 * Runs the dashboard for one router: a fixed header and navigation rail, plus a content panel that
 * holds four stacked pages, and ShowNav picks which one is visible. The plan and ticket lists are
 * created on first visit as non-top-level forms docked into their page. Their editors cover the
 * list by sitting on an inset panel brought to the front. Setting items open modal dialogs sized
 * and centred over the top-level owner window. Two one-minute timers run RefreshData and
 * DrainExpired, which work on the thread pool; RefreshData posts its results back to the UI thread
 * through Ui. The Embedded flag turns every exit into an ExitRequested event instead of closing
 * the form.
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
    /// Main dashboard: header, router environment icons (Account/Exit),
    /// left navigation rail (Home/Plan/Ticket/Setting) and an embedded
    /// content area. The nav pages live in the content panel so the nav and
    /// header never move between screens.
    /// </summary>
    public class HomeForm : Form
    {
        /// <summary>
        /// Connection settings for this dashboard; the client built from them in the constructor is
        /// used from thread-pool work in RefreshData and DrainExpired.
        /// </summary>
        readonly RouterConfig router;
        readonly MikrotikClient client;

        NstpHeader header;
        IconCircleButton btnAccount, btnExit;
        NavRail nav;
        Panel content;

        // When embedded in StartForm, exit asks StartForm to go back to the
        // device list instead of closing the whole app.
        public bool Embedded;
        /// <summary>
        /// Raised by RequestExit only when Embedded is true; with Embedded set and no subscriber,
        /// exit does nothing.
        /// </summary>
        public event EventHandler ExitRequested;

        HomeView home;
        Panel pagePlan, pageTicket, pageSetting;
        Panel settingList;
        /// <summary>
        /// The list forms stay null until their tab is first shown, then are reused for the life of
        /// the dashboard.
        /// </summary>
        PlanListForm planForm;
        TicketListForm ticketForm;
        /// <summary>
        /// The editors are non-null only while open; each sits inside the matching inset panel
        /// below.
        /// </summary>
        PlanEditForm planEditor;
        TicketCreateForm ticketEditor;
        Panel planInset, ticketInset;
        System.Windows.Forms.Timer timer;
        System.Windows.Forms.Timer drainTimer;
        /// <summary>
        /// False until a refresh succeeds with the extra active and plan counts fetched; after that
        /// RefreshData stops asking the router for those counts.
        /// </summary>
        bool overviewLive;
        int lastActive;
        /// <summary>
        /// Cached counts shown on refreshes that skip the count fetch; -1 is what a failed count
        /// fetch reports.
        /// </summary>
        int lastPlans = -1;
        /// <summary>
        /// Tab index handed to ShowNav once the UI exists: 0 Home, 1 Plan, 2 Ticket, 3 Setting.
        /// </summary>
        readonly int startTab;

        public HomeForm(RouterConfig router) : this(router, 0) { }

        public HomeForm(RouterConfig router, int startTab)
        {
            this.router = router;
            this.startTab = startTab;
            client = new MikrotikClient(router);
            // BuildUi must come first because RefreshData uses the home view. The next two calls
            // start the first fetch and drain at once instead of after the first 60-second tick.
            BuildUi();
            RefreshData();
            DrainExpired();
        }

        void BuildUi()
        {
            Text = "Ticket Pro  ·  " + router.Name;
            Icon = Theme.LoadIcon();
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(Theme.Sp(1020), Theme.Sp(700));
            // Taken after ClientSize is set, so the window cannot be shrunk below its opening
            // size.
            MinimumSize = Size;
            // Must follow the MinimumSize line, because the ceiling is only applied when the
            // screen is at least that large.
            ApplyFullScreenCeiling();
            MaximizeBox = true;
            BackColor = Theme.Bg;
            Font = Theme.F(9.75f);
            DoubleBuffered = true;

            // Header
            header = new NstpHeader();
            header.Dock = DockStyle.Top;
            header.Height = Theme.Sp(96);
            header.Logo = Theme.LoadImage("brand_mark_white.png");
            header.Title = "Ticket Pro";
            header.Subtitle = router.Name + "   ·   " + router.Host + ":" + router.Port;

            // Circular env icons — single flat row from header.
            btnAccount = new IconCircleButton(Icons.Glyph.Person,
                Color.FromArgb(46, 255, 255, 255), Theme.White);
            btnAccount.Round = true;
            btnAccount.Ring = Color.FromArgb(90, 255, 255, 255);
            btnAccount.Click += (s, e) => OpenAccountScreen();
            header.Controls.Add(btnAccount);

            btnExit = new IconCircleButton(Icons.Glyph.Exit,
                Color.FromArgb(46, 255, 255, 255), Theme.White);
            btnExit.Round = true;
            btnExit.Ring = Color.FromArgb(90, 255, 255, 255);
            btnExit.Click += (s, e) => RequestExit();
            header.Controls.Add(btnExit);

            // The buttons are placed from the header's right edge, so they are re-placed on every
            // resize and once now.
            header.Resize += (s, e) => LayoutHeader();
            LayoutHeader();

            // Nav rail
            nav = new NavRail();
            nav.Dock = DockStyle.Left;
            nav.Width = Theme.Sp(196);
            nav.ActiveName = router.Name;
            nav.NavSelected += (s, e) => ShowNav(e.Index);

            // Content area (sheet background; pages fill it)
            content = new Panel();
            content.BackColor = Theme.Bg;
            // Not docked, so LayoutContent can cap its width and centre it instead of stretching
            // it.
            content.Dock = DockStyle.None;   // sized + placed below

            // Home page (always present, not swapped)
            home = new HomeView();
            home.Dock = DockStyle.Fill;
            home.RouterName = router.Name;
            home.Endpoint = router.Endpoint;
            home.ActiveRequested += (s, e) => OpenActiveUsers();

            pagePlan = new Panel(); pagePlan.Dock = DockStyle.Fill; pagePlan.BackColor = Theme.Bg;
            pageTicket = new Panel(); pageTicket.Dock = DockStyle.Fill; pageTicket.BackColor = Theme.Bg;
            pageSetting = new Panel(); pageSetting.Dock = DockStyle.Fill; pageSetting.BackColor = Theme.Bg;

            // Setting page: styled list of Account / Winbox
            settingList = BuildSettingList();
            settingList.Dock = DockStyle.Fill;
            pageSetting.Controls.Add(settingList);

            // All four pages dock Fill in the same panel and overlap; ShowNav shows exactly one of
            // indices 0–3.
            content.Controls.Add(pageSetting);
            content.Controls.Add(pageTicket);
            content.Controls.Add(pagePlan);
            content.Controls.Add(home);

            // WinForms docks the last-added control first, so the header spans the full width and
            // the nav rail takes the height below it.
            Controls.Add(content);
            Controls.Add(nav);
            Controls.Add(header);

            Resize += (s, e) => LayoutContent();
            LayoutContent();

            timer = new System.Windows.Forms.Timer();
            timer.Interval = 60000;
            // Polls the router only while the Home page is visible; other tabs do not trigger
            // refreshes.
            timer.Tick += (s, e) => { if (home != null && home.Visible) RefreshData(); };
            timer.Start();

            // Reclaim expired hotspot users on the router.
            drainTimer = new System.Windows.Forms.Timer();
            drainTimer.Interval = 60000;
            // Runs every minute whatever tab is shown; DrainExpired itself skips overlapping runs.
            drainTimer.Tick += (s, e) => DrainExpired();
            drainTimer.Start();
            FormClosed += (s, e) => { timer.Stop(); drainTimer.Stop(); };

            Shown += (s, e) => PromoGate.MaybeShow(this);
            // Runs last because ShowNav touches the home view and every page panel.
            ShowNav(startTab);
        }

        // Cap the maximum size to the bounds of the monitor the form is on.
        void ApplyFullScreenCeiling()
        {
            try
            {
                // Uses the monitor the form is on. MaximumSize is set only when that screen is at
                // least MinimumSize, so the two limits never conflict. On failure the form is left
                // with no ceiling.
                Rectangle bounds = Screen.FromControl(this).Bounds;
                if (bounds.Width > 0 && bounds.Height > 0 && bounds.Width >= MinimumSize.Width && bounds.Height >= MinimumSize.Height)
                    MaximumSize = new Size(bounds.Width, bounds.Height);
            }
            catch { }
        }

        // =====================================================
        // Layout: nav rail | content area
        // =====================================================

        void LayoutHeader()
        {
            // Returns until the header and both buttons exist and the header has a real width.
            if (header == null || btnAccount == null || btnExit == null) return;
            if (header.Width <= 0) return;
            int gap = Theme.Sp(10);
            int d = Theme.Sp(38);
            int right = header.Width - Theme.Sp(22);
            // Centres the buttons vertically; a 96-pixel header with 38-pixel buttons gives yy =
            // 29. Exit sits rightmost, and Account sits one gap to its left.
            int yy = (header.Height - d) / 2;
            btnExit.SetBounds(right - d, yy, d, d);
            btnAccount.SetBounds(right - d - gap - d, yy, d, d);
        }

        void LayoutContent()
        {
            if (content == null || nav == null || header == null) return;
            int x = nav.Width;
            int y = header.Height;
            int w = ClientSize.Width - nav.Width;
            int h = ClientSize.Height - header.Height;
            // Clamped so a window smaller than the header or rail gives an empty content area, not
            // a negative size.
            if (w < 0) w = 0;
            if (h < 0) h = 0;

            int maxW = Theme.Sp(1080);
            int cw = w > maxW ? maxW : w;
            // Centres the capped width in the space right of the rail. If w were 1400 against a
            // 1080 cap, cw = 1080 and left = x + 160.
            int left = x + (w - cw) / 2;
            content.SetBounds(left, y, cw, h);
        }

        public void RequestExit()
        {
            if (Embedded)
            {
                if (ExitRequested != null) ExitRequested(this, EventArgs.Empty);
                return;
            }
            Close();
        }

        IWin32Window DialogOwner()
        {
            // Walks up the parent chain to the first top-level form. When this dashboard is hosted
            // inside another window, dialogs are then owned by that real window; otherwise it
            // returns this form.
            Control c = this; while (c != null) { Form f = c as Form; if (f != null && f.TopLevel) return f; c = c.Parent; }
            return this;
        }

        void OpenAccountScreen()
        {
            OpenSettingPage(new AccountForm());
        }

        void OpenActiveUsers()
        {
            // Active Users dashboard — centered pop-up over the main window.
            var f = new ActiveUsersForm(router);
            IWin32Window owner = DialogOwner();
            Form ownerForm = owner as Form;
            // Shrinks and centres the dialog over the owner when the owner is a Form. Exceptions
            // from showing or disposing are swallowed.
            if (ownerForm != null) FitSecondWindow(f, ownerForm);
            try { f.ShowDialog(owner); } catch { }
            try { f.Dispose(); } catch { }
        }

        public void LoadNow() { RefreshData(); }

        // debug hook: open the editor page programmatically (1=Plan, otherwise Ticket)
        public void DebugOpenEditor(int which)
        {
            if (which == 1) OpenPlanEditor(null);
            else OpenTicketCreate();
        }

        public bool DebugEditorOpen
        {
            // True while either embedded editor is open.
            get { return planEditor != null || ticketEditor != null; }
        }

        public Point DebugActiveCardCenter()
        {
            if (home != null) return home.ActiveCardCenter;
            return Point.Empty;
        }

        public void StopTimers()
        {
            // Each stop has its own guard, so a failure on the first timer still lets the second
            // one stop.
            try { if (timer != null) timer.Stop(); } catch { }
            try { if (drainTimer != null) drainTimer.Stop(); } catch { }
        }

        // ----------------- Navigation -----------------

        void ShowNav(int i)
        {
            nav.Select(i);
            // Only the page at index i is shown; an index outside 0–3 leaves every page hidden.
            home.Visible = i == 0;
            pagePlan.Visible = i == 1;
            pageTicket.Visible = i == 2;
            pageSetting.Visible = i == 3;
            // Leaving a tab discards its open editor, so returning shows the list again. Staying
            // on the same tab keeps the editor.
            if (i != 1) ClosePlanEditor();
            if (i != 2) CloseTicketEditor();
            if (i != 3) CloseSettingPage();
            // The list forms are built lazily here on the first visit to their tab.
            if (i == 1) EnsurePlan();
            if (i == 2) EnsureTicket();
        }

        void EnsurePlan()
        {
            // Built once; later visits reuse the same list form and do not reload it.
            if (planForm != null) return;
            planForm = new PlanListForm(router);
            planForm.Embedded = true;
            // A Form can only be placed inside a panel once TopLevel is off. Clearing MinimumSize
            // lets the Fill dock shrink it with the window.
            planForm.TopLevel = false;
            planForm.FormBorderStyle = FormBorderStyle.None;
            planForm.MinimumSize = Size.Empty;
            planForm.Dock = DockStyle.Fill;
            planForm.EditRequested += (s, e) => OpenPlanEditor(e.Existing);
            pagePlan.Controls.Add(planForm);
            planForm.Show();
            planForm.LoadNow();
        }

        void OpenPlanEditor(Plan existing)
        {
            // Switching to tab 1 creates the list if needed and closes editors on other tabs. The
            // call after it discards any plan editor already open.
            ShowNav(1);
            ClosePlanEditor();
            if (planForm != null) planForm.Visible = false;
            // existing comes from the list's EditRequested event, or is null when opened through
            // DebugOpenEditor.
            planEditor = new PlanEditForm(router, existing);
            planEditor.Embedded = true;
            planEditor.TopLevel = false;
            planEditor.FormBorderStyle = FormBorderStyle.None;
            planEditor.MinimumSize = Size.Empty;
            planEditor.ShowIcon = false;
            planEditor.Dock = DockStyle.Fill;
            planEditor.BackRequested += (s, e) => ClosePlanEditor();
            // After a save the editor is removed and the list is shown again and reloaded, so it
            // reflects the change.
            planEditor.Saved += (s, e) =>
            {
                ClosePlanEditor();
                if (planForm != null) { planForm.Visible = true; planForm.LoadNow(); }
            };
            // The inset is added to pagePlan and brought to the front, covering the hidden list.
            planInset = MakeInset(pagePlan, planEditor);
            planEditor.Show();
        }

        void ClosePlanEditor()
        {
            // Does nothing when no editor is open, which is why ShowNav can call it on every tab
            // change. The inset is removed from the page before it is disposed.
            if (planInset != null)
            {
                try { pagePlan.Controls.Remove(planInset); } catch { }
                try { planInset.Dispose(); } catch { }
                planInset = null;
            }
            if (planEditor == null) return;
            try { planEditor.Dispose(); } catch { }
            planEditor = null;
            // Restores the list that OpenPlanEditor hid.
            if (planForm != null) planForm.Visible = true;
        }

        void EnsureTicket()
        {
            if (ticketForm != null) return;
            ticketForm = new TicketListForm(router);
            ticketForm.Embedded = true;
            ticketForm.TopLevel = false;
            ticketForm.FormBorderStyle = FormBorderStyle.None;
            ticketForm.MinimumSize = Size.Empty;
            ticketForm.Dock = DockStyle.Fill;
            ticketForm.CreateRequested += (s, e) => OpenTicketCreate();
            pageTicket.Controls.Add(ticketForm);
            ticketForm.Show();
            ticketForm.LoadNow();
        }

        void OpenTicketCreate()
        {
            // A locked license shows the license dialog modally and returns without opening the
            // editor or switching tabs.
            if (AccountStore.LicenseLocked())
            {
                using (var licf = new LicenseForm(true)) licf.ShowDialog(DialogOwner());
                return;
            }
            ShowNav(2);
            CloseTicketEditor();
            if (ticketForm != null) ticketForm.Visible = false;
            ticketEditor = new TicketCreateForm(router);
            ticketEditor.Embedded = true;
            ticketEditor.TopLevel = false;
            ticketEditor.FormBorderStyle = FormBorderStyle.None;
            ticketEditor.MinimumSize = Size.Empty;
            ticketEditor.ShowIcon = false;
            ticketEditor.Dock = DockStyle.Fill;
            ticketEditor.BackRequested += (s, e) => CloseTicketEditor();
            // On successful creation the editor closes and the ticket list is shown and reloaded,
            // so the new vouchers appear.
            ticketEditor.VouchersCreated += (s, e) =>
            {
                CloseTicketEditor();
                if (ticketForm != null) { ticketForm.Visible = true; ticketForm.LoadNow(); }
            };
            ticketInset = MakeInset(pageTicket, ticketEditor);
            ticketEditor.Show();
            // Loads only after Show, once the editor is part of the page.
            ticketEditor.LoadNow();
        }

        void CloseTicketEditor()
        {
            if (ticketInset != null)
            {
                try { pageTicket.Controls.Remove(ticketInset); } catch { }
                try { ticketInset.Dispose(); } catch { }
                ticketInset = null;
            }
            if (ticketEditor == null) return;
            try { ticketEditor.Dispose(); } catch { }
            ticketEditor = null;
            if (ticketForm != null) ticketForm.Visible = true;
        }

        // Editor pages sit on a tinted inset with a rounded card outline.
        Panel MakeInset(Panel container, Control page)
        {
            var inset = new Panel();
            inset.Dock = DockStyle.Fill;
            inset.BackColor = Theme.Hex("#E3ECF3");
            // The padding band is where InsetPaint draws the shadow and outline, around the editor
            // that fills the inner area.
            inset.Padding = new Padding(Theme.Sp(16));
            inset.Paint += InsetPaint;
            container.Controls.Add(inset);
            page.Dock = DockStyle.Fill;
            inset.Controls.Add(page);
            // Puts the inset above the list form in the page's z-order, so it covers the list.
            inset.BringToFront();
            return inset;
        }

        static void InsetPaint(object s, PaintEventArgs e)
        {
            var p = (Panel)s;
            Theme.SetAA(e.Graphics);
            // Uses the left padding for all four sides. Painting is skipped when the panel is too
            // small for a positive card rectangle.
            int pad = p.Padding.Left;
            var r = new RectangleF(pad, pad, p.Width - 2 * pad, p.Height - 2 * pad);
            if (r.Width <= 0 || r.Height <= 0) return;
            // soft shadow rings
            for (int d = 6; d >= 1; d--)
            {
                using (var b = new SolidBrush(Color.FromArgb(7, 15, 40, 60)))
                    Theme.FillRounded(e.Graphics, new RectangleF(r.X - d, r.Y - d + 1, r.Width + 2 * d, r.Height + 2 * d), Theme.Spf(16 + d), b);
            }
            // The outline is drawn half a pixel outside the card rectangle.
            using (var pen = new Pen(Theme.Line, 1f))
                Theme.DrawRounded(e.Graphics, new RectangleF(r.X - 0.5f, r.Y - 0.5f, r.Width + 1, r.Height + 1), Theme.Spf(16), pen);
        }

        // ----------------- Setting list -----------------

        Panel BuildSettingList()
        {
            Panel p = new Panel();
            p.BackColor = Theme.Bg;
            // Lets the settings list scroll when its groups are taller than the page.
            p.AutoScroll = true;

            var h = new Label();
            h.Text = "Setting";
            h.Font = Theme.FB(19);
            h.ForeColor = Theme.Text;
            h.AutoSize = true;
            h.Location = new Point(Theme.Sp(24), Theme.Sp(20));
            p.Controls.Add(h);

            var sub = new Label();
            // The doubled ampersand shows one literal "&", because Label treats a single "&" as a
            // mnemonic marker by default.
            sub.Text = "Router automation && templates";
            sub.Font = Theme.F(11.5f);
            sub.ForeColor = Theme.Text2;
            sub.AutoSize = true;
            sub.Location = new Point(Theme.Sp(25), Theme.Sp(52));
            p.Controls.Add(sub);

            // The subtitles are computed once here, so they reflect the state when the list was
            // built.
            int y = Theme.Sp(92);
            string em = AccountStore.Email();
            string accSub = string.IsNullOrEmpty(em) ? "Not activated" : em;
            string winSub = router.Host + ":" + router.Port + "  ·  " + router.User;
            string prSub = PrinterForm.Saved();
            int vcount = CountVouchers();

            // y is shared by reference; each section and group places itself at y and then moves
            // it down.
            AddSettingSection(p, ref y, "Account");
            AddSettingGroup(p, ref y, new List<SettingItem> {
                new SettingItem(Icons.Glyph.Person, "Account", accSub,
                    (s, e) => OpenSettingPage(new AccountForm())),
                new SettingItem(Icons.Glyph.Wallet, "Income", "Daily totals from expired vouchers",
                    (s, e) => OpenSettingPage(new IncomeForm(router))),
            });

            AddSettingSection(p, ref y, "Router & Network");
            AddSettingGroup(p, ref y, new List<SettingItem> {
                new SettingItem(Icons.Glyph.Router, "Router", winSub,
                    (s, e) => RequestExit()),
                new SettingItem(Icons.Glyph.Winbox, "Winbox", WinboxSub(),
                    (s, e) => { if (!WinboxUnlocked()) { using(var licf=new LicenseForm(true)) licf.ShowDialog(DialogOwner()); } else OpenSettingPage(new WinboxForm(router)); }, !WinboxUnlocked()),
                new SettingItem(Icons.Glyph.Wifi, "WiFi Name", "Change the built-in Wi-Fi name (SSID)",
                    (s, e) => OpenSettingPage(new WifiForm(router))),
                new SettingItem(Icons.Glyph.Globe, "Hotspot DNS", "Portal domain",
                    (s, e) => OpenSettingPage(new DnsForm(router))),
                new SettingItem(Icons.Glyph.Shield, "IP Binding", "Keep APs / devices online (bypass)",
                    (s, e) => OpenSettingPage(new IpBindingForm(router))),
                new SettingItem(Icons.Glyph.Key, "Change Router Password", "Set a new admin password on the router",
                    (s, e) => OpenSettingPage(new ChangePasswordForm(router))),
            });

            AddSettingSection(p, ref y, "Portal & Template");
            AddSettingGroup(p, ref y, new List<SettingItem> {
                new SettingItem(Icons.Glyph.Brush, "Portal Design", "Branding & plan prices",
                    (s, e) => { using (var d = new PortalDesignForm(router)) d.ShowDialog(DialogOwner()); }),
                new SettingItem(Icons.Glyph.Wrench, "Troubleshoot", "Check router setup & fix",
                    (s, e) => OpenSettingPage(new TroubleshootForm(router))),
                new SettingItem(Icons.Glyph.Ticket, "Voucher Design", "Size & text of printed vouchers",
                    (s, e) => OpenSettingPage(new VoucherDesignForm())),
            });

            AddSettingSection(p, ref y, "Device");
            AddSettingGroup(p, ref y, new List<SettingItem> {
                new SettingItem(Icons.Glyph.Printer, "Printer",
                    string.IsNullOrEmpty(prSub) ? "Receipt printer" : prSub,
                    (s, e) => OpenSettingPage(new PrinterForm())),
                new SettingItem(Icons.Glyph.File, "Files",
                    vcount == 0 ? "Generated voucher PDFs" : (vcount + " file(s)"),
                    (s, e) => OpenSettingPage(new FilesForm())),
                new SettingItem(Icons.Glyph.Search, "Check Ticket", "Look up a code / reset it",
                    (s, e) => OpenSettingPage(new CheckTicketForm(router))),
                new SettingItem(Icons.Glyph.Ticket, "Voucher Shelf-life", VoucherMaintenance.ShelfLifeSummary()+" · unused-code housekeeping",
                    (s, e) => OpenSettingPage(new VoucherLifeForm(router))),
            });

            var ver = new Label();
            ver.Text = "Release Version 1.0.2";
            ver.Font = Theme.F(9.5f);
            ver.ForeColor = Theme.Text3;
            ver.AutoSize = true;
            // Placed just below wherever the last group left y.
            ver.Location = new Point(Theme.Sp(26), y + Theme.Sp(4));
            p.Controls.Add(ver);

            return p;
        }



        bool WinboxUnlocked() { return AccountStore.IsAdmin() || AccountStore.LicenseValid(); }
        string WinboxSub()
        {
            if (!WinboxUnlocked()) return "Locked — license required";
            return "Remote Winbox login (IP / user / password)";
        }

        static int CountVouchers()
        {
            // Counts only .pdf files directly in the folder, since GetFiles without a search
            // option does not recurse. Any error counts as 0.
            try { return System.IO.Directory.GetFiles(FilesForm.Dir(), "*.pdf").Length; }
            catch { return 0; }
        }

        void AddSettingSection(Panel host, ref int y, string text)
        {
            var l = new Label();
            l.Text = text.ToUpperInvariant();
            // Turned off so the "&" in a section name such as "Router & Network" displays
            // literally.
            l.UseMnemonic = false;
            l.Font = Theme.FB(10);
            l.ForeColor = Theme.Text3;
            l.AutoSize = true;
            l.Location = new Point(Theme.Sp(26), y);
            host.Controls.Add(l);
            y += Theme.Sp(24);
        }

        void AddSettingGroup(Panel host, ref int y, List<SettingItem> items)
        {
            var g = new SettingGroup(items);
            g.Location = new Point(Theme.Sp(24), y);
            // Before the panel is docked and sized, its client width can be small; the floor keeps
            // the group at Theme.Sp(320) until the Resize handler below sets the real width.
            int w = host.ClientSize.Width - Theme.Sp(48);
            if (w < Theme.Sp(320)) w = Theme.Sp(320);
            g.Width = w;
            host.Controls.Add(g);
            // widen with the setting area
            host.Resize += (s, e) => {
                int w2 = host.ClientSize.Width - Theme.Sp(48);
                if (w2 < Theme.Sp(320)) w2 = Theme.Sp(320);
                g.Width = w2;
            };
            // Uses the group's height as its constructor set it from the item list.
            y += g.Height + Theme.Sp(22);
        }
        void OpenSettingPage(Form page)
        {
            // Highlights the Setting tab while the dialog is open.
            ShowNav(3);
            bool signOut = false;
            var acc = page as AccountForm;
            // Signing out closes the dialog and sets a flag. The exit itself waits until the
            // dialog has returned and been disposed.
            if (acc != null) { acc.SignOutRequested += (s, e) => { signOut = true; try { page.Close(); } catch { } }; }
            IWin32Window owner = DialogOwner();
            Form ownerForm = owner as Form;
            if (ownerForm != null)
                FitSecondWindow(page, ownerForm);
            // Blocks until the dialog closes. Show and dispose errors are swallowed so the flag
            // check still runs.
            try { page.ShowDialog(owner); } catch { }
            try { page.Dispose(); } catch { }
            if (signOut) RequestExit();
        }

        void FitPopUp(Form page, Form owner)
        {
            try {
                int margin = Theme.Sp(48);
                int maxW = owner.ClientSize.Width + margin;
                int maxH = owner.ClientSize.Height + margin;
                Rectangle wa = Screen.FromControl(owner).WorkingArea;
                if (page.ClientSize.Width > maxW) maxW = page.ClientSize.Width;
                if (page.ClientSize.Height > maxH) maxH = page.ClientSize.Height;
                if (maxW > wa.Width - Theme.Sp(20)) maxW = wa.Width - Theme.Sp(20);
                if (maxH > wa.Height - Theme.Sp(20)) maxH = wa.Height - Theme.Sp(20);
                page.ClientSize = new Size(maxW, maxH);
                page.StartPosition = FormStartPosition.Manual;
                Point p0 = owner.PointToScreen(new Point(0, 0));
                page.Location = new Point(
                    p0.X + (owner.ClientSize.Width - page.Width) / 2,
                    p0.Y + (owner.ClientSize.Height - page.Height) / 2);
            } catch { }
        }

        // Popup windows keep their size when small and shrink to fit within the
        // main window, centered over it.
        void FitSecondWindow(Form page, Form owner)
        {
            try {
                // The limit is the owner's client size minus a margin, floored so the dialog stays
                // usable. Dialogs only shrink, never grow. For example, an owner of 1000×700 with
                // a margin of 56 gives a limit of 944×644, so an 800×900 page becomes 800×644.
                int margin = Theme.Sp(56);
                int maxW = owner.ClientSize.Width - margin;
                int maxH = owner.ClientSize.Height - margin;
                // Keep secondary windows usable when the main window is narrow (e.g. ~1080 wide).
                if (maxW < Theme.Sp(360)) maxW = Theme.Sp(360);
                if (maxH < Theme.Sp(300)) maxH = Theme.Sp(300);
                int nw = Math.Min(page.ClientSize.Width, maxW);
                int nh = Math.Min(page.ClientSize.Height, maxH);
                if (nw != page.ClientSize.Width || nh != page.ClientSize.Height)
                    page.ClientSize = new Size(nw, nh);
                // Manual start position lets the computed location take effect. The page is
                // centred over the owner's client area in screen coordinates, using its outer
                // size. On any exception the default placement stays.
                page.StartPosition = FormStartPosition.Manual;
                Point p0 = owner.PointToScreen(new Point(0, 0));
                int nx = p0.X + (owner.ClientSize.Width - page.Width) / 2;
                int ny = p0.Y + (owner.ClientSize.Height - page.Height) / 2;
                page.Location = new Point(nx, ny);
            } catch { }
        }

        void CloseSettingPage()
        {
            // Pop-up pages use ShowDialog, so nothing is embedded in the
            // content area to clear.
        }

        // debug hook
        public void DebugOpenSetting(string name)
        {
            ShowNav(3);
            // Null becomes an empty name; an unknown name only switches to the Setting tab.
            switch ((name ?? "").ToLowerInvariant())
            {
                case "account":     OpenSettingPage(new AccountForm()); break;
                case "wifi":        OpenSettingPage(new WifiForm(router)); break;
                case "dns":         OpenSettingPage(new DnsForm(router)); break;
                case "winbox":      OpenSettingPage(new WinboxForm(router)); break;
                case "ipbinding":   OpenSettingPage(new IpBindingForm(router)); break;
                case "changepw":    OpenSettingPage(new ChangePasswordForm(router)); break;
                case "checkticket": OpenSettingPage(new CheckTicketForm(router)); break;
                case "troubleshoot":OpenSettingPage(new TroubleshootForm(router)); break;
                case "files":       OpenSettingPage(new FilesForm()); break;
                case "printer":     OpenSettingPage(new PrinterForm()); break;
                case "income":      OpenSettingPage(new IncomeForm(router)); break;
                case "voucherlife": OpenSettingPage(new VoucherLifeForm(router)); break;
                case "voucher":     OpenSettingPage(new VoucherDesignForm()); break;
            }
        }

        // =====================================================

        void RefreshData()
        {
            home.SetStatus(1);
            // One gate slot per router id. If the gate refuses, this refresh is skipped and the
            // next timer tick tries again.
            string slot = "home:" + (router == null ? "" : router.Id);
            if (!RouterGate.TryBegin(slot, 4000)) return;
            // The active/plan counts cost extra round-trips: fetch them once,
            // then reuse the last values on later refreshes.
            bool warm = !overviewLive;
            ThreadPool.QueueUserWorkItem(delegate
            {
                SystemResource res = null;
                string err = null;
                // Seeded from the cache, so a refresh that skips the count fetch still reports the
                // last known values.
                int active = lastActive;
                int planCount = lastPlans;
                try
                {
                    res = client.Resource();
                    if (warm)
                    {
                        // A failed count becomes -1 without failing the whole refresh; only a
                        // failed Resource call sets err.
                        try { active = client.HotspotActiveCount(); } catch { active = -1; }
                        try { planCount = PlanStore.Load(client).Count; } catch { planCount = -1; }
                    }
                }
                catch (Exception ex) { err = ex.Message; }
                // Everything after this runs on the UI thread, including releasing the gate slot
                // taken above.
                Ui(delegate
                {
                    RouterGate.End(slot);
                    int tickets = TicketCache.Count(router.Id);
                    // Error path: shows the message with placeholder values and still shows
                    // counts. overviewLive stays false, so the next refresh fetches the counts
                    // again.
                    if (err != null)
                    {
                        home.SetStatus(3);
                        home.SetSystem(err, "—", -1, "—", -1, "—", NowHms());
                        home.SetOverview(tickets, active, planCount);
                        return;
                    }
                    // Only a successful warm refresh updates the cache; its values, including any
                    // -1, are reused from then on.
                    if (warm)
                    {
                        overviewLive = true;
                        lastActive = active;
                        lastPlans = planCount;
                    }
                    home.SetStatus(2);
                    // Board name and RouterOS version share one line; memory is shown as used over
                    // total.
                    string board = res.BoardName + "  ·  RouterOS " + res.Version;
                    string mem = SystemResource.FormatBytes(res.UsedMemory) + " / " + SystemResource.FormatBytes(res.TotalMemory);
                    home.SetSystem(board, res.Uptime, res.CpuLoad, mem, res.UsedPercent,
                                   res.Uptime, NowHms());
                    home.SetOverview(tickets, active, planCount);
                });
            });
        }

        /// <summary>
        /// Set before queuing and cleared in finally, so a timer tick during a running drain
        /// returns early.
        /// </summary>
        bool draining;

        void DrainExpired()
        {
            if (draining) return;
            string tok = AccountStore.FreshToken();
            // Without a fresh account token nothing is queued and the flag stays clear, so the
            // next tick tries again.
            if (string.IsNullOrEmpty(tok) || client == null || router == null) return;
            draining = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    var r = ExpiryDrainer.Drain(client, tok, router.Id);
                    // Marks tickets for reload only when the drain reported at least one pushed
                    // item.
                    if (r.Pushed > 0) DataRefresh.MarkTicketsDirty();
                }
                catch { }
                finally { draining = false; }
            });
        }

        /// <summary>
        /// Local time in 24-hour form, used as the last-updated stamp.
        /// </summary>
        static string NowHms() { return DateTime.Now.ToString("HH:mm:ss"); }

        /// <summary>
        /// Posts the action to the UI thread without waiting. It is skipped when the handle does
        /// not exist yet or the form is disposed, and errors from BeginInvoke are swallowed.
        /// </summary>
        void Ui(Action a) { MethodInvoker inv = delegate { a(); }; try { if (this.IsHandleCreated && !this.IsDisposed) this.BeginInvoke(inv); } catch { } }
    }
}
