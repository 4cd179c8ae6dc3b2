/*
 * Runs a fixed set of router health checks in the background and lists them as pass/fail cards,
 * with a Fix All that reapplies each piece of setup. RunChecks clears the old rows and tests
 * reachability first. It runs the login-by, scripts, portal and remote checks only when the router
 * answers. Results reach Render on the UI thread only if no newer run has started. DoFix runs four
 * steps, each in its own try so that one failure is reported while the rest still run. It then
 * shows a report and calls RunChecks again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TorsaTor
{
    /// <summary>
    /// Checks the connected router and fixes what it finds.
    ///
    /// Fix All sets hotspot login-by, reinstalls the expiry scripts, re-uploads
    /// the hotspot login page and sets up remote access.
    /// </summary>
    public class TroubleshootForm : SDialog
    {
        private readonly RouterConfig router;
        /// <summary>
        /// Used by the checks; DoFix builds its own client.
        /// </summary>
        private readonly MikrotikClient client;
        private readonly Label summary;
        private readonly Panel list;
        /// <summary>
        /// Kept as a field so DoFix can disable it and change its label while a fix runs.
        /// </summary>
        private readonly Button fix;
        // Counts check runs; only the latest run's result is drawn, so a Re-check clicked while an
        // earlier run is still out is not overwritten by that older result.
        private int checkRun;

        public TroubleshootForm(RouterConfig router) : base("Troubleshoot", "Check the connected router and fix issues", 520, 560)
        {
            this.router = router;
            this.client = new MikrotikClient(router);

            int x = Theme.Sp(24), w = ClientSize.Width - Theme.Sp(48);
            // h is the client height less the footer space; the list and the bottom row of buttons
            // are placed relative to it.
            int h = ClientSize.Height - Theme.Sp(74), y = Theme.Sp(18);

            summary = SUi.Label("Checking the router…", Theme.F(11.5f), Theme.Text, x, y, w, Theme.Sp(20));
            SBody.Controls.Add(summary);

            y += Theme.Sp(30);
            list = new Panel();
            list.SetBounds(x, y, w, h - y - Theme.Sp(74));
            list.BackColor = Theme.Bg;
            list.AutoScroll = true;
            SBody.Controls.Add(list);

            fix = SUi.Btn("Fix All", true, x, h - Theme.Sp(30) - Theme.Sp(40), Theme.Sp(140), Theme.Sp(40));
            fix.Click += (s, e) => DoFix();
            SBody.Controls.Add(fix);

            var recheck = SUi.Btn("Re-check", false, x + Theme.Sp(150), h - Theme.Sp(30) - Theme.Sp(40), Theme.Sp(120), Theme.Sp(40));
            recheck.Click += (s, e) => RunChecks();
            SBody.Controls.Add(recheck);

            var close = SUi.Btn("Close", false, ClientSize.Width - Theme.Sp(24) - Theme.Sp(110), h - Theme.Sp(30) - Theme.Sp(40), Theme.Sp(110), Theme.Sp(40));
            close.Click += (s, e) => Close();
            SBody.Controls.Add(close);

            // The checks start once the form is shown, so the list fills in without a click.
            Shown += (s, e) => RunChecks();
        }

        private void RunChecks()
        {
            summary.ForeColor = Theme.Text2;
            summary.Text = "Checking the router…";
            // The controls are copied out first, because once Clear runs the collection no longer
            // holds them to dispose.
            Control[] old = new Control[list.Controls.Count];
            list.Controls.CopyTo(old, 0);
            list.Controls.Clear();
            // Cleared rows are disposed, since leaving the collection does not free their handles;
            // each label's font is its own (SUi.Label gets a new one), so it is disposed too.
            foreach (Control c in old) { Font f = c is Label ? c.Font : null; c.Dispose(); if (f != null) f.Dispose(); }
            // The run number is captured by the background work and compared in the Ui callback.
            int run = ++checkRun;

            Bg(() =>
            {
                var checks = new List<Check>();

                // 1. Reachability - everything else depends on it.
                bool reachable = false;
                // Any exception from the probe counts as unreachable.
                try { reachable = client.Reachable(4000); } catch { reachable = false; }
                checks.Add(new Check
                {
                    Label = "Router connection",
                    Ok = reachable,
                    Detail = reachable ? (router.Host + ":" + router.Port + " reachable") : ("Cannot reach " + router.Host)
                });

                // The other checks only make sense with a working link.
                if (!reachable)
                {
                    // Only these three placeholder rows are added, so an unreachable router shows
                    // four rows and no remote access row.
                    checks.Add(new Check { Label = "Hotspot login-by (Cookie + CHAP + PAP + MAC Cookie)", Ok = false, Detail = "Router unreachable" });
                    checks.Add(new Check { Label = "Expiry scripts (tp-login / tp-expire / tp-clock)", Ok = false, Detail = "Router unreachable" });
                    checks.Add(new Check { Label = "Portal design (login.html on the router)", Ok = false, Detail = "Router unreachable" });
                }
                else
                {
                    // 2. login-by, read from the hotspot profiles directly.
                    string loginBy;
                    bool okLogin = LoginBy(out loginBy);
                    checks.Add(new Check { Label = "Hotspot login-by (Cookie + CHAP + PAP + MAC Cookie)", Ok = okLogin, Detail = loginBy });

                    // 3. Expiry scripts.
                    bool scripts = false;
                    // A read error leaves the flag false and is shown the same as missing scripts.
                    try { scripts = client.AutomationInstalled(); } catch { }
                    checks.Add(new Check
                    {
                        Label = "Expiry scripts (tp-login / tp-expire / tp-clock)",
                        Ok = scripts,
                        Detail = scripts ? "Installed and bound to the plan profiles" : "Missing or incomplete"
                    });

                    // 4. Portal design.
                    bool portal = false;
                    // Only the single directory returned by PortalDir is checked.
                    try { portal = client.TemplateInstalled(new List<string> { client.PortalDir() }); } catch { }
                    checks.Add(new Check
                    {
                        Label = "Portal design (login.html on the router)",
                        Ok = portal,
                        Detail = portal ? "login.html present in the hotspot directory" : "login.html not installed"
                    });

                    // 5. Remote access.
                    bool remoteCfg = false, remoteUp = false;
                    try
                    {
                        remoteCfg = client.RemoteConfigured("tp-remote");
                        // Tunnel state is only read once remote is configured. An exception after
                        // that leaves remoteUp false, which shows as waiting for the handshake.
                        if (remoteCfg) remoteUp = client.RemoteTunnelUp("tp-remote");
                    }
                    catch { }
                    checks.Add(new Check
                    {
                        Label = "Remote access (cloud tunnel)",
                        Ok = remoteCfg && remoteUp,
                        Detail = !remoteCfg ? "Not set up - enable Remote Access for this router"
                            : (!remoteUp ? "Configured, waiting for the cloud handshake" : "Tunnel up")
                    });
                }

                Ui(() => { if (run == checkRun) Render(checks); });
            });
        }

        /// <summary>True only when EVERY hotspot profile's login-by contains
        /// cookie, http-pap and mac-cookie.</summary>
        private bool LoginBy(out string detail)
        {
            detail = "";
            try
            {
                // login-by is a comma list, so each method is matched whole; a substring test
                // would let "mac-cookie" pass for "cookie". CHAP from the row label is not tested
                // here.
                var profiles = Json.AsArr(Json.Parse(client.Get("/ip/hotspot/profile")));
                // A null or empty profile list fails the check.
                if (profiles == null || profiles.Count == 0)
                {
                    detail = "No hotspot server profile found";
                    return false;
                }
                int bad = 0;
                for (int i = 0; i < profiles.Count; i++)
                {
                    // The value is lowercased, stripped of spaces and split on commas. Example:
                    // "Cookie, http-chap,http-pap,mac-cookie" passes; an empty value gives a list
                    // holding only "" and fails.
                    List<string> lb = new List<string>(Json.S(profiles[i], "login-by", "").ToLowerInvariant().Replace(" ", "").Split(','));
                    bool all = lb.Contains("cookie") && lb.Contains("http-pap") && lb.Contains("mac-cookie");
                    if (!all) bad++;
                }
                if (bad == 0)
                {
                    detail = "cookie + pap + mac-cookie on " + profiles.Count + " profile(s)";
                    return true;
                }
                // Example: three profiles with one lacking mac-cookie gives "1 of 3 profile(s)
                // missing cookie/pap/mac-cookie".
                detail = bad + " of " + profiles.Count + " profile(s) missing cookie/pap/mac-cookie";
                return false;
            }
            catch (Exception ex)
            {
                // A failed request or parse fails the check, and its message is shown in the row.
                detail = "Could not read hotspot profiles: " + ex.Message;
                return false;
            }
        }

        private void Render(List<Check> checks)
        {
            list.Controls.Clear();

            int bad = 0;
            // The summary turns green only when every row passed.
            for (int i = 0; i < checks.Count; i++) if (!checks[i].Ok) bad++;
            summary.ForeColor = bad == 0 ? Theme.Green : Theme.Red;
            summary.Text = bad == 0 ? "All checks passed" : (bad + " issue(s) found");

            int y = 0;
            for (int i = 0; i < checks.Count; i++)
            {
                Check ch = checks[i];
                int cardH = Theme.Sp(66);

                var badge = new Panel();
                badge.SetBounds(Theme.Sp(14), y + Theme.Sp(16), Theme.Sp(34), Theme.Sp(34));
                badge.BackColor = Theme.White;
                // Copied into a local so the paint handler keeps this row's result.
                bool okC = ch.Ok;
                badge.Paint += (s, e) =>
                {
                    Theme.SetAA(e.Graphics);
                    using (var b = new SolidBrush(okC ? Theme.Green : Theme.Red))
                        e.Graphics.FillEllipse(b, 0, 0, badge.Width, badge.Height);
                    // A white check mark or cross is centred on the green or red disc.
                    using (Font f = Theme.FB(15f))
                    using (var b = new SolidBrush(Color.White))
                    using (var sf = Theme.SF(StringAlignment.Center, StringAlignment.Center))
                        e.Graphics.DrawString(okC ? "✓" : "✗", f, b, new RectangleF(0, 0, badge.Width, badge.Height), sf);
                };
                list.Controls.Add(badge);

                list.Controls.Add(SUi.Label(ch.Label, Theme.FB(11f), Theme.Text, Theme.Sp(58), y + Theme.Sp(12), list.Width - Theme.Sp(80), Theme.Sp(20)));
                list.Controls.Add(SUi.Label(ch.Detail, Theme.F(9.5f), okC ? Theme.Green : Theme.Red, Theme.Sp(58), y + Theme.Sp(36), list.Width - Theme.Sp(80), Theme.Sp(20)));

                SUi.Card(list, new Rectangle(0, y, list.Width - Theme.Sp(20), cardH));
                // Cards stack with a Sp(10) gap; AutoScroll on the list lets rows past its height
                // scroll into view.
                y += cardH + Theme.Sp(10);
            }
        }

        private void DoFix()
        {
            // The button stays disabled until the Ui callback re-enables it, so a second Fix All
            // can't start mid-run.
            fix.Enabled = false;
            fix.Text = "Fixing…";

            Bg(() =>
            {
                var report = new List<string>();
                var c = new MikrotikClient(router);

                // 1. login-by first - it is one cheap command.
                try
                {
                    // Each line returned by the call becomes one report entry.
                    var done = c.EnsurePortalLoginBy();
                    for (int i = 0; i < done.Count; i++) report.Add("login-by: " + done[i]);
                }
                catch (Exception ex) { report.Add("login-by: " + ex.Message); }

                // 2. Expiry scripts.
                try
                {
                    OneClickRunner.InstallResult r = OneClickRunner.InstallScripts(c, router, null);
                    for (int i = 0; i < r.Lines.Count; i++) report.Add("scripts: " + r.Lines[i]);
                    // An admin code is only reported when the install returned one.
                    if (!string.IsNullOrEmpty(r.AdminCode)) report.Add("admin voucher: " + r.AdminCode);
                }
                catch (Exception ex) { report.Add("scripts: " + ex.Message); }

                // 3. The design.
                try
                {
                    // Uploads the design currently saved by PortalDesign.Load.
                    List<string> uploaded = OneClickRunner.InstallPortal(c, router, PortalDesign.Load());
                    report.Add("portal: " + uploaded.Count + " file(s) uploaded");
                }
                catch (Exception ex) { report.Add("portal: " + ex.Message); }

                // 4. Remote. Skipped when the router already runs over a live
                //    remote link; otherwise it is (re)installed.
                try
                {
                    // Reinstall is skipped only when the router is set to use remote and
                    // RemoteProvision reports it online.
                    bool skip = router.UseRemote && RemoteProvision.Online(router);
                    if (skip)
                    {
                        report.Add("remote: skipped (already using Remote)");
                    }
                    else
                    {
                        // The returned config is saved with Upsert. The report wording reads
                        // UseRemote from the router object this form was opened with, not from the
                        // updated config.
                        RouterConfig updated = RemoteProvision.Enable(router, router, true);
                        RouterStore.Upsert(updated);
                        report.Add("remote: " + (router.UseRemote ? "route refreshed (cloud tunnel)" : "installed (cloud tunnel)"));
                    }
                }
                catch (Exception ex) { report.Add("remote: " + ex.Message); }

                Ui(() =>
                {
                    fix.Enabled = true;
                    fix.Text = "Fix All";
                    ShowComplete("Troubleshoot complete", Join(report));
                    // The checks run again so the list reflects what the fix changed.
                    RunChecks();
                });
            });
        }

        /// <summary>
        /// One result row: its title, whether it passed, and the detail line shown under it.
        /// </summary>
        private class Check
        {
            public string Label;
            public bool Ok;
            public string Detail;
        }
    }
}
