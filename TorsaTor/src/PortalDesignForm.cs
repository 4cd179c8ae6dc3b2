using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace TorsaTor
{
    /// <summary>
    /// Portal Design — edit the MikroTik hotspot login page: brand, texts,
    /// colours, layout, background and logo. A live preview renders the page,
    /// and Save & Install pushes the login files to the connected router.
    /// </summary>
    public class PortalDesignForm : SDialog
    {
        private readonly RouterConfig router;
        private readonly MikrotikClient client;
        private PortalDesign d;

        // inputs
        private OutlinedField fBrand, fTitle, fSubtitle, fButton, fFooter;
        private OutlinedField fPhone, fTelegram, fFacebook, fNotice;
        private CheckBox cbPrices;
        private DropdownField fLayout;
        private ColorSwatch swAccent, swButton, swPage;

        // preview + state
        private WebBrowser web;
        private System.Windows.Forms.Timer debounce;
        private TextBox previewFocusTarget;
        private Label chip, busy;
        private PrimaryButton save;
        private string accent, buttonColor, pageColor;
        private string planListHtml = "";
        /// <summary>
        /// Bottom of the input column, set by BuildInputs. BuildPreview must run afterwards because
        /// it stacks the preview below this point.
        /// </summary>
        private int colBottom;

        public PortalDesignForm(RouterConfig router) : base("Portal Design", "Hotspot login page \u00b7 what your customers see", 540, 620)
        {
            this.router = router;
            client = router == null ? null : new MikrotikClient(router);
            // Must run before the WebBrowser is created in BuildPreview, or the control ignores
            // the emulation setting for this process.
            EnableIe11();
            d = PortalDesign.Load();
            accent = d.AccentHex(); buttonColor = d.ButtonHex(); pageColor = d.PageHex();
            Font = Theme.F(9.75f);
            SBody.AutoScroll = true;
            BuildInputs(SBody);
            BuildPreview(SBody);
            LoadIntoFields();
            // The first preview, the plan fetch and the status chip wait until the window is
            // shown, so the two background jobs have a handle to post their results to through Ui.
            Shown += (s, e) => { SchedulePreview(true); LoadPlans(); RefreshChip(); };
        }

        // ---------- below the inputs: preview + actions ----------

        private void BuildPreview(Panel host)
        {
            int pad = Theme.Sp(20), x = pad, w = Theme.Sp(480);
            int y = colBottom + Theme.Sp(6);
            Section(host, "Preview", ref y);

            web = new WebBrowser();
            web.ScriptErrorsSuppressed = true;
            web.IsWebBrowserContextMenuEnabled = false;
            web.AllowWebBrowserDrop = false;
            web.WebBrowserShortcutsEnabled = false;
            web.BackColor = Theme.White;
            web.SetBounds(x, y, w, Theme.Sp(360));
            web.TabStop = false;
            web.DocumentCompleted += (s, e) => RestorePreviewFocus();
            host.Controls.Add(web);
            y += Theme.Sp(360) + Theme.Sp(8);

            busy = new Label();
            busy.AutoSize = false;
            busy.Font = Theme.F(9f);
            busy.ForeColor = Theme.Text2;
            busy.SetBounds(x, y, w, Theme.Sp(18));
            host.Controls.Add(busy);
            y += Theme.Sp(22);

            chip = new Label();
            chip.AutoSize = true;
            chip.Font = Theme.FB(9f);
            chip.ForeColor = Theme.Slate;
            chip.Location = new Point(x, y);
            host.Controls.Add(chip);
            y += Theme.Sp(26);

            Button templ = new Button();
            templ.Text = "Templates";
            StyleSecondary(templ);
            templ.SetBounds(x, y, Theme.Sp(110), Theme.Sp(34));
            templ.Click += (s, e) => ChooseTemplate();
            host.Controls.Add(templ);

            Button refresh = new Button();
            refresh.Text = "Refresh";
            StyleSecondary(refresh);
            refresh.SetBounds(x + Theme.Sp(120), y, Theme.Sp(110), Theme.Sp(34));
            refresh.Click += (s, e) => SchedulePreview(true);
            host.Controls.Add(refresh);

            Button reset = new Button();
            reset.Text = "Reset";
            StyleSecondary(reset);
            reset.SetBounds(x + Theme.Sp(240), y, Theme.Sp(110), Theme.Sp(34));
            reset.Click += (s, e) => ResetDesign();
            host.Controls.Add(reset);
            y += Theme.Sp(46);

            save = new PrimaryButton("Save & Install");
            save.SetBounds(x, y, w, Theme.Sp(46));
            save.Click += (s, e) => SaveInstall();
            host.Controls.Add(save);
            y += Theme.Sp(56);

            // Both blocks live in one scrolling panel, so its scroll height is the end of the
            // preview block.
            host.AutoScrollMinSize = new Size(0, y);
        }

        // ---------- inputs ----------

        private void BuildInputs(Panel host)
        {
            int pad = Theme.Sp(20);
            int x = pad;
            int w = Theme.Sp(480);
            int y = Theme.Sp(14);

            Section(host, "Texts", ref y);
            fBrand = TextField(host, x, ref y, w, "Brand");
            fTitle = TextField(host, x, ref y, w, "Title");
            fSubtitle = TextField(host, x, ref y, w, "Subtitle");
            fButton = TextField(host, x, ref y, w, "Button text");
            fFooter = TextField(host, x, ref y, w, "Footer");

            Section(host, "Contact & notice", ref y);
            fPhone = TextField(host, x, ref y, w, "Phone");
            fTelegram = TextField(host, x, ref y, w, "Telegram");
            fFacebook = TextField(host, x, ref y, w, "Facebook");
            fNotice = TextField(host, x, ref y, w, "Notice line");

            Section(host, "Theme", ref y);
            Panel chips = new Panel();
            chips.Location = new Point(x, y);
            chips.Height = Theme.Sp(40);
            chips.Width = w;
            int cx = 0;
            foreach (PortalDesign.Theme t in PortalDesign.Themes)
            {
                Button b = new Button();
                b.Text = t.Name;
                b.FlatStyle = FlatStyle.Flat;
                b.FlatAppearance.BorderSize = 0;
                b.BackColor = Theme.Hex(t.Accent);
                b.ForeColor = Color.White;
                b.Font = Theme.FB(9f);
                b.Height = Theme.Sp(32);
                b.Width = Theme.Sp(60);
                b.Location = new Point(cx, Theme.Sp(4));
                b.Cursor = Cursors.Hand;
                // A copy for each iteration, so every button's handler keeps its own theme.
                PortalDesign.Theme captured = t;
                b.Click += (s, e) =>
                {
                    accent = captured.Accent; buttonColor = captured.Button; pageColor = captured.Page;
                    SyncSwatches(); SchedulePreview(false);
                };
                chips.Controls.Add(b);
                cx += Theme.Sp(64);
            }
            host.Controls.Add(chips);
            y += Theme.Sp(46);

            swAccent = new ColorSwatch("Accent colour", accent);
            Place(host, swAccent, x, y, w); y += Theme.Sp(50);
            swButton = new ColorSwatch("Button colour", buttonColor);
            Place(host, swButton, x, y, w); y += Theme.Sp(50);
            swPage = new ColorSwatch("Page colour", pageColor);
            Place(host, swPage, x, y, w); y += Theme.Sp(50);
            // Each swatch opens the picker with its current hex. The callback runs only when the
            // dialog returns OK with a colour.
            swAccent.Click += (s, e) => PickColor("Accent", accent, delegate(string h) { accent = h; SyncSwatches(); SchedulePreview(false); });
            swButton.Click += (s, e) => PickColor("Button", buttonColor, delegate(string h) { buttonColor = h; SyncSwatches(); SchedulePreview(false); });
            swPage.Click += (s, e) => PickColor("Page", pageColor, delegate(string h) { pageColor = h; SyncSwatches(); SchedulePreview(false); });

            fLayout = new DropdownField("Layout");
            fLayout.SetItems(new string[] { "Card", "Glass", "Dark" });
            Place(host, fLayout, x, y, w); y += Theme.Sp(62);
            fLayout.SelectionChanged += (s, e) => SchedulePreview(false);

            cbPrices = new CheckBox();
            cbPrices.Text = "Show plan & price list on the login page";
            cbPrices.UseMnemonic = false;
            cbPrices.Font = Theme.F(9.75f);
            cbPrices.ForeColor = Theme.Text;
            cbPrices.AutoSize = true;
            cbPrices.Location = new Point(x, y);
            cbPrices.Click += (s, e) => SchedulePreview(false);
            host.Controls.Add(cbPrices);
            y += Theme.Sp(30);

            Section(host, "Logo & background", ref y);
            Button logo = SmallButton(host, x, y, "Choose logo\u2026");
            logo.Click += (s, e) => PickImage(false);
            Button logoClr = SmallButton(host, x + Theme.Sp(140), y, "Clear");
            // Clearing only changes the working design. The copied file stays on disk until Save.
            logoClr.Click += (s, e) => { d.LogoPath = null; SchedulePreview(false); };
            y += Theme.Sp(44);
            Button bg = SmallButton(host, x, y, "Choose background\u2026");
            bg.Click += (s, e) => PickImage(true);
            Button bgClr = SmallButton(host, x + Theme.Sp(180), y, "Clear");
            bgClr.Click += (s, e) => { d.BgPath = null; SchedulePreview(false); };
            y += Theme.Sp(56);

            colBottom = y;
        }

        private void Section(Panel p, string title, ref int y)
        {
            Label l = new Label();
            l.Text = title.ToUpperInvariant();
            l.UseMnemonic = false;
            l.Font = Theme.FB(8.5f);
            l.ForeColor = Theme.Text3;
            l.AutoSize = true;
            l.Location = new Point(Theme.Sp(20), y);
            p.Controls.Add(l);
            y += Theme.Sp(24);
        }

        private OutlinedField TextField(Panel p, int x, ref int y, int w, string label)
        {
            OutlinedField f = new OutlinedField(label, true);
            Place(p, f, x, y, w);
            f.ValueChanged += (s, e) => SchedulePreview(false);
            y += Theme.Sp(62);
            return f;
        }

        private static void Place(Panel p, Control c, int x, int y, int w)
        {
            c.Location = new Point(x, y);
            c.Width = w;
            p.Controls.Add(c);
        }

        private Button SmallButton(Panel p, int x, int y, string text)
        {
            Button b = new Button();
            b.Text = text;
            StyleSecondary(b);
            b.Location = new Point(x, y);
            p.Controls.Add(b);
            return b;
        }

        private void StyleSecondary(Button b)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = Theme.Blue;
            b.BackColor = Theme.White;
            b.ForeColor = Theme.Blue;
            b.Font = Theme.FB(9f);
            b.Height = Theme.Sp(34);
            b.Width = Theme.Sp(110);
            b.Cursor = Cursors.Hand;
        }

        private void LoadIntoFields()
        {
            fBrand.Text = d.Brand; fTitle.Text = d.Title; fSubtitle.Text = d.Subtitle;
            fButton.Text = d.Button; fFooter.Text = d.Footer; fPhone.Text = d.Phone;
            fTelegram.Text = d.Telegram; fFacebook.Text = d.Facebook; fNotice.Text = d.Notice;
            cbPrices.Checked = d.ShowPrices;
            // Any layout other than "glass" or "dark", including null, shows as Card.
            fLayout.Select(d.Layout == "glass" ? 1 : d.Layout == "dark" ? 2 : 0);
            SyncSwatches();
        }

        private void SyncSwatches()
        {
            swAccent.Hex = accent; swButton.Hex = buttonColor; swPage.Hex = pageColor;
            swAccent.Invalidate(); swButton.Invalidate(); swPage.Invalidate();
        }

        /// <summary>
        /// Builds a snapshot from a clone of d, so previewing never changes d. Fields not edited
        /// here, such as LogoPath, BgPath and TemplateId, are carried over from d. Texts are
        /// trimmed.
        /// </summary>
        private PortalDesign Current()
        {
            PortalDesign x = d.Clone();
            x.Brand = fBrand.Text.Trim(); x.Title = fTitle.Text.Trim(); x.Subtitle = fSubtitle.Text.Trim();
            x.Button = fButton.Text.Trim(); x.Footer = fFooter.Text.Trim(); x.Phone = fPhone.Text.Trim();
            x.Telegram = fTelegram.Text.Trim(); x.Facebook = fFacebook.Text.Trim(); x.Notice = fNotice.Text.Trim();
            x.ShowPrices = cbPrices.Checked;
            x.Primary = accent; x.ButtonColor = buttonColor; x.PageColor = pageColor;
            // Index 0, or no selection, maps to "card". This must stay in step with the reverse
            // mapping in LoadIntoFields and the item order in BuildInputs.
            x.Layout = fLayout.SelectedIndex == 1 ? "glass" : fLayout.SelectedIndex == 2 ? "dark" : "card";
            return x;
        }

        /// <summary>
        /// Debounces preview rendering. Each call stops the pending timer, so a burst of keystrokes
        /// renders once, 300 ms after the last one. With now set, it renders at once and drops any
        /// pending tick, so no second render follows.
        /// </summary>
        private void SchedulePreview(bool now)
        {
            if (debounce == null)
            {
                debounce = new System.Windows.Forms.Timer();
                debounce.Interval = 300;
                // The timer is one-shot: it stops itself before rendering, so the next render
                // waits for another SchedulePreview call.
                debounce.Tick += (s, e) => { debounce.Stop(); RenderPreview(); };
            }
            debounce.Stop();
            if (now) { RenderPreview(); return; }
            debounce.Start();
        }

        private void RenderPreview()
        {
            // The focused text box is recorded before DocumentText is replaced, because loading
            // the new page can move focus into the browser. If nothing is focused, the previous
            // target is kept.
            TextBox focused = FindFocusedTextBox(this);
            if (focused != null) previewFocusTarget = focused;
            try { web.DocumentText = TemplateInstaller.BuildPreviewHtml(Current(), planListHtml); }
            catch (Exception ex) { if (web != null) web.DocumentText = "<html><body style='font-family:Segoe UI;padding:20px;color:#D9453D'>Preview error: " + ex.Message + "</body></html>"; }
        }

        /// <summary>
        /// Runs after every preview load. Setting DocumentText lets the browser control take
        /// keyboard focus, so this puts the caret back into the text box being typed in, keeping
        /// its selection. Focus is only taken back while the browser holds it, so a user who
        /// clicked elsewhere meanwhile is not pulled back.
        /// </summary>
        private void RestorePreviewFocus()
        {
            TextBox target = previewFocusTarget;
            if (target == null || target.IsDisposed || !target.CanFocus) return;
            // ContainsFocus: the loaded document's own window inside the browser holds the focus.
            if (web == null || web.IsDisposed || !web.ContainsFocus) return;
            // The selection is read before Focus() because focusing a TextBox can change its
            // selection.
            int start = target.SelectionStart;
            int length = target.SelectionLength;
            target.Focus();
            // Restoring the selection is best effort. An exception here must not escape the
            // DocumentCompleted handler.
            try
            {
                target.SelectionStart = start;
                target.SelectionLength = length;
            }
            catch { }
        }

        private static TextBox FindFocusedTextBox(Control root)
        {
            if (root == null) return null;
            if (root.Focused) return root as TextBox;
            for (int i = 0; i < root.Controls.Count; i++)
            {
                TextBox found = FindFocusedTextBox(root.Controls[i]);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Fetches the router's plans off the UI thread. Any failure leaves an empty plan list, so
        /// the preview still renders without prices. Nothing is fetched when no router is selected.
        /// </summary>
        private void LoadPlans()
        {
            if (client == null) return;
            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                string html = "";
                try { html = TemplateInstaller.BuildPlanList(PlanStore.Load(client)); } catch { html = ""; }
                Ui(delegate { planListHtml = html; SchedulePreview(true); });
            });
        }

        // ---------- image picker ----------

        private void PickImage(bool bg)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Title = bg ? "Choose background image" : "Choose logo";
            dlg.Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.bmp";
            DialogResult picked = dlg.ShowDialog(this);
            string file = dlg.FileName;
            dlg.Dispose();
            if (picked != DialogResult.OK) return;
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorsaTor", "portal");
                Directory.CreateDirectory(dir);
                string ext = Path.GetExtension(file);
                string dest = Path.Combine(dir, (bg ? "bg-" : "logo-") + DateTime.Now.Ticks + ext);
                File.Copy(file, dest, true);
                // Fit may return a different path, so the returned path is the one stored.
                dest = PortalImages.Fit(dest, bg);
                if (bg) d.BgPath = dest; else d.LogoPath = dest;
                SchedulePreview(true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not use that image: " + ex.Message, "Portal Design");
            }
        }

        private void PickColor(string title, string current, Action<string> onPick)
        {
            using (ColorPickerDialog dlg = new ColorPickerDialog(title, current))
                if (dlg.ShowDialog(this) == DialogResult.OK && dlg.Chosen != null) onPick(dlg.Chosen);
        }

        private void ChooseTemplate()
        {
            using (TemplateStoreDialog dlg = new TemplateStoreDialog(d.TemplateId))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK && dlg.Chosen != null)
                {
                    // The template is applied on top of the current unsaved edits, not the stored
                    // design, so nothing typed so far is lost beyond what the template overrides.
                    d = PortalTemplates.Apply(dlg.Chosen, Current());
                    // The colour fields are kept apart from d, so they take the template's colours
                    // here; Current() writes them back.
                    accent = d.AccentHex(); buttonColor = d.ButtonHex(); pageColor = d.PageHex();
                    LoadIntoFields();
                    SchedulePreview(true);
                }
            }
        }

        private void ResetDesign()
        {
            if (MessageBox.Show(this, "Reset the portal design to the shipped default?", "Portal Design", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            d = PortalDesign.Default();
            // The colour fields are kept separately from d, so they are reset from the default
            // explicitly before the fields are reloaded.
            accent = d.AccentHex(); buttonColor = d.ButtonHex(); pageColor = d.PageHex();
            LoadIntoFields();
            SchedulePreview(true);
        }

        // ---------- save & install ----------

        private void SaveInstall()
        {
            // The design comes from the fields, not from d. Images are fitted again here so that a
            // logo or background kept from an earlier save is passed through PortalImages.Fit
            // before upload too.
            PortalDesign design = Current();
            design.LogoPath = PortalImages.Fit(design.LogoPath, false);
            design.BgPath = PortalImages.Fit(design.BgPath, true);
            PortalDesign.Save(design);
            // d is replaced only after saving, so a later template apply or preview starts from
            // what was written to disk.
            d = design;

            // Without a router, the design is still saved and only the upload step is skipped.
            if (client == null)
            {
                MessageBox.Show(this, "Saved locally. No router selected, so nothing was uploaded.", "Portal Design");
                return;
            }

            // Save stays disabled until the background install reports back, which prevents two
            // uploads running at once.
            save.Enabled = false;
            busy.Text = "Installing\u2026";
            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                List<string> report = new List<string>();
                string err = null;
                try
                {
                    string planList = "";
                    // The plan list is rebuilt from the router at install time rather than reusing
                    // planListHtml. If the fetch fails, an empty list is installed instead of
                    // aborting.
                    try { planList = TemplateInstaller.BuildPlanList(PlanStore.Load(client)); } catch { }
                    Dictionary<string, byte[]> files = TemplateInstaller.BuildFiles(design, planList);
                    List<string> dirs = client.PreparePortalDir();
                    report.Add("Target: " + string.Join(", ", dirs.ToArray()));
                    // A login-by failure is only noted in the report. The file upload still goes
                    // ahead.
                    try
                    {
                        report.AddRange(client.EnsurePortalLoginBy());
                    }
                    catch (Exception lex) { report.Add("login-by: " + lex.Message); }
                    report.AddRange(TemplateInstaller.Upload(router, dirs, files));
                    // The installed mark is written only after the upload returns without
                    // throwing. Any exception earlier in the try clears it.
                    SetInstalledMark(true);
                }
                catch (Exception ex) { err = ex.Message; SetInstalledMark(false); }
                Ui(delegate
                {
                    save.Enabled = true;
                    busy.Text = "";
                    RefreshChip();
                    if (err != null) MessageBox.Show(this, "Install failed: " + err, "Portal Design", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    else ShowComplete("Portal installed", "Your login page is now live on the router.\r\n" + string.Join("\r\n", report.ToArray()));
                });
            });
        }

        // installed flag (per router)
        private void SetInstalledMark(bool ok)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorsaTor");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "portal-installed-" + router.Id + ".txt"), ok ? "1" : "0");
            }
            catch { }
        }

        /// <summary>
        /// Only a file whose trimmed content is exactly "1" counts as installed. A missing or
        /// unreadable file counts as not installed.
        /// </summary>
        private bool IsInstalledMark()
        {
            try
            {
                string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorsaTor", "portal-installed-" + router.Id + ".txt");
                return File.Exists(p) && File.ReadAllText(p).Trim() == "1";
            }
            catch { return false; }
        }

        /// <summary>
        /// The local mark is checked first. Only when it is missing or not "1" is the router asked,
        /// and that check needs a network call, so it runs on a pool thread. If the query fails,
        /// the chip shows NOT INSTALLED.
        /// </summary>
        private void RefreshChip()
        {
            if (client == null) { SetChip(false); return; }
            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                bool ok = IsInstalledMark();
                if (!ok)
                {
                    try { ok = client.TemplateInstalled(client.PreparePortalDir()); }
                    catch { }
                }
                Ui(delegate { SetChip(ok); });
            });
        }

        private void SetChip(bool ok)
        {
            chip.Text = ok ? "INSTALLED" : "NOT INSTALLED";
            chip.ForeColor = ok ? Theme.Green : Theme.Slate;
        }

        /// <summary>
        /// Marshals work from thread-pool callbacks onto the UI thread. It is skipped when the
        /// handle is missing or the form is disposed, and the race between that check and
        /// BeginInvoke is absorbed by the catch. So a background job that finishes after the window
        /// closes never touches dead controls.
        /// </summary>
        private void Ui(Action a)
        {
            MethodInvoker invoke = delegate { a(); };
            try
            {
                if (IsHandleCreated && !IsDisposed)
                    BeginInvoke(invoke);
            }
            catch { }
        }

        /// <summary>
        /// Writes a per-user browser emulation entry keyed by the executable's file name, so the
        /// embedded WebBrowser renders the preview in IE11 mode instead of its older default mode.
        /// Failure is ignored, and the preview then uses the default mode.
        /// </summary>
        private static void EnableIe11()
        {
            try
            {
                string name = Path.GetFileName(Application.ExecutablePath);
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION"))
                    if (key != null) key.SetValue(name, 11001, Microsoft.Win32.RegistryValueKind.DWord);
            }
            catch { }
        }

        // ---------- colour swatch ----------

        private class ColorSwatch : Control
        {
            private string _label;
            public string Hex = "#027FB5";
            public ColorSwatch(string label, string hex)
            {
                _label = label; Hex = hex;
                Height = Theme.Sp(44);
                Cursor = Cursors.Hand;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Color.Transparent;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Theme.SetAA(e.Graphics);
                using (Font f = Theme.F(9.75f)) using (SolidBrush b = new SolidBrush(Theme.Text))
                    e.Graphics.DrawString(_label, f, b, 2, (Height - 16) / 2f);
                RectangleF r = new RectangleF(Width - Theme.Sp(150), Theme.Sp(5), Theme.Sp(148), Height - Theme.Sp(10));
                Color col = Safe(Hex);
                using (SolidBrush b = new SolidBrush(col)) Theme.FillRounded(e.Graphics, r, Theme.Sp(10), b);
                using (Pen p = new Pen(Theme.Line)) Theme.DrawRounded(e.Graphics, r, Theme.Sp(10), p);
                using (Font f = Theme.F(9f))
                using (SolidBrush b = new SolidBrush(Lum(col) > 0.6 ? Theme.Text : Color.White))
                using (StringFormat sf = Theme.SF(StringAlignment.Center, StringAlignment.Center))
                    e.Graphics.DrawString(Hex, f, b, r, sf);
            }

            private static Color Safe(string hex)
            {
                return Theme.Hex(PortalDesign.NormHex(hex) ?? "#027FB5");
            }

            /// <summary>
            /// Weighted sum of R, G and B scaled to 0–1, with weights that add up to 1.
            /// </summary>
            private static double Lum(Color c) { return (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0; }
        }

        // ---------- colour picker dialog ----------

        private class ColorPickerDialog : Form
        {
            public string Chosen;
            private TextBox hex;

            public ColorPickerDialog(string title, string current)
            {
                Text = "Pick " + title;
                ClientSize = new Size(Theme.Sp(420), Theme.Sp(320));
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                StartPosition = FormStartPosition.CenterParent;
                BackColor = Theme.White;
                Font = Theme.F(9.75f);

                int cols = 5;
                int cell = Theme.Sp(66), gap = Theme.Sp(8), x0 = Theme.Sp(16), y0 = Theme.Sp(16);
                for (int i = 0; i < Presets.Length; i++)
                {
                    // With 5 columns, preset 7 lands in row 1, column 2.
                    int row = i / cols, col = i % cols;
                    Button b = new Button();
                    b.Text = "";
                    b.FlatStyle = FlatStyle.Flat;
                    b.FlatAppearance.BorderColor = Theme.Line;
                    b.BackColor = Theme.Hex(Presets[i].Substring(1));
                    b.Location = new Point(x0 + col * (cell + gap), y0 + row * (Theme.Sp(40) + gap));
                    b.Size = new Size(cell, Theme.Sp(40));
                    b.Cursor = Cursors.Hand;
                    string c = Presets[i];
                    b.Click += (s, e) => { Chosen = c; DialogResult = DialogResult.OK; Close(); };
                    Controls.Add(b);
                }

                hex = new TextBox();
                hex.Font = Theme.F(11f);
                hex.Text = PortalDesign.NormHex(current) ?? "#027FB5";
                // The text box sits below the fourth preset row, which matches the 20 presets in 5
                // columns.
                hex.Location = new Point(x0, y0 + 4 * (Theme.Sp(40) + gap) + Theme.Sp(10));
                hex.Width = Theme.Sp(220);
                Controls.Add(hex);

                Button use = new Button();
                use.Text = "Use";
                use.FlatStyle = FlatStyle.Flat;
                use.BackColor = Theme.Blue;
                use.ForeColor = Color.White;
                use.Font = Theme.FB(9.75f);
                use.Size = new Size(Theme.Sp(90), Theme.Sp(34));
                use.Location = new Point(x0 + Theme.Sp(236), hex.Top - Theme.Sp(2));
                use.Click += (s, e) =>
                {
                    string h = PortalDesign.NormHex(hex.Text);
                    // Invalid input keeps the dialog open and leaves Chosen unset.
                    if (h == null) { MessageBox.Show(this, "Enter a hex colour like #027FB5.", "Pick colour"); return; }
                    Chosen = h; DialogResult = DialogResult.OK; Close();
                };
                Controls.Add(use);
            }

            private static readonly string[] Presets = new string[]
            {
                "#027FB5", "#0FA3A3", "#1E9E62", "#6E5DD8", "#3F51B5",
                "#E8912B", "#E8703A", "#D9453D", "#E91E63", "#8E24AA",
                "#009688", "#4CAF50", "#795548", "#607D8B", "#111827",
                "#0E1726", "#12333F", "#9DB2BE", "#FFFFFF", "#F4F8FB"
            };
        }

        // ---------- template store ----------

        private class TemplateStoreDialog : Form
        {
            public PortalTemplate Chosen;
            private string selectedId;
            private FlowLayoutPanel chips, grid;
            private string category = PortalTemplates.CATEGORY_ALL;
            /// <summary>
            /// Thumbnails created by Fill are owned by this dialog and disposed with it, because
            /// the cards only borrow them.
            /// </summary>
            private readonly List<Image> owned = new List<Image>();

            public TemplateStoreDialog(string currentId)
            {
                selectedId = currentId;
                Text = "Template Store";
                ClientSize = new Size(Theme.Sp(764), Theme.Sp(620));
                MinimumSize = new Size(Theme.Sp(600), Theme.Sp(460));
                StartPosition = FormStartPosition.CenterParent;
                BackColor = Theme.Bg;
                Font = Theme.F(9.75f);

                Label title = new Label();
                title.Text = "Browse template";
                title.Font = Theme.FB(12);
                title.ForeColor = Theme.Text;
                title.AutoSize = true;
                title.Location = new Point(Theme.Sp(18), Theme.Sp(14));
                Controls.Add(title);

                Label sub = new Label();
                sub.Text = "Pick a ready-made login page — tap a card to apply.";
                sub.Font = Theme.F(9.5f);
                sub.ForeColor = Theme.Text2;
                sub.AutoSize = true;
                sub.Location = new Point(Theme.Sp(18), Theme.Sp(40));
                Controls.Add(sub);

                chips = new FlowLayoutPanel();
                chips.Location = new Point(Theme.Sp(16), Theme.Sp(68));
                chips.Size = new Size(ClientSize.Width - Theme.Sp(32), Theme.Sp(40));
                chips.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                chips.WrapContents = false;
                chips.AutoScroll = true;
                chips.BackColor = Theme.Bg;
                Controls.Add(chips);

                grid = new FlowLayoutPanel();
                grid.Location = new Point(Theme.Sp(16), Theme.Sp(116));
                grid.Size = new Size(ClientSize.Width - Theme.Sp(32), ClientSize.Height - Theme.Sp(132));
                grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                grid.AutoScroll = true;
                grid.BackColor = Theme.Bg;
                grid.Padding = new Padding(0, 0, Theme.Sp(4), 0);
                Controls.Add(grid);

                BuildChips();
                Fill();
            }

            protected override void Dispose(bool disposing)
            {
                // Disposal happens only on explicit dispose, and a failing image does not stop the
                // rest from being freed.
                if (disposing) foreach (Image im in owned) { try { if (im != null) im.Dispose(); } catch { } }
                base.Dispose(disposing);
            }

            private void BuildChips()
            {
                chips.Controls.Clear();
                List<string> cats = PortalTemplates.Categories();
                for (int i = 0; i < cats.Count; i++)
                {
                    string c = cats[i];
                    Button b = new Button();
                    b.Text = c;
                    b.FlatStyle = FlatStyle.Flat;
                    b.FlatAppearance.BorderSize = 0;
                    b.Font = Theme.FB(9);
                    b.AutoSize = false;
                    // The width grows by 8 px per character, so a 3-letter category is 24 px wider
                    // than the base.
                    b.Size = new Size(Theme.Sp(34) + 8 * c.Length, Theme.Sp(30));
                    b.Margin = new Padding(0, 0, Theme.Sp(8), 0);
                    b.Cursor = Cursors.Hand;
                    b.UseVisualStyleBackColor = false;
                    if (c == category) { b.BackColor = Theme.Blue; b.ForeColor = Color.White; }
                    else { b.BackColor = Theme.SlateSoft; b.ForeColor = Theme.Slate; }
                    // Clicking the active category does nothing. Any other click rebuilds the
                    // chips to move the highlight, then refills the grid.
                    b.Click += (s, e) => { if (category != c) { category = c; BuildChips(); Fill(); } };
                    chips.Controls.Add(b);
                }
            }

            private void Fill()
            {
                // Layout is suspended while the cards are replaced, so the panel reflows once
                // instead of once per card.
                grid.SuspendLayout();
                // The old cards are disposed (which takes them out of the grid); their images stay in owned.
                for (int i = grid.Controls.Count - 1; i >= 0; i--) grid.Controls[i].Dispose();
                grid.Controls.Clear();
                List<PortalTemplate> items = PortalTemplates.InCategory(category);
                int cardW = Theme.Sp(232), cardH = Theme.Sp(198);
                for (int i = 0; i < items.Count; i++)
                {
                    Image img = PortalTemplates.Thumb(items[i]);
                    // Images from earlier categories stay in owned until the dialog is disposed,
                    // since removed cards no longer reference them.
                    if (img != null) owned.Add(img);
                    TplCard card = new TplCard(items[i], img, items[i].Id == selectedId);
                    card.Size = new Size(cardW, cardH);
                    card.Margin = new Padding(0, 0, Theme.Sp(12), Theme.Sp(12));
                    PortalTemplate pick = items[i];
                    card.Click += (s, e) => { Chosen = pick; DialogResult = DialogResult.OK; Close(); };
                    grid.Controls.Add(card);
                }
                grid.ResumeLayout();
            }

            private class TplCard : Control
            {
                private readonly PortalTemplate t;
                private readonly Image img;
                private readonly bool inUse;
                private bool hover;

                public TplCard(PortalTemplate t, Image img, bool inUse)
                {
                    this.t = t; this.img = img; this.inUse = inUse;
                    Cursor = Cursors.Hand;
                    BackColor = Theme.Bg;
                    SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                }

                protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
                protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }

                protected override void OnPaint(PaintEventArgs e)
                {
                    Graphics g = e.Graphics;
                    Theme.SetAA(g);
                    RectangleF outer = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
                    using (SolidBrush f = new SolidBrush(Theme.White)) Theme.FillRounded(g, outer, Theme.Sp(14), f);

                    int pad = Theme.Sp(8);
                    // The tile takes the card height minus 56 px of text area under it, with
                    // padding at the top.
                    float tileH = Height - pad - Theme.Sp(56);
                    RectangleF tile = new RectangleF(pad, pad, Width - pad * 2, tileH);
                    using (GraphicsPath clip = Theme.Rounded(tile, Theme.Sp(10)))
                    {
                        GraphicsState gs = g.Save();
                        g.SetClip(clip);
                        if (img != null)
                        {
                            // fill-crop: scale to cover the tile, centered
                            float sc = Math.Max(tile.Width / img.Width, tile.Height / img.Height);
                            float dw = img.Width * sc, dh = img.Height * sc;
                            g.DrawImage(img, tile.X + (tile.Width - dw) / 2, tile.Y + (tile.Height - dh) / 2, dw, dh);
                        }
                        else
                        {
                            using (SolidBrush b = new SolidBrush(Theme.BlueLight)) g.FillRectangle(b, tile);
                        }
                        // The clip is restored so the text and border are drawn outside the tile.
                        g.Restore(gs);
                    }

                    float ty = tile.Bottom + Theme.Sp(7);
                    using (Font f = Theme.FB(10))
                    using (SolidBrush b = new SolidBrush(Theme.Text))
                        g.DrawString(t.Name, f, b, pad + 2, ty);
                    using (Font f = Theme.F(8.5f))
                    using (SolidBrush b = new SolidBrush(Theme.Text2))
                        g.DrawString(t.Category, f, b, pad + 2, ty + Theme.Sp(17));

                    if (inUse)
                    {
                        string tag = "IN USE";
                        using (Font f = Theme.FB(7.5f))
                        {
                            SizeF sz = g.MeasureString(tag, f);
                            // The tag is right-aligned on the name row, 12 px wider than its
                            // measured text.
                            RectangleF chip = new RectangleF(Width - pad - sz.Width - Theme.Sp(14), ty + 1, sz.Width + Theme.Sp(12), Theme.Sp(18));
                            using (SolidBrush b = new SolidBrush(Theme.GreenSoft)) Theme.FillRounded(g, chip, Theme.Sp(9), b);
                            using (SolidBrush b = new SolidBrush(Theme.Green))
                            using (StringFormat sf = Theme.SF(StringAlignment.Center, StringAlignment.Center))
                                g.DrawString(tag, f, b, chip, sf);
                        }
                    }

                    // The border is drawn last so it stays on top of the tile. Hover makes it blue
                    // and thicker.
                    using (Pen p = new Pen(hover ? Theme.Blue : Theme.Line, hover ? 1.6f : 1f))
                        Theme.DrawRounded(g, outer, Theme.Sp(14), p);
                }
            }
        }
    }
}
