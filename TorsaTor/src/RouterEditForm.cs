/*
 * Shows a dialog for entering a router's connection settings, either for a new router (existing is
 * null) or for editing a copy of an existing one. Collect builds a RouterConfig from the inputs on
 * top of a clone of Result. Save checks name and host, stores that config in Result and returns
 * OK. Test Connection collects the same way, probes the router on a thread-pool thread and posts
 * the outcome back to the UI thread. It may also rewrite the port box. The setup method passed to
 * the constructor is stored in Result.SetupMethod and copied into every collected config. Scan LAN
 * appears only for new routers.
 */
using System;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TorsaTor {
    /// <summary>Dialog for adding/editing a MikroTik router.</summary>
    public class RouterEditForm : Form {
        private TextBox txtName, txtHost, txtPort, txtUser, txtPass, txtAlts;
        private CheckBox chkHttps;
        private Label lblTest;
        private Button btnTest, btnSave;
        /// <summary>
        /// Must be set before BuildUi runs, because BuildUi adds the Scan LAN button only when it
        /// is true.
        /// </summary>
        private bool isNew;
        /// <summary>
        /// For an edit it starts as a clone of the router; for a new router it starts as an empty
        /// config. A successful Save replaces it with the collected values.
        /// </summary>
        public RouterConfig Result;

        /// <summary>
        /// Editing without a chosen method: a null setupMethod makes the other constructor fall
        /// back to the router's stored method.
        /// </summary>
        public RouterEditForm(RouterConfig existing) : this(existing, null) { }

        private string setupMethod = "";
        public RouterEditForm(RouterConfig existing, string setupMethod) {
            // Normalised to "" so later string comparisons never see null.
            this.setupMethod = setupMethod ?? "";
            isNew = (existing == null);
            // BuildUi must run first because it creates the text boxes the branches below fill.
            BuildUi();
            if (existing != null) {
                Text = "Edit Router";
                txtName.Text = existing.Name;
                txtHost.Text = existing.Host;
                txtPort.Text = existing.Port.ToString();
                txtUser.Text = existing.User;
                txtPass.Text = existing.Password;
                chkHttps.Checked = existing.UseHttps;
                // Alternate hosts are joined with ", ". Collect splits on commas and trims each
                // part, so a saved list comes back unchanged.
                txtAlts.Text = string.Join(", ", existing.Alts.ToArray());
                // An explicitly passed method wins. An empty one keeps the method the router
                // already had.
                if (string.IsNullOrEmpty(this.setupMethod)) this.setupMethod = existing.SetupMethod;
                Result = existing.Clone();
                Result.SetupMethod = this.setupMethod;   // the method chosen above is what Collect saves
            } else {
                Text = MethodTitle();
                txtPort.Text = "80";
                txtUser.Text = "admin";
                Result = new RouterConfig();
                Result.SetupMethod = this.setupMethod;
            }
        }

        /// <summary>
        /// Any method other than "oneclick" or "manual", including "", gives the plain "Add Router"
        /// title.
        /// </summary>
        private string MethodTitle() {
            if (setupMethod == "oneclick") return "Add Router - One Click Install";
            if (setupMethod == "manual") return "Add Router - Manual Setup";
            return "Add Router";
        }

        private void BuildUi() {
            Width = 540; Height = 530;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Card;
            Font = Theme.F(9.75f);

            // Title band
            Panel header = new Panel();
            header.Dock = DockStyle.Top; header.Height = 60; header.BackColor = Theme.Brand;
            // The header paints the form's Text at paint time, so the title set in the constructor
            // after BuildUi still shows.
            header.Paint += delegate(object s, PaintEventArgs e) {
                using (Font f = Theme.FB(13)) using (SolidBrush b = new SolidBrush(Color.White))
                    e.Graphics.DrawString(Text, f, b, 20, 18);
            };

            // lx is the label column, fx the field column, fw the field width. Each row sits 42
            // pixels below the previous one.
            int y = 78, lx = 24, fx = 150, fw = 350;
            AddLabel("Name", lx, y); txtName = AddText(fx, y, fw); y += 42;
            AddLabel("Host / IP", lx, y); txtHost = AddText(fx, y, fw); y += 42;
            AddLabel("REST Port", lx, y); txtPort = AddText(fx, y, 90);
            // The checkbox sits right of the 90-wide port box: fx + 90 plus a 14-pixel gap.
            chkHttps = new CheckBox(); chkHttps.Text = "Use HTTPS (www-ssl)"; chkHttps.Location = new Point(fx + 104, y + 3);
            chkHttps.AutoSize = true; chkHttps.ForeColor = Theme.TextSecondary; Controls.Add(chkHttps); y += 42;
            AddLabel("User", lx, y); txtUser = AddText(fx, y, fw); y += 42;
            AddLabel("Password", lx, y); txtPass = AddText(fx, y, fw); txtPass.UseSystemPasswordChar = true; y += 42;
            AddLabel("Alt hosts", lx, y); txtAlts = AddText(fx, y, fw); txtAlts.Text = "";
            y += 42;
            Label hint = new Label();
            hint.Text = "Optional fallback entry points, comma-separated\n(e.g. 192.168.8.1, 172.21.10.1).";
            hint.ForeColor = Theme.TextMuted; hint.Font = Theme.F(8.75f);
            hint.Location = new Point(fx, y); hint.AutoSize = true; Controls.Add(hint);
            y += 40;

            lblTest = new Label();
            lblTest.Location = new Point(lx, y); lblTest.Size = new Size(490, 44);
            lblTest.ForeColor = Theme.TextSecondary; lblTest.Font = Theme.F(9.25f);
            Controls.Add(lblTest); y += 52;

            btnTest = MakeButton("Test Connection", false);
            btnTest.Location = new Point(150, y); btnTest.Width = 160;
            btnTest.Click += delegate { TestConnection(); }; Controls.Add(btnTest);

            btnSave = MakeButton("Save", true);
            btnSave.Location = new Point(320, y); btnSave.Width = 90;
            btnSave.Click += delegate { Save(); }; Controls.Add(btnSave);

            Button btnCancel = MakeButton("Cancel", false);
            btnCancel.Location = new Point(418, y); btnCancel.Width = 90;
            btnCancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(btnCancel);

            if (isNew) {
                Button btnScan = MakeButton("Scan LAN", false);
                btnScan.Location = new Point(24, y); btnScan.Width = 110;
                btnScan.Click += delegate { ScanLan(); };
                Controls.Add(btnScan);
            }

            Controls.Add(header);
            // Pressing Enter in any field triggers Save.
            AcceptButton = btnSave;
        }

        private void AddLabel(string text, int x, int y) {
            Label l = new Label();
            // The label is shifted down 6 pixels so its text lines up with the text box on the
            // same row.
            l.Text = text; l.Location = new Point(x, y + 6); l.AutoSize = true;
            l.ForeColor = Theme.TextSecondary;
            Controls.Add(l);
        }

        private TextBox AddText(int x, int y, int w) {
            TextBox t = new TextBox();
            t.Location = new Point(x, y); t.Width = w; t.Font = Theme.F(10);
            Controls.Add(t);
            return t;
        }

        private Button MakeButton(string text, bool primary) {
            Button b = new Button();
            b.Text = text; b.Height = 34;
            b.FlatStyle = FlatStyle.Flat; b.Cursor = Cursors.Hand;
            b.Font = Theme.FB(9.75f);
            b.FlatAppearance.BorderSize = primary ? 0 : 1;
            if (primary) {
                b.BackColor = Theme.Brand; b.ForeColor = Color.White;
                b.FlatAppearance.MouseOverBackColor = Theme.BrandDark;
            } else {
                b.BackColor = Theme.Card; b.ForeColor = Theme.TextPrimary;
                b.FlatAppearance.BorderColor = Theme.Stroke;
                b.FlatAppearance.MouseOverBackColor = Theme.Hover;
            }
            return b;
        }

        private RouterConfig Collect() {
            // An edit starts from a copy of the router, so the fields this form has no input for
            // (FtpPort, AgentToken, Ddns, the remote ports) carry over unchanged.
            RouterConfig r = Result != null ? Result.Clone() : new RouterConfig();
            // An existing Id is kept. Otherwise a new GUID is made on every call, so Test and Save
            // each produce a different Id for a new router, and only the one from Save is kept.
            r.Id = (Result != null && !string.IsNullOrEmpty(Result.Id)) ? Result.Id : Guid.NewGuid().ToString();
            r.Name = txtName.Text.Trim();
            r.Host = txtHost.Text.Trim();
            int port;
            // An empty, non-numeric or non-positive port falls back to the scheme default. For
            // example, an empty box with HTTPS checked gives 443; "0" without HTTPS gives 80.
            if (!int.TryParse(txtPort.Text.Trim(), out port) || port <= 0) port = chkHttps.Checked ? 443 : 80;
            r.Port = port;
            r.User = txtUser.Text.Trim();
            // The password is not trimmed, so leading or trailing spaces are kept.
            r.Password = txtPass.Text;
            r.UseHttps = chkHttps.Checked;
            r.Alts.Clear();
            foreach (string a in txtAlts.Text.Split(',')) {
                string trimmed = a.Trim();
                if (trimmed.Length > 0) r.Alts.Add(trimmed);
            }
            // Result already carries the method set in the constructor, so this keeps whatever was
            // chosen there.
            r.SetupMethod = (Result != null) ? Result.SetupMethod : setupMethod;
            return r;
        }

        private void Save() {
            RouterConfig r = Collect();
            // Name is checked before host. On failure the dialog stays open and Result is not
            // changed.
            if (r.Name.Length == 0) { ConfirmDialog.Info(this, "Add Router", "Please enter a router name."); return; }
            if (r.Host.Length == 0) { ConfirmDialog.Info(this, "Add Router", "Please enter a host / IP."); return; }
            Result = r;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void ScanLan() {
            using (ScanDialog dlg = new ScanDialog()) {
                if (dlg.ShowDialog(this) == DialogResult.OK && dlg.Chosen != null) {
                    DiscoveredRouter r = dlg.Chosen;
                    // A discovered router with an empty IP fills nothing in.
                    if (r.Ip.Length == 0) {
                        ConfirmDialog.Info(this, "Find routers", "That router did not report an IP. Enter it manually.");
                        return;
                    }
                    txtHost.Text = r.Ip;
                    // Name and port are filled only when empty, so values the operator typed are
                    // not overwritten. The port box of a new router starts at 80, so that default
                    // counts as empty too.
                    if (string.IsNullOrEmpty(txtName.Text)) txtName.Text = r.Identity;
                    if (string.IsNullOrEmpty(txtPort.Text) || txtPort.Text == "80") txtPort.Text = r.Port.ToString();
                }
            }
        }

        private void TestConnection() {
            // Only the host is required for a test; an empty name is allowed here, unlike in Save.
            RouterConfig cfg = Collect();
            if (cfg.Host.Length == 0) { ConfirmDialog.Info(this, "Add Router", "Please enter a host / IP."); return; }
            // The button stays disabled until the UI callback re-enables it, so two tests cannot
            // overlap.
            btnTest.Enabled = false;
            lblTest.ForeColor = Theme.Warning;
            lblTest.Text = "Connecting to " + cfg.Endpoint + " ...";

            // The collected config is passed as state, so edits typed during the probe do not
            // change what is tested.
            ThreadPool.QueueUserWorkItem(delegate(object state) {
                RouterConfig c = (RouterConfig)state;
                // live stays -1 when the port query is never reached or fails, which the report
                // shows as "unknown".
                bool ok = false; string msg; int live = -1;
                try {
                    MikrotikClient client = new MikrotikClient(c);
                    SystemResource res = client.Resource();
                    string ident = client.IdentityName();
                    live = client.WebRestPort();
                    string sn = "";
                    // A failed serial-number read is ignored; the report then just has no S/N
                    // line.
                    try { sn = client.RouterboardSerial(); } catch { }
                    StringBuilder sb = new StringBuilder();
                    sb.Append("Connected to \"").Append(ident).Append("\".\n");
                    sb.Append(res.BoardName).Append("  •  RouterOS ").Append(res.Version).Append("\n");
                    sb.Append("CPU ").Append(res.CpuLoad).Append("%   RAM ").Append(res.UsedPercent).Append("%   Uptime ").Append(res.Uptime);
                    if (sn.Length > 0) sb.Append("\nS/N ").Append(sn);
                    sb.Append("\nLive REST port: ").Append(live > 0 ? live.ToString() : "unknown");
                    // This note appears only when a live port was read and it differs from the
                    // port that was tested.
                    if (live > 0 && live != c.Port) sb.Append("   (saved " + c.Port + " - will self-heal)");
                    msg = sb.ToString();
                    ok = true;
                } catch (MikrotikException e) {
                    msg = "Failed: " + e.Message;
                } catch (Exception e) {
                    msg = "Failed: " + e.Message;
                }
                // If the form's handle is gone by the time the probe ends, BeginInvoke throws, and
                // the result is dropped silently.
                try {
                    // Labels, buttons and the port box are updated on the UI thread, because
                    // WinForms controls must not be touched from the worker thread.
                    BeginInvoke((MethodInvoker)delegate {
                        btnTest.Enabled = true;
                        lblTest.ForeColor = ok ? Theme.Success : Theme.Danger;
                        lblTest.Text = msg;
                        if (ok) {
                            // Self-heal the port field to the port that actually worked. The
                            // live port the test read above is used, so no second network probe
                            // blocks the UI thread here. An unknown port (-1) leaves the field
                            // unchanged.
                            // The field is rewritten only when the probed port differs from what
                            // is typed, so a matching port adds no note.
                            if (live > 0 && live.ToString() != txtPort.Text.Trim()) {
                                txtPort.Text = live.ToString();
                                lblTest.Text += "\nREST port updated to " + live + ".";
                            }
                        }
                    });
                } catch { }
            }, cfg);
        }
    }
}
