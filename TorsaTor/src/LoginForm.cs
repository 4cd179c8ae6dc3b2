/*
 * Runs a sign-in and sign-up window: it checks the email and password, runs the cloud auth call on
 * a background thread, and posts the result back to the UI thread with BeginInvoke. On success it
 * saves the session and password, seeds a profile after sign-up, then reads the profile on another
 * worker thread. That read decides between a removal error, the license dialog and the router
 * list. Reflow lays out the card by hand from top to bottom and runs again on resize, on show and
 * on mode change. While a request is in flight, a one-second timer swaps in stronger slow-network
 * notices.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TorsaTor {
    public class LoginForm : Form {
        const string BRAND_SUBTITLE = "MikroTik Ticket Manager";
        const string VERSION_LABEL  = "Release Version 1.0.2";
        const string TITLE        = "Ticket Pro";
        const string SUB_SIGNIN   = "Sign in to your account";
        const string SUB_SIGNUP   = "Create Account";
        const string L_EMAIL      = "Email";
        const string L_PASSWORD   = "Password";
        const string H_EMAIL      = "you@example.com";
        const string H_PASS       = "••••••••";
        const string B_SIGNIN     = "Sign In";
        const string B_SIGNUP     = "Create Account";
        const string T_TO_SIGNIN  = "Already have an account? Sign in";
        const string T_TO_SIGNUP  = "New here? Create an account";
        const string N_SIGNING_IN = "Signing in…";
        const string N_SIGNING_UP = "Creating account…";
        const string N_SENDING    = "Sending…";
        const string E_FIELDS     = "Enter your email and password.";
        /// <summary>
        /// This 6-character minimum is checked only in sign-up mode; sign-in accepts any non-empty
        /// password.
        /// </summary>
        const string E_SHORT      = "Password must be at least 6 characters.";
        const string SLOW_WAIT    = "Please wait.";
        const string SLOW_NETWORK = "Your network looks slow or restricted - try mobile data or another Wi-Fi.";
        const string SLOW_STILL   = "Still trying. Please wait or switch network.";
        const string CONFIRM_EMAIL = "Account created. Please confirm your email, then sign in.";
        const string REVOKED   = "This account has been removed. Please contact the administrator.";

        const string FORGOT       = "Forgot password?";
        const string FORGOT_TITLE = "Reset password";
        const string FORGOT_MSG   = "Enter your account email and we'll send a reset link.";
        const string FORGOT_SEND  = "Send link";
        const string FORGOT_SENT  = "If that email is registered, a reset link has been sent.";
        const string FORGOT_NEED  = "Enter your email first.";

        AuthHeader header;
        Panel content;

        NstpCard card;
        LabeledInput edEmail, edPass;
        Label txtError;
        Label txtForgot;
        PrimaryButton btnPrimary;
        Label txtNotice;
        Label txtToggle;
        Label txtBrand, txtVersion;

        /// <summary>
        /// Selects sign-up (true) or sign-in (false) mode; Submit, SetBusy and Reflow all read it,
        /// and only SetMode writes it.
        /// </summary>
        bool signUp;
        /// <summary>
        /// True from SetBusy(true) in Submit until AuthDone calls SetBusy(false); Submit returns
        /// early while it is set, so Enter and a click can't start two requests.
        /// </summary>
        bool busy;
        /// <summary>
        /// Stops GoRouters from opening a second router list; it is cleared only when that list
        /// closes with SignedOut or when opening it throws.
        /// </summary>
        bool _routersOpen;
        /// <summary>
        /// Last card bounds computed by Reflow, kept for DrawCardShadow.
        /// </summary>
        Rectangle _cardRect;
        System.Windows.Forms.Timer slowTimer;
        /// <summary>
        /// Seconds counted by OnSlowTick since the current busy period began.
        /// </summary>
        int _slowSecs;

        public LoginForm() : this(false) { }

        /// <summary>
        /// BuildUi must run first, because SetMode writes to the header, button and labels it
        /// creates.
        /// </summary>
        public LoginForm(bool startSignUp) {
            BuildUi();
            if (startSignUp) SetMode(true);
        }

        void BuildUi() {
            Text = TITLE;
            Icon = Theme.LoadIcon();
            // Automatic scaling is off; every size in this form goes through Theme.Sp instead.
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Normal;
            ClientSize = new Size(Theme.Sp(900), Theme.Sp(660));
            MinimumSize = new Size(Theme.Sp(540), Theme.Sp(520));
            MaximizeBox = true; MinimizeBox = true;
            ShowIcon = true;
            // Lets the form's KeyDown see Escape even when a text box inside the card has focus.
            KeyPreview = true;
            BackColor = Theme.Bg;
            Font = Theme.F(10);
            DoubleBuffered = true;

            header = new AuthHeader();
            header.Dock = DockStyle.Top;
            header.Title = TITLE;
            header.Subtitle = SUB_SIGNIN;
            header.Logo = Theme.LoadImage("brand_mark_white.png");
            header.ShowControls = false;
            header.CloseClicked += delegate { Close(); };
            header.MinimizeClicked += delegate { WindowState = FormWindowState.Minimized; };
            header.SizeToggleClicked += delegate { ToggleSize(); };

            content = new Panel();
            content.Dock = DockStyle.Fill;
            content.BackColor = Theme.Bg;
            content.AutoScroll = true;

            card = new NstpCard();

            edEmail = new LabeledInput(L_EMAIL, H_EMAIL, false);
            edPass  = new LabeledInput(L_PASSWORD, H_PASS, true);

            txtError = new Label();
            txtError.AutoSize = false;
            txtError.Font = Theme.F(9);
            txtError.ForeColor = Theme.Red;
            txtError.BackColor = Color.Transparent;
            txtError.Visible = false;
            txtError.Text = "";

            txtForgot = new Label();
            txtForgot.Text = FORGOT;
            txtForgot.AutoSize = false;
            txtForgot.TextAlign = ContentAlignment.MiddleRight;
            txtForgot.Font = Theme.FB(9.5f);
            txtForgot.ForeColor = Theme.Blue;
            txtForgot.BackColor = Color.Transparent;
            txtForgot.Cursor = Cursors.Hand;
            txtForgot.Click += delegate { ShowForgotDialog(); };

            btnPrimary = new PrimaryButton(B_SIGNIN);
            btnPrimary.Click += delegate { Submit(); };

            txtNotice = new Label();
            txtNotice.AutoSize = false;
            txtNotice.TextAlign = ContentAlignment.MiddleCenter;
            txtNotice.Font = Theme.F(9);
            txtNotice.ForeColor = Theme.Text2;
            txtNotice.BackColor = Color.Transparent;
            txtNotice.Visible = false;
            txtNotice.Text = "";

            txtToggle = new Label();
            txtToggle.Text = T_TO_SIGNUP;
            txtToggle.AutoSize = false;
            txtToggle.TextAlign = ContentAlignment.MiddleCenter;
            txtToggle.Font = Theme.FB(9.75f);
            txtToggle.ForeColor = Theme.Blue;
            txtToggle.BackColor = Color.Transparent;
            txtToggle.Cursor = Cursors.Hand;
            txtToggle.Click += delegate { SetMode(!signUp); };

            card.Controls.Add(edEmail);
            card.Controls.Add(edPass);
            card.Controls.Add(txtError);
            card.Controls.Add(txtForgot);
            card.Controls.Add(btnPrimary);
            card.Controls.Add(txtNotice);
            card.Controls.Add(txtToggle);

            txtBrand = new Label();
            txtBrand.Text = BRAND_SUBTITLE;
            txtBrand.AutoSize = false;
            txtBrand.TextAlign = ContentAlignment.MiddleCenter;
            txtBrand.Font = Theme.F(9);
            txtBrand.ForeColor = Theme.Text3;
            txtBrand.BackColor = Color.Transparent;

            txtVersion = new Label();
            txtVersion.Text = VERSION_LABEL;
            txtVersion.AutoSize = false;
            txtVersion.TextAlign = ContentAlignment.MiddleCenter;
            txtVersion.Font = Theme.F(9);
            txtVersion.ForeColor = Theme.Text3;
            txtVersion.BackColor = Color.Transparent;

            content.Controls.Add(card);
            content.Controls.Add(txtBrand);
            content.Controls.Add(txtVersion);

            // Docking is applied from the back of the z-order, so the header, added last, takes
            // the top strip first and the content panel fills what remains.
            Controls.Add(content);
            Controls.Add(header);

            // Pressing Enter clicks the primary button, which routes to Submit.
            AcceptButton = btnPrimary;

            slowTimer = new System.Windows.Forms.Timer();
            slowTimer.Interval = 1000;
            slowTimer.Tick += delegate { OnSlowTick(); };

            // Fills both fields from AccountStore when values exist, so a returning user can press
            // Enter at once.
            string savedEmail = AccountStore.LastEmail();
            if (!string.IsNullOrEmpty(savedEmail)) edEmail.Text = savedEmail;
            string savedPass = AccountStore.Password();
            if (!string.IsNullOrEmpty(savedPass)) edPass.Text = savedPass;

            content.Resize += delegate { Reflow(); };
            header.Resize += delegate { header.Invalidate(); };
            // The null check keeps Reflow from running before the content panel and the card
            // controls exist.
            Resize += delegate { if (content != null) Reflow(); };
            Shown += delegate {
                Reflow();
                edEmail.FocusInput();
                // Reflow runs once right away and again after the messages already queued at show
                // time are handled.
                BeginInvoke(new MethodInvoker(delegate { Reflow(); }));
            };
            KeyDown += delegate(object s, KeyEventArgs e) {
                if (e.KeyCode == Keys.Escape) Close();
            };
        }

        /// <summary>
        /// Clears the error and the notice, and reruns Reflow, because the forgot-password row
        /// exists only in sign-in mode and changes the card height.
        /// </summary>
        void SetMode(bool up) {
            signUp = up;
            header.Subtitle = up ? SUB_SIGNUP : SUB_SIGNIN;
            header.Invalidate();
            btnPrimary.Text = up ? B_SIGNUP : B_SIGNIN;
            txtToggle.Text  = up ? T_TO_SIGNIN : T_TO_SIGNUP;
            txtForgot.Visible = !up;
            ShowError("");
            SetNotice("");
            if (content != null) Reflow();
        }

        void ShowError(string msg) {
            txtError.Text = msg;
            txtError.Visible = !string.IsNullOrEmpty(msg);
        }

        void SetNotice(string msg) {
            txtNotice.ForeColor = Theme.Text2;
            txtNotice.Text = msg;
            txtNotice.Visible = !string.IsNullOrEmpty(msg);
        }

        /// <summary>
        /// Same as SetNotice but in green; AuthDone uses it for the success line.
        /// </summary>
        void SetNoticeOk(string msg) {
            txtNotice.ForeColor = Theme.Green;
            txtNotice.Text = msg;
            txtNotice.Visible = !string.IsNullOrEmpty(msg);
        }

        /// <summary>
        /// Calling SetBusy(false) also stops the slow watch, which hides the notice. For that
        /// reason AuthDone calls it before writing its own notice.
        /// </summary>
        void SetBusy(bool on) {
            busy = on;
            btnPrimary.Enabled = !on;
            txtToggle.Enabled = !on;
            txtForgot.Enabled = !on;
            btnPrimary.Text = on ? (signUp ? N_SIGNING_UP : N_SIGNING_IN)
                                 : (signUp ? B_SIGNUP : B_SIGNIN);
            if (on) StartSlowWatch(); else StopSlowWatch();
        }

        /// <summary>
        /// The email is trimmed but the password is not. A field that is empty, or an email that is
        /// only spaces, stops here with E_FIELDS.
        /// </summary>
        void Submit() {
            if (busy) return;
            string email = edEmail.Text.Trim();
            string pw = edPass.Text;
            if (email.Length == 0 || pw.Length == 0) { ShowError(E_FIELDS); return; }
            if (signUp && pw.Length < 6) { ShowError(E_SHORT); return; }
            ShowError("");
            SetBusy(true);
            // The values and the mode are copied into locals so the worker thread uses what was
            // submitted, not later edits to the fields.
            string em = email, pwc = pw;
            bool up = signUp;
            var th = new System.Threading.Thread(delegate() {
                CloudAuth.Result r = up ? CloudAuth.SignUp(em, pwc) : CloudAuth.SignIn(em, pwc);
                // If the form is closed before the reply arrives, its handle is gone, BeginInvoke
                // throws, and the result is dropped.
                try {
                    BeginInvoke(new MethodInvoker(delegate { AuthDone(r, em, pwc, up); }));
                } catch { }
            });
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>
        /// Runs on the UI thread. A sign-up that succeeds without an IdToken means no session yet,
        /// so the form switches to sign-in and shows CONFIRM_EMAIL in the error label.
        /// </summary>
        void AuthDone(CloudAuth.Result r, string email, string pw, bool up) {
            SetBusy(false);
            if (r.Ok) {
                if (up && string.IsNullOrEmpty(r.IdToken)) {
                    SetMode(false);
                    ShowError(CONFIRM_EMAIL);
                    return;
                }
                AccountStore.SaveSession(r, email);
                AccountStore.SavePassword(pw);
                if (up) SeedProfile(r, email);
                // Shows the address the server returned, or the one typed when the server's is
                // empty.
                SetNoticeOk((up ? "Account created · signed in as " : "Signed in as ")
                    + (r.Email.Length > 0 ? r.Email : email) + ".");
                EvaluateLicense(r, email, up);
            } else {
                SetNotice("");
                ShowError(r.Error);
            }
        }

        /// <summary>
        /// Starts a profile write without waiting; nothing about its outcome reaches the UI.
        /// </summary>
        void SeedProfile(CloudAuth.Result r, string email) {
            string tok = r.IdToken;
            string uid = r.LocalId;
            string em = r.Email.Length > 0 ? r.Email : email;
            var th = new System.Threading.Thread(delegate() {
                CloudDb.SeedUser(tok, uid, em);
            });
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>
        /// Fetches a fresh token and the profile off the UI thread, then decides on the UI thread
        /// where to go next.
        /// </summary>
        void EvaluateLicense(CloudAuth.Result r, string email, bool signUpFlow) {
            string uid = r.LocalId;
            var th = new System.Threading.Thread(delegate() {
                string tok = AccountStore.FreshToken();
                CloudDb.ProfileResult pr = CloudDb.ReadProfile(tok, uid);
                try {
                    BeginInvoke(new MethodInvoker(delegate {
                        // Applies to sign-in only: a profile that was read but is missing, or a
                        // read error that IsAuthRevoked matches, clears the stored account.
                        // Sign-up skips this check because SeedProfile writes the profile on its
                        // own thread at the same time.
                        if (!signUpFlow && ((pr.Ok && pr.Missing) ||
                                            (!pr.Ok && IsAuthRevoked(pr.Error)))) {
                            AccountStore.Clear();
                            SetNotice("");
                            SetMode(false);
                            ShowError(REVOKED);
                            return;
                        }
                        if (pr.Ok)
                            AccountStore.SaveLicense(pr.LicenseKey, pr.LicenseExpiresAt,
                                pr.MaxRouters, pr.Role, pr.BoundSN);
                        // The license dialog is forced only when the profile was read, the user is
                        // not an admin and the license is not valid. A read that failed for
                        // another reason, such as a timeout, falls through to GoRouters.
                        bool must = pr.Ok && !AccountStore.IsAdmin() && !AccountStore.LicenseValid();
                        if (must) ShowLicense(false);
                        else GoRouters();
                    }));
                } catch { }
            });
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>
        /// Shows a modal LicenseForm. SignedOut resets this form to sign-in, Routers opens the
        /// router list, and any other outcome leaves the login form as it is. Exceptions are
        /// swallowed.
        /// </summary>
        void ShowLicense(bool fromLock) {
            try {
                using (LicenseForm lf = new LicenseForm(fromLock)) {
                    lf.ShowDialog(this);
                    if (lf.Outcome == LicenseForm.Nav.SignedOut) {
                        SetNotice("");
                        SetMode(false);
                        ShowError("");
                        SetNotice("Signed out.");
                    } else if (lf.Outcome == LicenseForm.Nav.Routers) {
                        GoRouters();
                    }
                }
            } catch { }
        }

        /// <summary>
        /// Opens the router list and hides this form. When the list closes, a sign-out brings this
        /// form back in sign-in mode; any other close also closes this form.
        /// </summary>
        void GoRouters() {
            if (_routersOpen) return;
            _routersOpen = true;
            try {
                RouterListForm rl = new RouterListForm();
                rl.FormClosed += delegate {
                    if (rl.SignedOut) {
                        _routersOpen = false;
                        // An automatic sign-in hid this form with Opacity 0; it comes back visible.
                        Opacity = 1; ShowInTaskbar = true;
                        Show();
                        SetMode(false);
                        ShowError("");
                        SetNotice("Signed out.");
                    } else {
                        Close();
                    }
                };
                rl.Show();
                Hide();
            } catch { _routersOpen = false; }
        }

        /// <summary>
        /// A public entry point that checks the stored account in the background. With no stored
        /// uid, or when the profile read throws, revoke stays false and the router list opens
        /// directly.
        /// </summary>
        public void AutoSignIn() {
            var th = new System.Threading.Thread(delegate() {
                string uid = AccountStore.Uid();
                bool revoke = false;
                if (!string.IsNullOrEmpty(uid)) {
                    try {
                        string tok = AccountStore.FreshToken();
                        CloudDb.ProfileResult pr = CloudDb.ReadProfile(tok, uid);
                        if (pr.Ok) {
                            if (pr.Missing) revoke = true;
                            else AccountStore.SaveLicense(pr.LicenseKey, pr.LicenseExpiresAt, pr.MaxRouters,
                                pr.Role, pr.BoundSN);
                        } else if (IsAuthRevoked(pr.Error)) {
                            revoke = true;
                        }
                    } catch { }
                }
                try {
                    BeginInvoke(new MethodInvoker(delegate {
                        if (revoke) {
                            AccountStore.Clear();
                            SetMode(false);
                            ShowError(REVOKED);
                            // On revocation the form is made visible and shown in the taskbar
                            // again, so the error can be seen.
                            try { Opacity = 1; ShowInTaskbar = true; } catch { }
                        } else {
                            GoRouters();
                        }
                    }));
                } catch { }
            });
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>
        /// Matches lower-cased substrings, so "Session Expired, please sign in again" returns true.
        /// A null or empty error returns false.
        /// </summary>
        static bool IsAuthRevoked(string err) {
            if (string.IsNullOrEmpty(err)) return false;
            string e = err.ToLowerInvariant();
            return e.Contains("unauthenticated") || e.Contains("session expired")
                || e.Contains("sign in again") || e.Contains("not signed in");
        }

        /// <summary>
        /// Stopping first resets the counter, so a new busy period never inherits seconds from the
        /// previous one.
        /// </summary>
        void StartSlowWatch() {
            StopSlowWatch();
            _slowSecs = 0;
            slowTimer.Start();
        }

        /// <summary>
        /// Hides the notice as well as stopping the timer. It is also reached through
        /// SetBusy(false), so any slow-network message is removed when a request ends.
        /// </summary>
        void StopSlowWatch() {
            try { slowTimer.Stop(); } catch { }
            _slowSecs = 0;
            if (txtNotice != null) { txtNotice.Visible = false; txtNotice.Text = ""; }
        }

        /// <summary>
        /// With a 1000 ms interval the checks fire at 5, 15 and 30 seconds. Exact equality shows
        /// each message once, and the 30-second message stays until the watch stops.
        /// </summary>
        void OnSlowTick() {
            _slowSecs++;
            if (_slowSecs == 5) ShowNotice(SLOW_WAIT);
            else if (_slowSecs == 15) ShowNotice(SLOW_NETWORK);
            else if (_slowSecs == 30) ShowNotice(SLOW_STILL);
        }

        /// <summary>
        /// Unlike SetNotice, this always makes the label visible, whatever the text.
        /// </summary>
        void ShowNotice(string msg) {
            txtNotice.ForeColor = Theme.Text2;
            txtNotice.Text = msg;
            txtNotice.Visible = true;
        }

        /// <summary>
        /// Pre-fills the dialog with whatever is in the email field; the dialog's result is not
        /// read here.
        /// </summary>
        void ShowForgotDialog() {
            using (ForgotDialog fd = new ForgotDialog(edEmail.Text)) {
                fd.ShowDialog(this);
            }
        }

        /// <summary>
        /// The card has a fixed width, centred but never less than Sp(24) from the left. If Sp(n)
        /// returned n, W=900 gives cardX=250, while W=420 gives 10, which is raised to 24; the
        /// content panel's AutoScroll covers what doesn't fit.
        /// </summary>
        void Reflow() {
            int W = ClientSize.Width;
            int cardW = Theme.Sp(400);
            int cardX = (W - cardW) / 2;
            int minX = Theme.Sp(24);
            if (cardX < minX) cardX = minX;

            int CARD_PAD = Theme.Sp(18);
            int innerW = cardW - 2 * CARD_PAD;
            int ix = CARD_PAD;
            int iy = CARD_PAD;

            edEmail.SetBounds(ix, iy, innerW, Theme.Sp(76));
            iy += Theme.Sp(76) + Theme.Sp(14);
            edPass.SetBounds(ix, iy, innerW, Theme.Sp(76));
            // Each row advances iy by its height plus a gap. For the error and notice rows, the
            // space reserved is slightly taller than the control's bounds.
            iy += Theme.Sp(76) + Theme.Sp(10);

            txtError.SetBounds(ix, iy, innerW, Theme.Sp(20));
            iy += Theme.Sp(22);

            if (!signUp) {
                txtForgot.SetBounds(ix, iy, innerW, Theme.Sp(22));
                iy += Theme.Sp(24);
            }

            btnPrimary.SetBounds(ix, iy, innerW, Theme.Sp(50));
            iy += Theme.Sp(50) + Theme.Sp(12);

            txtNotice.SetBounds(ix, iy, innerW, Theme.Sp(18));
            iy += Theme.Sp(20) + Theme.Sp(12);

            txtToggle.SetBounds(ix, iy, innerW, Theme.Sp(26));
            iy += Theme.Sp(26) + CARD_PAD;

            // With Sp(n) equal to n, the card is 378 tall in sign-in mode and 354 in sign-up mode,
            // where the 24-unit forgot row is skipped.
            int cardH = iy;
            int cardY = Theme.Sp(28);
            card.SetBounds(cardX, cardY, cardW, cardH);
            // Saved so the shadow can be drawn around the card's current position.
            _cardRect = new Rectangle(cardX, cardY, cardW, cardH);

            int byRow = cardY + cardH + Theme.Sp(16);
            txtBrand.SetBounds(cardX, byRow, cardW, Theme.Sp(18));
            txtVersion.SetBounds(cardX, byRow + Theme.Sp(20), cardW, Theme.Sp(18));

            // Hidden in sign-up mode, since its row was not laid out above.
            txtForgot.Visible = !signUp;
        }

        /// <summary>
        /// Leaving the maximized state resets the window to a fixed client size and centres it,
        /// then recomputes the layout for the new width.
        /// </summary>
        void ToggleSize() {
            if (WindowState == FormWindowState.Maximized) {
                WindowState = FormWindowState.Normal;
                ClientSize = new Size(Theme.Sp(900), Theme.Sp(680));
                CenterToScreen();
            } else {
                WindowState = FormWindowState.Maximized;
            }
            Reflow();
            header.Invalidate();
        }

        /// <summary>
        /// Returns at once before the first Reflow, while the rectangle is still empty.
        /// </summary>
        void DrawCardShadow(Graphics g) {
            if (_cardRect.Width <= 0) return;
            Theme.SetAA(g);
            for (int i = 3; i >= 1; i--) {
                Rectangle rr = _cardRect;
                rr.Inflate(i, i);
                rr.Offset(0, 1);
                // Three rings, each grown by i and moved down one pixel, with alpha 8, 12 and 16
                // for i = 3, 2 and 1. The ring nearest the card is the darkest, and each ring's
                // corner radius grows with i.
                int alpha = 8 + (3 - i) * 4;
                using (GraphicsPath path = Theme.Rounded(rr, Theme.Spf(16) + i))
                using (SolidBrush sh = new SolidBrush(Color.FromArgb(alpha, 20, 60, 90))) {
                    g.FillPath(sh, path);
                }
            }
        }
    }
}
