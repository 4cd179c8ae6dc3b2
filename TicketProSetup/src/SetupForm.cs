/*
 * Installs or updates a Windows desktop application from an executable embedded as a gzip resource
 * in this setup program, through a borderless, custom-painted wizard. The constructor first looks
 * for an existing copy. If one is found, updateMode switches the wizard to three steps (Ready,
 * Updating, Finish); otherwise it runs four (agreement, location, shortcuts, finish). ShowStep
 * sets which page is visible and what the buttons say from the shared step field, and NextClicked
 * moves that field forward. StartInstall hides the wizard behind a progress overlay and starts a
 * Timer. Each tick runs one InstallTick phase: file extraction, then shortcuts and the uninstall
 * registry key, then the final page. While this runs, busy blocks the form from closing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Microsoft.Win32;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TicketProSetup
{
    /// <summary>
    /// All wizard state lives in fields on this form. The pair (updateMode, step) decides which
    /// page is shown, what Next does and what the header and sidebar draw.
    /// </summary>
    class SetupForm : Form
    {
        /// <summary>
        /// Layout units before U.P is applied. The content area is W - SIDEBAR = 880 - 300 = 580
        /// wide, and each page is H - HEADER - BOTTOM = 578 - 82 - 92 = 404 high, which leaves the
        /// bottom strip for the button row.
        /// </summary>
        const float W = 880, H = 578, SIDEBAR = 300, HEADER = 82, BOTTOM = 92, PAD = 36;
        /// <summary>
        /// Because this is a const, Brand.Version must also be a compile-time constant string for
        /// the concatenation to compile. The text is shown read-only on page 1.
        /// </summary>
        const string EULA =
"TICKET PRO - END USER LICENSE AGREEMENT\r\nRelease Version " + Brand.Version + "\r\n\r\nPLEASE READ THIS AGREEMENT CAREFULLY BEFORE INSTALLING OR USING TICKET PRO.\r\n\r\n"
+ "1. GRANT OF LICENSE. Ticket Pro (\"the Software\") is licensed, not sold. Subject to the terms of this Agreement, you are granted a non-exclusive, non-transferable license to install and use the Software on the computers owned or controlled by you for the purpose of managing MikroTik Hotspot billing, ticketing, voucher printing and related services.\r\n\r\n"
+ "2. RESTRICTIONS. You may not reverse engineer, decompile, disassemble, rent, lease, sublicense, distribute or resell the Software, or remove any proprietary notices, except to the extent expressly permitted by applicable law.\r\n\r\n"
+ "3. LICENSING & ACTIVATION. The Software requires a valid account and license key. Licenses are bound to the account and/or device they were issued to and may not be shared beyond the licensed scope.\r\n\r\n"
+ "4. NETWORK & ROUTER ACCESS. To provide its features, the Software connects to MikroTik RouterOS devices that you configure and to the Ticket Pro cloud service. You are responsible for the credentials you enter and for the devices you connect.\r\n\r\n"
+ "5. OWNERSHIP. All title, copyright and intellectual property rights in and to the Software remain with the licensor. This Agreement does not grant you any rights to trademarks or service marks.\r\n\r\n"
+ "6. NO WARRANTY. THE SOFTWARE IS PROVIDED \"AS IS\", WITHOUT WARRANTY OF ANY KIND, EXPRESS OR IMPLIED, INCLUDING BUT NOT LIMITED TO THE WARRANTIES OF MERCHANTABILITY, FITNESS FOR A PARTICULAR PURPOSE AND NON-INFRINGEMENT.\r\n\r\n"
+ "7. LIMITATION OF LIABILITY. IN NO EVENT SHALL THE AUTHOR OR LICENSOR BE LIABLE FOR ANY CLAIM, DAMAGES OR OTHER LIABILITY, WHETHER IN AN ACTION OF CONTRACT, TORT OR OTHERWISE, ARISING FROM, OUT OF OR IN CONNECTION WITH THE SOFTWARE OR THE USE OF THE SOFTWARE.\r\n\r\n"
+ "8. TERM & TERMINATION. This license is effective until terminated. It terminates automatically if you breach any term of this Agreement. On termination you must remove the Software.\r\n\r\n"
+ "By selecting \"I accept the terms of this agreement\" and continuing, you acknowledge that you have read, understood and agree to be bound by this Agreement.";

        /// <summary>
        /// Current page index: 0..3 in install mode and 0..2 in update mode. StepTitle, StepSub,
        /// PaintSidebar and NextClicked all index by it.
        /// </summary>
        int step = 0;
        /// <summary>
        /// updateMode is fixed by DetectInstalled before any control exists and must not change
        /// afterwards, because BuildPages creates different controls for each mode. busy is true
        /// from StartInstall until the timer finishes or fails, and OnFormClosing refuses to close
        /// while it is set.
        /// </summary>
        bool updateMode = false, sameVersion = false, busy = false;
        /// <summary>
        /// installDir starts at the default folder. DetectInstalled may replace it with the found
        /// location, and in install mode step 1 replaces it with the full path typed by the user.
        /// </summary>
        string installDir = Brand.DefaultDir, prevVersion = "";

        DoubleBufferedPanel sidebar, head;
        /// <summary>
        /// In update mode only page1 (summary card) and page4 (finish) receive content; page2 and
        /// page3 stay empty and ShowStep never shows them.
        /// </summary>
        Panel content, page1, page2, page3, page4;
        /// <summary>
        /// Covers the content area while files are written; it is painted entirely by
        /// PaintProgress.
        /// </summary>
        DoubleBufferedPanel progress;
        RButton btnNext, btnBack, btnCancel, btnMin, btnClose, btnBrowse;
        /// <summary>
        /// The four check boxes exist only in install mode and stay null in update mode.
        /// </summary>
        RCheck chkAccept, chkDesktop, chkStart, chkLaunch;
        TextBox txtDir, txtEula;
        Label lblFree;
        Card cardEula, cardUpd;
        /// <summary>
        /// Status text and percentage drawn by PaintProgress. InstallTick updates both and then
        /// invalidates the overlay.
        /// </summary>
        string progStatus = "Preparing setup...";
        int progVal = 6;
        Image imgMark, imgLogo;
        Icon appIcon;
        /// <summary>
        /// A new timer is created by each StartInstall; it is stopped, disposed and set to null
        /// when phase 4 runs or a phase throws.
        /// </summary>
        Timer installer;
        /// <summary>
        /// Index of the next InstallTick phase, 0 through 4. It advances only after a phase
        /// completes without an exception.
        /// </summary>
        int phase = 0;

        /// <summary>
        /// ReleaseCapture and SendMessage serve DragForm; CreateRoundRectRgn and DeleteObject serve
        /// OnResize. Each call site wraps them in try/catch.
        /// </summary>
        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int m, int w, int l);
        [DllImport("gdi32.dll")] static extern IntPtr CreateRoundRectRgn(int l, int t, int r, int b, int w, int h);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr h);

        /// <summary>
        /// Order matters here: DetectInstalled must run before BuildUi, because BuildPages branches
        /// on updateMode, and ShowStep(0) then applies visibility and button captions for the first
        /// page.
        /// </summary>
        public SetupForm()
        {
            Text = "Ticket Pro Setup";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(U.P(W), U.P(H));
            BackColor = Pal.White;
            Font = U.F(10);
            KeyPreview = true;
            MaximizeBox = false;

            // Loaded before the UI because PaintHead draws it; a null result keeps the default
            // form icon.
            appIcon = LoadIco();
            if (appIcon != null) Icon = appIcon;
            imgMark = U.LoadImg("brand_mark_white.png");
            imgLogo = U.LoadImg("logo.png");

            DetectInstalled();
            // The title is set a second time because the mode is known only after DetectInstalled.
            Text = updateMode ? "Ticket Pro Update" : "Ticket Pro Setup";

            BuildUi();
            ShowStep(0);
        }

        /// <summary>Find an existing Ticket Pro install so this runs as an updater.</summary>
        void DetectInstalled()
        {
            string dir = null, ver = null;
            // Checks the machine-wide hive first and the per-user hive second, the same order
            // WriteRegistry uses when it writes, so an entry from either hive is found.
            foreach (RegistryKey root in new RegistryKey[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                try
                {
                    using (RegistryKey k = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Brand.UninstallKey))
                    {
                        // A missing key moves on to the next hive. A key with an empty
                        // InstallLocation also falls through, and a later key then overwrites both
                        // dir and ver.
                        if (k == null) continue;
                        dir = k.GetValue("InstallLocation") as string;
                        ver = k.GetValue("DisplayVersion") as string;
                        if (!string.IsNullOrEmpty(dir)) break;
                    }
                }
                catch { }
            }
            // Handles a copy that sits in the default folder but has no usable registry entry.
            if (string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(Brand.DefaultDir, Brand.ExeName))) dir = Brand.DefaultDir;
            // Update mode also requires the executable to actually exist, so a registry entry
            // pointing at an emptied folder leaves the wizard in install mode.
            if (!string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, Brand.ExeName)))
            {
                updateMode = true;
                installDir = dir;
                // A found copy with no DisplayVersion value is shown as "1.0.0".
                prevVersion = string.IsNullOrEmpty(ver) ? "1.0.0" : ver;
                // This is a plain string comparison: "1.2.0" against "1.2" counts as different and
                // gives "Update" rather than "Reinstall".
                sameVersion = (prevVersion == Brand.Version);
            }
        }

        protected override CreateParams CreateParams
        {
            // ORs one extra class-style bit into the base parameters. WinForms reads CreateParams
            // when the window handle is created, so the bit applies from the first handle onward.
            get { CreateParams cp = base.CreateParams; cp.ClassStyle |= 0x00020000; return cp; }
        }

        /// <summary>
        /// Reads the embedded icon at a size of U.P(32) and returns null on a missing resource or a
        /// decode error. The constructor then keeps the default form icon, and PaintHead draws a
        /// plain filled box instead.
        /// </summary>
        Icon LoadIco()
        {
            try
            {
                // GetManifestResourceStream returns null when no resource has that name, which
                // this check turns into the null result below.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("nstp.ico"))
                    if (s != null) return new Icon(s, U.P(32), U.P(32));
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Fills white directly without calling the base method, so nothing else paints the form
        /// background.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) { using (var b = new SolidBrush(Pal.White)) e.Graphics.FillRectangle(b, ClientRectangle); }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // The region is rebuilt on every resize so the rounded corners follow the new size;
            // the +1 on width and height keeps the right and bottom edges from being clipped by
            // one pixel. Region.FromHrgn copies the region, so the handle is deleted afterwards; the
            // Region setter disposes the Region it replaces.
            try { IntPtr rgn = CreateRoundRectRgn(0, 0, Width + 1, Height + 1, U.P(16), U.P(16)); Region = Region.FromHrgn(rgn); DeleteObject(rgn); } catch { }
        }

        /// <summary>
        /// Sending WM_NCLBUTTONDOWN (0xA1) with HTCAPTION (0x2) after releasing the mouse capture
        /// makes Windows treat the press as a title-bar drag, so the borderless window can be moved
        /// from any panel that hooks this handler. Without user32 (Mono) the window just stays put.
        /// </summary>
        void DragForm(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) { try { ReleaseCapture(); SendMessage(Handle, 0xA1, 0x2, 0); } catch { } } }

        // ---------------------------------------------------------------
        // Build UI
        // ---------------------------------------------------------------
        void BuildUi()
        {
            // Sidebar
            sidebar = new DoubleBufferedPanel(); sidebar.Paint += PaintSidebar; sidebar.MouseDown += DragForm;
            // The sidebar is a direct child of the form; the content panel, and later the overlay,
            // sit to its right at x = SIDEBAR.
            Controls.Add(sidebar);

            // Content card
            content = new Panel(); content.BackColor = Pal.White; content.MouseDown += DragForm;
            Controls.Add(content);

            head = new DoubleBufferedPanel(); head.Paint += PaintHead; head.MouseDown += DragForm;
            content.Controls.Add(head);
            btnClose = MakeWinBtn("close"); btnMin = MakeWinBtn("min");
            head.Controls.Add(btnClose); head.Controls.Add(btnMin);

            page1 = NewPage(); page2 = NewPage(); page3 = NewPage(); page4 = NewPage();
            // Each page forwards mouse-down to DragForm, so any blank area of a page also moves
            // the window.
            foreach (Panel p in new Panel[] { page1, page2, page3, page4 }) { content.Controls.Add(p); p.MouseDown += DragForm; }
            // Must run after the pages exist, because it adds the cards, fields and check boxes
            // into them.
            BuildPages();

            btnNext = new RButton() { Style = BtnStyle.Primary, Text = "Next" };
            // All Next behaviour is centralised in NextClicked, which branches on mode and step.
            btnNext.Click += delegate { NextClicked(); };
            content.Controls.Add(btnNext);
            btnBack = new RButton() { Style = BtnStyle.Outline, Text = "Back" };
            // Steps back by exactly one page. In update mode ShowStep keeps this button disabled.
            btnBack.Click += delegate { if (step > 0) ShowStep(step - 1); };
            content.Controls.Add(btnBack);
            btnCancel = new RButton() { Style = BtnStyle.Ghost, Text = "Cancel" };
            // Asks first and closes only on confirmation. While busy the button is disabled, and
            // OnFormClosing would refuse anyway.
            btnCancel.Click += delegate { if (Msg.Ask(this, updateMode ? "Cancel update?" : "Cancel setup?", updateMode ? "Ticket Pro will not be updated. Close the updater?" : "Ticket Pro has not been installed yet. Close the setup?")) Close(); };
            content.Controls.Add(btnCancel);

            // Progress overlay
            progress = new DoubleBufferedPanel(); progress.BackColor = Pal.White; progress.Visible = false; progress.Paint += PaintProgress;
            Controls.Add(progress);

            // LayoutControls computes every rectangle from the constants rather than the current
            // form size.
            Resize += delegate { LayoutControls(); };
            // ClientSize was set in the constructor before this handler was attached, so that
            // Resize went unhandled; layout is run once here directly.
            LayoutControls();
        }

        RButton MakeWinBtn(string kind)
        {
            // Any kind other than "close" produces the minimize button, both for the label and for
            // the click action below.
            RButton b = new RButton() { Style = BtnStyle.Ghost, Font = U.FB(11) }; b.Text = kind == "close" ? "X" : "-";
            // Close still passes through OnFormClosing. StartInstall also disables both buttons
            // while files are written.
            b.Click += delegate { if (kind == "close") Close(); else WindowState = FormWindowState.Minimized; };
            return b;
        }

        Panel NewPage() { return new Panel() { BackColor = Pal.White }; }

        void BuildPages()
        {
            // 508 is the content width 580 minus PAD on both sides (580 - 36 - 36).
            float left = PAD, contentW = 508;

            // Update mode builds only the summary card on page1 and page4's painting. txtDir, the checkboxes and their
            // pages stay null, which is why later code checks them before use.
            if (updateMode) { BuildUpdatePage(); page4.Paint += PaintFinish; return; }

            // Page 1 - EULA
            cardEula = new Card(); cardEula.Radius = 14;
            // Coordinates are relative to page1: 34 below the header and 268 high, leaving room
            // for the accept box at 324.
            cardEula.SetBounds(U.P(left), U.P(34), U.P(contentW), U.P(268));
            page1.Controls.Add(cardEula);
            txtEula = new TextBox()
            {
                Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None,
                ScrollBars = ScrollBars.Vertical, BackColor = Pal.White, ForeColor = Pal.Text,
                Font = U.F(9.5f), Text = EULA
            };
            // The text box is inset 22 from the card's left and top, and 46 smaller overall, so 24
            // remains on the right and bottom.
            txtEula.SetBounds(U.P(22), U.P(22), cardEula.Width - U.P(46), cardEula.Height - U.P(46));
            cardEula.Controls.Add(txtEula);

            chkAccept = new RCheck() { Text = "I accept the terms of this agreement", Font = U.F(10.5f) };
            chkAccept.SetBounds(U.P(left), U.P(324), U.P(contentW), U.P(28));
            // Next follows the check state. NextClicked checks chkAccept again on step 0, so the
            // button state is not the only gate.
            chkAccept.Click += delegate { btnNext.Enabled = chkAccept.Checked; btnNext.Invalidate(); };
            page1.Controls.Add(chkAccept);

            // Page 2 - Location
            DoubleBufferedPanel dirField = new DoubleBufferedPanel(); dirField.Paint += PaintField;
            // The field is 140 narrower than the row: it ends at 36 + 368 = 404, and Browse starts
            // at 36 + 508 - 128 = 416, leaving a 12 gap.
            dirField.SetBounds(U.P(left), U.P(46), U.P(contentW - 140), U.P(52));
            txtDir = new TextBox()
            {
                BorderStyle = BorderStyle.None, Font = U.F(10), Text = installDir,
                BackColor = Pal.White, ForeColor = Pal.Text
            };
            // The borderless text box sits 16 in from the rounded field's left edge and 15 from
            // its top, with 16 spare on the right so it stays inside the painted outline.
            txtDir.Bounds = new Rectangle(U.P(16), U.P(15), dirField.Width - U.P(32), U.P(24));
            dirField.Controls.Add(txtDir);

            btnBrowse = new RButton() { Style = BtnStyle.Outline, Text = "Browse..." };
            btnBrowse.SetBounds(U.P(left + contentW - 128), U.P(46), U.P(128), U.P(52));
            btnBrowse.Click += delegate
            {
                FolderBrowserDialog d = new FolderBrowserDialog();
                d.Description = "Choose a folder to install Ticket Pro";
                // SafeDir seeds the dialog and falls back to the default folder when the typed
                // text is not a valid path.
                d.SelectedPath = SafeDir();
                if (d.ShowDialog(this) == DialogResult.OK)
                    txtDir.Text = Path.Combine(d.SelectedPath, "Ticket Pro");
                // Disposed only after ShowDialog returns. An exception thrown before this line
                // would skip the disposal.
                d.Dispose();
            };

            // Text is filled by UpdateFree each time step 1 is shown.
            lblFree = new Label(); lblFree.AutoSize = false; lblFree.Font = U.F(9.5f); lblFree.ForeColor = Pal.Text2;
            lblFree.SetBounds(U.P(left), U.P(116), U.P(contentW), U.P(22));

            page2.Controls.Add(dirField);
            page2.Controls.Add(btnBrowse);
            page2.Controls.Add(lblFree);

            // Page 3 - Shortcuts
            chkDesktop = new RCheck() { Text = "Create a desktop shortcut" };
            chkDesktop.Set(true); chkDesktop.Font = U.F(10.5f);
            chkDesktop.SetBounds(U.P(left), U.P(96), U.P(contentW), U.P(28));
            chkStart = new RCheck() { Text = "Create a Start Menu shortcut" };
            chkStart.Set(true); chkStart.Font = U.F(10.5f);
            chkStart.SetBounds(U.P(left), U.P(136), U.P(contentW), U.P(28));
            page3.Controls.Add(chkDesktop);
            page3.Controls.Add(chkStart);

            // Page 4 - Finish
            chkLaunch = new RCheck() { Text = "Launch Ticket Pro now" };
            chkLaunch.Set(true); chkLaunch.Font = U.F(10.5f);
            // positioned by LayoutControls in the lower-left of page 4
            page4.Controls.Add(chkLaunch);
            // The finish page has no child controls apart from chkLaunch; its icon, texts and
            // summary card are drawn on the page surface by PaintFinish.
            page4.Paint += PaintFinish;
        }

        void LayoutControls()
        {
            // cw is the content width (880 - 300 = 580 before scaling) and ch the full window
            // height.
            int cw = U.P(W - SIDEBAR), ch = U.P(H);
            sidebar.Bounds = new Rectangle(0, 0, U.P(SIDEBAR), ch);
            content.Bounds = new Rectangle(U.P(SIDEBAR), 0, cw, ch);
            head.Bounds = new Rectangle(0, 0, cw, U.P(HEADER));

            int pageTop = U.P(HEADER);
            foreach (Panel p in new Panel[] { page1, page2, page3, page4 })
                p.Bounds = new Rectangle(0, pageTop, cw, U.P(H - HEADER - BOTTOM));

            // The overlay covers only the content area, so the sidebar and its step list stay
            // visible during the install.
            progress.Bounds = new Rectangle(U.P(SIDEBAR), 0, cw, ch);

            // Both window buttons are anchored from the content's right edge: close at cw - 46,
            // and minimize 34 further left, leaving a 4 gap between the 30-wide buttons.
            btnClose.SetBounds(cw - U.P(46), U.P(14), U.P(30), U.P(30));
            btnMin.SetBounds(cw - U.P(80), U.P(14), U.P(30), U.P(30));

            // y = 509 places the 46-high buttons inside the bottom strip, which starts at 578 - 92
            // = 486 and ends at 578; the buttons end at 555.
            int by = U.P(509);
            // The buttons are chained right to left. Next ends 36 from the edge (186 - 150); Back
            // starts 130 left of Next, and Cancel 116 left of Back, each leaving a 12 gap.
            btnNext.SetBounds(cw - U.P(186), by, U.P(150), U.P(46));
            btnBack.SetBounds(btnNext.Left - U.P(130), by, U.P(118), U.P(46));
            btnCancel.SetBounds(btnBack.Left - U.P(116), by, U.P(104), U.P(46));
            // chkLaunch is null in update mode, so it is positioned only when it exists.
            if (chkLaunch != null) chkLaunch.SetBounds(U.P(PAD), U.P(348), cw - U.P(72), U.P(28));
        }

        // ---------------------------------------------------------------
        // Header / steps
        // ---------------------------------------------------------------
        string StepTitle()
        {
            if (updateMode)
            {
                string[] u = { sameVersion ? "Reinstall Ticket Pro" : "Update Ticket Pro", "Updating Ticket Pro", "Update Complete" };
                // Math.Min clamps step to the last of the three update-mode titles.
                return u[Math.Min(step, 2)];
            }
            string[] t = { "License Agreement", "Choose Install Location", "Choose Shortcuts", "Setup Complete" };
            // Indexed directly, so step must be 0..3 here.
            return t[step];
        }
        string StepSub()
        {
            if (updateMode)
            {
                string[] u = { "An existing installation was found. Review the details, then continue.", "Replacing the application files. Your saved data is not touched.", "Review the details below and finish the update." };
                // Clamped to 2 in the same way as the update-mode titles.
                return u[Math.Min(step, 2)];
            }
            string[] s = { "Please read the following agreement carefully before installing Ticket Pro.", "Ticket Pro requires about 20 MB of free disk space.", "Create shortcuts so you can open Ticket Pro quickly.", "Review the details below and finish the installation." };
            return s[step];
        }

        /// <summary>
        /// Applies step s to the whole wizard. Callers are Back, NextClicked, and InstallTick when
        /// it finishes or fails.
        /// </summary>
        void ShowStep(int s)
        {
            step = s;
            // The last page index: 2 in update mode and 3 in install mode.
            int finalStep = updateMode ? 2 : 3;
            page1.Visible = (s == 0);
            page2.Visible = !updateMode && s == 1;
            page3.Visible = !updateMode && s == 2;
            page4.Visible = (s == finalStep);
            // Back works only strictly between the first and last page of install mode. For
            // example, s = 2 enables it, but s = 3 disables it because the files are already
            // written.
            btnBack.Enabled = !updateMode && s > 0 && s < finalStep;
            // Install mode gives s = 2 → "Install" and s = 3 → "Finish". Update mode gives s = 0 →
            // "Reinstall" or "Update" depending on sameVersion, and "Finish" afterwards.
            btnNext.Text = !updateMode ? (s == 3 ? "Finish" : (s == 2 ? "Install" : "Next")) : (s == 0 ? (sameVersion ? "Reinstall" : "Update") : "Finish");
            // Returning to step 0, for example via Back, clears the acceptance and disables Next,
            // so the agreement must be accepted again.
            if (!updateMode && s == 0) { chkAccept.Set(false); btnNext.Enabled = false; }
            else btnNext.Enabled = true;
            // Free space is recomputed from whatever path is in the box each time the location
            // page is shown.
            if (!updateMode && s == 1) UpdateFree();
            // The header and sidebar draw from step, so they must repaint when it changes; the
            // buttons are repainted for their new caption and enabled state.
            head.Invalidate(); sidebar.Invalidate();
            btnBack.Invalidate(); btnNext.Invalidate();
        }

        void NextClicked()
        {
            if (updateMode)
            {
                // In update mode the only Next presses are on step 0, which starts the work, and
                // on the finish page. Steps in between are covered by the overlay.
                if (step == 0) StartInstall(); else Finish();
                return;
            }
            if (step == 0)
            {
                // Checked again here even though Next is disabled while the box is unticked.
                if (!chkAccept.Checked) return;
                ShowStep(1);
            }
            else if (step == 1)
            {
                try
                {
                    // The box is read directly, not through SafeDir, whose fallback to the default
                    // folder would hide an empty or invalid entry.
                    string p = txtDir.Text.Trim();
                    if (string.IsNullOrEmpty(p)) { Msg.Info(this, "Install location", "Please choose an install folder."); return; }
                    // GetFullPath turns a relative entry into an absolute one against the current
                    // directory and throws for some malformed paths, which lands in the catch
                    // below.
                    installDir = Path.GetFullPath(p); ShowStep(2);
                }
                catch { Msg.Info(this, "Install location", "That folder path is not valid."); }
            }
            else if (step == 2)
            {
                // Starts the install with the shortcut choices currently set on page 3.
                StartInstall();
            }
            else Finish();
        }

        string SafeDir()
        {
            // Lenient read for display and dialog seeding. GetFullPath throws on an empty string,
            // so a blank box yields the default folder.
            try { return Path.GetFullPath(txtDir.Text.Trim()); } catch { return Brand.DefaultDir; }
        }

        void UpdateFree()
        {
            try
            {
                // SafeDir always returns a full path, so the root is a drive like "C:\" unless the
                // fallback path itself fails.
                string root = Path.GetPathRoot(SafeDir());
                DriveInfo di = new DriveInfo(root);
                // Bytes are converted to GiB; for example, 53,687,091,200 free bytes /
                // 1,073,741,824 gives 50.0.
                double gb = di.AvailableFreeSpace / (1024.0 * 1024 * 1024);
                lblFree.Text = "Free space on " + root + "  -  " + gb.ToString("0.0") + " GB available   (about 20 MB required)";
            }
            catch { lblFree.Text = "Requires about 20 MB of free disk space."; }
        }

        // ---------------------------------------------------------------
        // Painting
        // ---------------------------------------------------------------
        void PaintHead(object s, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            // The whole panel is cleared each time so the previous step's title does not remain.
            using (var b = new SolidBrush(Pal.White)) g.FillRectangle(b, head.ClientRectangle);
            // icon box
            Rectangle ib = new Rectangle(U.P(PAD), U.P(22), U.P(40), U.P(40));
            U.Shadow(g, ib, U.P(11), 4);
            // mark from the app's own icon (fallback: filled box)
            if (appIcon != null)
                using (Bitmap ico = appIcon.ToBitmap())
                using (GraphicsPath p = U.Round(ib, U.P(11)))
                {
                    // Save and Restore undo the rounded clip and interpolation setting, so the
                    // outline and texts drawn after this are not clipped to the icon.
                    var st = g.Save(); g.SetClip(p); g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.DrawImage(ico, ib); g.Restore(st);
                }
            else U.FillRound(g, Pal.Blue, ib, U.P(11));
            U.StrokeRound(g, Pal.Line, ib, U.P(11), 1);
            // Text starts at 92, which is PAD 36 + 40 for the icon + 16 of gap.
            int tx = U.P(92);
            U.Text(g, StepTitle(), U.FB(15), Pal.Text, tx, U.P(22));
            U.Text(g, StepSub(), U.F(9.5f), Pal.Text2, tx, U.P(49));
            // The divider sits 10 above the header's bottom and is inset PAD from both sides.
            using (Pen pen = new Pen(Pal.Line, 1)) g.DrawLine(pen, U.P(PAD), head.Height - U.P(10), head.Width - U.P(PAD), head.Height - U.P(10));
        }

        void PaintField(object s, PaintEventArgs e)
        {
            DoubleBufferedPanel p = (DoubleBufferedPanel)s;
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            // The rectangle is 1 narrower and 3 shorter, starting at y = 1, so the stroked outline
            // stays inside the panel's bounds.
            Rectangle r = new Rectangle(0, 1, p.Width - 1, p.Height - 3);
            U.FillRound(g, Pal.PanelBg, r, U.P(10));
            U.StrokeRound(g, Pal.Line, r, U.P(10), U.P(1.2f));
        }

        void PaintSidebar(object s, PaintEventArgs e)
        {
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            Rectangle r = new Rectangle(0, 0, sidebar.Width, sidebar.Height);
            // The gradient runs at a 62-degree angle, from BlueDeep at the start to Blue at the
            // end.
            using (LinearGradientBrush gb = new LinearGradientBrush(r, Pal.BlueDeep, Pal.Blue, 62f))
                g.FillRectangle(gb, r);

            // decorative orbs
            using (GraphicsPath orb = new GraphicsPath())
            {
                // The ellipse starts above and left of the panel, so only part of this glow shows
                // in the top-left corner.
                orb.AddEllipse(U.P(-60), U.P(-40), U.P(320), U.P(320));
                using (PathGradientBrush pb = new PathGradientBrush(orb))
                { pb.CenterColor = Pal.A(Pal.White, 26); pb.SurroundColors = new Color[] { Pal.A(Pal.White, 0) }; g.FillPath(pb, orb); }
            }

            int markSz = U.P(58);
            if (imgMark != null) { g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.DrawImage(imgMark, U.P(30), U.P(34), markSz, markSz); }
            U.Text(g, "Ticket Pro", U.FB(21), Pal.White, U.P(30), U.P(102));
            U.Text(g, "MIKROTIK HOTSPOT BILLING", U.F(7.5f), Pal.A(Pal.White, 190), U.P(31), U.P(136));
            U.Text(g, "& TICKET MANAGEMENT", U.F(7.5f), Pal.A(Pal.White, 190), U.P(31), U.P(150));

            // version chip
            Rectangle chipR = new Rectangle(U.P(30), U.P(172), U.P(190), U.P(26));
            U.FillRound(g, Pal.A(Pal.White, 38), chipR, U.P(13));
            U.TextW(g, "Release Version " + Brand.Version, U.FB(8.5f), Pal.White, chipR, U.Center());

            // steps
            string[] steps = updateMode ? new string[] { "Ready", "Updating", "Finish" } : new string[] { "Agreement", "Install Location", "Shortcut", "Finish" };
            float sy = U.P(244f);
            for (int i = 0; i < steps.Length; i++)
            {
                // Earlier steps are drawn done (green with a tick), the current one filled white
                // with its number, and later ones as an outline with a faint number.
                bool done = i < step, current = i == step;
                int d = U.P(15);
                // d is the dot radius, so each dot is 30 across before scaling.
                Rectangle dot = new Rectangle(U.P(32), (int)sy, d * 2, d * 2);
                if (current)
                {
                    U.FillRound(g, Pal.White, dot, d);
                    U.TextW(g, (i + 1).ToString(), U.FB(8.5f), Pal.Blue, dot, U.Center());
                }
                else if (done)
                {
                    U.FillRound(g, Pal.Green, dot, d);
                    using (Pen pk = new Pen(Pal.White, U.P(2))) { pk.StartCap = LineCap.Round; pk.EndCap = LineCap.Round;
                        // The three tick points are fractions of d from the dot's corner, so the
                        // tick scales with the dot.
                        g.DrawLines(pk, new PointF[] { new PointF(dot.X + d * 0.55f, dot.Y + d * 1.02f), new PointF(dot.X + d * 0.9f, dot.Y + d * 1.35f), new PointF(dot.X + d * 1.5f, dot.Y + d * 0.62f) }); }
                }
                else
                {
                    using (Pen pr = new Pen(Pal.A(Pal.White, 120), U.P(1.6f))) g.DrawEllipse(pr, dot);
                    U.TextW(g, (i + 1).ToString(), U.FB(8.5f), Pal.A(Pal.White, 170), dot, U.Center());
                }
                Font fL = current ? U.FB(10.5f) : U.F(10.5f);
                // The label is centred vertically on the dot: its top is the dot's centre (sy + d)
                // minus half the font height.
                U.Text(g, steps[i], fL, current ? Pal.White : Pal.A(Pal.White, done ? 220 : 150), U.P(72), sy + d - fL.Height / 2f);
                // Rows are 46 apart from y = 244, so the fourth install-mode step sits at 244 + 3
                // × 46 = 382.
                sy += U.P(46f);
            }
            U.Text(g, "Requires about 20 MB of free disk space", U.F(7.5f), Pal.A(Pal.White, 120), U.P(30), sidebar.Height - U.P(30));
        }

        /// <summary>
        /// In update mode this card is page1's only content, and all of its text is drawn by
        /// PaintUpdateCard.
        /// </summary>
        void BuildUpdatePage()
        {
            float left = PAD, cw = 508;
            cardUpd = new Card(); cardUpd.Radius = 14;
            cardUpd.SetBounds(U.P(left), U.P(34), U.P(cw), U.P(310)); cardUpd.Paint += PaintUpdateCard;
            page1.Controls.Add(cardUpd);
        }

        void PaintUpdateCard(object s, PaintEventArgs e)
        {
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            // Clears the card's whole client area before drawing, so earlier text does not remain.
            using (var b = new SolidBrush(Pal.White)) g.FillRectangle(b, cardUpd.ClientRectangle);
            U.Text(g, sameVersion ? "Ticket Pro is already installed" : "Update Ticket Pro", U.FB(14), Pal.Text, U.P(24), U.P(20));
            U.Text(g, sameVersion
                ? "Reinstall the application files for this version. Your saved data is kept."
                : "An existing installation was found. Your account, license, settings and tickets are kept.",
                U.F(9.5f), Pal.Text2, U.P(24), U.P(48));

            // Each row is a label and a value. prevVersion comes from DetectInstalled, and
            // installDir is the found location.
            string[][] items = { new[] { "Installed version", prevVersion }, new[] { "New version", "Release Version " + Brand.Version }, new[] { "Location", installDir } };
            float my = U.P(92);
            foreach (string[] it in items)
            {
                // Each divider sits 12 above its row; rows are 40 apart starting at 92.
                using (Pen pen = new Pen(Pal.Line, 1)) g.DrawLine(pen, U.P(24), (int)my - U.P(12), cardUpd.Width - U.P(24), (int)my - U.P(12));
                U.Text(g, it[0], U.FB(9.5f), Pal.Text2, U.P(24), my);
                // Values start at x = 170, to the right of the bold label column.
                using (Font f = U.F(9.5f)) U.Text(g, it[1], f, Pal.Text, U.P(170), my);
                my += U.P(40f);
            }
            // The note is 58 high and ends 24 above the card's bottom, inset 24 on each side; with
            // a 310-high card its top is at 228.
            Rectangle note = new Rectangle(U.P(24), cardUpd.Height - U.P(82), cardUpd.Width - U.P(48), U.P(58));
            U.FillRound(g, Pal.BlueLight, note, U.P(10));
            U.Text(g, sameVersion
                ? "The application closes automatically and is replaced with a fresh copy."
                : "The application closes automatically while the files are replaced, then opens again.",
                U.F(9.0f), Pal.BlueDark, U.P(38), note.Y + U.P(14));
            U.Text(g, "Windows will ask for administrator permission once.", U.F(9.0f), Pal.Text2, U.P(38), note.Y + U.P(34));
        }

        void PaintFinish(object s, PaintEventArgs e)
        {
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            float left = PAD, cw = 508;
            int iy = U.P(30), id = U.P(64);
            Rectangle ic = new Rectangle(U.P(left), iy, id, id);
            // A corner radius of half the side turns the square into a circle.
            U.FillRound(g, Pal.GreenSoft, ic, id / 2);
            using (Pen pk = new Pen(Pal.Green, U.P(5)))
            {
                pk.StartCap = LineCap.Round; pk.EndCap = LineCap.Round; pk.LineJoin = LineJoin.Round;
                g.DrawLines(pk, new PointF[] { new PointF(ic.X + id * 0.28f, ic.Y + id * 0.52f), new PointF(ic.X + id * 0.44f, ic.Y + id * 0.68f), new PointF(ic.X + id * 0.74f, ic.Y + id * 0.34f) });
            }
            // Text starts at left + 84 = 120, which is 20 to the right of the 64-wide circle that
            // starts at 36.
            U.Text(g, updateMode ? (sameVersion ? "Reinstall complete" : "Update complete") : "Installation complete", U.FB(16), Pal.Text, U.P(left + 84), iy + U.P(6));
            U.Text(g, updateMode ? "Ticket Pro is now at Release Version " + Brand.Version + ". Your saved data was kept." : "Ticket Pro has been installed successfully.", U.F(10), Pal.Text2, U.P(left + 84), iy + U.P(34));
            // The summary card starts 24 below the circle.
            int dy = iy + id + U.P(24);

            Rectangle info = new Rectangle(U.P(left), dy, U.P(cw), U.P(150));
            U.Shadow(g, info, U.P(14), 5);
            U.FillRound(g, Pal.White, info, U.P(14)); U.StrokeRound(g, Pal.Line, info, U.P(14), 1);
            // Built only in install mode, where the check boxes exist. For example, desktop ticked
            // and Start Menu unticked gives "Desktop". Back is disabled on this page, so the boxes
            // still show what DoLinks applied.
            string shortcuts = (!updateMode && chkDesktop != null && chkStart != null)
                ? (chkDesktop.Checked && chkStart.Checked ? "Desktop + Start Menu" : (chkDesktop.Checked ? "Desktop" : (chkStart.Checked ? "Start Menu" : "none")))
                : "";
            string[][] rows = updateMode
                ? new[] { new[] { "Location", installDir }, new[] { "Version", "Release Version " + Brand.Version }, new[] { "Saved data", "Kept" } }
                : new[] { new[] { "Location", installDir }, new[] { "Version", "Release Version " + Brand.Version }, new[] { "Shortcuts", shortcuts } };
            float ry = dy + U.P(26);
            foreach (string[] r in rows)
            {
                U.Text(g, r[0], U.FB(9.5f), Pal.Text2, U.P(left + 24), ry);
                using (Font f = U.F(9.5f)) U.Text(g, r[1], f, Pal.Text, U.P(left + 130), ry);
                ry += U.P(36);
            }

            if (imgLogo != null) {
                int lsz = U.P(84);
                // The page is the content width (W - SIDEBAR), so the logo's right edge lines up with the card's.
                Rectangle lr = new Rectangle(U.P(W - SIDEBAR - PAD) - lsz, iy + U.P(4), lsz, lsz);
                // The shadow is drawn before the clip so it can extend beyond the logo's rounded
                // outline.
                U.Shadow(g, lr, U.P(16), 6);
                GraphicsState s0 = g.Save(); using (GraphicsPath lp = U.Round(lr, U.P(16))) { g.SetClip(lp); g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.DrawImage(imgLogo, lr); } g.Restore(s0);
                U.StrokeRound(g, Pal.Line, lr, U.P(16), 1);
            }
        }

        void PaintProgress(object s, PaintEventArgs e)
        {
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            using (var b = new SolidBrush(Pal.White)) g.FillRectangle(b, progress.ClientRectangle);
            // The layout centre is raised by 20 so the mark, texts and bar sit slightly above the
            // panel's middle.
            int cx = progress.Width / 2, cy = progress.Height / 2 - U.P(20);
            int mk = U.P(66);
            // A radius of half the size makes this a circle whose bottom edge touches cy; the mark
            // image is drawn 6 in from each side.
            U.FillRound(g, Pal.Blue, new Rectangle(cx - mk / 2, cy - mk, mk, mk), mk / 2);
            if (imgMark != null) { g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.DrawImage(imgMark, cx - mk / 2 + U.P(6), cy - mk + U.P(6), mk - U.P(12), mk - U.P(12)); }

            U.TextW(g, updateMode ? "Updating Ticket Pro..." : "Installing Ticket Pro...", U.FB(14), Pal.Text, new Rectangle(0, cy + U.P(8), progress.Width, U.P(30)), U.Center());
            U.TextW(g, progStatus, U.F(9.5f), Pal.Text2, new Rectangle(0, cy + U.P(38), progress.Width, U.P(24)), U.Center());

            int barW = U.P(360), barH = U.P(10);
            Rectangle track = new Rectangle(cx - barW / 2, cy + U.P(74), barW, barH);
            U.FillRound(g, Pal.Bg, track, barH / 2);
            // progVal maps linearly onto the 360-wide track; for example, 70 gives 252.
            int fill = (int)(barW * (progVal / 100.0));
            // The fill is never narrower than the bar is tall; for example, 2 % gives 7, which is
            // raised to 10.
            if (fill < barH) fill = barH;
            U.FillRound(g, Pal.Blue, new Rectangle(track.X, track.Y, fill, barH), barH / 2);
            U.TextW(g, progVal + " %", U.FB(9), Pal.Text2, new Rectangle(0, track.Bottom + U.P(8), progress.Width, U.P(20)), U.Center());
        }

        // ---------------------------------------------------------------
        // Actual installation
        // ---------------------------------------------------------------
        void StartInstall()
        {
            busy = true;
            if (btnClose != null) btnClose.Enabled = false;
            if (btnMin != null) btnMin.Enabled = false;
            // Hide wizard and show progress
            if (updateMode) { step = 1; page1.Visible = false; page4.Visible = false; head.Invalidate(); sidebar.Invalidate(); }
            // BringToFront puts the overlay above the content panel, which covers the same
            // rectangle.
            progress.Visible = true; progress.BringToFront();
            btnNext.Enabled = false; btnBack.Enabled = false; btnCancel.Enabled = false;
            phase = 0;
            progStatus = updateMode ? "Preparing update..." : "Preparing setup...";
            // 10 % is what shows before the first tick arrives.
            progVal = 10;
            // This is the Windows Forms timer, so ticks run on the UI thread 320 ms apart, and the
            // UI does not respond while DoFiles or DoLinks runs inside a tick.
            installer = new Timer(); installer.Interval = 320; installer.Tick += InstallTick;
            installer.Start();
            progress.Invalidate();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // This blocks every close request while busy, including the header button and Alt+F4.
            if (busy) { e.Cancel = true; return; }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Phase 0 only sets status; 1 writes the files; 2 creates shortcuts and registry entries;
        /// 3 shows 100 %; 4 tears the timer down and shows the last page. Status is set after the
        /// work, so the overlay keeps the previous phase's text while DoFiles runs.
        /// </summary>
        void InstallTick(object s, EventArgs e)
        {
            try
            {
                switch (phase)
                {
                    case 0: progStatus = updateMode ? "Preparing update..." : "Preparing setup..."; progVal = 16; break;
                    case 1: DoFiles(); progStatus = updateMode ? "Updating application files..." : "Installing application files..."; progVal = 70; break;
                    case 2: DoLinks(); progStatus = updateMode ? "Updating shortcuts and registry entries..." : "Creating shortcuts and registry entries..."; progVal = 92; break;
                    case 3: progStatus = "Finalizing..."; progVal = 100; break;
                    case 4:
                        // The timer is stopped and disposed before the final page is shown, so no
                        // further tick can run phase 5.
                        installer.Stop(); installer.Dispose(); installer = null;
                        progress.Visible = false; btnCancel.Enabled = true; busy = false;
                        if (btnClose != null) btnClose.Enabled = true;
                        if (btnMin != null) btnMin.Enabled = true;
                        ShowStep(updateMode ? 2 : 3);
                        // Returning here skips phase++ and the overlay repaint, since the overlay
                        // is now hidden.
                        return;
                }
            }
            catch (Exception ex)
            {
                if (installer != null) { installer.Stop(); installer.Dispose(); installer = null; }
                busy = false;
                if (btnClose != null) btnClose.Enabled = true;
                if (btnMin != null) btnMin.Enabled = true;
                progress.Visible = false; btnBack.Enabled = true; btnNext.Enabled = true; btnCancel.Enabled = true;
                // ShowStep recomputes Back, so in update mode Back ends up disabled again.
                if (updateMode) ShowStep(0);
                Msg.Info(this, "Setup failed", "Could not install Ticket Pro:\n\n" + ex.Message);
                return;
            }
            // Reached only after a phase ran without an exception.
            phase++;
            progress.Invalidate();
        }

        void DoFiles()
        {
            // Creating the folder first means the lock check in StopRunningApp sees a missing file
            // rather than a missing directory.
            Directory.CreateDirectory(installDir);
            // A running executable cannot be opened for writing, so the app is closed before the
            // payload is written.
            StopRunningApp();
            string exePath = Path.Combine(installDir, Brand.ExeName);
            // decompress the bundled app
            Assembly asm = Assembly.GetExecutingAssembly();
            using (Stream gz = asm.GetManifestResourceStream("app_payload.gz"))
            {
                // This message surfaces through InstallTick's catch as the "Setup failed" dialog.
                if (gz == null) throw new Exception("Installer payload is missing.");
                using (GZipStream z = new GZipStream(gz, CompressionMode.Decompress))
                using (FileStream fs = new FileStream(exePath, FileMode.Create, FileAccess.Write))
                    z.CopyTo(fs);
            }
            // the app's settings file goes beside it
            using (Stream cfg = asm.GetManifestResourceStream("app_config"))
            using (FileStream fs = new FileStream(exePath + ".config", FileMode.Create, FileAccess.Write))
                cfg.CopyTo(fs);
            // copy the installer itself as an offline uninstaller
            File.Copy(Application.ExecutablePath, Path.Combine(installDir, "Uninstall.exe"), true);
        }

        /// <summary>Close the running app (if any) and wait until the file is free.</summary>
        void StopRunningApp()
        {
            // Matches processes by executable name without ".exe", wherever they were started
            // from, not only from installDir.
            foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Brand.ExeName)))
            {
                try
                {
                    if (p.HasExited) continue;
                    // Closing the main window is tried first; after 4 s without exit the process
                    // is killed, then waited on for up to 3 s more.
                    p.CloseMainWindow();
                    if (!p.WaitForExit(4000)) p.Kill();
                    p.WaitForExit(3000);
                }
                catch { }
            }
            string exePath = Path.Combine(installDir, Brand.ExeName);
            // Polls up to 24 times at 250 ms, about 6 s, for an exclusive open. If the file is
            // still locked afterwards, the loop just ends and DoFiles' own write throws.
            for (int i = 0; i < 24; i++)
            {
                // A missing executable, as on a fresh install, means there is nothing to wait for.
                try { using (FileStream t = new FileStream(exePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } break; }
                catch (FileNotFoundException) { break; }
                catch { System.Threading.Thread.Sleep(250); }
            }
        }

        void DoLinks()
        {
            string exe = Path.Combine(installDir, Brand.ExeName);
            // Update mode leaves existing shortcuts as they are and only rewrites the uninstall
            // entry.
            if (updateMode) { WriteRegistry(exe); return; }

            string desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Ticket Pro.lnk");
            // Both are the current user's folders, not the all-users ones.
            string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Ticket Pro.lnk");

            // An unticked box removes a shortcut that an earlier install may have left behind.
            if (chkDesktop.Checked) MakeLnk(desktop, exe); else TryDelete(desktop);
            if (chkStart.Checked) MakeLnk(startMenu, exe); else TryDelete(startMenu);
            WriteRegistry(exe);
        }

        /// <summary>
        /// Uses late binding to the Windows Script Host shell COM object, so no interop assembly is
        /// needed. Properties are set by reflection, and nothing is written to disk until Save.
        /// </summary>
        void MakeLnk(string path, string exe)
        {
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
            Type st = sc.GetType();
            st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { exe });
            st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { installDir });
            // ",0" selects the first icon resource in the executable.
            st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { exe + ",0" });
            st.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { Brand.AppName + " - MikroTik Hotspot Billing & Ticket Management" });
            st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
        }

        /// <summary>
        /// Missing files and delete failures are both ignored.
        /// </summary>
        static void TryDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch { } }

        void WriteRegistry(string exe)
        {
            RegistryKey key;
            // Writing the machine-wide key needs administrator rights. CreateSubKey throws without
            // them, and the entry then goes under the current user, which DetectInstalled also
            // reads.
            try { key = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Brand.UninstallKey); }
            catch { key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Brand.UninstallKey); }
            using (key)
            {
                string un = Path.Combine(installDir, "Uninstall.exe");
                key.SetValue("DisplayName", Brand.AppName);
                key.SetValue("DisplayVersion", Brand.Version);
                key.SetValue("DisplayIcon", exe);
                key.SetValue("Publisher", Brand.AppName);
                key.SetValue("InstallLocation", installDir);
                // The path is quoted so spaces in the install folder survive, giving
                // "<installDir>\Uninstall.exe" --uninstall.
                key.SetValue("UninstallString", "\"" + un + "\" --uninstall");
                key.SetValue("QuietUninstallString", "\"" + un + "\" --uninstall");
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // Size is in KB and counts only the executable; for example, 20,971,520 bytes
                // gives 20480.
                try { key.SetValue("EstimatedSize", (int)(new FileInfo(exe).Length / 1024), RegistryValueKind.DWord); } catch { }
                // Stored as an eight-digit year-month-day string.
                try { key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd")); } catch { }
            }
        }

        void Finish()
        {
            // Update mode always relaunches the app; install mode relaunches only when chkLaunch
            // is ticked.
            if (updateMode || (chkLaunch != null && chkLaunch.Checked))
            {
                // The path is passed quoted so spaces in installDir survive. A start failure is
                // ignored and the form still closes.
                try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + Path.Combine(installDir, Brand.ExeName) + "\"")); } catch { }
            }
            // busy is already false once the final page is reached, so OnFormClosing lets this
            // close through.
            Close();
        }
    }
}
