/*
 * Provides the sign-in screen's building blocks and the local account record. AuthHeader paints a
 * gradient banner with three round window buttons and lets the borderless form be dragged by it.
 * LabeledInput wraps a borderless TextBox and paints its own label, rounded border and hint.
 * ForgotDialog sends a reset request on a background thread and hands the result back to the UI
 * thread. AccountStore keeps session tokens, license data and a protected password in one JSON
 * file; every getter re-reads that file and every save rewrites all fields, so a partial update
 * must read the other fields back first.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TorsaTor {
    /// <summary>Gradient header with logo, title and window control buttons.</summary>
    public class AuthHeader : Panel {
        /// <summary>
        /// ReleaseCapture followed by WM_NCLBUTTONDOWN with HTCAPTION makes Windows treat the press
        /// as one on a title bar, so the window moves with the mouse.
        /// </summary>
        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
        const int WM_NCLBUTTONDOWN = 0xA1; const int HTCAPTION = 2;

        /// <summary>
        /// Title, Subtitle and Logo are only read in OnPaint, and setting these fields does not
        /// repaint, so call Invalidate after changing them on a visible header.
        /// </summary>
        public string Title = "", Subtitle = "";
        public Image Logo;
        /// <summary>
        /// When false, no buttons are drawn, hover tracking is skipped and every mouse-down starts
        /// a window drag.
        /// </summary>
        public bool ShowControls = true;
        /// <summary>
        /// Raised on mouse-down, not on release, for button index 0, 1 and 2 respectively.
        /// </summary>
        public event EventHandler MinimizeClicked, SizeToggleClicked, CloseClicked;

        public AuthHeader() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Bg;
            Height = Theme.Sp(196);
            // Invalidates only when the hovered index changes, so moving inside one button or
            // across empty header space causes no repaint.
            MouseMove += (s, e) => { int h = ShowControls ? BtnAt(e.Location) : -1; if (h != _hoverBtn) { _hoverBtn = h; Invalidate(); } };
            MouseLeave += (s, e) => { if (_hoverBtn != -1) { _hoverBtn = -1; Invalidate(); } };
            // A press on a button raises its event; a press anywhere else, including on the logo
            // or title, drags the window instead.
            MouseDown += (s, e) => {
                int b = ShowControls ? BtnAt(e.Location) : -1;
                if (b == 0) { if (MinimizeClicked != null) MinimizeClicked(this, EventArgs.Empty); }
                else if (b == 1) { if (SizeToggleClicked != null) SizeToggleClicked(this, EventArgs.Empty); }
                else if (b == 2) { if (CloseClicked != null) CloseClicked(this, EventArgs.Empty); }
                else DragMove();
            };
        }

        /// <summary>
        /// Buttons run right to left: index 0 is rightmost and index 2 leftmost. If Sp returned its
        /// argument unchanged, a 400-wide header would place them at x 354, 312 and 270, each 34
        /// wide with 8 between.
        /// </summary>
        Rectangle BtnRect(int i) {
            int s = Theme.Sp(34), gap = Theme.Sp(42), pad = Theme.Sp(46);
            return new Rectangle(Width - pad - i * gap, Theme.Sp(14), s, s);
        }
        /// <summary>
        /// Returns -1 when the point lies outside all three buttons.
        /// </summary>
        int BtnAt(Point p) { for (int i = 0; i < 3; i++) if (BtnRect(i).Contains(p)) return i; return -1; }

        /// <summary>
        /// Does nothing when the header has no parent form or the form is maximized; errors from
        /// the native calls are swallowed.
        /// </summary>
        void DragMove() {
            Form f = FindForm(); if (f == null || f.WindowState == FormWindowState.Maximized) return;
            try { ReleaseCapture(); SendMessage(f.Handle, WM_NCLBUTTONDOWN, HTCAPTION, 0); } catch { }
        }

        /// <summary>
        /// -1 means no button is hovered; 0 to 2 match BtnRect indexes.
        /// </summary>
        int _hoverBtn = -1;
        protected override void OnPaint(PaintEventArgs e) {
            Theme.SetAA(e.Graphics);
            var g = e.Graphics; float k = Theme.Scale;
            using (var b = new SolidBrush(Theme.Bg)) g.FillRectangle(b, ClientRectangle);
            float r = Theme.Spf(24);
            RectangleF grad = new RectangleF(0, 0, Width, Height + r);
            using (var path = Theme.BottomRounded(new RectangleF(0, 0, Width, Height + r), r))
            using (var br = new LinearGradientBrush(grad, Theme.BlueDark, Theme.Blue, LinearGradientMode.Vertical)) g.FillPath(br, path);
            // controls
            for (int i = 0; ShowControls && i < 3; i++) {
                var c = BtnRect(i); bool h = _hoverBtn == i;
                // A hovered close button gets a translucent red fill, other hovered buttons a
                // brighter white, and idle buttons a faint white.
                Color bg = h ? (i == 2 ? Color.FromArgb(90, 224, 76, 72) : Color.FromArgb(80, 255, 255, 255)) : Color.FromArgb(28, 255, 255, 255);
                using (var b = new SolidBrush(bg)) g.FillEllipse(b, c);
                using (Pen p = new Pen(Theme.White, 1.7f * k)) {
                    p.StartCap = LineCap.Round; p.EndCap = LineCap.Round;
                    int cx = c.X + c.Width / 2, cy = c.Y + c.Height / 2; int s = Theme.Sp(6), t = Theme.Sp(5);
                    // Index 0 draws a short line just below centre, index 1 a square and index 2 a
                    // cross, matching the minimize, size-toggle and close events.
                    if (i == 0) g.DrawLine(p, cx - s, cy + Theme.Sp(3), cx + s, cy + Theme.Sp(3));
                    else if (i == 1) g.DrawRectangle(p, cx - t, cy - t, t * 2, t * 2);
                    else { g.DrawLine(p, cx - t, cy - t, cx + t, cy + t); g.DrawLine(p, cx + t, cy - t, cx - t, cy + t); }
                }
            }
            // Content stacks downward from y: the optional logo, then the title, then the
            // subtitle, each centred across the full width.
            int cxw = Width / 2; int y = Theme.Sp(34);
            // The logo height is fixed and the width keeps its aspect ratio, e.g. a 200×100 image
            // drawn 62 high becomes 124 wide.
            if (Logo != null) { int h = Theme.Sp(62), w = (int)(Logo.Width * ((double)h / Logo.Height)); g.DrawImage(Logo, new Rectangle(cxw - w / 2, y, w, h)); y += h + Theme.Sp(14); }
            using (var fT = Theme.FB(20)) using (var b = new SolidBrush(Theme.White))
            using (var fmt = Theme.SF(StringAlignment.Center, StringAlignment.Near)) {
                g.DrawString(Title, fT, b, new RectangleF(0, y, Width, fT.Height), fmt);
                y += fT.Height + Theme.Sp(4);
            }
            using (var fS = Theme.F(11)) using (var b = new SolidBrush(Color.FromArgb(235, 255, 255, 255)))
            using (var fmt = Theme.SF(StringAlignment.Center, StringAlignment.Near))
                g.DrawString(Subtitle, fS, b, new RectangleF(0, y, Width, fS.Height), fmt);

        }
    }

    /// <summary>Labeled input with custom focus ring.</summary>
    public class LabeledInput : Control {
        public string Label = "", Hint = "";
        /// <summary>
        /// Only read in the constructor; changing it later does not change the inner TextBox's
        /// password masking.
        /// </summary>
        public bool IsPassword;
        TextBox _box;
        bool _focus;
        /// <summary>
        /// Set once in the constructor; the field area starts at LabelH + Gap and is BoxH tall.
        /// </summary>
        int LabelH, Gap, BoxH;

        public LabeledInput(string label, string hint, bool password) {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Label = label; Hint = hint; IsPassword = password; BackColor = Color.Transparent;
            LabelH = Theme.Sp(20); Gap = Theme.Sp(6); BoxH = Theme.Sp(48);
            // The default height is the label row, the gap and the field stacked, e.g. 20 + 6 + 48
            // = 74 before scaling.
            Height = LabelH + Gap + BoxH;
            _box = new TextBox();
            _box.BorderStyle = BorderStyle.None; _box.Font = Theme.F(11.5f);
            _box.ForeColor = Theme.Text; _box.BackColor = Theme.White;
            _box.UseSystemPasswordChar = password;
            // The focus flag switches the painted border between a 2-wide blue pen and a 1-wide
            // line-colour pen.
            _box.GotFocus += (a, b) => { _focus = true; Invalidate(); };
            _box.LostFocus += (a, b) => { _focus = false; Invalidate(); };
            // Repainting on every edit makes the hint disappear on the first character and come
            // back when the text is cleared.
            _box.TextChanged += (a, b) => Invalidate();
            Controls.Add(_box);
            // Clicks on the painted area outside the TextBox hand focus to it.
            Click += (a, b) => _box.Focus();
            Resize += (a, b) => LayoutBox();
        }
        void LayoutBox() {
            // Setting Height in the constructor raises OnResize before _box exists, so layout must
            // skip that first call.
            if (_box == null) return;
            int fieldTop = LabelH + Gap;
            // Insets ≥12px: text never touches top/bottom/left/right
            _box.Width = Width - Theme.Sp(28);
            _box.Left = Theme.Sp(14);
            // The TextBox height comes from its font, so it is centred in the field, e.g. a
            // 48-high field and a 20-high box give a top of fieldTop + 14.
            _box.Top = fieldTop + (BoxH - _box.Height) / 2;
        }
        protected override void OnResize(EventArgs e) { base.OnResize(e); LayoutBox(); }
        public TextBox Box { get { return _box; } }
        /// <summary>
        /// Reads and writes go straight to the inner TextBox, so callers such as ForgotDialog get
        /// the typed text.
        /// </summary>
        public override string Text { get { return _box.Text; } set { _box.Text = value; Invalidate(); } }
        public void FocusInput() { _box.Focus(); }

        protected override void OnPaint(PaintEventArgs e) {
            Theme.SetAA(e.Graphics); var g = e.Graphics; float k = Theme.Scale;
            using (var f = Theme.FB(9.5f)) using (var b = new SolidBrush(Theme.Text2)) g.DrawString(Label, f, b, Theme.Sp(2), Theme.Sp(1));
            int y = LabelH + Gap;
            float r = Theme.Spf(12);
            int inset = Theme.Sp(3);
            // The field is inset by 3 on every side and shifted half a pixel so thin strokes fall
            // on pixel centres.
            var box = new RectangleF(inset + 0.5f, y + inset + 0.5f, Width - 1 - inset * 2, BoxH - 1 - inset * 2);
            // When the inset leaves 10 units or less, the field fills the whole row instead and no
            // shadow is drawn.
            if (box.Width <= Theme.Sp(10) || box.Height <= Theme.Sp(10)) {
                box = new RectangleF(0.5f, y + 0.5f, Width - 1, BoxH - 1);
            } else {
                // Soft shadow around the field
                Theme.Shadow(g, box, r, 1);
            }
            using (var b = new SolidBrush(Theme.White)) Theme.FillRounded(g, box, r, b);
            Color borderC = _focus ? Theme.Blue : Theme.Line;
            float borderW = (_focus ? 2f : 1f) * k;
            using (var p = new Pen(borderC, borderW)) Theme.DrawRounded(g, box, r, p);
            // The hint is drawn only while the text is empty, left-aligned and centred vertically
            // in the field.
            if (_box.Text.Length == 0) {
                using (var f = Theme.F(11.5f)) using (var b = new SolidBrush(Theme.Text3))
                using (var fmt = Theme.SF(StringAlignment.Near, StringAlignment.Center))
                    g.DrawString(Hint, f, b, new RectangleF(Theme.Sp(15), y, Width - Theme.Sp(28), BoxH), fmt);
            }
        }
    }

    /// <summary>Small dialog: enter an email and request a password reset link.</summary>
    public class ForgotDialog : Form {
        LabeledInput ed;
        PrimaryButton send;
        Button cancel;
        Label err;
        /// <summary>
        /// The sent message is shown for any successful response, with the same wording whatever
        /// address was entered.
        /// </summary>
        const string FORGOT_TITLE = "Reset password", FORGOT_MSG = "Enter your account email and we'll send a reset link.";
        const string FORGOT_SEND = "Send link", FORGOT_SENT = "If that email is registered, a reset link has been sent.", FORGOT_NEED = "Enter your email first.";
        const string N_SENDING = "Sending…";

        /// <summary>
        /// prefill may be null; it is trimmed before it fills the email field.
        /// </summary>
        public ForgotDialog(string prefill) {
            Text = "Ticket Pro"; Icon = Theme.LoadIcon(); FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false; BackColor = Theme.Bg; Font = Theme.F(10);
            ClientSize = new Size(Theme.Sp(440), Theme.Sp(250));
            var ttl = new Label { Text = FORGOT_TITLE, AutoSize = true, Font = Theme.FB(13), ForeColor = Theme.Text, BackColor = Color.Transparent, Location = new Point(Theme.Sp(24), Theme.Sp(22)) };
            var msg = new Label { Text = FORGOT_MSG, AutoSize = false, Font = Theme.F(9.5f), ForeColor = Theme.Text2, BackColor = Color.Transparent, Location = new Point(Theme.Sp(24), Theme.Sp(50)), Size = new Size(Theme.Sp(392), Theme.Sp(34)) };
            ed = new LabeledInput("Email", "you@example.com", false); ed.Location = new Point(Theme.Sp(24), Theme.Sp(90)); ed.Size = new Size(Theme.Sp(392), Theme.Sp(76));
            ed.Text = (prefill ?? "").Trim();
            // Hidden until DoSend or Done gives it a message.
            err = new Label { AutoSize = false, Font = Theme.F(9f), ForeColor = Theme.Red, BackColor = Color.Transparent, Location = new Point(Theme.Sp(24), Theme.Sp(170)), Size = new Size(Theme.Sp(392), Theme.Sp(18)), Visible = false };
            send = new PrimaryButton(FORGOT_SEND);
            send.Location = new Point(Theme.Sp(24), Theme.Sp(194));
            send.Size = new Size(Theme.Sp(190), Theme.Sp(44));
            send.Click += delegate { DoSend(); };
            cancel = new Button { Text = "Cancel", FlatStyle = FlatStyle.Flat };
            cancel.FlatAppearance.BorderColor = Theme.Line;
            cancel.BackColor = Theme.White; cancel.ForeColor = Theme.Text2; cancel.Font = Theme.FB(9.5f);
            cancel.Location = new Point(Theme.Sp(226), Theme.Sp(194)); cancel.Size = new Size(Theme.Sp(190), Theme.Sp(44));
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(ttl); Controls.Add(msg); Controls.Add(ed); Controls.Add(err); Controls.Add(send); Controls.Add(cancel);
            // Enter clicks the send button and Escape the cancel button.
            AcceptButton = send; CancelButton = cancel;
        }
        /// <summary>
        /// The email is trimmed first, so an all-space entry counts as empty and shows the prompt
        /// again.
        /// </summary>
        void DoSend() {
            string email = ed.Text.Trim();
            if (email.Length == 0) { err.Text = FORGOT_NEED; err.Visible = true; ed.FocusInput(); return; }
            err.Visible = false;
            // Both buttons stay disabled until Done runs, so a second request cannot start while
            // one is in flight.
            send.Enabled = false; cancel.Enabled = false;
            send.Text = N_SENDING;
            // The request runs off the UI thread so the dialog stays responsive; as a background
            // thread it does not keep the process alive at exit.
            new System.Threading.Thread(delegate() {
                CloudAuth.Result r = CloudAuth.SendReset(email);
                // BeginInvoke moves the result back to the UI thread; if the dialog was closed
                // meanwhile the call throws and the result is dropped.
                try { BeginInvoke((System.Windows.Forms.MethodInvoker)delegate() { Done(r); }); } catch { }
            }) { IsBackground = true }.Start();
        }
        /// <summary>
        /// Buttons are restored first so they work again after a failure. Success shows the notice
        /// and closes with OK; failure shows r.Error below the field and leaves the dialog open.
        /// </summary>
        void Done(CloudAuth.Result r) {
            send.Enabled = true; cancel.Enabled = true;
            send.Text = FORGOT_SEND;
            if (r.Ok) {
                MessageBox.Show(this, FORGOT_SENT, "Ticket Pro", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK; Close();
                return;
            }
            err.Text = r.Error; err.Visible = true;
        }
    }

    /// <summary>Persists the signed-in session and license locally. Survives app restarts until cleared.</summary>
    public static class AccountStore {
        /// <summary>
        /// The folder sits under the roaming application data directory and is created on demand on
        /// every call.
        /// </summary>
        static string Dir() {
            string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorsaTor");
            if (!Directory.Exists(p)) Directory.CreateDirectory(p);
            return p;
        }
        static string FilePath() { return Path.Combine(Dir(), "account.json"); }

        /// <summary>
        /// A missing file, a read error or a parse error all give null, which every getter passes
        /// on to Json.
        /// </summary>
        static object Load() {
            try { string p = FilePath(); if (!File.Exists(p)) return null; return Json.Parse(File.ReadAllText(p)); }
            catch { return null; }
        }
        /// <summary>
        /// Each getter loads and parses the file again, so reading several fields reads the file
        /// once per field.
        /// </summary>
        public static string LastEmail() { return Json.S(Load(), "lastEmail", ""); }
        public static string Email() { return Json.S(Load(), "email", ""); }
        public static string Uid() { return Json.S(Load(), "uid", ""); }
        public static string IdToken() { return Json.S(Load(), "idToken", ""); }
        public static string RefreshToken() { return Json.S(Load(), "refreshToken", ""); }
        /// <summary>
        /// exp may come back as a JSON number or as text; anything else gives 0, which FreshToken
        /// treats as already expired.
        /// </summary>
        public static long ExpiresAt() {
            object v = Json.Get(Load(), "exp");
            if (v == null) return 0;
            if (v is double) return (long)(double)v;
            long l;
            if (long.TryParse(v.ToString(), out l)) return l;
            return 0;
        }
        public static string LicenseKey() { return Json.S(Load(), "licenseKey", ""); }
        public static string LicenseExpiresAt() { return Json.S(Load(), "licenseExpiresAt", ""); }
        public static string Role() { return Json.S(Load(), "role", "user"); }
        public static string BoundSN() { return Json.S(Load(), "boundSN", ""); }
        /// <summary>
        /// Same conversion as ExpiresAt, giving 0 when the value is missing or unreadable.
        /// </summary>
        public static int MaxRouters() {
            object v = Json.Get(Load(), "maxRouters");
            if (v == null) return 0;
            if (v is double) return (int)(double)v;
            int i;
            if (int.TryParse(v.ToString(), out i)) return i;
            return 0;
        }
        public static bool IsAdmin() { return Role() == "admin"; }
        /// <summary>
        /// Signing in needs both a uid and a refresh token; an id token alone does not count.
        /// </summary>
        public static bool IsSignedIn() { return !string.IsNullOrEmpty(Uid()) && !string.IsNullOrEmpty(RefreshToken()); }
        /// <summary>Locked when the user is not an admin and holds no valid license.</summary>
        public static bool LicenseLocked() {
            // The admin role skips the license check entirely.
            return !IsAdmin() && !LicenseValid();
        }
        /// <summary>True when a license key is on file and its expiry (if readable) has not passed,
        /// allowing 60 seconds of slack.</summary>
        public static bool LicenseValid() {
            string key = LicenseKey();
            if (string.IsNullOrEmpty(key)) return false;
            string iso = LicenseExpiresAt();
            if (string.IsNullOrEmpty(iso)) return true;
            DateTime u;
            if (!TryIso(iso, out u)) return true;
            return DateTime.UtcNow < u.AddSeconds(60);
        }

        /// <summary>
        /// Builds the JSON by concatenation: string values pass through Json.Escape, while exp and
        /// maxRouters are written as bare numbers. password must already be the stored Base64 form,
        /// which is why callers pass RawPassword rather than Password.
        /// </summary>
        static void Write(string lastEmail, string email, string uid, string idToken, string refreshToken, long exp, string licenseKey, string licenseExpiresAt, int maxRouters, string role, string boundSN, string password) {
            string s = "{\"lastEmail\":\"" + Json.Escape(lastEmail) + "\",\"email\":\"" + Json.Escape(email) + "\",\"uid\":\"" + Json.Escape(uid) +
                       "\",\"idToken\":\"" + Json.Escape(idToken) + "\",\"refreshToken\":\"" + Json.Escape(refreshToken) +
                       "\",\"exp\":" + exp + ",\"licenseKey\":\"" + Json.Escape(licenseKey) +
                       "\",\"licenseExpiresAt\":\"" + Json.Escape(licenseExpiresAt) +
                       "\",\"maxRouters\":" + maxRouters + ",\"role\":\"" + Json.Escape(role) +
                       "\",\"boundSN\":\"" + Json.Escape(boundSN) + "\",\"password\":\"" + Json.Escape(password) + "\"}";
            // Replaces the whole file; exceptions reach the public callers, which swallow them.
            File.WriteAllText(FilePath(), s);
        }

        /// <summary>
        /// A new session resets the license fields to empty, 0 routers and role "user", but keeps
        /// the stored password. The typed email becomes lastEmail and stands in when the response
        /// has no email.
        /// </summary>
        public static void SaveSession(CloudAuth.Result r, string email) {
            try { Write(email, r.Email.Length > 0 ? r.Email : email, r.LocalId, r.IdToken, r.RefreshToken, r.ExpiresAt, "", "", 0, "user", "", RawPassword()); } catch { }
        }
        /// <summary>
        /// Only the token fields change; every other field is read back and written unchanged.
        /// </summary>
        public static void SaveTokens(string idToken, string refreshToken, long exp) {
            try { Write(LastEmail(), Email(), Uid(), idToken, refreshToken, exp, LicenseKey(), LicenseExpiresAt(), MaxRouters(), Role(), BoundSN(), RawPassword()); } catch { }
        }
        /// <summary>
        /// An empty or null role is stored as "user".
        /// </summary>
        public static void SaveLicense(string key, string expiresIso, int maxRouters, string role, string boundSN) {
            try { Write(LastEmail(), Email(), Uid(), IdToken(), RefreshToken(), ExpiresAt(), key, expiresIso, maxRouters, string.IsNullOrEmpty(role) ? "user" : role, boundSN, RawPassword()); } catch { }
        }

        /// <summary>Current id token, refreshed if it has expired (or is already gone).</summary>
        public static string FreshToken() {
            string tok = IdToken();
            // Unix seconds in UTC, the same unit stored in exp.
            long now = (long)(DateTime.UtcNow - new DateTime(1970,1,1)).TotalSeconds;
            if (!string.IsNullOrEmpty(tok) && now < ExpiresAt()) return tok;
            string rt = RefreshToken();
            if (string.IsNullOrEmpty(rt)) return tok;
            CloudAuth.Result r = CloudAuth.RefreshSession(rt);
            // The stored refresh token is replaced only when the response carries a new one.
            if (r.Ok) { SaveTokens(r.IdToken, r.RefreshToken.Length > 0 ? r.RefreshToken : rt, r.ExpiresAt); return r.IdToken; }
            return tok;
        }

        /// <summary>
        /// Returns the protected Base64 text as stored, so saves can write it back unchanged.
        /// </summary>
        static string RawPassword() { return Json.S(Load(), "password", ""); }
        public static string Password() {
            // Also returns an empty string when nothing is stored or when neither decoding works.
            string b = RawPassword(); if (string.IsNullOrEmpty(b)) return "";
            // Kept encrypted for this Windows user (DPAPI); a file from before that holds it in plain Base64.
            try { return System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(b), null, System.Security.Cryptography.DataProtectionScope.CurrentUser)); }
            catch { try { return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(b)); } catch { return ""; } }
        }
        public static void SavePassword(string pw) {
            // An empty or null password stores an empty string, which clears any saved one.
            try { string b = string.IsNullOrEmpty(pw) ? "" : Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(pw), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
                Write(LastEmail(), Email(), Uid(), IdToken(), RefreshToken(), ExpiresAt(), LicenseKey(), LicenseExpiresAt(), MaxRouters(), Role(), BoundSN(), b); } catch { }
        }
        /// <summary>
        /// Removes the session, license and saved password together, since all of them live in this
        /// one file.
        /// </summary>
        public static void Clear() { try { string p = FilePath(); if (File.Exists(p)) File.Delete(p); } catch { } }

        /// <summary>
        /// Values without an offset are taken as UTC and values with one are converted to UTC, so a
        /// +02:00 time comes out two hours earlier. On failure utc holds DateTime's default value.
        /// </summary>
        public static bool TryIso(string iso, out DateTime utc) {
            utc = DateTime.MinValue;
            if (string.IsNullOrEmpty(iso)) return false;
            string t = iso.Trim();
            string[] fmts = {
                "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", "yyyy-MM-dd'T'HH:mm:ss'Z'",
                "yyyy-MM-dd'T'HH:mm:ss.ff'Z'", "yyyy-MM-dd'T'HH:mm:ss.f'Z'",
                "yyyy-MM-dd'T'HH:mm:ss.fffK", "yyyy-MM-dd'T'HH:mm:ssK",
                "yyyy-MM-dd'T'HH:mm:ss.fff", "yyyy-MM-dd'T'HH:mm:ss"
            };
            DateTimeStyles dts = DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal;
            // Exact formats are tried first; the general parse only catches whatever they miss.
            if (DateTime.TryParseExact(t, fmts, System.Globalization.CultureInfo.InvariantCulture, dts, out utc)) return true;
            if (DateTime.TryParse(t, System.Globalization.CultureInfo.InvariantCulture, dts, out utc)) return true;
            return false;
        }
    }
}
