/*
 * Edits one hotspot plan, or creates one when no existing plan is passed. The form builds its
 * fields, fills them from the plan or from create defaults, and lays them out by hand each time
 * the scrolling body resizes. Save checks the input and builds a new Plan from the fields. It then
 * sends the plan to the router through PlanStore.Upsert on a thread-pool thread and returns the
 * result to the UI thread through BeginInvoke. On success or back, a dialog closes with OK or
 * Cancel, while an embedded form raises Saved or BackRequested instead. Only the duration fields
 * refresh the validity preview as the user types.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorsaTor {
    /// <summary>
    /// Carries a plan reference to event handlers; the field is readonly, so it is fixed when the
    /// args are built.
    /// </summary>
    public class PlanEditEventArgs : EventArgs {
        public readonly Plan Existing;
        public PlanEditEventArgs(Plan existing) { Existing = existing; }
    }

    // Wi-Fi / Hotspot plan editor. Runs as a dialog, or embedded in a content
    // panel with a back arrow in the page header.
    public class PlanEditForm : Form {
        readonly RouterConfig router;
        readonly Plan existing;            // null => create
        /// <summary>
        /// Built from the router once and used only by the save worker.
        /// </summary>
        readonly MikrotikClient client;

        PageHeader header;
        Panel body;
        NumField fName, fPrice, fDown, fUp, fUsers, fData, fDays, fHours, fMins;
        DropdownField fUnit, fMac;
        Label lblSpeed, lblUsersHelp, lblDataHelp, lblDur, lblMacHelp;
        PreviewBox preview;
        PrimaryButton save;

        /// <summary>
        /// Index order matters: 0 is MB and 1 is GB, which Bind and the create default select by
        /// number.
        /// </summary>
        static readonly string[] Units = { "MB", "GB" };

        public event EventHandler BackRequested;
        public event EventHandler Saved;
        /// <summary>
        /// Must be set by the host before the user finishes, because it decides whether finishing
        /// closes this form or raises Saved/BackRequested.
        /// </summary>
        public bool Embedded = false;
        const string UNIT_MB = "MB";
        const string UNIT_GB = "GB";

        /// <summary>
        /// BuildUi must run first because Bind writes into the controls it creates; UpdatePreview
        /// then runs explicitly so the preview matches the loaded duration.
        /// </summary>
        public PlanEditForm(RouterConfig router, Plan existing) {
            this.router = router;
            this.existing = existing;
            this.client = new MikrotikClient(router);
            BuildUi();
            Bind();
            UpdatePreview();
        }

        void BuildUi() {
            Text = (existing == null ? "Create Plan" : "Edit Plan") + " · " + router.Name;
            Icon = Theme.LoadIcon();
            // Phone-sized window that the user may enlarge (reflows on Resize).
            ClientSize = new Size(Theme.Sp(560), Theme.Sp(720));
            MinimumSize = new Size(Theme.Sp(470), Theme.Sp(520));
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Theme.Bg;
            Font = Theme.F(9.75f);
            DoubleBuffered = true;

            header = new PageHeader();
            header.Dock = DockStyle.Top;
            header.Title = existing == null ? "Create Plan" : "Edit Plan";
            header.Subtitle = "Wi-Fi / Hotspot plan templates";
            header.BackClicked += delegate { FinishBack(); };
            Controls.Add(header);

            body = new Panel();
            body.Dock = DockStyle.Fill;
            body.AutoScroll = true;
            body.BackColor = Theme.Bg;
            Controls.Add(body);
            // Bringing the Fill-docked body to the front makes it dock after the top header, so it
            // takes only the space below it.
            body.BringToFront();

            fName = new NumField("Plan Name", false);
            fPrice = new NumField("Price", true); fPrice.SetSuffix("Ks");
            lblSpeed = new SectionLabel("Download / upload (Mbps)");
            fDown = new NumField("Download", true); fDown.SetSuffix("Mbps");
            fUp = new NumField("Upload", true); fUp.SetSuffix("Mbps");
            fUsers = new NumField("User Per Ticket", true);
            lblUsersHelp = Helper("Devices allowed per ticket");
            fData = new NumField("Data Limit", true);
            lblDataHelp = Helper("0 = unlimited");
            fUnit = new DropdownField("Unit"); fUnit.SetItems(Units); fUnit.Select(1);
            // Index 0 is On and 1 is Off; Bind and Build both rely on this order.
            fMac = new DropdownField("MAC Binding"); fMac.SetItems(new string[] { "On", "Off" }); fMac.Select(0);
            lblMacHelp = Helper("Lock the code to the first device");
            lblDur = new SectionLabel("Ticket Duration");
            fDays = new NumField("Day", true);
            fHours = new NumField("Hours", true);
            fMins = new NumField("Minute", true);
            preview = new PreviewBox();

            save = new PrimaryButton("Save"); save.Glyph = "✓";
            save.Click += delegate { Save(); };

            body.Controls.Add(fName); body.Controls.Add(fPrice);
            body.Controls.Add(lblSpeed); body.Controls.Add(fDown); body.Controls.Add(fUp);
            body.Controls.Add(fUsers); body.Controls.Add(lblUsersHelp);
            body.Controls.Add(fData); body.Controls.Add(lblDataHelp); body.Controls.Add(fUnit);
            body.Controls.Add(fMac); body.Controls.Add(lblMacHelp);
            body.Controls.Add(lblDur); body.Controls.Add(fDays); body.Controls.Add(fHours); body.Controls.Add(fMins);
            body.Controls.Add(preview); body.Controls.Add(save);

            // Only day, hour and minute edits refresh the preview; it shows nothing else.
            EventHandler recalc = delegate { UpdatePreview(); };
            fDays.ValueChanged += recalc; fHours.ValueChanged += recalc; fMins.ValueChanged += recalc;

            body.Resize += delegate { Reflow(); };
            Reflow();
        }

        static Label Helper(string text) {
            return new Label { Text = text, AutoSize = true, Font = Theme.F(8.5f),
                ForeColor = Theme.Text3, BackColor = Color.Transparent };
        }

        void Reflow() {
            // Subtracts the scrollbar width when it shows, so right-hand fields are not laid out
            // beneath it.
            int bw = body.ClientSize.Width - (body.VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0);
            int m = Theme.Sp(16);
            int w = bw - m * 2;
            // Below this width the layout is skipped, and controls keep their last positions.
            if (w < Theme.Sp(220)) return;
            // Two-column rows give the right column the rounding remainder: with w 401 and gap 10,
            // half is 195 and the right field gets 196.
            int gap = Theme.Sp(10), half = (w - gap) / 2;
            int vs = Theme.Sp(20), sm = Theme.Sp(14);
            int f = Theme.Sp(56), sec = Theme.Sp(18);
            int y = Theme.Sp(18);

            fName.SetBounds(m, y, half, f);
            fPrice.SetBounds(m + half + gap, y, w - half - gap, f);
            y += f + vs;
            lblSpeed.Location = new Point(m, y + Theme.Sp(3)); y += sec + Theme.Sp(6);
            fDown.SetBounds(m, y, half, f);
            fUp.SetBounds(m + half + gap, y, w - half - gap, f);
            y += f + sm;
            fUsers.SetBounds(m, y, w, f); y += f + Theme.Sp(2);
            lblUsersHelp.Location = new Point(m + 2, y); y += Theme.Sp(16) + sm;
            // The unit dropdown takes 34% of the row: with w 400 and gap 10, unitW is 136 and
            // dataW is 254.
            int unitW = (int)(w * 0.34);
            int dataW = w - unitW - gap;
            fData.SetBounds(m, y, dataW, f); fUnit.SetBounds(m + dataW + gap, y, unitW, f);
            y += f + Theme.Sp(2);
            lblDataHelp.Location = new Point(m + 2, y); y += Theme.Sp(16) + sm;
            fMac.SetBounds(m, y, w, f); y += f + Theme.Sp(2);
            lblMacHelp.Location = new Point(m + 2, y); y += Theme.Sp(16) + vs;
            lblDur.Location = new Point(m, y + Theme.Sp(3)); y += sec + Theme.Sp(6);
            // The minute field absorbs the remainder: with w 400 and gap 10, third is 126 and
            // minutes gets 400 - 272 = 128.
            int third = (w - gap * 2) / 3;
            fDays.SetBounds(m, y, third, f);
            fHours.SetBounds(m + third + gap, y, third, f);
            fMins.SetBounds(m + (third + gap) * 2, y, w - (third + gap) * 2, f);
            y += f + sm;
            preview.SetBounds(m, y, w, Theme.Sp(44)); y += Theme.Sp(44) + Theme.Sp(22);
            save.SetBounds(m, y, w, Theme.Sp(50)); y += Theme.Sp(50) + Theme.Sp(28);
            // The final y becomes the scroll height, so the body scrolls when the window is
            // shorter than the form.
            body.AutoScrollMinSize = new Size(bw, y);
        }

        void Bind() {
            if (existing == null) {
                // Create defaults: one user per ticket, GB unit, MAC binding on, every other field
                // blank.
                fName.Text = ""; fPrice.Text = ""; fDown.Text = ""; fUp.Text = ""; fUsers.Text = "1";
                fData.Text = "";
                fUnit.Select(1); fMac.Select(0);
                fDays.Text = ""; fHours.Text = ""; fMins.Text = "";
                return;
            }
            fName.Text = existing.Name;
            fPrice.Text = Nz(existing.Price);
            fDown.Text = Nz(existing.DownloadMbps);
            fUp.Text = Nz(existing.UploadMbps);
            // A stored count below 1 is shown as 1, matching the minimum that Build enforces.
            fUsers.Text = existing.UsersPerTicket < 1 ? "1" : existing.UsersPerTicket.ToString();
            // GB is shown only for positive exact multiples of 1024: 2048 shows "2" GB, 1500 shows
            // "1500" MB, and 0 shows blank with MB.
            bool gb = existing.DataLimitMb > 0 && existing.DataLimitMb % 1024 == 0;
            fData.Text = Nz(gb ? existing.DataLimitMb / 1024 : existing.DataLimitMb);
            fUnit.Select(gb ? 1 : 0);
            fMac.Select(existing.MacBinding ? 0 : 1);
            fDays.Text = Nz(existing.Days); fHours.Text = Nz(existing.Hours); fMins.Text = Nz(existing.Minutes);
        }

        /// <summary>
        /// Zero shows as blank, and Int reads blank back as 0, so the two round-trip.
        /// </summary>
        static string Nz(int v) { return v == 0 ? "" : v.ToString(); }
        /// <summary>
        /// Empty, non-numeric or out-of-range text gives 0 because TryParse fails, and negatives
        /// are clamped to 0.
        /// </summary>
        static int Int(OutlinedField f) { int v; int.TryParse(f.Text.Trim(), out v); return v < 0 ? 0 : v; }

        /// <summary>
        /// Converts by the unit's displayed text: 2 with GB gives 2048 MB, and 2 with MB stays 2.
        /// </summary>
        int DataLimitMb() {
            int n = Int(fData);
            return fUnit.Text == UNIT_GB ? n * 1024 : n;
        }

        Plan Build() {
            // Editing fills a copy of the passed-in plan, so a save that Save refuses or the router
            // fails, then cancelled, leaves the caller's plan as it was; the callers reload their
            // list after a save. The copy keeps what this form does not show, such as the Id that
            // Upsert renames from.
            Plan p = new Plan();
            if (existing != null) {
                p.Id = existing.Id; p.ProfileName = existing.ProfileName;
                p.CodeLength = existing.CodeLength; p.CodeType = existing.CodeType; p.Active = existing.Active;
            }
            p.Name = fName.Text.Trim();
            p.Price = Int(fPrice);
            p.DownloadMbps = Int(fDown);
            p.UploadMbps = Int(fUp);
            // At least one user per ticket, even if the field is blank or 0.
            p.UsersPerTicket = Math.Max(1, Int(fUsers));
            p.DataLimitMb = DataLimitMb();
            // Only index 1 (Off) turns binding off; any other selection keeps it on.
            p.MacBinding = !(fMac.SelectedIndex == 1);
            p.Days = Int(fDays); p.Hours = Int(fHours); p.Minutes = Int(fMins);
            // New plans get code length 8, while edits keep the length copied from the existing
            // plan.
            if (existing == null) p.CodeLength = 8;   // create default
            return p;
        }

        /// <summary>
        /// A throwaway Plan is used only for its DurationText, and exceptions are swallowed so
        /// typing never fails in this handler.
        /// </summary>
        void UpdatePreview() {
            try {
                Plan hypo = new Plan();
                hypo.Days = Int(fDays); hypo.Hours = Int(fHours); hypo.Minutes = Int(fMins);
                preview.Text = "Ticket validity · " + hypo.DurationText;
                preview.Invalidate();
            } catch { }
        }

        /// <summary>
        /// Checks run in order (name, then price, then duration); each failure warns, focuses its
        /// field and returns before the button is disabled.
        /// </summary>
        void Save() {
            Plan p = Build();
            // The name is trimmed in Build, so a name of only spaces is refused.
            if (p.Name.Length == 0) {
                MessageBox.Show(DialogOwner(), "Please enter a plan name.", "Create Plan",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                fName.Focus(); return;
            }
            // An empty price is refused too; a typed 0 stays a free plan.
            if (fPrice.Text.Trim().Length == 0) {
                MessageBox.Show(DialogOwner(), "Please enter a price.", "Create Plan",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                fPrice.Focus(); return;
            }
            // Refused when the built plan's TotalMinutes is zero or less.
            if (p.TotalMinutes <= 0) {
                MessageBox.Show(DialogOwner(), "Enter a duration (day / hours / minute).", "Create Plan",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                fDays.Focus(); return;
            }
            // The button stays disabled until the worker reports back, which blocks a second save.
            save.Enabled = false; save.Text = "Saving...";
            System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                string err = null;
                // The create flag is true only when no existing plan was passed; any exception
                // becomes the error text shown to the user.
                try { PlanStore.Upsert(client, p, existing == null); }
                catch (Exception ex) { err = ex.Message; }
                // The button is re-enabled on both outcomes; on error the form stays open with its
                // values, so the user can retry.
                Ui(delegate {
                    save.Enabled = true; save.Text = "Save";
                    if (err != null) {
                        MessageBox.Show(DialogOwner(), "Router error: " + err, "Save plan",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    FinishSaved();
                });
            });
        }

        void FinishSaved() {
            // When embedded, the form stays open and the host decides what to show next.
            if (Embedded) { if (Saved != null) Saved(this, EventArgs.Empty); }
            else { DialogResult = DialogResult.OK; Close(); }
        }
        void FinishBack() {
            if (Embedded) { if (BackRequested != null) BackRequested(this, EventArgs.Empty); }
            else { DialogResult = DialogResult.Cancel; Close(); }
        }
        /// <summary>
        /// Lets the host trigger the same back behaviour as the header's back arrow.
        /// </summary>
        public void GoBack() { FinishBack(); }

        /// <summary>
        /// Walks up the parents to the first top-level form, so message boxes are owned by the host
        /// window when this form is embedded; otherwise it falls back to itself.
        /// </summary>
        IWin32Window DialogOwner() {
            Control c = this;
            while (c != null) { Form f = c as Form; if (f != null && f.TopLevel) return f; c = c.Parent; }
            return this;
        }

        void Ui(Action a) {
            // Posts to the UI thread only while the handle exists and the form is not disposed; if
            // the form closed during a save, the result is dropped, and errors from BeginInvoke
            // are swallowed.
            try { if (IsHandleCreated && !IsDisposed) BeginInvoke((MethodInvoker)delegate { a(); }); } catch { }
        }

        /// <summary>
        /// With digits set, any key that is neither a digit nor a control character, such as
        /// backspace, is discarded; Int still reads any other text as 0.
        /// </summary>
        class NumField : OutlinedField {
            public NumField(string label, bool digits) : base(label, true) {
                if (digits) Box.KeyPress += delegate(object s, KeyPressEventArgs e) {
                    if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true;
                };
            }
        }

        /// <summary>
        /// Draws its Text inside a filled rounded box, so UpdatePreview must invalidate it after
        /// changing the text.
        /// </summary>
        class PreviewBox : Control {
            public PreviewBox() {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                         ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint |
                         ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Color.Transparent; Font = Theme.F(10f);
            }
            protected override void OnPaint(PaintEventArgs e) {
                Theme.SetAA(e.Graphics);
                // The half-pixel offset and size reduced by one keep the antialiased edge inside
                // the control.
                RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
                using (SolidBrush b = new SolidBrush(Theme.BlueSoft)) Theme.FillRounded(e.Graphics, r, Theme.Spf(12), b);
                using (Font ff = Theme.F(10f)) using (SolidBrush tb = new SolidBrush(Theme.BlueDark))
                using (StringFormat fmt = Theme.SF(StringAlignment.Near, StringAlignment.Center)) {
                    // The text is inset by 14 on each side and centred vertically.
                    e.Graphics.DrawString(Text, ff, tb, new RectangleF(Theme.Sp(14), 0, Width - Theme.Sp(28), Height), fmt);
                }
            }
        }
    }
}
