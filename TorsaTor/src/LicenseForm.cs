using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TorsaTor
{
    /// <summary>
    /// License screen of the account: "Signed in as" + email, a "License key"
    /// field, a success toast, the "What you unlock" benefits card, and
    /// "Continue without license" / "Sign out" / help line.
    ///
    /// fromLock=true: Continue and the toast return Dismissed.
    /// fromLock=false: Continue and the toast return Routers.
    /// </summary>
    public class LicenseForm : Form
    {
        const string HERO_TITLE = "Ticket Pro";
        const string BADGE = "PREMIUM";
        const string TITLE = "Activate your License";
        const string SUBTITLE = "Unlock Winbox, Remote Access and ticket creation for this account.";
        const string SIGNED_IN_AS = "Signed in as";
        const string EMAIL_FALLBACK = "Not activated";
        const string KEY_LABEL = "License key";
        const string KEY_HINT = "XXXX-XXXX-XXXX-XXXX";
        const string ACTIVATE = "Activate License";
        const string ACTIVATING = "Activating…";
        const string SUCCESS = "License activated — welcome aboard!";
        const string BENEFITS = "What you unlock";
        const string B1 = "Winbox remote login details";
        const string B2 = "Remote Access from anywhere";
        const string B3 = "Create & print hotspot tickets";
        const string B4 = "Router expiry automation & reports";
        const string CONTINUE = "Continue without license";
        const string SIGNOUT = "Sign out";
        const string HELP = "Need a license? Contact EvnoTix.";
        const string NO_KEY = "Enter your license key.";
        const string SIGNOUT_TITLE = "Sign out?";
        const string SIGNOUT_MSG = "You will need your email and password to sign in again on this device.";

        /// <summary>
        /// Outcome tells the caller where to go after the form closes. It keeps its default,
        /// Dismissed, when the window is closed by Escape or the close box.
        /// </summary>
        public enum Nav { Dismissed, SignedOut, Routers }
        public Nav Outcome;

        readonly bool fromLock;

        LicenseHero hero;
        Panel scroll;
        NstpCard cardForm, cardBenefits;
        Label lblSignedInAs, lblEmail, lblKey, lblError, lblContinue, lblSignOut, lblHelp;
        LabeledInput edKey;
        PrimaryButton btnActivate;
        ProgressBar prg;
        bool busy;
        Timer toastTimer;

        /// <summary>
        /// With no arguments, fromLock is false and the email comes from AccountStore.
        /// </summary>
        public LicenseForm() : this(false) { }
        public LicenseForm(bool fromLock) : this(fromLock, null) { }

        public LicenseForm(bool fromLock, string emailOverride)
        {
            this.fromLock = fromLock;
            BuildUi(emailOverride);
        }

        void BuildUi(string emailOverride)
        {
            Text = HERO_TITLE;
            Icon = Theme.LoadIcon();
            // Sizes are scaled explicitly through Theme.Sp, so WinForms auto scaling is turned off
            // to avoid scaling twice.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterParent;
            WindowState = FormWindowState.Normal;       // size ignored if not Normal
            ClientSize = new Size(Theme.Sp(900), Theme.Sp(720));
            MinimumSize = new Size(Theme.Sp(560), Theme.Sp(560));
            MaximizeBox = true;
            MinimizeBox = true;
            ShowIcon = true;
            BackColor = Theme.Bg;
            Font = Theme.F(10f);
            DoubleBuffered = true;

            scroll = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Theme.Bg,
                AutoScroll = true,
            };

            // Hero
            hero = new LicenseHero
            {
                Title = HERO_TITLE,
                Badge = BADGE,
                Line1 = TITLE,
                Line2 = SUBTITLE,
                Logo = Theme.LoadImage("brand_mark_white.png"),
            };

            // Form card
            cardForm = new NstpCard();
            lblSignedInAs = new Label
            {
                Text = SIGNED_IN_AS,
                AutoSize = false,
                Font = Theme.FB(11f),
                ForeColor = Theme.Text2,
                BackColor = Color.Transparent,
            };
            // A non-empty emailOverride wins. Otherwise the stored email is used, and the fallback
            // text appears when both are empty.
            lblEmail = new Label
            {
                Text = string.IsNullOrEmpty(emailOverride)
                    ? (string.IsNullOrEmpty(AccountStore.Email()) ? EMAIL_FALLBACK : AccountStore.Email())
                    : emailOverride,
                AutoSize = false,
                Font = Theme.FB(14f),
                ForeColor = Theme.Text,
                BackColor = Color.Transparent,
                AutoEllipsis = true,
            };
            lblKey = new Label
            {
                Text = KEY_LABEL,
                AutoSize = false,
                Font = Theme.FB(11f),
                ForeColor = Theme.Text2,
                BackColor = Color.Transparent,
            };
            edKey = new LabeledInput(KEY_LABEL, KEY_HINT, password: false);
            // 11 pt fits the Sp(18) row Reflow gives it; at 12 pt Mono draws no line at all.
            lblError = new Label
            {
                AutoSize = false,
                Font = Theme.F(11f),
                ForeColor = Theme.Red,
                BackColor = Color.Transparent,
                Visible = false,
                Text = "",
            };
            btnActivate = new PrimaryButton(ACTIVATE) { };
            btnActivate.Click += (s, e) => DoActivate();
            prg = new ProgressBar
            {
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 30,
                Visible = false,
            };

            cardForm.Controls.Add(lblSignedInAs);
            cardForm.Controls.Add(lblEmail);
            cardForm.Controls.Add(lblKey);
            cardForm.Controls.Add(edKey);
            cardForm.Controls.Add(lblError);
            cardForm.Controls.Add(btnActivate);
            cardForm.Controls.Add(prg);

            // Benefits card
            cardBenefits = new NstpCard();
            cardBenefits.Paint += BenefitsPaint;

            // Links / help
            lblContinue = MakeLink(CONTINUE, Theme.Blue, bold: true);
            lblContinue.Click += (s, e) => Proceed();
            lblSignOut = MakeLink(SIGNOUT, Theme.Text2, bold: false);
            lblSignOut.Click += (s, e) => ConfirmSignOut();
            lblHelp = new Label
            {
                Text = HELP,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = Theme.F(11f),
                ForeColor = Theme.Text3,
                BackColor = Color.Transparent,
            };

            scroll.Controls.Add(hero);
            scroll.Controls.Add(cardForm);
            scroll.Controls.Add(cardBenefits);
            scroll.Controls.Add(lblContinue);
            scroll.Controls.Add(lblSignOut);
            scroll.Controls.Add(lblHelp);

            Controls.Add(scroll);

            AcceptButton = btnActivate;
            KeyPreview = true;
            // KeyPreview lets Escape reach the form even when the key field has focus.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };

            toastTimer = new Timer { Interval = 900 };
            toastTimer.Tick += (s, e) => { toastTimer.Stop(); Proceed(); };

            scroll.Resize += (s, e) => Reflow();
            // Setting ClientSize in BuildUi raises Resize before the scroll panel exists. This
            // guard skips Reflow until then.
            Resize += (s, e) => { if (scroll != null) Reflow(); };
            Shown += (s, e) => { Reflow(); edKey.FocusInput(); };
        }

        Label MakeLink(string text, Color fore, bool bold)
        {
            return new Label
            {
                Text = text,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = bold ? Theme.FB(13f) : Theme.F(13f),
                ForeColor = fore,
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand,
            };
        }

        void Reflow()
        {
            int cw = scroll.ClientSize.Width;
            // The width can be zero while the form is minimized or still being created, and layout
            // is skipped then.
            if (cw <= 0) return;
            int edge = Theme.Sp(18);
            int contentW = Theme.Sp(440);
            // The content width is capped at Sp(440) and shrinks so an edge margin stays on each
            // side. For example, if Sp(n) is n and the client is 560 wide, contentW is 440 and x
            // is 60.
            if (contentW > cw - edge * 2) contentW = cw - edge * 2;
            // The Sp(300) floor takes priority over the margins. At a 320 wide client, contentW
            // becomes 300 and x is clamped to 18.
            if (contentW < Theme.Sp(300)) contentW = Theme.Sp(300);
            int x = (cw - contentW) / 2;
            if (x < edge) x = edge;

            // hero
            int heroH = hero.ContentHeight(cw);
            hero.SetBounds(0, 0, cw, heroH);
            int cy = heroH + edge;

            // form card
            int innerX = edge;
            int innerW = contentW - edge * 2;
            int yy = edge;
            lblSignedInAs.SetBounds(innerX, yy, innerW, Theme.Sp(18));
            yy += Theme.Sp(18);
            lblEmail.SetBounds(innerX, yy, innerW, Theme.Sp(24));
            yy += Theme.Sp(24) + Theme.Sp(2);
            yy += Theme.Sp(16);
            lblKey.SetBounds(innerX, yy, innerW, Theme.Sp(18));
            yy += Theme.Sp(18);
            edKey.SetBounds(innerX, yy, innerW, Theme.Sp(74));
            yy += Theme.Sp(74) + Theme.Sp(6);
            lblError.SetBounds(innerX, yy, innerW, Theme.Sp(18));
            yy += Theme.Sp(18) + Theme.Sp(12);
            btnActivate.SetBounds(innerX, yy, innerW, Theme.Sp(50));
            yy += Theme.Sp(50) + Theme.Sp(18);
            int marqueeW = Theme.Sp(140);
            // The marquee's x is relative to the card, not the scroll panel, so it is centred
            // within contentW.
            prg.SetBounds((contentW - marqueeW) / 2, yy + Theme.Sp(4), marqueeW, Theme.Sp(6));
            yy += Theme.Sp(6) + Theme.Sp(14) + edge;
            int formH = yy;
            cardForm.SetBounds(x, cy, contentW, formH);
            cy += formH + Theme.Sp(14);

            // benefits card
            int benH = edge; // top pad
            benH += Theme.Sp(24); // header row
            benH += Theme.Sp(12);
            // This height must match the rows BenefitsPaint draws: four Sp(18) checks with three
            // Sp(10) gaps between them.
            benH += 4 * Theme.Sp(18) + 3 * Theme.Sp(10);
            benH += edge;
            cardBenefits.SetBounds(x, cy, contentW, benH);
            cy += benH + Theme.Sp(18);

            // links / help
            lblContinue.SetBounds(x, cy, contentW, Theme.Sp(24));
            cy += Theme.Sp(24) + Theme.Sp(4);
            lblSignOut.SetBounds(x, cy, contentW, Theme.Sp(24));
            cy += Theme.Sp(24) + Theme.Sp(16);
            lblHelp.SetBounds(x, cy, contentW, Theme.Sp(18));
            cy += Theme.Sp(18) + Theme.Sp(24);

            // A width of 0 means only the height drives scrolling. cy is the bottom of the help
            // line plus a Sp(24) margin.
            scroll.AutoScrollMinSize = new Size(0, cy);
        }

        void BenefitsPaint(object sender, PaintEventArgs e)
        {
            Theme.SetAA(e.Graphics);
            Graphics g = e.Graphics;
            int edge = Theme.Sp(18);
            int y = edge;

            // header: shield-check + title
            int iconSize = Theme.Sp(20);
            DrawShieldCheck(g, new RectangleF(edge, y, iconSize, iconSize), Theme.Blue);
            using (Font ft = Theme.FB(14f))
            using (var sb = new SolidBrush(Theme.Text))
            {
                // The Sp(1) upward nudge lines the text up with the icon's top.
                g.DrawString(BENEFITS, ft, sb, edge + iconSize + Theme.Sp(8), y - Theme.Sp(1));
            }
            y += iconSize + Theme.Sp(12);

            // four rows: green check in circle + label
            string[] items = { B1, B2, B3, B4 };
            using (Font ft = Theme.F(13f))
            {
                for (int i = 0; i < items.Length; i++)
                {
                    int ckSize = Theme.Sp(18);
                    RectangleF ckR = new RectangleF(edge, y, ckSize, ckSize);
                    DrawCheckCircle(g, ckR, Theme.Green, Theme.White);
                    using (var sb = new SolidBrush(Theme.Text2))
                    {
                        g.DrawString(items[i], ft, sb, edge + ckSize + Theme.Sp(10), y - Theme.Sp(1));
                    }
                    y += ckSize;
                    // A gap is added only between rows, never after the last one, which matches
                    // the 3 * Sp(10) in Reflow.
                    if (i < items.Length - 1) y += Theme.Sp(10);
                }
            }
        }

        void DoActivate()
        {
            // Both the button click and Enter, through AcceptButton, arrive here. This check
            // ignores them while a request is in flight.
            if (busy) return; // don't double-submit
            string key = edKey.Text.Trim();
            if (key.Length == 0)
            {
                ShowError(NO_KEY);
                edKey.FocusInput();
                return;
            }
            // Clears an earlier error before a new attempt, which also hides the label.
            ShowError("");
            SetBusy(true);

            // The thread works on its own copy of the trimmed key, taken before the request
            // starts.
            string capturedKey = key;
            // Activation and the profile read run on a background thread so the window stays
            // responsive during the network calls. IsBackground lets the process exit even if a
            // request is still pending.
            new System.Threading.Thread(delegate()
            {
                string token = AccountStore.FreshToken();
                var lr = CloudDb.Activate(token, capturedKey);
                CloudDb.ProfileResult pr = null;
                if (lr.Ok)
                {
                    // The profile is read only after a successful activation, with a freshly
                    // fetched token. It is the authoritative source for what gets saved.
                    pr = CloudDb.ReadProfile(AccountStore.FreshToken(), AccountStore.Uid());
                }
                try
                {
                    // Results are handed back to the UI thread with BeginInvoke, because Done
                    // touches controls. BeginInvoke throws if the form's handle is gone, for
                    // example when the window was closed mid-request. The catch drops the result
                    // in that case.
                    this.BeginInvoke((MethodInvoker)delegate
                    {
                        Done(lr, pr, capturedKey);
                    });
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        void Done(CloudDb.LicenseResult lr, CloudDb.ProfileResult pr, string key)
        {
            SetBusy(false);
            if (lr.Ok)
            {
                // When the profile read worked, the server's stored values are saved as they are.
                if (pr != null && pr.Ok)
                {
                    AccountStore.SaveLicense(pr.LicenseKey, pr.LicenseExpiresAt,
                        pr.MaxRouters, pr.Role, pr.BoundSN);
                }
                else
                {
                    // activation succeeded but profile re-read failed — persist locally anyway
                    AccountStore.SaveLicense(key.Trim().ToUpperInvariant(), lr.ExpiresAt,
                        lr.MaxRouters, AccountStore.Role(),
                        AccountStore.BoundSN());
                }
                ShowToast(SUCCESS);
                // The success text stays visible for the 900 ms timer interval before Proceed
                // closes the form.
                toastTimer.Start();
            }
            else
            {
                // If the server gives no message, the button caption is shown as the error text so
                // the label is never blank.
                ShowError(string.IsNullOrEmpty(lr.Error) ? ACTIVATE : lr.Error);
            }
        }

        void SetBusy(bool on)
        {
            busy = on;
            btnActivate.Enabled = !on;
            btnActivate.Text = on ? ACTIVATING : ACTIVATE;
            // Continue and the key field are disabled while busy, together with the button.
            lblContinue.Enabled = !on;
            edKey.Enabled = !on;
            prg.Visible = on;
        }

        void ShowError(string msg)
        {
            lblError.ForeColor = Theme.Red;
            lblError.Text = msg;
            // An empty message hides the label, so ShowError("") acts as a reset.
            lblError.Visible = !string.IsNullOrEmpty(msg);
        }

        void ShowToast(string msg)
        {
            // green toast text
            lblError.ForeColor = Theme.Green;
            lblError.Text = msg;
            lblError.Visible = true;
        }

        void Proceed()
        {
            // Stopping the timer first means clicking Continue during the toast cannot trigger a
            // second Proceed from the pending Tick.
            toastTimer.Stop();
            if (fromLock)
            {
                Outcome = Nav.Dismissed;
                Close();
            }
            else
            {
                Outcome = Nav.Routers;
                Close();
            }
        }

        void ConfirmSignOut()
        {
            var dr = MessageBox.Show(this, SIGNOUT_MSG, SIGNOUT_TITLE,
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            // Any answer other than OK leaves the account and the routers untouched.
            if (dr != DialogResult.OK) return;
            // Outcome is set before clearing, so the caller sees SignedOut even if a store call
            // throws.
            Outcome = Nav.SignedOut;
            // Each store call has its own try, so a failure clearing the account does not stop the
            // router list being emptied or the form closing.
            try { AccountStore.Clear(); } catch { }
            try { RouterStore.Save(new System.Collections.Generic.List<RouterConfig>()); } catch { }
            Close();
        }

        static void DrawShieldCheck(Graphics g, RectangleF r, Color tint)
        {
            var path = new GraphicsPath();
            float w = r.Width, h = r.Height;
            path.AddLine(r.X, r.Y + h * 0.12f, r.X + w / 2, r.Y);
            path.AddLine(r.X + w / 2, r.Y, r.Right, r.Y + h * 0.12f);
            path.AddLine(r.Right, r.Y + h * 0.12f, r.Right, r.Y + h * 0.55f);
            path.AddBezier(r.Right, r.Y + h * 0.55f, r.Right - w * 0.1f, r.Bottom, r.X + w / 2, r.Bottom, r.X + w / 2, r.Bottom);
            path.AddBezier(r.X + w / 2, r.Bottom, r.X + w * 0.1f, r.Bottom, r.X, r.Y + h * 0.55f, r.X, r.Y + h * 0.55f);
            path.AddLine(r.X, r.Y + h * 0.55f, r.X, r.Y + h * 0.12f);
            path.CloseFigure();
            // The path is built on every paint, so it is disposed once filled.
            using (path) using (var fillBrush = new SolidBrush(tint))
                g.FillPath(fillBrush, path);

            // The stroke scales with the icon, at 9% of its width, but never goes below 1.4 px, so
            // it stays visible at small sizes.
            using (var pen = new Pen(Color.White, Math.Max(1.4f, w * 0.09f)))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                // Check-mark points are fractions of the rectangle, so the mark scales with any
                // icon size.
                PointF p1 = new PointF(r.X + w * 0.28f, r.Y + h * 0.50f);
                PointF p2 = new PointF(r.X + w * 0.44f, r.Y + h * 0.66f);
                PointF p3 = new PointF(r.X + w * 0.74f, r.Y + h * 0.34f);
                g.DrawLines(pen, new[] { p1, p2, p3 });
            }
        }

        static void DrawCheckCircle(Graphics g, RectangleF r, Color fill, Color check)
        {
            using (var fb = new SolidBrush(fill))
                g.FillEllipse(fb, r);
            // Same rule as the shield: 11% of the width, with 1.3 px as the minimum.
            using (var pen = new Pen(check, Math.Max(1.3f, r.Width * 0.11f)))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                PointF p1 = new PointF(r.X + r.Width * 0.28f, r.Y + r.Height * 0.52f);
                PointF p2 = new PointF(r.X + r.Width * 0.44f, r.Y + r.Height * 0.68f);
                PointF p3 = new PointF(r.X + r.Width * 0.74f, r.Y + r.Height * 0.34f);
                g.DrawLines(pen, new[] { p1, p2, p3 });
            }
        }
    }
}
