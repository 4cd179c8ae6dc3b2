/*
 * Lets the user pick one paired Bluetooth printer, remembers its name and MAC in printer.json
 * under the user's application data folder, and sends a test page to it. The static helpers read,
 * write and delete that file, turning any I/O or parse exception into an empty string or a no-op.
 * The dialog builds its controls once in BuildUi, and Reload refills the saved-printer line and
 * the device rows; Scan, Clear and choosing a row all end in Reload. DoTest hands the send to Bg
 * and the button reset, wrapped in Ui, back from it. The file also holds the owner-drawn income
 * chip and card controls and a single-date picker dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace TorsaTor
{
    // Scan for paired Bluetooth printers and save one.
    public class PrinterForm : SDialog
    {
        private Label savedLine;
        /// <summary>
        /// Created once in BuildUi and never removed, because Reload removes only PrinterRow
        /// children; Reload just sets its text and visibility.
        /// </summary>
        private Label emptyHint;
        private Panel host;
        /// <summary>
        /// Kept as a field so DoTest can disable it and change its caption while a send is running.
        /// </summary>
        private Button btnTest;

        /// <summary>
        /// The folder is created on every call, so Save can write without checking it separately.
        /// </summary>
        private static string FilePath()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorsaTor");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return Path.Combine(dir, "printer.json");
        }

        /// <summary>
        /// Yields the empty string when the file is absent, and also when reading or parsing
        /// throws.
        /// </summary>
        public static string Saved()
        {
            try { return File.Exists(FilePath()) ? Json.S(Json.Parse(File.ReadAllText(FilePath())), "name", "") : ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Reads and parses the file again on its own, apart from Saved.
        /// </summary>
        public static string SavedMac()
        {
            try { return File.Exists(FilePath()) ? Json.S(Json.Parse(File.ReadAllText(FilePath())), "mac", "") : ""; }
            catch { return ""; }
        }

        private static void Save(string name, string mac)
        {
            // Builds the JSON by hand, passing both values through Json.Escape. A write failure is
            // dropped, so the choice is simply not remembered.
            try { File.WriteAllText(FilePath(), "{\"name\":\"" + Json.Escape(name) + "\",\"mac\":\"" + Json.Escape(mac) + "\"}"); }
            catch { }
        }

        /// <summary>
        /// Removing the file is enough to make both Saved and SavedMac return the empty string.
        /// </summary>
        private static void ClearSaved()
        {
            try { if (File.Exists(FilePath())) File.Delete(FilePath()); }
            catch { }
        }

        public PrinterForm() : base("Printer", "Bluetooth receipt printer", 520, 600)
        {
            // BuildUi has to run before Reload, because Reload writes into savedLine, host and
            // emptyHint.
            BuildUi();
            Reload();
        }

        private void BuildUi()
        {
            // The outer body does not scroll; only the device panel below does.
            SBody.AutoScroll = false;
            int p = Theme.Sp(20f), w, y;
            w = ClientSize.Width - Theme.Sp(40f);
            y = Theme.Sp(16f);

            SBody.Controls.Add(SUi.Label("SAVED PRINTER", Theme.FB(10f), Theme.Text3, p, y, w, Theme.Sp(20f)));
            y += Theme.Sp(20f);
            savedLine = SUi.Label("None", Theme.FB(12f), Theme.Text, p, y, w, Theme.Sp(22f));
            SBody.Controls.Add(savedLine);
            y += Theme.Sp(28f);

            Button scan = SUi.Btn("Scan", true, p, y, Theme.Sp(96f), Theme.Sp(38f));
            scan.Click += delegate { Reload(); };
            SBody.Controls.Add(scan);

            btnTest = SUi.Btn("Test print", false, p + Theme.Sp(104f), y, Theme.Sp(120f), Theme.Sp(38f));
            btnTest.Click += delegate { DoTest(); };
            SBody.Controls.Add(btnTest);

            Button clear = SUi.Btn("Clear", false, p + Theme.Sp(232f), y, Theme.Sp(88f), Theme.Sp(38f));
            clear.Click += delegate { ClearSaved(); Reload(); };
            SBody.Controls.Add(clear);

            // Right-aligned: x is the client width minus the right margin minus the button's own
            // width.
            Button close = SUi.Btn("Close", false, ClientSize.Width - Theme.Sp(20f) - Theme.Sp(88f), y, Theme.Sp(88f), Theme.Sp(38f));
            close.Click += delegate { Close(); };
            SBody.Controls.Add(close);

            y += Theme.Sp(52f);
            SBody.Controls.Add(SUi.Label("BLUETOOTH PRINTERS", Theme.FB(10f), Theme.Text3, p, y, w, Theme.Sp(20f)));
            y += Theme.Sp(22f);

            host = new Panel();
            host.BackColor = Theme.Bg;
            host.AutoScroll = true;
            // The panel takes the rest of the height below the headings, keeping a bottom margin.
            // All four anchors let it grow with the dialog.
            host.SetBounds(p, y, w, ClientSize.Height - y - Theme.Sp(16f));
            host.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            SBody.Controls.Add(host);

            emptyHint = SUi.Label("", Theme.F(10.5f), Theme.Text2, 0, Theme.Sp(6f), w - Theme.Sp(8f), Theme.Sp(70f));
            host.Controls.Add(emptyHint);
        }

        private void Reload()
        {
            string saved = Saved(), mac = SavedMac();
            // Three cases. With no MAC and no name, the line prompts for a choice. With a name but
            // no MAC, the name is labelled as a Windows queue. With a MAC, it shows the name and
            // MAC, even if the name is empty.
            savedLine.Text = string.IsNullOrEmpty(mac)
                ? (string.IsNullOrEmpty(saved) ? "None — choose a printer below" : saved + "   (Windows queue)")
                : saved + "   ·   " + mac;

            // Rebuild rows; each row gets an explicit position.
            for (int i = host.Controls.Count - 1; i >= 0; i--)
            {
                Control c = host.Controls[i];
                // Only device rows are disposed, so the persistent emptyHint label survives every
                // reload.
                if (c is PrinterRow) { host.Controls.RemoveAt(i); c.Dispose(); }
            }

            List<BluetoothPrinter.Device> list = BluetoothPrinter.Paired();
            if (list.Count == 0)
            {
                // The hint tells apart a PC with no Bluetooth radio from one whose radio has no
                // paired printer.
                emptyHint.Text = BluetoothPrinter.RadioPresent()
                    ? "No paired Bluetooth printer yet.\r\n" +
                      "Pair it once in Windows (Settings → Bluetooth & devices → Add device), then tap Scan."
                    : "No Bluetooth radio found on this PC.";
                emptyHint.Visible = true;
                host.AutoScrollMinSize = new System.Drawing.Size(0, Theme.Sp(80f));
                return;
            }

            emptyHint.Visible = false;
            // Row width follows the panel's client width less a small margin. Below 200 units, for
            // example before the panel has been laid out, rows fall back to a fixed 320.
            int rw = host.ClientSize.Width - Theme.Sp(6f);
            if (rw < Theme.Sp(200f)) rw = Theme.Sp(320f);
            int ry = 0;
            for (int i = 0; i < list.Count; i++)
            {
                BluetoothPrinter.Device d = list[i];
                // Match by MAC only.
                bool inUse = !string.IsNullOrEmpty(mac) && string.Equals(d.Mac, mac, StringComparison.OrdinalIgnoreCase);
                PrinterRow row = new PrinterRow(d, inUse);
                row.SetBounds(0, ry, rw, Theme.Sp(60f));
                // d is declared inside the loop, so each row's handler chooses its own device.
                row.Choose += delegate { Choose(d); };
                host.Controls.Add(row);
                ry += Theme.Sp(60f) + Theme.Sp(8f);
            }
            // The minimum scroll height equals the stacked rows plus gaps, so the panel scrolls
            // only once rows overflow it.
            host.AutoScrollMinSize = new System.Drawing.Size(0, ry);
        }

        private void Choose(BluetoothPrinter.Device d)
        {
            Save(d.Name, d.Mac);
            // Reload rebuilds the rows, so the chosen device gets its IN USE pill and blue outline
            // before the confirmation appears.
            Reload();
            ShowComplete("Printer saved", d.Name + "   ·   " + d.Mac);
        }

        private void DoTest()
        {
            string mac = SavedMac();
            // A MAC is required. A saved name without one is refused here, and nothing is sent.
            if (string.IsNullOrEmpty(mac)) { Fail("No Bluetooth printer saved - pick one below first"); return; }
            string name = Saved();
            byte[] page = VoucherPrint.TestPage("");
            // The button stays disabled during the send, so repeat clicks cannot start a second
            // send. The completion callback re-enables it whatever the outcome.
            btnTest.Enabled = false;
            btnTest.Text = "Printing...";
            Bg(delegate
            {
                // A null result means success; any other value is passed to Fail as the message.
                string err = BluetoothPrinter.Send(mac, name, page);
                Ui(delegate
                {
                    btnTest.Enabled = true;
                    btnTest.Text = "Test print";
                    if (err == null) ShowComplete("Test print sent", string.IsNullOrEmpty(name) ? mac : name);
                    else Fail(err);
                });
            });
        }

        /// <summary>
        /// Owner-drawn card for one paired device. It repaints on hover and raises Choose when
        /// clicked.
        /// </summary>
        private class PrinterRow : Panel
        {
            private readonly BluetoothPrinter.Device dev;
            /// <summary>
            /// True when this device's MAC matches the saved one; it drives the thicker blue
            /// outline and the IN USE pill.
            /// </summary>
            private readonly bool saved;
            private bool hover;

            public event EventHandler Choose;

            public PrinterRow(BluetoothPrinter.Device d, bool inUse)
            {
                dev = d;
                saved = inUse;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                         ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Theme.Bg;
                Cursor = Cursors.Hand;
                MouseEnter += delegate { hover = true; Invalidate(); };
                MouseLeave += delegate { hover = false; Invalidate(); };
                // Clicks are ignored when nothing has subscribed to Choose.
                Click += delegate { if (Choose != null) Choose(this, EventArgs.Empty); };
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Theme.SetAA(e.Graphics);
                // AllPaintingInWmPaint skips the separate background erase, so the whole client
                // area is filled here first.
                using (SolidBrush bb = new SolidBrush(BackColor)) e.Graphics.FillRectangle(bb, ClientRectangle);

                int pad;
                RectangleF r = Theme.CardInset(Width, Height, out pad);
                // The shadow is drawn only when CardInset leaves padding for it, and is dropped
                // while hovered.
                if (pad > 0 && !hover) Theme.Shadow(e.Graphics, r, Theme.Spf(16f), 2);
                using (SolidBrush fill = new SolidBrush(hover ? Theme.BlueSoft : Theme.White))
                    Theme.FillRounded(e.Graphics, r, Theme.Spf(16f), fill);
                using (Pen line = new Pen(saved ? Theme.Blue : Theme.Line, saved ? Theme.Spf(1.5f) : 1f))
                    Theme.DrawRounded(e.Graphics, r, Theme.Spf(16f), line);

                using (Font fb = Theme.FB(11.5f)) using (SolidBrush tb = new SolidBrush(Theme.Text))
                    e.Graphics.DrawString(dev.Name, fb, tb, Theme.Spf(14f), Theme.Spf(11f));
                using (Font fs = Theme.F(10f)) using (SolidBrush ts = new SolidBrush(Theme.Text2))
                    e.Graphics.DrawString(dev.Mac + (dev.Connected ? "   ·   connected" : ""), fs, ts, Theme.Spf(14f), Theme.Spf(33f));

                if (saved)
                {
                    string pill = "IN USE";
                    using (Font f = Theme.FB(8.5f)) using (StringFormat c = Theme.SF(StringAlignment.Center, StringAlignment.Center))
                    {
                        SizeF ts = e.Graphics.MeasureString(pill, f);
                        float pw = ts.Width + Theme.Spf(18f), ph = Theme.Spf(22f);
                        // The pill is as wide as its text plus side padding, sits 14 units in from
                        // the right edge, and is centred vertically in the row.
                        float px = Width - pw - Theme.Spf(14f), py = (Height - ph) / 2f;
                        using (SolidBrush pb = new SolidBrush(Theme.GreenSoft))
                            Theme.FillRounded(e.Graphics, new RectangleF(px, py, pw, ph), ph / 2f, pb);
                        using (SolidBrush pt = new SolidBrush(Theme.Green))
                            e.Graphics.DrawString(pill, f, pt, new RectangleF(px, py, pw, ph), c);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Rounded, selectable text chip. Selected is a plain field, so whoever changes it must
    /// invalidate the chip to see the new look.
    /// </summary>
    internal class IncomeChip : Control
    {
        public bool Selected;
        private bool hover;

        public IncomeChip(string text, int x, int y, int w)
        {
            Text = text;
            Font = Theme.FB(10f);
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            SetBounds(x, y, w, Theme.Sp(32f));
            Cursor = Cursors.Hand;
            MouseEnter += delegate { hover = true; Invalidate(); };
            MouseLeave += delegate { hover = false; Invalidate(); };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme.SetAA(e.Graphics);
            // Inset by half a pixel so the 1-pixel outline falls on pixel centres and is not
            // clipped at the right and bottom edges.
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            // A selected chip has a tinted fill and no outline. An unselected chip has a white
            // fill, or a tint while hovered, plus a border.
            if (Selected)
            {
                using (SolidBrush b = new SolidBrush(Theme.Hex("#E8DEF8"))) Theme.FillRounded(e.Graphics, r, Theme.Spf(8f), b);
            }
            else
            {
                using (SolidBrush b = new SolidBrush(hover ? Theme.Hex("#F1EEF5") : Theme.White)) Theme.FillRounded(e.Graphics, r, Theme.Spf(8f), b);
                using (Pen p = new Pen(Theme.Line, 1f)) Theme.DrawRounded(e.Graphics, r, Theme.Spf(8f), p);
            }
            using (SolidBrush tb = new SolidBrush(Selected ? Theme.Hex("#1D192B") : Theme.Hex("#49454F")))
            using (StringFormat c = Theme.SF(StringAlignment.Center, StringAlignment.Center))
                e.Graphics.DrawString(Text, Font, tb, r, c);
        }
    }

    /// <summary>
    /// Shared card painting for the period, total and row cards. The transparent background lets
    /// the parent show through the shadow margin.
    /// </summary>
    internal class IncomeCardBase : Control
    {
        public IncomeCardBase()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
        }

        protected void PaintCard(Graphics g)
        {
            Theme.SetAA(g);
            int pad;
            RectangleF r = Theme.CardInset(Width, Height, out pad);
            // The shadow is drawn only when CardInset reports room for it around the card.
            if (pad > 0) Theme.Shadow(g, r, Theme.Spf(16f), 2);
            using (SolidBrush b = new SolidBrush(Theme.White)) Theme.FillRounded(g, r, Theme.Spf(16f), b);
            using (Pen p = new Pen(Theme.Line, 1f)) Theme.DrawRounded(g, r, Theme.Spf(16f), p);
        }
    }

    internal class IncomePeriodCard : IncomeCardBase
    {
        /// <summary>
        /// Changing this field does not repaint the card; the caller must invalidate it.
        /// </summary>
        public string PeriodText = "";

        public IncomePeriodCard()
        {
            Cursor = Cursors.Hand;
            Height = Theme.Sp(48f);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            PaintCard(e.Graphics);
            float ic = Theme.Spf(18f);
            Icons.Draw(e.Graphics, Icons.Glyph.Chart, new RectangleF(Theme.Spf(14f), (Height - ic) / 2, ic, ic), Theme.Blue);
            using (Font f = Theme.FB(11f)) using (SolidBrush b = new SolidBrush(Theme.Text))
            using (StringFormat c = Theme.SF(StringAlignment.Near, StringAlignment.Center))
                e.Graphics.DrawString(PeriodText, f, b, new RectangleF(Theme.Spf(42f), 0, Width - Theme.Spf(74f), Height), c);
            Icons.Draw(e.Graphics, Icons.Glyph.Chevron, new RectangleF(Width - Theme.Spf(32f), (Height - ic) / 2, ic, ic), Theme.Text3);
        }
    }

    internal class IncomeTotalCard : IncomeCardBase
    {
        /// <summary>
        /// Both values are drawn exactly as given, so callers pass in ready-formatted text.
        /// </summary>
        public string Amount = "0 Ks";
        public string CountText = "0 voucher(s)";

        public IncomeTotalCard() { Height = Theme.Sp(66f); }

        protected override void OnPaint(PaintEventArgs e)
        {
            PaintCard(e.Graphics);
            using (Font fl = Theme.F(10f)) using (Font fc = Theme.F(10.5f)) using (SolidBrush b = new SolidBrush(Theme.Text2))
            {
                e.Graphics.DrawString("Total", fl, b, Theme.Spf(16f), Theme.Spf(12f));
                e.Graphics.DrawString(CountText, fc, b, Theme.Spf(16f), Theme.Spf(35f));
            }
            using (Font fa = Theme.FB(19f)) using (SolidBrush b = new SolidBrush(Theme.Green))
            using (StringFormat c = Theme.SF(StringAlignment.Far, StringAlignment.Center))
                e.Graphics.DrawString(Amount, fa, b, new RectangleF(0, 0, Width - Theme.Spf(16f), Height), c);
        }
    }

    internal class IncomeRowCard : IncomeCardBase
    {
        private readonly string day, cnt, amt;
        public IncomeRowCard(string day, int tickets, long total)
        {
            this.day = day;
            cnt = tickets + " voucher(s)";
            // N0 inserts group separators and no decimals for the current culture; in en-US,
            // 1500000 becomes "1,500,000 Ks".
            amt = total.ToString("N0") + " Ks";
            Height = Theme.Sp(56f);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            PaintCard(e.Graphics);
            using (Font fd = Theme.FB(11f)) using (SolidBrush b = new SolidBrush(Theme.Text))
                e.Graphics.DrawString(day, fd, b, Theme.Spf(14f), Theme.Spf(9f));
            using (Font fc = Theme.F(9.5f)) using (SolidBrush b = new SolidBrush(Theme.Text2))
                e.Graphics.DrawString(cnt, fc, b, Theme.Spf(14f), Theme.Spf(30f));
            using (Font fa = Theme.FB(12f)) using (SolidBrush b = new SolidBrush(Theme.Text))
            using (StringFormat c = Theme.SF(StringAlignment.Far, StringAlignment.Center))
                e.Graphics.DrawString(amt, fa, b, new RectangleF(0, 0, Width - Theme.Spf(16f), Height), c);
        }
    }

    /// <summary>
    /// Modal single-date picker. Value starts at the anchor and follows the calendar selection, and
    /// the OK and Cancel buttons set the dialog result.
    /// </summary>
    internal class IncomeDateDialog : Form
    {
        public DateTime Value;
        private readonly MonthCalendar cal;

        public IncomeDateDialog(string title, DateTime anchor)
        {
            // Turns off WinForms automatic scaling, so the sizes set below are used as given.
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = title;
            BackColor = Theme.Bg;
            ClientSize = new System.Drawing.Size(Theme.Sp(300f), Theme.Sp(300f));

            cal = new MonthCalendar();
            cal.MaxSelectionCount = 1;
            // The calendar is set before DateChanged is hooked, so the initial date is not
            // reported; Value is assigned the anchor at the end instead.
            cal.SetDate(anchor);
            cal.Location = new Point(Theme.Sp(16f), Theme.Sp(12f));
            // DateChanged follows the keyboard as well as the mouse; DateSelected is mouse only.
            cal.DateChanged += delegate { Value = cal.SelectionStart; };
            Controls.Add(cal);

            Button ok = SUi.Btn("OK", true, Theme.Sp(146f), Theme.Sp(256f), Theme.Sp(64f), Theme.Sp(30f));
            ok.DialogResult = DialogResult.OK;
            Button cn = SUi.Btn("Cancel", false, Theme.Sp(218f), Theme.Sp(256f), Theme.Sp(82f), Theme.Sp(30f));
            cn.DialogResult = DialogResult.Cancel;
            Controls.Add(ok);
            Controls.Add(cn);
            AcceptButton = ok;
            CancelButton = cn;
            // Cancel does not restore this value. Callers should read Value only after checking
            // for DialogResult.OK.
            Value = anchor;
        }
    }
}
