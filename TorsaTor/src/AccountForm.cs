/*
 * Builds the account page: the signed-in email, license state and router limit read from
 * AccountStore, plus actions to activate a license key, pull routers from the cloud, switch
 * account or sign out. The form works either as a standalone dialog or, after SetEmbedded, inside
 * a host; in that mode Back and closing raise BackRequested instead of closing. Network calls run
 * on the thread pool through Bg, and their results come back to the UI thread through Ui, while
 * Busy disables the action buttons. Signing out clears the account store and saves an empty router
 * list before raising SignOutRequested. The file also holds the outlined action button, the
 * switch-account dialog and a helper that picks a Myanmar font for Burmese text.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TorsaTor
{
    /// <summary>Account page — profile, license key, router sync, switch / sign out.</summary>
    public class AccountForm : Form, IEmbedPage
    {
        /// <summary>
        /// Design width of the centred content column, before scaling by Theme.Sp. BuildColumn and
        /// LayoutBody both use it, so the column's children and its bounds stay the same width.
        /// </summary>
        private const int ColW = 520;

        /// <summary>
        /// Set only by SetEmbedded; it makes the Back button and OnFormClosing raise BackRequested
        /// instead of closing the form.
        /// </summary>
        public bool Embedded;
        public event EventHandler BackRequested;
        /// <summary>Fired after a real sign-out (session cleared & routers wiped) — host returns to the login screen.</summary>
        public event EventHandler SignOutRequested;

        private PageHeader header;
        private Panel body;
        private Panel col;
        private Label lblEmail;
        private Label lblLicense;
        private Label lblLimit;
        private Label lblStatus;
        private TextBox edKey;
        private PrimaryButton btnActivate;
        private AccButton btnSync;
        private AccButton btnSwitch;
        private AccButton btnSignOut;
        /// <summary>
        /// True while edKey shows the placeholder rather than user input. The focus handlers and a
        /// successful DoActivate must keep it in step with edKey's text and colour, because
        /// DoActivate reads it to treat the placeholder as an empty key.
        /// </summary>
        private bool keyPh = true;

        public AccountForm()
        {
            BuildUi();
        }

        /// <summary>
        /// Turns the form into a child control for a host container; TopLevel must be false before
        /// a Form can be parented. The UI already exists from the constructor, so the column is
        /// re-centred here.
        /// </summary>
        public void SetEmbedded()
        {
            Embedded = true;
            TopLevel = false;
            FormBorderStyle = FormBorderStyle.None;
            MinimumSize = Size.Empty;
            ShowIcon = false;
            Dock = DockStyle.Fill;
            if (body != null) LayoutBody();
        }

        // ---------- UI build ----------

        private void BuildUi()
        {
            // Sizes are scaled explicitly through Theme.Sp rather than by WinForms auto scaling.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Ticket Pro  ·  Account";
            Icon = Theme.LoadIcon();
            BackColor = Theme.Bg;
            Font = Theme.F(9.75f);
            ClientSize = new Size(Theme.Sp(560), Theme.Sp(660));
            DoubleBuffered = true;

            header = new PageHeader();
            header.Dock = DockStyle.Top;
            header.Height = Theme.Sp(84);
            header.Title = "Account";
            header.Subtitle = "Cloud account & license";
            // Embedded: ask the host to navigate back. Standalone: close the dialog.
            header.BackClicked += (s, e) =>
            {
                if (Embedded)
                {
                    if (BackRequested != null) BackRequested(this, EventArgs.Empty);
                }
                else Close();
            };

            body = new Panel();
            body.Dock = DockStyle.Fill;
            body.BackColor = Theme.Bg;
            body.AutoScroll = true;
            // Re-centre the column each time the scrolling body changes size.
            body.Resize += (s, e) => LayoutBody();

            col = new Panel();
            col.BackColor = Theme.Bg;
            // Only the width is fixed here; BuildColumn sets the height once every control is
            // placed, which gives AutoScroll its range.
            col.Width = Theme.Sp(ColW);
            body.Controls.Add(col);

            BuildColumn();
            Controls.Add(body);
            // The header is added last, so it docks first and takes the top strip, and the Fill
            // body gets the space below it.
            Controls.Add(header);

            // Shows the cached values at once, then RefreshProfile fetches from the cloud and
            // renders again when the result arrives.
            Shown += (s, e) => { LayoutBody(); Render(); RefreshProfile(); };
        }

        private void LayoutBody()
        {
            if (body == null || col == null) return;
            int w = Theme.Sp(ColW);
            // Centres the column, clamped to a 12-unit left margin. At scale 1, a 600-wide body
            // gives x = (600 - 520) / 2 = 40; a 500-wide body gives -10, clamped to 12, so the
            // column runs past the right edge and the body's AutoScroll takes over.
            int x = (body.ClientSize.Width - w) / 2;
            if (x < Theme.Sp(12)) x = Theme.Sp(12);
            col.SetBounds(x, Theme.Sp(10), w, col.Height);
        }

        private void BuildColumn()
        {
            int cw = Theme.Sp(ColW);
            // All controls are placed at absolute positions inside col, with y as a running top.
            // At scale 1, inner = 520 - 2 * 16 = 488.
            int pad = Theme.Sp(16), inner = cw - pad * 2;
            int y = 0;

            // Profile card
            NstpCard card = new NstpCard();
            card.SetBounds(pad, y, inner, Theme.Sp(172));
            // Inner padding and content width inside each card: 488 - 32 = 456 at scale 1.
            int cp = Theme.Sp(16), ci = inner - cp * 2;
            card.Controls.Add(MkLabel("Signed in as", Theme.F(11f), Theme.Text2, cp, Theme.Sp(14), ci, Theme.Sp(16)));
            lblEmail = MkLabel("", Theme.FB(15f), Theme.Text, cp, Theme.Sp(32), ci, Theme.Sp(24));
            card.Controls.Add(lblEmail);
            Panel line = new Panel();
            line.BackColor = Theme.Line;
            line.SetBounds(cp, Theme.Sp(66), ci, 1);
            card.Controls.Add(line);
            card.Controls.Add(MkLabel("License", Theme.F(11f), Theme.Text2, cp, Theme.Sp(82), ci, Theme.Sp(16)));
            lblLicense = MkLabel("", Theme.FB(14f), Theme.Text, cp, Theme.Sp(100), ci, Theme.Sp(22));
            card.Controls.Add(lblLicense);
            card.Controls.Add(MkLabel("Router limit", Theme.F(11f), Theme.Text2, cp, Theme.Sp(128), ci, Theme.Sp(16)));
            lblLimit = MkLabel("", Theme.FB(14f), Theme.Text, cp, Theme.Sp(146), ci, Theme.Sp(22));
            card.Controls.Add(lblLimit);
            col.Controls.Add(card);
            // Next card starts below this one plus a 12-unit gap: 172 + 12 = 184 at scale 1.
            y += card.Height + Theme.Sp(12);

            // License activation card
            NstpCard licCard = new NstpCard();
            licCard.SetBounds(pad, y, inner, Theme.Sp(132));
            Panel keyWrap = new Panel();
            keyWrap.BackColor = Theme.White;
            keyWrap.SetBounds(cp, Theme.Sp(16), ci, Theme.Sp(46));
            // The text box has no border of its own; this wrapper paints a rounded one-pixel
            // outline around it.
            keyWrap.Paint += (s, e) =>
            {
                Theme.SetAA(e.Graphics);
                Panel p = (Panel)s;
                RectangleF r = new RectangleF(0.5f, 0.5f, p.Width - 1, p.Height - 1);
                using (Pen pen = new Pen(Theme.Line, 1f)) Theme.DrawRounded(e.Graphics, r, Theme.Spf(10), pen);
            };
            edKey = new TextBox();
            edKey.BorderStyle = BorderStyle.None;
            edKey.Font = Theme.F(11f);
            edKey.BackColor = Theme.White;
            edKey.ForeColor = Theme.Text3;
            edKey.CharacterCasing = CharacterCasing.Upper;
            edKey.Text = "Enter license key";
            edKey.SetBounds(Theme.Sp(14), Theme.Sp(14), ci - Theme.Sp(28), Theme.Sp(20));
            // Clears the placeholder only while it is showing, so real input is never wiped on
            // refocus.
            edKey.GotFocus += (s, e) =>
            {
                if (keyPh) { keyPh = false; edKey.Text = ""; edKey.ForeColor = Theme.Text; }
            };
            edKey.LostFocus += (s, e) =>
            {
                // A blank or whitespace-only entry brings the placeholder back and marks the field
                // as empty again.
                if (edKey.Text.Trim().Length == 0) { keyPh = true; edKey.Text = "Enter license key"; edKey.ForeColor = Theme.Text3; }
            };
            keyWrap.Controls.Add(edKey);
            licCard.Controls.Add(keyWrap);

            btnActivate = new PrimaryButton("Activate");
            btnActivate.Height = Theme.Sp(46);
            btnActivate.SetBounds(cp, Theme.Sp(70), ci, Theme.Sp(46));
            btnActivate.Click += (s, e) => DoActivate();
            licCard.Controls.Add(btnActivate);
            col.Controls.Add(licCard);
            y += licCard.Height + Theme.Sp(12);

            // Sync / switch / sign out
            btnSync = new AccButton("Sync routers from cloud", false, false);
            btnSync.SetBounds(pad, y, inner, Theme.Sp(46));
            btnSync.Click += (s, e) => Sync();
            col.Controls.Add(btnSync);
            y += btnSync.Height + Theme.Sp(12);

            btnSwitch = new AccButton("Switch Account", false, false);
            btnSwitch.SetBounds(pad, y, inner, Theme.Sp(46));
            btnSwitch.Click += (s, e) => ShowSwitch();
            col.Controls.Add(btnSwitch);
            y += btnSwitch.Height + Theme.Sp(8);

            // The last argument true selects the red text style in AccButton.
            btnSignOut = new AccButton("Sign Out", false, true);
            btnSignOut.SetBounds(pad, y, inner, Theme.Sp(46));
            btnSignOut.Click += (s, e) => DoSignOut();
            col.Controls.Add(btnSignOut);
            y += btnSignOut.Height + Theme.Sp(6);

            lblStatus = MkLabel("", Theme.F(10f), Theme.Text2, pad, y, inner, Theme.Sp(20));
            lblStatus.TextAlign = ContentAlignment.MiddleCenter;
            col.Controls.Add(lblStatus);
            y += lblStatus.Height + Theme.Sp(20);

            // The column's height is the total of all rows and gaps; LayoutBody keeps this height
            // and only moves the column.
            col.Height = y;
        }

        /// <summary>
        /// Builds a fixed-size, transparent, left-centred label at the given absolute position.
        /// </summary>
        private static Label MkLabel(string text, Font f, Color c, int x, int y, int w, int h)
        {
            Label l = new Label();
            l.Text = text;
            l.Font = f;
            l.ForeColor = c;
            l.BackColor = Color.Transparent;
            l.AutoSize = false;
            // Never shorter than one line of its font: Mono draws nothing in a label shorter than
            // that, which hid the captions and the licence and limit values.
            l.SetBounds(x, y, w, Math.Max(h, f.Height + 1));
            l.TextAlign = ContentAlignment.MiddleLeft;
            return l;
        }

        // ---------- render ----------

        private void Render()
        {
            // Reads only the locally stored account, with no network call. An empty email shows a
            // dash, and a router limit of zero or below shows "Unlimited".
            string em = AccountStore.Email();
            lblEmail.Text = string.IsNullOrEmpty(em) ? "—" : em;
            lblLicense.Text = LicenseText();
            int max = AccountStore.MaxRouters();
            lblLimit.Text = max > 0 ? max.ToString() : "Unlimited";
        }

        /// <summary>
        /// The order of checks decides the label: admin wins over any key, then a missing key, then
        /// the expiry. An expiry that parses and has passed gives "Expired"; a future one gives
        /// "Active · expires" with the local date; a missing or unparseable expiry reads plain
        /// "Active".
        /// </summary>
        private static string LicenseText()
        {
            if (AccountStore.IsAdmin()) return "Admin";
            string key = AccountStore.LicenseKey();
            if (string.IsNullOrEmpty(key)) return "Not activated";
            DateTime exp;
            if (AccountStore.TryIso(AccountStore.LicenseExpiresAt(), out exp))
            {
                if (DateTime.UtcNow >= exp) return "Expired";
                return "Active · expires " + exp.ToLocalTime().ToString("yyyy-MM-dd");
            }
            return "Active";
        }

        private void Status(string s)
        {
            // Guard for calls that arrive before the column has been built.
            if (lblStatus != null) lblStatus.Text = s;
        }

        // ---------- actions ----------

        /// <summary>Pull the latest profile (license / expiry / router limit) and re-render.</summary>
        private void RefreshProfile()
        {
            string uid = AccountStore.Uid();
            // Without a stored user id there is nothing to fetch, so only the cached values are
            // shown.
            if (string.IsNullOrEmpty(uid)) { Render(); return; }
            Bg(delegate
            {
                CloudDb.ProfileResult pr = null;
                // Any failure leaves pr null, and the page keeps the cached license values.
                try { pr = CloudDb.ReadProfile(AccountStore.FreshToken(), uid); } catch { }
                Ui(delegate
                {
                    // An admin's stored license is never overwritten by the profile. The save runs
                    // on the UI thread inside Ui, so it is skipped when the form is already
                    // disposed when the result comes back.
                    if (pr != null && pr.Ok && !AccountStore.IsAdmin())
                    {
                        AccountStore.SaveLicense(pr.LicenseKey, pr.LicenseExpiresAt, pr.MaxRouters, pr.Role, pr.BoundSN);
                    }
                    Render();
                });
            });
        }

        private void DoActivate()
        {
            // The placeholder counts as no key; real input is trimmed and upper-cased invariantly
            // before sending.
            string key = keyPh ? "" : (edKey.Text ?? "").Trim().ToUpperInvariant();
            if (key.Length == 0) { Status("Enter license key"); return; }
            Busy(true, "Activating...");
            // Read on the UI thread before the work is queued, so the background step uses the id
            // as it was when Activate was clicked.
            string uid = AccountStore.Uid();
            Bg(delegate
            {
                // A thrown exception goes on to Bg, which shows it on the status line. The buttons
                // are given back first, as the refused path below does, so the page stays usable.
                CloudDb.LicenseResult lr;
                try { lr = CloudDb.Activate(AccountStore.FreshToken(), key); }
                catch { Ui(delegate { Busy(false, null); }); throw; }
                // After a successful activation, a failure to re-read the profile is ignored; the
                // activation is still reported, and the stored values may stay old until the next
                // refresh.
                if (lr.Ok)
                {
                    // re-read the profile so the stored license is current
                    try
                    {
                        CloudDb.ProfileResult pr = CloudDb.ReadProfile(AccountStore.FreshToken(), uid);
                        if (pr != null && pr.Ok)
                            AccountStore.SaveLicense(pr.LicenseKey, pr.LicenseExpiresAt, pr.MaxRouters, pr.Role, pr.BoundSN);
                    }
                    catch { }
                }
                Ui(delegate
                {
                    Busy(false, null);
                    // On success the field goes back to its placeholder state and the labels are
                    // redrawn from the store; on refusal the typed key stays in the box.
                    if (lr.Ok)
                    {
                        keyPh = true; edKey.Text = "Enter license key"; edKey.ForeColor = Theme.Text3;
                        Render();
                        Status("License activated");
                    }
                    else
                    {
                        // Shows the server's error text, owned by the top-level window so the box
                        // is modal to the right form when embedded.
                        MessageBox.Show(DialogOwner(), lr.Error, "Activate License", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                });
            });
        }

        private void Sync()
        {
            Busy(true, "Syncing...");
            Bg(delegate
            {
                // A negative result counts as a failed sync; any other value is shown as the
                // number of routers pulled.
                int n = RouterSync.Pull();
                Ui(delegate
                {
                    Busy(false, null);
                    Status(n < 0 ? "Could not sync — check your connection" : "Routers synced (" + n + ")");
                });
            });
        }

        private void ShowSwitch()
        {
            // Only the "Add another account" choice leads anywhere; Cancel or closing the dialog
            // leaves the session as it is.
            using (SwitchAccountDialog d = new SwitchAccountDialog())
            {
                d.ShowDialog(DialogOwner());
                if (d.AddAnother) SignOutToLogin();
            }
        }

        private void DoSignOut()
        {
            // Asks for confirmation first; anything but OK leaves the account and routers
            // unchanged.
            DialogResult d = MessageBox.Show(DialogOwner(),
                "You will need your email and password to sign in again on this device.",
                "Sign out?", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            if (d != DialogResult.OK) return;
            // Clears the account, replaces the saved routers with an empty list, then tells the
            // host, in the same order as SignOutToLogin but after a prompt.
            AccountStore.Clear();
            RouterStore.Save(new System.Collections.Generic.List<RouterConfig>());
            if (SignOutRequested != null) SignOutRequested(this, EventArgs.Empty);
        }

        private void SignOutToLogin()
        {
            AccountStore.Clear();
            RouterStore.Save(new System.Collections.Generic.List<RouterConfig>());
            if (SignOutRequested != null) SignOutRequested(this, EventArgs.Empty);
        }

        private void Busy(bool on, string label)
        {
            // Guard for calls made before the buttons exist.
            if (btnActivate == null) return;
            btnActivate.Enabled = !on;
            btnSync.Enabled = !on;
            btnSwitch.Enabled = !on;
            btnSignOut.Enabled = !on;
            // The Activate button's caption also shows progress for every action, so a sync shows
            // "Syncing..." on it; a null or empty label restores "Activate".
            btnActivate.Text = string.IsNullOrEmpty(label) ? "Activate" : label;
        }

        private void Bg(Action work)
        {
            // Runs the work on a thread-pool thread; any exception it throws ends up as its
            // message on the status line.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                try { work(); }
                catch (Exception ex) { Ui(delegate { Status(ex.Message); }); }
            });
        }
        private void Ui(Action a)
        {
            try
            {
                // Queues the action on the UI thread, and drops it when the handle is missing or
                // the form is disposed. Exceptions from BeginInvoke during teardown are swallowed.
                if (IsHandleCreated && !IsDisposed)
                    BeginInvoke((MethodInvoker)delegate { a(); });
            }
            catch { }
        }

        /// <summary>Owner for modal dialogs: the nearest top-level form up the parent chain, else this form.</summary>
        private IWin32Window DialogOwner()
        {
            // When embedded, this form is not top-level, so the walk climbs the parents to the
            // host form.
            for (Control p = this; p != null; p = p.Parent)
            {
                Form f = p as Form;
                if (f != null && f.TopLevel) return f;
            }
            return this;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // An embedded page never really closes: the close is cancelled and BackRequested is
            // raised later on the message loop, after this closing event has finished. The handler
            // is copied first so a later unsubscribe cannot null it between check and call.
            if (Embedded)
            {
                e.Cancel = true;
                EventHandler h = BackRequested;
                if (h != null) { try { BeginInvoke((MethodInvoker)delegate { h(this, EventArgs.Empty); }); } catch { } }
                return;
            }
            base.OnFormClosing(e);
        }
    }

    /// <summary>Account action button — outlined blue, or red text for Sign Out.</summary>
    internal class AccButton : Control
    {
        /// <summary>
        /// Picks the red text-only style; hover and down track the mouse for painting.
        /// </summary>
        private readonly bool danger;
        private bool hover, down;

        public AccButton(string text, bool primary, bool danger)
        {
            this.danger = danger;
            Text = text;
            // The control paints itself fully and double-buffered, with a redraw on each resize.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Bg;
            Font = Theme.FB(11f);
            Cursor = Cursors.Hand;
            MouseEnter += (s, e) => { hover = true; Invalidate(); };
            // Leaving the button also drops the pressed state, so it cannot stay drawn as pressed.
            MouseLeave += (s, e) => { hover = false; down = false; Invalidate(); };
            MouseDown += (s, e) => { down = true; Invalidate(); };
            MouseUp += (s, e) => { down = false; Invalidate(); };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme.SetAA(e.Graphics);
            Graphics g = e.Graphics;
            // The whole rectangle is filled with the page background first, because the rounded
            // shape leaves the corners uncovered.
            using (SolidBrush bg = new SolidBrush(Theme.Bg)) g.FillRectangle(bg, ClientRectangle);
            // The half-pixel inset keeps the one-pixel stroke inside the control's bounds.
            RectangleF rect = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            float r = Theme.Spf(12);
            // Red style: no outline, a soft red fill on hover, and no separate pressed look.
            if (danger)
            {
                if (hover) using (SolidBrush b = new SolidBrush(Theme.RedSoft)) Theme.FillRounded(g, rect, r, b);
                PaintText(g, Theme.Red);
                return;
            }
            if (hover) using (SolidBrush b = new SolidBrush(Theme.BlueSoft)) Theme.FillRounded(g, rect, r, b);
            // Blue style: outline and text turn darker while the mouse button is down.
            using (Pen pen = new Pen(down ? Theme.BlueDark : Theme.Blue, 1.2f)) Theme.DrawRounded(g, rect, r, pen);
            PaintText(g, down ? Theme.BlueDark : Theme.Blue);
        }

        private void PaintText(Graphics g, Color c)
        {
            using (SolidBrush t = new SolidBrush(c))
            using (StringFormat sf = Theme.SF(StringAlignment.Center, StringAlignment.Center))
                g.DrawString(Text, Font, t, new RectangleF(0, 0, Width, Height), sf);
        }
    }

    /// <summary>"Switch Account" — shows the signed-in account
    /// or adds another account (signs out to the login screen).</summary>
    internal class SwitchAccountDialog : Form
    {
        /// <summary>
        /// Read by the caller after ShowDialog; only a click on the add row sets it.
        /// </summary>
        public bool AddAnother;

        public SwitchAccountDialog()
        {
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Ticket Pro  ·  Switch Account";
            Icon = Theme.LoadIcon();
            BackColor = Theme.White;
            ClientSize = new Size(Theme.Sp(440), Theme.Sp(340));
            DoubleBuffered = true;

            // Rows are stacked at absolute positions with y as a running top, 20 units in from
            // each side.
            int x = Theme.Sp(20), w = ClientSize.Width - Theme.Sp(40), y = Theme.Sp(12);
            Panel grab = new Panel(); grab.BackColor = Theme.Line;
            // Small centred bar near the top edge, used only for decoration.
            grab.SetBounds((ClientSize.Width - Theme.Sp(44)) / 2, y, Theme.Sp(44), Theme.Sp(4)); Controls.Add(grab);
            y += Theme.Sp(22);
            Controls.Add(Mk("Switch Account", Theme.FB(16f), Theme.Text, x, y, w, Theme.Sp(26))); y += Theme.Sp(28);
            Controls.Add(Mk("Jump between signed-in accounts. Each keeps its own routers.", Theme.F(10.5f), Theme.Text2, x, y, w, Theme.Sp(20)));
            y += Theme.Sp(30);

            // current account row
            string em = AccountStore.Email();
            Panel row = new Panel();
            row.BackColor = Theme.White;
            row.SetBounds(x, y, w, Theme.Sp(56));
            Controls.Add(row);
            Label avatar = new Label();
            avatar.Text = Initials(em);
            avatar.Font = Theme.FB(15f);
            avatar.ForeColor = Theme.White;
            avatar.TextAlign = ContentAlignment.MiddleCenter;
            avatar.SetBounds(0, Theme.Sp(8), Theme.Sp(40), Theme.Sp(40));
            avatar.Paint += delegate(object s, PaintEventArgs e)
            {
                Theme.SetAA(e.Graphics);
                RectangleF r = new RectangleF(0, 0, ((Label)s).Width, ((Label)s).Height);
                // A radius of 20 on a 40-unit square fills a full circle.
                using (SolidBrush b = new SolidBrush(Theme.Blue)) Theme.FillRounded(e.Graphics, r, Theme.Spf(20), b);
            };
            row.Controls.Add(avatar);
            row.Controls.Add(Mk(string.IsNullOrEmpty(em) ? "—" : em, Theme.FB(11.5f), Theme.Text, Theme.Sp(52), Theme.Sp(9), w - Theme.Sp(64), Theme.Sp(20)));
            row.Controls.Add(Mk("Signed in now", Theme.F(9.5f), Theme.Blue, Theme.Sp(52), Theme.Sp(30), w - Theme.Sp(64), Theme.Sp(18)));
            y += row.Height + Theme.Sp(6);

            Panel sep = new Panel(); sep.BackColor = Theme.Line; sep.SetBounds(x, y, w, 1); Controls.Add(sep); y += Theme.Sp(8);

            // add another account
            Panel add = new Panel();
            add.BackColor = Theme.White;
            add.Cursor = Cursors.Hand;
            add.SetBounds(x, y, w, Theme.Sp(56));
            Label plus = new Label();
            plus.Text = "+";
            plus.Font = Theme.FB(17f);
            plus.ForeColor = Theme.Blue;
            plus.TextAlign = ContentAlignment.MiddleCenter;
            plus.SetBounds(0, Theme.Sp(8), Theme.Sp(40), Theme.Sp(40));
            plus.Paint += delegate(object s, PaintEventArgs e)
            {
                Theme.SetAA(e.Graphics);
                RectangleF r = new RectangleF(0, 0, ((Label)s).Width, ((Label)s).Height);
                using (SolidBrush b = new SolidBrush(Theme.BlueLight)) Theme.FillRounded(e.Graphics, r, Theme.Spf(20), b);
            };
            add.Controls.Add(plus);
            add.Controls.Add(Mk("Add another account", Theme.FB(11.5f), Theme.Blue, Theme.Sp(52), Theme.Sp(18), w - Theme.Sp(64), Theme.Sp(20)));
            add.Click += delegate { AddAnother = true; Close(); };
            // Child labels take their own clicks, so each child gets the same handler as the row
            // itself.
            foreach (Control c in add.Controls) c.Click += delegate { AddAnother = true; Close(); };
            Controls.Add(add);
            y += add.Height + Theme.Sp(6);

            Label cancel = Mk("Cancel", Theme.FB(11.5f), Theme.Text2, x, y, w, Theme.Sp(40));
            cancel.TextAlign = ContentAlignment.MiddleCenter;
            cancel.Cursor = Cursors.Hand;
            // Closes with AddAnother still false, so the caller does nothing.
            cancel.Click += delegate { Close(); };
            Controls.Add(cancel);
        }

        /// <summary>
        /// Returns the first character of the trimmed email in upper case, such as "M" for an email
        /// starting with "m", or "?" when the email is empty.
        /// </summary>
        private static string Initials(string email)
        {
            if (string.IsNullOrEmpty(email)) return "?";
            return email.Trim().Substring(0, 1).ToUpperInvariant();
        }

        /// <summary>
        /// Same as AccountForm's label helper but without the one-line minimum height.
        /// </summary>
        private static Label Mk(string text, Font f, Color c, int x, int y, int w, int h)
        {
            Label l = new Label();
            l.Text = text;
            l.Font = f;
            l.ForeColor = c;
            l.BackColor = Color.Transparent;
            l.AutoSize = false;
            l.SetBounds(x, y, w, h);
            l.TextAlign = ContentAlignment.MiddleLeft;
            return l;
        }
    }

    /// <summary>Picks the Myanmar-capable UI font when the text contains Burmese characters.</summary>
    internal static class NsMyanmar
    {
        /// <summary>
        /// True as soon as any character falls in U+1000 to U+109F, the Myanmar Unicode block; null
        /// or empty gives false.
        /// </summary>
        public static bool Has(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c >= '\u1000' && c <= '\u109F') return true;
            }
            return false;
        }

        public static Font F(float design)
        {
            // If creating the font throws, the theme's regular font at the same size is used.
            try { return new Font("Myanmar Text", design, FontStyle.Regular, GraphicsUnit.Point); }
            catch { return Theme.F(design); }
        }

        public static Font FB(float design)
        {
            try { return new Font("Myanmar Text", design, FontStyle.Bold, GraphicsUnit.Point); }
            catch { return Theme.FB(design); }
        }

        /// <summary>
        /// Chooses the font from the text it will show: the Myanmar family when the sample holds
        /// Burmese characters, the theme font otherwise, in bold or regular as asked.
        /// </summary>
        public static Font For(string sample, float design, bool bold)
        {
            if (Has(sample)) return bold ? FB(design) : F(design);
            return bold ? Theme.FB(design) : Theme.F(design);
        }
    }
}
