/*
 * Runs the voucher design dialog, where the user edits one VoucherDesign object (`d`) for either
 * the A4 PDF layout or the Bluetooth receipt and sees a live preview beside the settings.
 * Switching tabs calls ApplyMode, which disposes the settings column and rebuilds the active
 * mode's controls from `d`, then lays out and schedules the preview. Each control change writes
 * into `d` and calls Schedule. Schedule copies the active form's values into `d` and restarts a
 * short timer, so a burst of edits produces one RenderPreview. Save reads the form once more,
 * persists `d` and closes the window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TorsaTor
{
    // The Voucher Design window: the settings controls on the left (scrolling if they don't fit) and a
    // live preview of the voucher on the right. It configures the A4 PDF layout and the Bluetooth
    // printer's voucher look; every control updates the preview shortly after a change.
    public class VoucherDesignForm : SDialog
    {
        /// <summary>
        /// Chooses which settings are built and which preview is shown; ApplyMode and LayoutPreview
        /// read it.
        /// </summary>
        int mode; // 0 = A4 PDF, 1 = Bluetooth printer
        /// <summary>
        /// The design being edited; the controls read from it when built and write back to it on
        /// change, and Reset replaces it with a fresh default instance.
        /// </summary>
        VoucherDesign d;

        /// <summary>
        /// Holds only the active mode's controls; it is cleared and refilled on every mode switch
        /// and reset.
        /// </summary>
        Panel formHost; // left: the settings controls
        Panel previewHost;
        /// <summary>
        /// Inner width of the settings controls, recalculated in BuildLayout from the window width.
        /// </summary>
        int formW = 400;
        int colW = 500;

        Button tabA4, tabBt;
        Button btnPreview;
        VoucherSheetView sheet;
        BtVoucherView receipt;
        Label previewLabel, perSheet;

        // A4 controls
        VSlider slCols, slRows;
        /// <summary>
        /// Row containers kept so the size and note rows can be hidden together with their labels
        /// when a show toggle is off.
        /// </summary>
        Panel rowShopSize, rowPlanSize, rowNoteSize, rowNote1, rowNote2;
        TextBox edShopSize, edCodeSize, edPlanSize, edNoteSize, edNote1, edNote2;
        VToggle swShop, swPlan, swPrice, swNote;

        // Bluetooth controls
        VSlider slBtPlan, slBtCode, slBtFeed;
        VToggle swBold, swBtShop, swBtNotice;
        Panel rowBtNotice1, rowBtNotice2;
        TextBox edBtNotice1, edBtNotice2;

        /// <summary>
        /// Delays preview rendering until edits pause; see Schedule.
        /// </summary>
        Timer debounce;

        public VoucherDesignForm() : this(0) { }

        public VoucherDesignForm(int startMode) : base("Voucher Design", "Size & text of printed vouchers", 860, 540)
        {
            // Any start value other than 1, including negatives, opens the A4 tab.
            mode = startMode == 1 ? 1 : 0;
            d = VoucherDesign.Load();

            // Fit the window into this monitor's work area, keeping a minimum size.
            Rectangle wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            // The caps keep a margin of Sp(24) inside the work area. The minimums are applied
            // afterwards, so on a very small screen the Sp(560)×Sp(360) floor wins over the work
            // area.
            int capW = wa.Width - Theme.Sp(24), capH = wa.Height - Theme.Sp(24);
            int wsz = Math.Min(ClientSize.Width, capW), hsz = Math.Min(ClientSize.Height, capH);
            if (wsz < Theme.Sp(560)) wsz = Theme.Sp(560);
            if (hsz < Theme.Sp(360)) hsz = Theme.Sp(360);
            ClientSize = new Size(wsz, hsz);

            // The body is a two-column layout filling the window; the body itself doesn't scroll.
            SBody.AutoScroll = false;

            // A 140 ms delay. Schedule stops and restarts the timer on each change, so rapid
            // typing renders only once, 140 ms after the last keystroke.
            debounce = new Timer { Interval = 140 };
            // Stops first so each scheduled render runs once rather than repeating every interval.
            debounce.Tick += (o, e) => { debounce.Stop(); RenderPreview(); };

            BuildLayout();
            BuildA4Form();
            BuildBtForm();
            // ApplyMode clears the host again and rebuilds the controls for the starting mode, so
            // the start mode decides which controls actually appear.
            ApplyMode();

            // The preview is laid out and drawn again once the window is shown, when the preview
            // panel has its final size.
            Shown += (o, e) => { LayoutPreview(); RenderPreview(); };
        }

        // ------------------------------------------------------------------ layout

        void BuildLayout()
        {
            int pad = Theme.Sp(16), gap = Theme.Sp(12);
            int cw = ClientSize.Width, ch = ClientSize.Height;
            // The action buttons sit in a band measured up from the bottom of the client area, so
            // the column heights are derived from them.
            int actH = Theme.Sp(44), actY = ch - Theme.Sp(74);

            tabA4 = Tab("A4 PDF", pad, gap, Theme.Sp(140));
            tabBt = Tab("Bluetooth Printer", pad + Theme.Sp(150), gap, Theme.Sp(190));
            tabA4.Click += (o, e) => { mode = 0; ApplyMode(); };
            tabBt.Click += (o, e) => { mode = 1; ApplyMode(); };
            SBody.Controls.Add(tabA4); SBody.Controls.Add(tabBt);

            // Two columns filling the window (48% for the form): the scrolling settings form on the
            // left, the live preview on the right, the action buttons below.
            int formY = gap + Theme.Sp(40) + Theme.Sp(12);
            int actY2 = actY - Theme.Sp(12) - actH;
            // The form column stretches down to just above the action row, but never below Sp(140)
            // even when the window is short.
            int formH = actY2 - formY - Theme.Sp(10);
            if (formH < Theme.Sp(140)) formH = Theme.Sp(140);
            int colGap = Theme.Sp(18);
            int formX = pad;
            // With cw = 860 and Sp returning its argument, this is (860 − 32 − 18) × 48 / 100 =
            // 388. col2X is then 16 + 388 + 18 = 422, and the preview gets 860 − 16 − 422 = 422.
            int formColW = (cw - pad * 2 - colGap) * 48 / 100;
            int col2X = formX + formColW + colGap;
            int totalW = cw - pad - col2X;
            colW = totalW;
            // Sp(34) is held back for the vertical scrollbar and padding, so the rows don't force
            // a horizontal scroll.
            formW = formColW - Theme.Sp(34); // inner width of the form column (less the scrollbar)

            formHost = new Panel { BackColor = Theme.Bg, AutoScroll = true };
            formHost.SetBounds(formX, formY, formColW, formH);
            SBody.Controls.Add(formHost);

            previewLabel = new Label { Text = "Live preview", Font = Theme.FB(10.5f), ForeColor = Theme.Text,
                AutoSize = false, BackColor = Color.Transparent };
            previewLabel.SetBounds(col2X, formY, totalW, Theme.Sp(20));
            SBody.Controls.Add(previewLabel);

            perSheet = new Label { Font = Theme.F(9), ForeColor = Theme.Text2, AutoSize = false,
                BackColor = Color.Transparent };
            perSheet.SetBounds(col2X, formY + Theme.Sp(22), totalW, Theme.Sp(18));
            SBody.Controls.Add(perSheet);

            previewHost = new Panel { BackColor = Theme.Bg };
            // The preview region starts below the two labels (Sp(46)) and ends level with the form
            // column.
            previewHost.SetBounds(col2X, formY + Theme.Sp(46), totalW, formH - Theme.Sp(46));
            // Re-fits the page or receipt whenever the preview region changes size.
            previewHost.Resize += (o, e) => LayoutPreview();
            SBody.Controls.Add(previewHost);

            int actW = Theme.Sp(120);
            btnPreview = SUi.Btn("Preview PDF", false, pad, actY2, actW, actH);
            btnPreview.Click += (o, e) => DoPreview();
            SBody.Controls.Add(btnPreview);
            var full = SUi.Btn("Fullscreen", false, pad + Theme.Sp(124), actY2, actW, actH);
            full.Click += (o, e) => OpenFullscreen();
            SBody.Controls.Add(full);
            var save = SUi.Btn("Save", true, pad + Theme.Sp(248), actY2, actW, actH);
            save.Click += (o, e) => DoSave();
            SBody.Controls.Add(save);
            var close = SUi.Btn("Close", false, pad + Theme.Sp(372), actY2, actW, actH);
            close.Click += (o, e) => Close();
            SBody.Controls.Add(close);

            // Both views live in the host permanently; ApplyMode only toggles which one is
            // visible.
            sheet = new VoucherSheetView();
            receipt = new BtVoucherView();
            previewHost.Controls.Add(sheet);
            previewHost.Controls.Add(receipt);
        }

        Button Tab(string text, int x, int y, int w)
        {
            var b = new Button { Text = text, Font = Theme.FB(10f), FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false, Cursor = Cursors.Hand };
            b.FlatAppearance.BorderSize = 0;
            // Every tab is Sp(40) tall, which is why BuildLayout starts the columns Sp(40) plus a
            // gap below the tab row's top.
            b.SetBounds(x, y, w, Theme.Sp(40));
            return b;
        }

        void StyleTabs()
        {
            SetTab(tabA4, mode == 0);
            SetTab(tabBt, mode == 1);
        }

        void SetTab(Button b, bool active)
        {
            // The active tab is filled blue with no border; the inactive one is white with a
            // one-pixel line border.
            b.BackColor = active ? Theme.Blue : Theme.White;
            b.ForeColor = active ? Theme.White : Theme.Text2;
            b.FlatAppearance.BorderSize = active ? 0 : 1;
            b.FlatAppearance.BorderColor = Theme.Line;
        }

        /// <summary>
        /// Uses the name of the first stored router configuration. It falls back to "Ticket Pro"
        /// when none is stored, the first name is empty, or loading throws.
        /// </summary>
        string ShopName()
        {
            try
            {
                List<RouterConfig> all = RouterStore.Load();
                if (all != null && all.Count > 0 && !string.IsNullOrEmpty(all[0].Name)) return all[0].Name;
            }
            catch { }
            return "Ticket Pro";
        }

        // ------------------------------------------------------------------ the settings forms

        // Places the preview inside its region.
        // A4 mode: an A4 page at its true proportion (fitted, centred) holding the voucher grid.
        // Bluetooth mode: the receipt, centred with a margin on each side, filling the height.
        void LayoutPreview()
        {
            int aw = previewHost.ClientSize.Width, ah = previewHost.ClientSize.Height;
            // Skips layout while the host is still too small to place anything, e.g. before the
            // window is shown.
            if (aw < 10 || ah < 10) return;
            if (mode == 0)
            {
                // The page is first fitted to the width with its height from PageRatio. If that is
                // taller than the region, the height becomes the limit and the width is derived by
                // dividing, so the proportion holds either way.
                int fw = aw - Theme.Sp(8), fh = (int)(fw * VoucherPdf.PageRatio);
                if (fh > ah - Theme.Sp(8)) { fh = ah - Theme.Sp(8); fw = (int)(fh / VoucherPdf.PageRatio); }
                sheet.SetBounds((aw - fw) / 2, (ah - fh) / 2, fw, fh);
            }
            else
            {
                // The receipt keeps Sp(20) of margin on each side and Sp(4) top and bottom.
                int frameW = aw - Theme.Sp(40), frameH = ah - Theme.Sp(8);
                receipt.SetBounds((aw - frameW) / 2, Theme.Sp(4), frameW, frameH);
            }
        }

        // A4 layout controls.
        void BuildA4Form()
        {
            // Removes and disposes every control; the form is rebuilt from d, which is how Reset
            // refreshes the values.
            for (int i = formHost.Controls.Count - 1; i >= 0; i--) { Control c = formHost.Controls[i]; formHost.Controls.RemoveAt(i); c.Dispose(); }
            int pad = Theme.Sp(12);
            // All rows share the width computed in BuildLayout; `y` grows as each row is added and
            // ends as the scroll height.
            int w = formW;
            int y = 0;

            formHost.Controls.Add(Section("A4 sheet layout", pad, y)); y += Theme.Sp(26);
            // The stored value is clamped into the slider's 1–8 range, so an out-of-range saved
            // design still opens.
            slCols = new VSlider("Columns", 1, 8, VoucherDesign.Clamp(d.A4Cols, 1, 8));
            slCols.SetBounds(pad, y, w, Theme.Sp(54));
            // Updates the per-sheet count immediately; the preview waits for the debounce.
            slCols.ValueChanged += (o, e) => { d.A4Cols = slCols.Value; UpdatePerSheet(); Schedule(); };
            formHost.Controls.Add(slCols); y += Theme.Sp(54);
            slRows = new VSlider("Rows", 1, 40, VoucherDesign.Clamp(d.A4Rows, 1, 40));
            slRows.SetBounds(pad, y, w, Theme.Sp(54));
            slRows.ValueChanged += (o, e) => { d.A4Rows = slRows.Value; UpdatePerSheet(); Schedule(); };
            formHost.Controls.Add(slRows); y += Theme.Sp(58);

            // Quick layouts
            formHost.Controls.Add(Small("Quick layouts", pad, y)); y += Theme.Sp(18);
            // Read in pairs of columns then rows, giving buttons 2×5, 3×6, 4×6, 5×8 and 6×10.
            int[] presets = { 2, 5, 3, 6, 4, 6, 5, 8, 6, 10 };
            int bx = pad;
            for (int i = 0; i < presets.Length; i += 2)
            {
                // Declared inside the loop body, so each button's click handler captures its own
                // pair rather than the last one.
                int c = presets[i], r = presets[i + 1];
                Button b = SUi.Btn(c + "×" + r, false, bx, y, Theme.Sp(58), Theme.Sp(32));
                b.Font = Theme.F(9.5f); b.ForeColor = Theme.Blue; b.BackColor = Theme.BlueLight; b.FlatAppearance.BorderSize = 0;
                // The button only moves the sliders; `d` changes through the sliders' own
                // handlers.
                b.Click += (o, e) => { slCols.Value = c; slRows.Value = r; };
                formHost.Controls.Add(b);
                bx += Theme.Sp(64);
            }
            y += Theme.Sp(40);

            // What each ticket should show
            rowShopSize = AddField("Shop name size", Num(d.A4ShopSize), pad, w, ref y, out edShopSize);
            // Code size has no show toggle, so only its text box is kept, not its row.
            edCodeSize = AddFieldSimple("Code size", Num(d.A4CodeSize), pad, w, ref y);
            rowPlanSize = AddField("Plan size", Num(d.A4PlanSize), pad, w, ref y, out edPlanSize);
            rowNoteSize = AddField("Note size", Num(d.A4NoteSize), pad, w, ref y, out edNoteSize);

            swShop = AddToggle("Show the shop name", d.A4ShowShop, pad, w, ref y);
            swShop.CheckedChanged += (o, e) => { d.A4ShowShop = swShop.Checked; rowShopSize.Visible = swShop.Checked; Schedule(); };
            swPlan = AddToggle("Show the plan name", d.A4ShowPlan, pad, w, ref y);
            swPlan.CheckedChanged += (o, e) => { d.A4ShowPlan = swPlan.Checked; rowPlanSize.Visible = swPlan.Checked; Schedule(); };
            swPrice = AddToggle("Show the price (Plan - Price)", d.A4ShowPrice, pad, w, ref y);
            swPrice.CheckedChanged += (o, e) => { d.A4ShowPrice = swPrice.Checked; Schedule(); };
            swNote = AddToggle("Show the note lines", d.A4ShowNote, pad, w, ref y);
            // The handler refers to rowNote1 and rowNote2, which are assigned below; this works
            // because it only runs on a later click.
            swNote.CheckedChanged += (o, e) => { d.A4ShowNote = swNote.Checked; rowNoteSize.Visible = rowNote1.Visible = rowNote2.Visible = swNote.Checked; Schedule(); };
            rowNote1 = AddField("Note line 1", d.A4Note1, pad, w, ref y, out edNote1);
            rowNote2 = AddField("Note line 2", d.A4Note2, pad, w, ref y, out edNote2);
            // Initial visibility is set after all rows exist, mirroring the toggles' starting
            // states.
            rowShopSize.Visible = d.A4ShowShop;
            rowPlanSize.Visible = d.A4ShowPlan;
            rowNoteSize.Visible = rowNote1.Visible = rowNote2.Visible = d.A4ShowNote;

            // Defaults
            Button reset = SUi.Btn("Reset to defaults", false, pad, y, w, Theme.Sp(44));
            // Discards every edit, including Bluetooth settings, and rebuilds the controls from a
            // default design.
            reset.Click += (o, e) => { d = new VoucherDesign(); BuildA4Form(); BuildBtForm(); ApplyMode(); };
            formHost.Controls.Add(reset);
            y += Theme.Sp(52);
            // Setting the minimum scroll size to the final `y` is what makes the form column
            // scroll when the rows are taller than the panel.
            formHost.AutoScrollMinSize = new Size(w, y);
        }

        /// <summary>
        /// Whole numbers print without decimals and others with up to two: 9.0 gives "9" and 10.25
        /// gives "10.25".
        /// </summary>
        string Num(float f) { return f == Math.Floor(f) ? ((int)f).ToString() : f.ToString("0.##"); }

        Label Section(string t, int x, int y)
        {
            var l = new Label { Text = t, Font = Theme.FB(12f), ForeColor = Theme.Text, AutoSize = false, BackColor = Color.Transparent };
            l.SetBounds(x, y, formW, Theme.Sp(20));
            return l;
        }

        Label Small(string t, int x, int y)
        {
            var l = new Label { Text = t, Font = Theme.F(9), ForeColor = Theme.Text2, AutoSize = false, BackColor = Color.Transparent };
            l.SetBounds(x, y, formW, Theme.Sp(16));
            return l;
        }

        // A labelled text box; returns its container so it can be shown/hidden as a whole.
        Panel AddField(string caption, string value, int x, int w, ref int y, out TextBox box)
        {
            Panel row = new Panel { BackColor = Color.Transparent };
            row.SetBounds(x, y, w, Theme.Sp(54));
            var lab = new Label { Text = caption, Font = Theme.F(8.5f), ForeColor = Theme.Text2, AutoSize = false, BackColor = Color.Transparent };
            lab.SetBounds(0, 0, w, Theme.Sp(15));
            var tb = new TextBox { Text = value, Font = Theme.F(10.5f), BorderStyle = BorderStyle.FixedSingle, BackColor = Theme.White };
            tb.SetBounds(0, Theme.Sp(17), w, Theme.Sp(27));
            // Only schedules a refresh; the typed text is parsed and range-limited in ReadForm.
            tb.TextChanged += (o, e) => Schedule();
            row.Controls.Add(lab); row.Controls.Add(tb);
            formHost.Controls.Add(row);
            y += Theme.Sp(58);
            box = tb;
            return row;
        }

        /// <summary>
        /// Used for fields that never need hiding, so the row is discarded and only the box is
        /// returned.
        /// </summary>
        TextBox AddFieldSimple(string caption, string value, int x, int w, ref int y)
        {
            TextBox box;
            AddField(caption, value, x, w, ref y, out box);
            return box;
        }

        VToggle AddToggle(string caption, bool on, int x, int w, ref int y)
        {
            var t = new VToggle(caption, on);
            t.SetBounds(x, y, w, Theme.Sp(36));
            formHost.Controls.Add(t);
            // Toggles advance `y` by their Sp(36) height plus a Sp(4) gap.
            y += Theme.Sp(40);
            return t;
        }

        // Bluetooth layout controls are built by BuildBtControls from ApplyMode.
        void BuildBtForm()
        {
        }

        /// <summary>
        /// Appends the Bluetooth controls to formHost from `y` onward. It doesn't clear the host,
        /// so the caller must do that first (ApplyMode does).
        /// </summary>
        void BuildBtControls(int x, int w, ref int y)
        {
            formHost.Controls.Add(Section("Bluetooth (ESC/POS) receipt", x, y)); y += Theme.Sp(26);
            swBtShop = AddToggle("Show the shop name", d.BtShowShop, x, w, ref y);
            swBtShop.CheckedChanged += (o, e) => { d.BtShowShop = swBtShop.Checked; Schedule(); };
            slBtPlan = new VSlider("Plan line size", 1, 3, VoucherDesign.Clamp(d.BtPlanScale, 1, 3));
            slBtPlan.SetBounds(x, y, w, Theme.Sp(54));
            slBtPlan.ValueChanged += (o, e) => { d.BtPlanScale = slBtPlan.Value; Schedule(); };
            formHost.Controls.Add(slBtPlan); y += Theme.Sp(54);
            slBtCode = new VSlider("Code line size", 1, 8, VoucherDesign.Clamp(d.BtCodeScale, 1, 8));
            slBtCode.SetBounds(x, y, w, Theme.Sp(54));
            slBtCode.ValueChanged += (o, e) => { d.BtCodeScale = slBtCode.Value; Schedule(); };
            formHost.Controls.Add(slBtCode); y += Theme.Sp(54);
            swBold = AddToggle("Bold code", d.BtBoldCode, x, w, ref y);
            swBold.CheckedChanged += (o, e) => { d.BtBoldCode = swBold.Checked; Schedule(); };
            slBtFeed = new VSlider("Blank lines between vouchers", 0, 10, VoucherDesign.Clamp(d.BtFeed, 0, 10));
            slBtFeed.SetBounds(x, y, w, Theme.Sp(54));
            slBtFeed.ValueChanged += (o, e) => { d.BtFeed = slBtFeed.Value; Schedule(); };
            formHost.Controls.Add(slBtFeed); y += Theme.Sp(58);
            swBtNotice = AddToggle("Show the notice lines", d.BtShowNotice, x, w, ref y);
            // Hides or shows both notice rows together with the toggle.
            swBtNotice.CheckedChanged += (o, e) => { d.BtShowNotice = swBtNotice.Checked; rowBtNotice1.Visible = rowBtNotice2.Visible = swBtNotice.Checked; Schedule(); };
            rowBtNotice1 = AddField("Notice line 1", d.BtNotice1, x, w, ref y, out edBtNotice1);
            rowBtNotice2 = AddField("Notice line 2", d.BtNotice2, x, w, ref y, out edBtNotice2);
            rowBtNotice1.Visible = rowBtNotice2.Visible = d.BtShowNotice;
            Button reset = SUi.Btn("Reset to defaults", false, x, y, w, Theme.Sp(44));
            // ApplyMode then clears the host and rebuilds the Bluetooth controls from the new
            // defaults.
            reset.Click += (o, e) => { d = new VoucherDesign(); BuildA4Form(); ApplyMode(); };
            formHost.Controls.Add(reset);
            y += Theme.Sp(52);
            formHost.AutoScrollMinSize = new Size(w, y);
        }

        void ApplyMode()
        {
            StyleTabs();
            // Each mode's controls are rebuilt from d on every switch, so no stale controls from
            // the other mode remain; the removed ones are disposed, since leaving the controls
            // collection does not free their handles.
            for (int i = formHost.Controls.Count - 1; i >= 0; i--) { Control c = formHost.Controls[i]; formHost.Controls.RemoveAt(i); c.Dispose(); }
            if (mode == 0)
            {
                BuildA4Form();
                previewLabel.Text = "Live preview · A4 sheet";
                perSheet.Visible = true;
                // Refreshes the count label, which may be stale after edits made while it was
                // hidden.
                UpdatePerSheet();
                btnPreview.Text = "Preview PDF";
                sheet.Visible = true; receipt.Visible = false;
            }
            else
            {
                // Same padding and width as BuildA4Form, so both modes line up in the column.
                int pad = Theme.Sp(12);
                int w = formW;
                int y = 0;
                BuildBtControls(pad, w, ref y);
                previewLabel.Text = "Live preview · receipt";
                perSheet.Visible = false;
                btnPreview.Text = "Fullscreen";
                receipt.Visible = true; sheet.Visible = false;
            }
            // The visible view may not have been laid out yet for this mode, so it is fitted
            // before the render is scheduled.
            LayoutPreview();
            Schedule();
        }

        void UpdatePerSheet()
        {
            // Shows the count from `d.PerSheet` next to the clamped grid. For example, 4 columns
            // and 6 rows read "… · 4 × 6".
            perSheet.Text = d.PerSheet + " vouchers per sheet  ·  " + VoucherDesign.Clamp(d.A4Cols, 1, 8) + " × " + VoucherDesign.Clamp(d.A4Rows, 1, 40);
        }

        // ------------------------------------------------------------------ preview + actions

        void Schedule() { ReadForm(); debounce.Stop(); debounce.Start(); }

        // Pull the current values from the active form back into the design.
        void ReadForm()
        {
            // Only the active mode's controls are read, since only those exist in the host.
            if (mode == 0)
            {
                // Values are clamped again, so `d` stays in range whatever the sliders hold.
                d.A4Cols = VoucherDesign.Clamp(slCols.Value, 1, 8);
                d.A4Rows = VoucherDesign.Clamp(slRows.Value, 1, 40);
                // Text that doesn't parse keeps the previous size; parsed text is forced into
                // range. In the code field "25" stays 25, "40" becomes 30 and "abc" leaves the old
                // value.
                d.A4ShopSize = ParseF(edShopSize, d.A4ShopSize, 3f, 20f);
                d.A4CodeSize = ParseF(edCodeSize, d.A4CodeSize, 8f, 30f);
                d.A4PlanSize = ParseF(edPlanSize, d.A4PlanSize, 3f, 20f);
                d.A4NoteSize = ParseF(edNoteSize, d.A4NoteSize, 3f, 12f);
                d.A4ShowShop = swShop.Checked; d.A4ShowPlan = swPlan.Checked; d.A4ShowPrice = swPrice.Checked; d.A4ShowNote = swNote.Checked;
                d.A4Note1 = edNote1.Text; d.A4Note2 = edNote2.Text;
            }
            else
            {
                d.BtPlanScale = VoucherDesign.Clamp(slBtPlan.Value, 1, 3);
                d.BtCodeScale = VoucherDesign.Clamp(slBtCode.Value, 1, 8);
                d.BtBoldCode = swBold.Checked;
                d.BtFeed = VoucherDesign.Clamp(slBtFeed.Value, 0, 10);
                d.BtShowShop = swBtShop.Checked;
                d.BtShowNotice = swBtNotice.Checked;
                d.BtNotice1 = edBtNotice1.Text; d.BtNotice2 = edBtNotice2.Text;
            }
        }

        static float ParseF(TextBox tb, float def, float lo, float hi)
        {
            float v;
            // Parsing uses the current culture's number format, and surrounding spaces are trimmed
            // first.
            if (tb != null && float.TryParse(tb.Text.Trim(), out v)) { if (v < lo) v = lo; if (v > hi) v = hi; return v; }
            return def;
        }

        // Dummy vouchers to show in the A4 preview (at most 24).
        List<Ticket> Samples()
        {
            // The A4 preview shows one sheet's worth of samples, but never more than 24.
            int n = d.PerSheet; if (n > 24) n = 24;
            List<Ticket> list = new List<Ticket>();
            for (int i = 1; i <= n; i++)
            {
                Ticket t = new Ticket();
                // Codes are i × 123456 kept below 100000000 and zero-padded to eight digits: i = 1
                // gives "00123456" and i = 3 gives "00370368".
                t.Code = ((i * 123456) % 100000000).ToString("D8");
                t.PlanName = "1 Day";
                t.Price = 1000;
                list.Add(t);
            }
            return list;
        }

        List<Ticket> BtSamples()
        {
            List<Ticket> list = new List<Ticket>();
            // The receipt preview always shows three sample vouchers.
            for (int i = 1; i <= 3; i++)
            {
                Ticket t = new Ticket();
                t.Code = ((i * 123456) % 100000000).ToString("D8");
                t.PlanName = "1 Day";
                t.Price = 1000;
                list.Add(t);
            }
            return list;
        }

        void RenderPreview()
        {
            // Looked up on every render, so a changed router name appears without reopening.
            string shop = ShopName();
            if (mode == 0)
            {
                // Assigns the data first, then asks the view to redraw with it.
                sheet.Design = d; sheet.ShopName = shop; sheet.Tickets = Samples();
                sheet.Redraw();
            }
            else
            {
                receipt.Design = d; receipt.ShopName = shop; receipt.Tickets = BtSamples();
                receipt.Redraw();
            }
        }

        void DoPreview()
        {
            if (mode == 0)
            {
                try
                {
                    List<Ticket> ts = new List<Ticket>();
                    // Twelve samples are numbered "Sample 1" to "Sample 12" with no price set.
                    // Their codes are i × 123456 padded to eight digits; the largest, 1481472,
                    // needs no wrap.
                    for (int i = 1; i <= 12; i++)
                    {
                        Ticket t = new Ticket();
                        t.Code = (i * 123456).ToString("D8"); t.PlanName = "Sample " + i;
                        ts.Add(t);
                    }
                    // Uses the current unsaved design, so the PDF matches the preview rather than
                    // the stored settings.
                    string file = VoucherPdf.Write(ts, "Preview", ShopName(), d);
                    // Opens the PDF with the system's default handler. If that throws, the saved
                    // path is shown instead, and a failure to write reports the error.
                    try { System.Diagnostics.Process.Start(file); }
                    catch { MessageBox.Show(this, "Saved to\n" + file, "Voucher Design"); }
                }
                catch (Exception e) { Fail("Could not write the PDF: " + e.Message); }
            }
            else
            {
                OpenFullscreen();
            }
        }

        void OpenFullscreen()
        {
            // A separate modal window. Its size comes from Theme.Sp, with automatic form scaling
            // turned off, and it is disposed once ShowDialog returns.
            Form f = new Form();
            f.Text = "Voucher preview"; f.Icon = Theme.LoadIcon(); f.StartPosition = FormStartPosition.CenterParent;
            f.BackColor = Theme.Bg; f.AutoScaleMode = AutoScaleMode.None;
            f.ClientSize = new Size(Theme.Sp(560), Theme.Sp(760));
            f.Font = Theme.F(9.75f);
            if (mode == 0)
            {
                // The enlarged view fills the window and is given the same design, shop name and
                // samples as the inline preview.
                VoucherSheetView big = new VoucherSheetView(); big.Dock = DockStyle.Fill;
                big.Design = d; big.ShopName = ShopName(); big.Tickets = Samples();
                f.Controls.Add(big);
            }
            else
            {
                BtVoucherView big = new BtVoucherView(); big.Dock = DockStyle.Fill;
                big.Design = d; big.ShopName = ShopName(); big.Tickets = BtSamples();
                f.Controls.Add(big);
            }
            f.ShowDialog(this);
            f.Dispose();
        }

        void DoSave()
        {
            // Pulls the active form's values once more so `d` matches the screen before it is
            // written.
            ReadForm();
            d.Save();
            ShowComplete("Voucher design saved", "Your layout will be used for the next print.");
            // The window closes right after the confirmation.
            Close();
        }
    }
}
