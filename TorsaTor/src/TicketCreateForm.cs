/*
 * Builds a hotspot voucher page whose dropdowns and quantity field feed a two-step background
 * flow. LoadNow first reads plans and hotspot servers from the router on a pool thread and fills
 * the dropdowns. OnGenerate then validates the inputs and makes codes that avoid those already in
 * the local ticket cache. It writes the batch to the router, adds it to the cache, and hands it to
 * the chosen print output. Worker results always return to the UI thread through Ui. Completion
 * either closes the dialog or raises events to a host, depending on Embedded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TorsaTor
{
    /// <summary>
    /// Create Ticket: one dropdown card per field (Hotspot Server, Choose Plan,
    /// Length, Ticket Code Type, Quantity, Print Output), with section titles
    /// above the cards and a full-width Generate button.
    /// Vouchers are written to the router, sent to the chosen print output,
    /// and the result is shown in a success popup; A4 PDF opens the saved sheet.
    /// </summary>
    public class TicketCreateForm : Form
    {
        /// <summary>
        /// Null when the parameterless constructor is used; client is then null too, so LoadNow
        /// does nothing and OnGenerate refuses with "No router selected."
        /// </summary>
        private readonly RouterConfig router;
        private readonly MikrotikClient client;

        private PageHeader header;
        private Panel content;
        private SectionLabel lblServer, lblCode, lblPrint;
        private DropdownField fServer, fPlan, fLength, fType, fPrint;
        private OutlinedField fQty;
        private Label lblQtyHelp;
        private PrimaryButton btnGenerate;

        private static readonly string[] Lengths = { "6", "7", "8", "9", "10" };
        private static readonly string[] Types = { "Numeric", "Alphabetic", "Alphanumeric" };
        private static readonly string[] Prints = { "Bluetooth", "A4 PDF", "Virtual Voucher" };
        private List<Plan> plans = new List<Plan>();

        /// <summary>
        /// When true, a host shows this form inside its own window, must call LoadNow itself, and
        /// gets BackRequested/VouchersCreated instead of the form closing with a DialogResult.
        /// </summary>
        public bool Embedded;
        public event EventHandler BackRequested;
        public event EventHandler VouchersCreated;

        public TicketCreateForm() : this(null) { }

        public TicketCreateForm(RouterConfig router)
        {
            this.router = router;
            client = router == null ? null : new MikrotikClient(router);
            BuildUi();
            // Loading waits until the form is first shown, and only for a standalone dialog; an
            // embedded form never loads unless its host calls LoadNow.
            if (router != null)
                Shown += delegate { if (!Embedded) LoadNow(); };
        }

        private void BuildUi()
        {
            Text = "Create Ticket" + (router == null ? "" : " · " + router.Name);
            Icon = Theme.LoadIcon();
            ClientSize = new Size(Theme.Sp(520), Theme.Sp(760));
            MinimumSize = new Size(Theme.Sp(440), Theme.Sp(560));
            StartPosition = FormStartPosition.CenterParent;
            // Every size on this page is already scaled through Theme.Sp, so form autoscaling is
            // turned off to avoid scaling twice.
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Theme.Bg;
            Font = Theme.F(9.75f);
            DoubleBuffered = true;

            header = new PageHeader();
            header.Dock = DockStyle.Top;
            header.Title = "Create Ticket";
            header.Subtitle = "Hotspot vouchers & printing";
            header.BackClicked += delegate { FinishBack(); };

            content = new Panel();
            content.Dock = DockStyle.Fill;
            content.BackColor = Theme.Bg;
            content.AutoScroll = true;

            lblServer = new SectionLabel("Hotspot");
            fServer = new DropdownField("Hotspot Server");
            // Placeholder until LoadNow replaces the list; index 0 always means "All Servers",
            // which OnGenerate sends as "all".
            fServer.SetItems(new[] { "All Servers" });
            fServer.Select(0);

            lblCode = new SectionLabel("Plan & Code");
            fPlan = new DropdownField("Choose Plan");
            fPlan.SetPlaceholderText("No plan - create one first");
            fLength = new DropdownField("Length");
            fLength.SetItems(Lengths);
            // Index 2 of Lengths is "8", the same default ApplyPlan falls back to.
            fLength.Select(2);                    // 8
            fType = new DropdownField("Ticket Code Type");
            fType.SetItems(Types);
            fType.Select(0);

            fQty = new OutlinedField("Quantity", true);
            fQty.Text = "10";
            HookDigitsOnly(fQty);

            lblQtyHelp = new Label();
            lblQtyHelp.Text = "Vouchers to generate (1 - 500)";
            lblQtyHelp.AutoSize = true;
            lblQtyHelp.Font = Theme.F(8.5f);
            lblQtyHelp.ForeColor = Theme.Text3;
            lblQtyHelp.BackColor = Color.Transparent;

            lblPrint = new SectionLabel("Print");
            fPrint = new DropdownField("Print Output");
            fPrint.SetItems(Prints);
            fPrint.Select(1);                     // A4 PDF

            btnGenerate = new PrimaryButton("Generate Tickets");
            btnGenerate.Click += delegate { OnGenerate(); };

            content.Controls.Add(lblServer);
            content.Controls.Add(fServer);
            content.Controls.Add(lblCode);
            content.Controls.Add(fPlan);
            content.Controls.Add(fLength);
            content.Controls.Add(fType);
            content.Controls.Add(fQty);
            content.Controls.Add(lblQtyHelp);
            content.Controls.Add(lblPrint);
            content.Controls.Add(fPrint);
            content.Controls.Add(btnGenerate);

            // Every resize of the content panel re-runs the manual layout; the Reflow call below
            // does the first layout once all controls exist.
            content.Resize += delegate { Reflow(); };
            Controls.Add(content);
            // The header is added after the Fill panel, so it is docked first and takes the top
            // strip; the content panel then fills only the space below it.
            Controls.Add(header);
            Reflow();
        }

        private void Reflow()
        {
            // Width available for layout, minus the scrollbar when one is showing, so fields never
            // sit under the vertical scrollbar.
            int W = content.ClientSize.Width - (content.VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0);
            int pad = Theme.Sp(16);
            int w = W - pad * 2;
            // Below a minimum width the controls keep their last positions rather than being
            // squeezed.
            if (w < Theme.Sp(220)) return;
            int gap = Theme.Sp(10);
            int fh = Theme.Sp(56);
            int lblH = Theme.Sp(20);
            int titleH = Theme.Sp(18);
            int y = Theme.Sp(18);

            lblServer.Location = new Point(pad, y + Theme.Sp(3));
            y += titleH + Theme.Sp(6);
            fServer.SetBounds(pad, y, w, fh);
            y += fh + lblH;

            lblCode.Location = new Point(pad, y + Theme.Sp(3));
            y += titleH + Theme.Sp(6);
            fPlan.SetBounds(pad, y, w, fh);
            y += fh + Theme.Sp(14);
            // Length takes 44% of the row and Type the rest minus the gap; with w = 400 and a gap
            // of 10, Length is 176 wide and Type is 214.
            int lenW = (int)(w * 0.44), typeW = w - lenW - gap;
            fLength.SetBounds(pad, y, lenW, fh);
            fType.SetBounds(pad + lenW + gap, y, typeW, fh);
            y += fh + Theme.Sp(14);
            fQty.SetBounds(pad, y, w, fh);
            y += fh + Theme.Sp(2);
            lblQtyHelp.Location = new Point(pad + 2, y);
            y += Theme.Sp(16) + lblH;

            lblPrint.Location = new Point(pad, y + Theme.Sp(3));
            y += titleH + Theme.Sp(6);
            fPrint.SetBounds(pad, y, w, fh);
            y += fh + Theme.Sp(22);
            btnGenerate.SetBounds(pad, y, w, Theme.Sp(50));
            y += Theme.Sp(50) + Theme.Sp(28);

            // The final y becomes the scroll height, so the panel scrolls once the window is
            // shorter than the laid-out content.
            content.AutoScrollMinSize = new Size(W, y);
        }

        /// <summary>
        /// Filters typing on the direct TextBox children only; control keys such as Backspace pass
        /// through. OnGenerate re-parses the quantity, so any text that gets past this filter is
        /// still rejected there.
        /// </summary>
        private void HookDigitsOnly(Control field)
        {
            foreach (Control c in field.Controls)
            {
                TextBox tb = c as TextBox;
                if (tb != null)
                    tb.KeyPress += delegate(object s, KeyPressEventArgs e) {
                        if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true;
                    };
            }
        }

        // ---------- data ----------

        public void LoadNow()
        {
            if (client == null) return;
            // Generate stays disabled while loading, so it cannot run against a plan list that is
            // about to be replaced.
            btnGenerate.Enabled = false;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                List<Plan> gotPlans = new List<Plan>();
                List<string> servers = new List<string>();
                string err = null;
                try
                {
                    gotPlans = PlanStore.Load(client);
                    // A failure to list servers is ignored, leaving only "All Servers"; a failure
                    // to load plans is reported and aborts the refresh.
                    try { servers = client.HotspotServers(); } catch { }
                }
                catch (Exception ex) { err = ex.Message; }
                Ui(delegate {
                    btnGenerate.Enabled = true;
                    // On error the existing plans and dropdown items are left as they were.
                    if (err != null) { ConfirmDialog.Info(DialogOwner(), "Create Ticket", "Could not read the router: " + err); return; }
                    plans = gotPlans;
                    string[] names = new string[plans.Count];
                    for (int i = 0; i < plans.Count; i++) names[i] = PlanLabel(plans[i]);
                    fPlan.SetItems(names);
                    // Selecting the first plan also copies its code length and type into the
                    // dropdowns.
                    if (plans.Count > 0) { fPlan.Select(0); ApplyPlan(plans[0]); }
                    List<string> srv = new List<string>();
                    srv.Add("All Servers");
                    // Duplicate server names, and any server literally named "All Servers", are
                    // dropped.
                    for (int i = 0; i < servers.Count; i++) if (!srv.Contains(servers[i])) srv.Add(servers[i]);
                    fServer.SetItems(srv.ToArray());
                    fServer.Select(0);
                    // Removing before adding keeps exactly one handler attached, however many
                    // times LoadNow succeeds.
                    fPlan.SelectionChanged -= OnPlanChanged;
                    fPlan.SelectionChanged += OnPlanChanged;
                });
            });
        }

        private static string PlanLabel(Plan p)
        {
            // Speed shows if either rate is positive; a plan with DownloadMbps 5 and UploadMbps 0
            // gets " · 5/0 Mbps".
            string speed = (p.DownloadMbps > 0 || p.UploadMbps > 0) ? " · " + p.DownloadMbps + "/" + p.UploadMbps + " Mbps" : "";
            string data = p.DataLimitMb > 0 ? " · " + p.DataText : "";
            return p.Name + " · " + p.PriceText + speed + data;
        }

        private void OnPlanChanged(object s, EventArgs e)
        {
            // The bounds check covers an empty selection (-1) and an index beyond the plans list.
            if (fPlan.SelectedIndex >= 0 && fPlan.SelectedIndex < plans.Count) ApplyPlan(plans[fPlan.SelectedIndex]);
        }

        /// <summary>Switching plans updates the code controls.</summary>
        private void ApplyPlan(Plan p)
        {
            // A plan length not offered in Lengths, for example 12, falls back to index 2, which
            // is "8".
            int li = 2;
            for (int i = 0; i < Lengths.Length; i++) if (Lengths[i] == p.CodeLength.ToString()) li = i;
            fLength.Select(li);
            // Any code type other than ALPHABETIC or ALPHANUMERIC shows as Numeric.
            fType.Select(p.CodeType == TicketCodeType.ALPHABETIC ? 1 : p.CodeType == TicketCodeType.ALPHANUMERIC ? 2 : 0);
        }

        // ---------- generate → print → done popup ----------

        private void OnGenerate()
        {
            // A locked license opens the license dialog and stops before any validation or router
            // work.
            if (AccountStore.LicenseLocked()) { using (LicenseForm lf = new LicenseForm(true)) lf.ShowDialog(DialogOwner()); return; }
            if (client == null) { ConfirmDialog.Info(DialogOwner(), "Create Ticket", "No router selected."); return; }
            int qty;
            // The quantity must parse as an integer from 1 to 500; empty text or overflow fails
            // TryParse and shows the same message.
            if (!int.TryParse(fQty.Text.Trim(), out qty) || qty < 1 || qty > 500) { ConfirmDialog.Info(DialogOwner(), "Create Ticket", "Enter a quantity between 1 and 500."); return; }
            if (fPlan.SelectedIndex < 0 || fPlan.SelectedIndex >= plans.Count) { ConfirmDialog.Info(DialogOwner(), "Create Ticket", "Please choose a plan."); return; }
            Plan plan = plans[fPlan.SelectedIndex];
            int length = plan.CodeLength;
            int lv;
            // The Length dropdown overrides the plan's length; the plan value is used only if the
            // dropdown text is not a number.
            if (int.TryParse(fLength.Text, out lv)) length = lv;
            // Dropdown text is matched to enums by exact string; unmatched text becomes NUMERIC
            // here and A4_PDF for print.
            TicketCodeType ct = fType.Text == "Alphabetic" ? TicketCodeType.ALPHABETIC
                : fType.Text == "Alphanumeric" ? TicketCodeType.ALPHANUMERIC : TicketCodeType.NUMERIC;
            PrintOutput po = fPrint.Text == "Bluetooth" ? PrintOutput.BLUETOOTH
                : fPrint.Text == "Virtual Voucher" ? PrintOutput.VIRTUAL : PrintOutput.A4_PDF;
            // Index 0 ("All Servers") or no selection sends "all"; otherwise the server name
            // itself.
            string server = fServer.SelectedIndex <= 0 ? "all" : fServer.Text;
            btnGenerate.Enabled = false;
            // The button is re-enabled and its text restored only in the UI callback below,
            // whether generation succeeds or fails.
            btnGenerate.Text = "Generating...";

            System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                string err = null;
                int made = 0;
                string first = null;
                List<Ticket> created = new List<Ticket>();
                try
                {
                    // Codes already in the local cache for this router are passed to GenerateMany
                    // so the new batch avoids them.
                    HashSet<string> taken = new HashSet<string>();
                    if (router != null)
                    { List<Ticket> cached = TicketCache.Load(router.Id); for (int i = 0; i < cached.Count; i++) taken.Add(cached[i].Code); }
                    List<string> codes = TicketCodes.GenerateMany(taken, ct, length, qty);
                    List<Ticket> batch = new List<Ticket>();
                    // One timestamp is shared by the whole batch, so all its tickets carry the
                    // same CreatedAt.
                    long now = Mkt.NowMs();
                    for (int i = 0; i < codes.Count; i++)
                    {
                        Ticket t = new Ticket();
                        t.Code = codes[i];
                        t.PlanId = plan.Profile;
                        t.PlanName = plan.Name;
                        t.Price = plan.Price;
                        t.Server = server;
                        t.Length = length;
                        t.CodeType = ct;
                        t.PrintOutput = po;
                        t.ValidityMinutes = plan.TotalMinutes;
                        t.PlanProfile = plan.Profile;
                        t.DataLimitMb = plan.DataLimitMb;
                        t.CreatedAt = now;
                        batch.Add(t);
                        // Keeps the first generated code for the success dialog.
                        if (first == null) first = codes[i];
                    }
                    // made is the count TicketStore.Create returns, and it is what the titles
                    // report, not the batch size.
                    made = TicketStore.Create(client, batch, null);
                    // The cache is updated only after the router write returns; if Create throws,
                    // nothing is cached and the error is shown instead.
                    TicketCache.Add(router.Id, batch);
                    created = batch;
                }
                catch (Exception ex) { err = ex.Message; }
                Ui(delegate {
                    btnGenerate.Enabled = true;
                    btnGenerate.Text = "Generate Tickets";
                    if (err != null) { ConfirmDialog.Info(DialogOwner(), "Create Ticket", "Generate failed: " + err); return; }
                    // An empty batch skips printing and only reports the router count before
                    // finishing.
                    if (created.Count == 0) { ConfirmDialog.Info(DialogOwner(), "Create Ticket", made + " voucher(s) created on the router."); FinishCreated(); return; }
                    // Printing runs on the UI thread, after the router write has finished.
                    PrintResult pr = PrintHelper.Send(created, po, plan.Name, router == null ? "" : router.Name);
                    // Virtual output shows the codes in a popup; the other outputs show a summary
                    // dialog.
                    if (po == PrintOutput.VIRTUAL)
                        ShowVirtual(plan.Name, created, pr.Message);
                    else
                    {
                        List<string> det = new List<string>();
                        if (!string.IsNullOrEmpty(pr.Message))
                            foreach (string ln in pr.Message.Replace("\r\n", "\n").Split('\n'))
                                if (ln.Trim().Length > 0) det.Add(ln.Trim());
                        if (first != null) det.Add("First code:  " + first);
                        string title = made + (made == 1 ? " voucher created" : " vouchers created");
                        using (SuccessDialog sd = new SuccessDialog(title, det)) sd.ShowDialog(DialogOwner());
                        // For A4 PDF the saved file is opened through the shell after the dialog
                        // closes; if that fails, nothing is shown.
                        if (po == PrintOutput.A4_PDF && !string.IsNullOrEmpty(pr.File))
                        { try { System.Diagnostics.Process.Start(pr.File); } catch { } }
                    }
                    // Reached for both output kinds, once the popup or dialog has closed.
                    FinishCreated();
                });
            });
        }

        /// <summary>"Virtual Voucher" keeps the ticket on screen: a popup
        /// listing the generated codes with Copy and Close buttons.</summary>
        private void ShowVirtual(string planName, List<Ticket> tickets, string note)
        {
            // The text lists at most 100 codes; 130 tickets show 100 codes and "… +30 more". Copy
            // uses this same capped text.
            const int MaxShown = 100;
            System.Text.StringBuilder codes = new System.Text.StringBuilder();
            codes.Append("Plan: ").Append(planName).Append("\r\n");
            // Price comes from the first ticket, since every ticket in a batch copies the same
            // plan price.
            if (tickets.Count > 0) codes.Append("Price: ").Append(tickets[0].Price).Append(" Ks\r\n");
            codes.Append(tickets.Count).Append(" voucher(s)\r\n\r\n");
            for (int i = 0; i < tickets.Count && i < MaxShown; i++)
                codes.Append(tickets[i].Code).Append("\r\n");
            if (tickets.Count > MaxShown) codes.Append("… +" + (tickets.Count - MaxShown) + " more\r\n");

            Form f = new Form();
            f.Text = "Virtual Voucher";
            f.Icon = Theme.LoadIcon();
            f.StartPosition = FormStartPosition.CenterParent;
            f.BackColor = Theme.Bg;
            f.AutoScaleMode = AutoScaleMode.None;
            // The window has no border, so the header below carries its own drag handling and the
            // region gives it rounded corners.
            f.FormBorderStyle = FormBorderStyle.None;
            f.MaximizeBox = false;
            f.MinimizeBox = false;
            f.ShowInTaskbar = false;
            f.ClientSize = new Size(Theme.Sp(460), Theme.Sp(620));
            f.Font = Theme.F(9.75f);

            int hdr = Theme.Sp(74);
            int pad = Theme.Sp(18);
            int boxTop = hdr + Theme.Sp(16);
            // The card fills the space between the header and the buttons; at unit scale boxTop is
            // 90, so the height is 620 - 90 - 92 = 438.
            int boxH = f.ClientSize.Height - boxTop - Theme.Sp(92);

            NstpCard card = new NstpCard();
            card.SetBounds(pad, boxTop, f.ClientSize.Width - pad * 2, boxH);
            card.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            f.Controls.Add(card);

            Label lblCodes = new Label(); lblCodes.Text = "Voucher codes";
            lblCodes.Font = Theme.FB(13f); lblCodes.ForeColor = Theme.Text; lblCodes.AutoSize = true;
            lblCodes.Location = new Point(Theme.Sp(16), Theme.Sp(14));
            card.Controls.Add(lblCodes);

            Chip ready = new Chip();
            ready.Text = "READY";
            ready.Fill = Theme.GreenSoft; ready.Fore = Theme.Green;
            ready.Size = new Size(Theme.Sp(66), Theme.Sp(22));
            // Placed from the card's right edge and anchored right, so the chip keeps its place if
            // the card widens.
            ready.Location = new Point(card.Width - Theme.Sp(16) - ready.Width, Theme.Sp(14));
            ready.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            card.Controls.Add(ready);

            Panel sep = new Panel();
            sep.BackColor = Theme.Line;
            sep.SetBounds(Theme.Sp(16), Theme.Sp(44), card.Width - Theme.Sp(32), 1);
            sep.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            card.Controls.Add(sep);

            TextBox txt = new TextBox();
            txt.Multiline = true;
            txt.ReadOnly = true;
            txt.ScrollBars = ScrollBars.Vertical;
            txt.BorderStyle = BorderStyle.None;
            txt.BackColor = Theme.White;
            txt.Font = new Font("Consolas", Theme.Spf(11));
            txt.SetBounds(Theme.Sp(16), Theme.Sp(54), card.Width - Theme.Sp(32), card.Height - Theme.Sp(70));
            txt.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            txt.Text = codes.ToString();
            card.Controls.Add(txt);

            Button copy = SUi.Btn("Copy codes", true, pad, f.ClientSize.Height - Theme.Sp(62), Theme.Sp(170), Theme.Sp(46));
            copy.Click += delegate {
                // A busy clipboard shows as a failure rather than as copied; the button stays
                // clickable for another try.
                try { Clipboard.SetText(codes.ToString()); } catch { copy.Text = "Copy failed"; return; }
                copy.Text = "Copied  ✓";
            };
            f.Controls.Add(copy);
            Button close = SUi.Btn("Close", false, pad + Theme.Sp(182), f.ClientSize.Height - Theme.Sp(62), Theme.Sp(130), Theme.Sp(46));
            close.Click += delegate { f.Close(); };
            f.Controls.Add(close);

            Panel head = NsTheme.Header("Virtual Voucher", planName + "  ·  " + tickets.Count + (tickets.Count == 1 ? " code" : " codes"), 74);
            f.Controls.Add(head);
            // The drag state is kept in locals captured by the three handlers, so each popup has
            // its own.
            Point down = Point.Empty; bool drag = false;
            head.MouseDown += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) { drag = true; down = e.Location; } };
            // The form moves by the cursor's offset from the press point; because the header moves
            // with the form, that offset stays relative to the header.
            head.MouseMove += delegate(object s, MouseEventArgs e) { if (drag) { f.Left += e.X - down.X; f.Top += e.Y - down.Y; } };
            head.MouseUp += delegate { drag = false; };

            // If the rounded region cannot be built, the popup stays rectangular.
            try
            {
                using (GraphicsPath gp = Theme.Rounded(new RectangleF(0, 0, f.ClientSize.Width, f.ClientSize.Height), Theme.Spf(18)))
                    f.Region = new Region(gp);
            }
            catch { }

            // Modal over the owning window; ShowDialog does not dispose the form on close, so it
            // is disposed here.
            f.ShowDialog(DialogOwner());
            f.Dispose();
        }

        private void FinishCreated()
        {
            // When embedded, the host decides what to show next; standalone, OK tells the caller
            // that vouchers were made.
            if (Embedded) { if (VouchersCreated != null) VouchersCreated(this, EventArgs.Empty); }
            else { DialogResult = DialogResult.OK; Close(); }
        }

        private void FinishBack()
        {
            if (Embedded) { if (BackRequested != null) BackRequested(this, EventArgs.Empty); }
            else { DialogResult = DialogResult.Cancel; Close(); }
        }

        /// <summary>
        /// Public way for a host to trigger the same back behaviour as the header's back button.
        /// </summary>
        public void GoBack() { FinishBack(); }

        /// <summary>
        /// Walks up the parents to the first top-level form, so that when this form sits inside a
        /// host, dialogs are owned by the host window; if none is found, this form is the owner.
        /// </summary>
        private System.Windows.Forms.IWin32Window DialogOwner()
        {
            Control c = this;
            while (c != null) { Form f = c as Form; if (f != null && f.TopLevel) return f; c = c.Parent; }
            return this;
        }

        /// <summary>
        /// Queues the action on the UI thread. If the form has no handle, is disposed, or
        /// BeginInvoke throws, the action is dropped without notice.
        /// </summary>
        private void Ui(Action a)
        { MethodInvoker mi = delegate { a(); }; try { if (IsHandleCreated && !IsDisposed) BeginInvoke(mi); } catch { } }
    }
}
