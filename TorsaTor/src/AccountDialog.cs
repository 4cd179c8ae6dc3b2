using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorsaTor
{
    /// <summary>Account window — email, license, Sign Out.</summary>
    public class AccountDialog : Form
    {
        /// <summary>
        /// Callers read this after the dialog closes to tell a sign-out from a plain close.
        /// </summary>
        public bool SignedOut;
        private Label lblLicValue;

        public AccountDialog()
        {
            BuildUi();
        }

        private void BuildUi()
        {
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Ticket Pro";
            Icon = Theme.LoadIcon();
            BackColor = Theme.Bg;
            // Fixed client size; the rows below are positioned by a running y and are not checked
            // against this height.
            ClientSize = new Size(Theme.Sp(420), Theme.Sp(290));
            DoubleBuffered = true;

            var banner = new Panel { Dock = DockStyle.Top, Height = Theme.Sp(70) };
            banner.Paint += (s, e) =>
            {
                Theme.SetAA(e.Graphics);
                using (var b = new SolidBrush(Theme.Blue)) e.Graphics.FillRectangle(b, ((Panel)s).ClientRectangle);
                using (var f = Theme.FB(16f)) using (var b = new SolidBrush(Theme.White))
                    e.Graphics.DrawString("Account", f, b, Theme.Sp(20), Theme.Sp(12));
                using (var f = Theme.F(11f)) using (var b = new SolidBrush(Color.FromArgb(217, 255, 255, 255)))
                    e.Graphics.DrawString("Cloud account & license", f, b, Theme.Sp(21), Theme.Sp(38));
            };

            var content = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
            int pad = Theme.Sp(20), y = Theme.Sp(18);

            var emailLbl = new Label
            {
                Text = "Signed in as", AutoSize = false,
                Font = Theme.F(11f), ForeColor = Theme.Text2,
            };
            emailLbl.SetBounds(pad, y, ClientSize.Width - Theme.Sp(40), Theme.Sp(18));
            content.Controls.Add(emailLbl);
            y += Theme.Sp(20);
            var emailValue = new Label
            {
                Text = AccountStore.Email() is string em && em.Length > 0 ? em : "—", AutoSize = false,
                Font = Theme.FB(14f), ForeColor = Theme.Text, AutoEllipsis = true,
            };
            emailValue.SetBounds(pad, y, ClientSize.Width - Theme.Sp(40), Theme.Sp(24));
            content.Controls.Add(emailValue);
            y += Theme.Sp(34);

            // License row
            var licLbl = new Label
            {
                Text = "License", AutoSize = true,
                Font = Theme.FB(11f), ForeColor = Theme.Text,
            };
            licLbl.SetBounds(pad, y, ClientSize.Width - Theme.Sp(40), Theme.Sp(18));
            lblLicValue = new Label
            {
                Text = LicenseText(), AutoSize = false,
                Font = Theme.F(11f), ForeColor = Theme.Text2,
                TextAlign = ContentAlignment.MiddleRight,
            };
            // The value label spans the caption's row, right-aligned, below it in z-order (added
            // later); the captions size to their text so they no longer cover the values.
            lblLicValue.SetBounds(pad, y, ClientSize.Width - Theme.Sp(40), Theme.Sp(18));
            content.Controls.Add(licLbl);
            content.Controls.Add(lblLicValue);
            y += Theme.Sp(26);

            // Router limit row
            var limLbl = new Label
            {
                Text = "Router limit", AutoSize = true,
                Font = Theme.FB(11f), ForeColor = Theme.Text,
            };
            limLbl.SetBounds(pad, y, ClientSize.Width - Theme.Sp(40), Theme.Sp(18));
            int cap = AccountStore.MaxRouters();
            var limVal = new Label
            {
                Text = cap > 0 ? cap.ToString() : "Unlimited", AutoSize = false,
                Font = Theme.F(11f), ForeColor = Theme.Text2,
                TextAlign = ContentAlignment.MiddleRight,
            };
            limVal.SetBounds(pad, y, ClientSize.Width - Theme.Sp(40), Theme.Sp(18));
            content.Controls.Add(limLbl);
            content.Controls.Add(limVal);
            y += Theme.Sp(34);

            var btnLic = MakeButton("License", false);
            btnLic.SetBounds(pad, y, Theme.Sp(110), Theme.Sp(40));
            btnLic.Click += (s, e) =>
            {
                // This window hides while the license window is modal so the two do not stack,
                // then comes back and refreshes the license text.
                Hide();
                try { using (var lf = new LicenseForm(true)) lf.ShowDialog(Owner); } catch { }
                Show();
                lblLicValue.Text = LicenseText();
            };
            content.Controls.Add(btnLic);
            var btnOut = MakeButton("Sign Out", true);
            btnOut.SetBounds(ClientSize.Width - pad - Theme.Sp(140), y, Theme.Sp(140), Theme.Sp(40));
            btnOut.Click += (s, e) => DoSignOut();
            content.Controls.Add(btnOut);
            var btnClose = MakeButton("Close", false);
            // Close sits left of Sign Out with a 10 px gap: right edge minus the 140 Sign Out
            // width, minus 10, minus its own 90.
            btnClose.SetBounds(ClientSize.Width - pad - Theme.Sp(140) - Theme.Sp(10) - Theme.Sp(90),
                y, Theme.Sp(90), Theme.Sp(40));
            btnClose.Click += (s, e) => Close();
            content.Controls.Add(btnClose);

            Controls.Add(content);
            Controls.Add(banner);
        }

        private static string LicenseText()
        {
            if (AccountStore.IsAdmin()) return "Admin";
            string key = AccountStore.LicenseKey();
            if (string.IsNullOrEmpty(key)) return "Not activated";
            // Only a parseable expiry date is checked; an unparseable one still reports "Active".
            if (AccountStore.TryIso(AccountStore.LicenseExpiresAt(), out DateTime exp))
            {
                // The comparison uses UTC, and the date is shown in local time.
                if (DateTime.UtcNow >= exp) return "Expired";
                return "Active · expires " + exp.ToLocalTime().ToString("yyyy-MM-dd");
            }
            return "Active";
        }

        private Button MakeButton(string text, bool danger)
        {
            var b = new Button
            {
                Text = text, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
                Font = Theme.FB(11f), FlatAppearance = { BorderSize = danger ? 0 : 1 },
            };
            if (danger) { b.BackColor = Theme.Red; b.ForeColor = Theme.White; b.FlatAppearance.BorderSize = 0; }
            else
            {
                b.BackColor = Theme.White; b.ForeColor = Theme.Text;
                b.FlatAppearance.BorderColor = Theme.Line;
            }
            return b;
        }

        private void DoSignOut()
        {
            if (!ConfirmDialog.Ask(this, "Sign out?",
                "You will need your email and password to sign in again on this device.",
                "Sign out", "Cancel", true)) return;
            // This runs only after the user confirms; cancelling leaves the account and routers
            // untouched.
            AccountStore.Clear();
            // Drop saved routers so a different account on this PC never inherits them.
            RouterStore.Save(new System.Collections.Generic.List<RouterConfig>());
            SignedOut = true;
            Close();
        }
    }
}
