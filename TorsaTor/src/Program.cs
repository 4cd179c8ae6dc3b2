/*
 * Entry point for the WinForms app. It sets up visual styles, derives a UI scale from the screen
 * DPI, then reads command-line words to choose one run mode. The modes are a promo view, preview
 * or screenshot runs that open a single form against a saved or demo router, headless self-tests
 * that write their results to temp files, and the normal sign-in. Each word is matched exactly
 * anywhere in args, and some words take the next argument as their value. The if-chain is checked
 * in a fixed order and the first branch that matches runs and returns, so any later words are
 * ignored. SendClick produces a real left click for the Active Users screenshot test.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Threading;

namespace TorsaTor {
    /// <summary>
    /// Holds the entry point and the native mouse helpers that only the click-active test uses.
    /// </summary>
    static class Program {
        /// <summary>
        /// Takes screen coordinates. SendClick calls it to put the cursor on the target before
        /// pressing the button.
        /// </summary>
        [DllImport("user32.dll")] static extern bool SetCursorPos(int x,int y);
        /// <summary>
        /// Called with dx and dy of 0 and no move flag, so the press and release happen wherever
        /// the cursor already is.
        /// </summary>
        [DllImport("user32.dll")] static extern void mouse_event(uint flags,uint dx,uint dy,uint data,UIntPtr extraInfo);
        const uint MOUSEEVENTF_LEFTDOWN=0x0002, MOUSEEVENTF_LEFTUP=0x0004;
        [STAThread]
        static void Main(string[] args) {
            // These two calls must run before any form is created. Every branch below builds its
            // forms after them.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // 96 DPI reference scale. The HWND-less Graphics handle reads the actual monitor DPI.
            try { using (var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero)) { Theme.Scale = g.DpiX / 96f; if (Theme.Scale < 1f) Theme.Scale = 1f; } }
            catch (Exception) { Theme.Scale = 1f; }
            // Array.IndexOf matches whole arguments only. So "mockhome" does not also set doHome,
            // and "promotest" does not set doPromo by itself.
            bool doSignup = Array.IndexOf(args, "signup") >= 0;
            bool doLicense = Array.IndexOf(args, "license") >= 0;
            bool doRouters = Array.IndexOf(args, "routers") >= 0;
            bool doAddMethod = Array.IndexOf(args, "addmethod") >= 0;
            bool doAddForm = Array.IndexOf(args, "addform") >= 0;
            bool doWizard = Array.IndexOf(args, "wizard") >= 0;
            bool doScan = Array.IndexOf(args, "scan") >= 0;
            bool doHome = Array.IndexOf(args, "home") >= 0;
            bool doMockHome = Array.IndexOf(args, "mockhome") >= 0;     // like home, but against our own mock RouterOS
            bool doClickActive = Array.IndexOf(args, "clickactive") >= 0; // screenshot-test: opens the Active Users popup
            // Starts at 1, while homeTab below starts at 0. The two modes open on different tabs
            // when no number is given.
            int mockHomeTab = 1;
            { int ci = Array.IndexOf(args, "mockhome");
              // The start tab is the integer after "mockhome", not after "clickactive". For example,
              // "mockhome 2 clickactive" gives 2. A missing or non-numeric value keeps 1.
              int va; if (ci >= 0 && ci + 1 < args.Length && int.TryParse(args[ci+1], out va)) mockHomeTab = va; }
            bool doEmbed = Array.IndexOf(args, "embed") >= 0;           // preview: ⚙ opens the embedded router editor
            // Reads the integer after "home", so "home 2" gives 2. A missing or non-numeric value
            // keeps 0.
            int homeTab = 0;
            { int hi = Array.IndexOf(args, "home"); int hv; if (hi >= 0 && hi + 1 < args.Length && int.TryParse(args[hi+1], out hv)) homeTab = hv; }
            // Whatever word follows "license" is taken as the panel name, even another flag. For
            // example, "license home" gives "home" and also sets doHome, but the license branch
            // runs first.
            string licensePanel = null;
            { int li = Array.IndexOf(args, "license"); if (li >= 0 && li + 1 < args.Length) licensePanel = args[li+1]; }
            // "sd" has no flag of its own. The screenshot-dialog mode runs only when a page name
            // follows it.
            string sdPage = null;
            { int si = Array.IndexOf(args, "sd"); if (si >= 0 && si + 1 < args.Length) sdPage = args[si+1]; }
            string setPage = null;
            { int si = Array.IndexOf(args, "setpage"); if (si >= 0 && si + 1 < args.Length) setPage = args[si + 1]; }
            // Verification mode: writes 24 plain 1 Day @ 1000 vouchers to %TEMP%\vd-verify.pdf.
            bool vdpdf = Array.IndexOf(args, "vdpdf") >= 0;
            bool doOneClick = Array.IndexOf(args, "oneclick") >= 0;       // preview: One-Click Updater
            bool doScriptInstall = Array.IndexOf(args, "scriptinstall") >= 0; // preview: Install Script guide
            bool doAccess = Array.IndexOf(args, "access") >= 0;        // preview: router Access Mode menu
            bool doRemote = Array.IndexOf(args, "remote") >= 0;          // headless: exercise RemoteProvision end-to-end
            bool doPromo = Array.IndexOf(args, "promo") >= 0 || Array.IndexOf(args, "promotest") >= 0;
            // Sets the node before Promo.Fetch runs in the promo branch, so a promo test fetches
            // from that node.
            if (Array.IndexOf(args, "promotest") >= 0) Promo.Node = "promo_test";
            // Suppress the startup ad for any automated/preview run (screenshot or headless test), plus
            // whenever a non-login dialog is opened directly. Only a plain real launch can show it.
            PromoGate.Suppressed = !doPromo && (vdpdf || doMockHome || doHome || setPage != null || doEmbed
                                                || doRouters || doScan || doAccess || doAddForm || doWizard || doAddMethod
                                                || doOneClick || doScriptInstall || doLicense || sdPage != null || doRemote);
            // Promo mode: fetch our own banners, falling back to built-in samples so the
            // form is always visible in screenshot tests even when none are available.
            if (doPromo) {
                // Starts empty and is filled either with the fetched ads or with the three samples
                // below.
                List<PromoAd> pads = new List<PromoAd>();
                PromoConfig pcfg = null;
                // Any fetch failure leaves pcfg null, which leads to the sample ads.
                try { pcfg = Promo.Fetch(3500); } catch (Exception) { }
                // Fetched ads are used only when the config is non-null, enabled and has at least
                // one active ad. Every other case falls through to the samples.
                if (pcfg != null && pcfg.Enabled && pcfg.ActiveAds().Count > 0) pads = pcfg.ActiveAds();
                else {
                    pads.Add(new PromoAd { Id = "s1", Title = "Special Promotion", Desc = "Enjoy 20% off all 1-Day plans this weekend only.", ImageUrl = "", BtnText = "Learn more", BtnUrl = "https://vendor.example" });
                    pads.Add(new PromoAd { Id = "s2", Title = "Happy Thadingyut", Desc = "Festival of Lights greeting from Ticket Pro.", ImageUrl = "", BtnText = "", BtnUrl = "" });
                    pads.Add(new PromoAd { Id = "s3", Title = "New Year Offer", Desc = "Top up your balance and get extra data.", ImageUrl = "", BtnText = "", BtnUrl = "" });
                }
                // PromoForm is the only window in this mode, and returning afterwards keeps the
                // login flow from starting.
                Application.Run(new PromoForm(pads)); return;
            }
            if (vdpdf) {
                List<Ticket> tickets = new List<Ticket>();
                // Code i is i*123456, zero-padded to 8 digits. For example, i=1 gives "00123456"
                // and i=24 gives 2962944, which is "02962944". All 24 values stay below 100000000,
                // so the modulo never wraps and the codes are distinct.
                for (int i = 1; i <= 24; i++) { Ticket t = new Ticket(); t.Code = (i * 123456 % 100000000).ToString("D8"); t.PlanName = "1 Day"; t.Price = 1000; tickets.Add(t); }
                    // Write returns the path of the PDF it produced. That file is then copied
                    // under a fixed temp name.
                    string p = VoucherPdf.Write(tickets, "Verify", "Ticket Pro", VoucherDesign.Load());
                // Copies with overwrite set, so repeated runs replace the old file. A failed copy
                // is ignored and the run still ends.
                try { System.IO.File.Copy(p, System.IO.Path.Combine(System.IO.Path.GetTempPath(), "vd-verify.pdf"), true); } catch (Exception) { }
                return;
            }
            // Each step appends one line before the next one starts. If an exception occurs, the
            // last line written shows which call failed.
            if (Array.IndexOf(args, "dbtest") >= 0) {
                // The report is written even on failure, because the catch only adds a line and
                // the write comes after it.
                string outp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "nstp_dbtest.txt");
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                try {
                    sb.AppendLine("available=" + LocalDb.Available);
                    sb.AppendLine("path=" + LocalDb.DbPath);
                    // A random six-hex-digit suffix gives each run a fresh id, so earlier test
                    // rows do not change the counts.
                    string uid = "selftest-" + Guid.NewGuid().ToString("N").Substring(0, 6);
                    List<Ticket> tlist = new List<Ticket>();
                    for (int i = 0; i < 5; i++) {
                        Ticket t = new Ticket();
                        t.Code = "T" + i; t.PlanName = "Test"; t.Price = 100 * i;
                        // The L suffixes keep the arithmetic in long: 60 days is 5184000000 ms,
                        // which is beyond the int range. The ages are 0, 60, 120, 180 and 240
                        // days.
                        t.CreatedAt = Mkt.NowMs() - i * 60L * 86400000L;   // 0–4 months old
                        tlist.Add(t);
                    }
                    sb.AppendLine("saveAll=" + LocalDb.SaveAll(uid, tlist));
                    sb.AppendLine("count=" + LocalDb.Count(uid));
                    sb.AppendLine("loaded=" + LocalDb.Load(uid).Count);
                    // This cutoff is 90 days ago, so only T2, T3 and T4 (120, 180 and 240 days
                    // old) are older than it.
                    long cutoffMs = Mkt.NowMs() - 90L * 86400000L;
                    List<LocalDb.OldVoucher> olds = LocalDb.OldUnused(uid, cutoffMs);
                    sb.AppendLine("olds(>90d)=" + olds.Count);
                    LocalDb.Archive(uid, olds, "selftest");
                    sb.AppendLine("afterArchiveCount=" + LocalDb.Count(uid));
                    sb.AppendLine("archiveCount=" + LocalDb.ArchiveCount(uid));
                    sb.AppendLine("meta=");
                    // Merges T0 back in after archiving and reports the merge result together with
                    // the count that follows it.
                    sb.AppendLine(" merge=" + LocalDb.Merge(uid, new List<Ticket>(new[] { tlist[0] })) + " count=" + LocalDb.Count(uid));
                    sb.AppendLine("prefsShelf=" + Prefs.ShelfLifeDays() + " prune=" + Prefs.PruneEnabled());
                    sb.AppendLine("DBTEST_OK");
                } catch (Exception ex) { sb.AppendLine("DBTEST_FAIL: " + ex.GetType().Name + ": " + ex.Message); }
                System.IO.File.WriteAllText(outp, sb.ToString());
                return;
            }
            if (doMockHome) {
                RouterConfig mc = new RouterConfig();
                mc.Name = "Vvx (mock)"; mc.Host = "127.0.0.1"; mc.Port = 8099; mc.User = "admin"; mc.Password = "secret";
                // mockHomeTab chooses the tab the form opens on.
                HomeForm mhf = new HomeForm(mc, mockHomeTab);
                if (doClickActive) {
                    System.Windows.Forms.Timer ct = new System.Windows.Forms.Timer();
                    // The click waits 2.5 s after the form is shown. The tick stops its own timer
                    // first, so exactly one click is sent.
                    ct.Interval = 2500;
                    // The tick runs on the UI thread, because this is a WinForms timer. An empty
                    // point means no card was found, and then no click is sent.
                    ct.Tick += delegate { ct.Stop(); System.Drawing.Point c = mhf.DebugActiveCardCenter(); if (!c.IsEmpty) SendClick(c); };
                    mhf.Shown += delegate { ct.Start(); };
                }
                // "editor N" picks an editor. Only values greater than 0 open anything.
                int editorWhich = 0; { int ei = Array.IndexOf(args, "editor"); int ev; if (ei >= 0 && ei + 1 < args.Length && int.TryParse(args[ei+1], out ev)) editorWhich = ev; }
                // The timer is created inside the Shown handler, so the 1.4 s delay counts from
                // when the form appears.
                if (editorWhich > 0) mhf.Shown += delegate { System.Windows.Forms.Timer et = new System.Windows.Forms.Timer(); et.Interval = 1400; et.Tick += delegate { et.Stop(); mhf.DebugOpenEditor(editorWhich); }; et.Start(); };
                Application.Run(mhf);
                return;
            }
            if (doOneClick || doScriptInstall) {
                RouterConfig mc = new RouterConfig();
                // The AppSettings key is used when it exists. Otherwise the built-in address is
                // used.
                mc.Name = "Demo Router"; mc.Host = System.Configuration.ConfigurationManager.AppSettings["DemoFreshRouterHost"] ?? "10.255.255.1"; mc.Port = 80; mc.User = "admin";
                if (doScriptInstall) Application.Run(new ScriptInstallForm(mc));
                else Application.Run(new ProvisionForm(mc, /*forceFresh=*/true));
                return;
            }
            if (doLicense) {
                Application.Run(new LicenseForm(false, licensePanel));
                return;
            }
            if (doHome || setPage != null) {
                List<RouterConfig> rs = RouterStore.Load();
                // Uses the first saved router, or an empty config when there are none. An empty
                // Host is then filled with demo values. The embed and sd branches repeat the same
                // pattern.
                RouterConfig rc = (rs != null && rs.Count > 0) ? rs[0] : new RouterConfig();
                if (String.IsNullOrEmpty(rc.Host)) { rc.Name = "Demo Router"; rc.Host = System.Configuration.ConfigurationManager.AppSettings["DemoRouterHost"] ?? "192.168.11.122"; rc.Port = 80; rc.User = "admin"; }
                // Opening a settings page passes 3 instead of the tab number from "home".
                HomeForm hf = new HomeForm(rc, setPage != null ? 3 : homeTab);
                // Waits for Shown so the settings page opens on a form that is already visible.
                if (setPage != null) hf.Shown += delegate { hf.DebugOpenSetting(setPage); };
                Application.Run(hf);
                return;
            }
            if (doEmbed) {     // ⚙ → embedded editor
                List<RouterConfig> rs = RouterStore.Load();
                RouterConfig rc = (rs != null && rs.Count > 0) ? rs[0] : new RouterConfig();
                if (String.IsNullOrEmpty(rc.Host)) { rc.Name = "Demo Router"; rc.Host = System.Configuration.ConfigurationManager.AppSettings["DemoRouterHost"] ?? "192.168.11.122"; rc.Port = 80; rc.User = "admin"; }
                RouterListForm rl = new RouterListForm();
                // The embedded editor is opened only after the list window has been shown.
                rl.Shown += delegate { rl.DebugEmbed(rc); };
                Application.Run(rl);
                return;
            }
            if (doScan) { Application.Run(new ScanDialog()); return; }
            if (doAccess) {
                RouterConfig rc = new RouterConfig();
                rc.Name = "RB2011UiAS-2HnD"; rc.Host = System.Configuration.ConfigurationManager.AppSettings["DemoRouterHost"] ?? "192.168.11.122"; rc.Port = 80; rc.User = "admin";
                // The true argument marks this as a first-time run.
                Application.Run(new AccessModeDialog(rc, true));   // firstTime
                return;
            }
            if (doRemote) {
                // Headless contract test for RemoteProvision.Enable. Loads the first saved router, calls
                // Enable in forceCloud mode, writes host/port/remote fields to a temp file.
                List<RouterConfig> rs = RouterStore.Load();
                // With no saved routers, an empty config is used and its Id is written as-is.
                RouterConfig rcIn = (rs != null && rs.Count > 0) ? rs[0] : new RouterConfig();
                string outp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "nstp_remote_test.txt");
                try {
                    // The same config is passed as both of the first two arguments. The report
                    // takes its fields from the returned config, but its id from the input config.
                    RouterConfig rcOut = RemoteProvision.Enable(rcIn, rcIn, /*forceCloud=*/true);
                    System.IO.File.WriteAllText(outp,
                        "OK\r\nid=" + rcIn.Id +
                        "\r\nhost=" + rcOut.Host +
                        "\r\nport=" + rcOut.Port +
                        "\r\nremoteHost=" + rcOut.RemoteHost +
                        "\r\nremoteRestPort=" + rcOut.RemoteRestPort +
                        "\r\nremoteFtpPort=" + rcOut.RemoteFtpPort +
                        "\r\nremoteWinboxPort=" + rcOut.RemoteWinboxPort +
                        "\r\nuseRemote=" + rcOut.UseRemote);
                } catch (Exception ex) {
                    // On failure the report holds the exception type, message and stack trace, so
                    // a run can be diagnosed from the file alone.
                    System.IO.File.WriteAllText(outp, "FAIL\r\nid=" + rcIn.Id + "\r\n" + ex.GetType().Name + ": " + ex.Message + "\r\n" + ex.StackTrace);
                }
                return;
            }
            // null is passed in place of an existing router.
            if (doAddForm) { Application.Run(new RouterEditForm(null)); return; }
            if (doWizard) { Application.Run(new RouterAddForm()); return; }
            if (doAddMethod) { Application.Run(new RouterAddMethodForm(null)); return; }
            if (doRouters) { Application.Run(new RouterListForm()); return; }
            // Screenshot verification: open one dialog directly against a demo router session.
            if (sdPage != null) {
                List<RouterConfig> rs = RouterStore.Load();
                RouterConfig rc = (rs != null && rs.Count > 0) ? rs[0] : new RouterConfig();
                if (String.IsNullOrEmpty(rc.Host)) { rc.Name = "Demo Router"; rc.Host = System.Configuration.ConfigurationManager.AppSettings["DemoRouterHost"] ?? "192.168.11.122"; rc.Port = 80; rc.User = "admin"; }
                Form dlg;
                // Any page name not listed here opens AccountDialog.
                switch (sdPage) {
                    case "wifi":   dlg = new WifiForm(rc); break;
                    case "dns":    dlg = new DnsForm(rc); break;
                    case "winbox": dlg = new WinboxForm(rc); break;
                    case "ipbinding": dlg = new IpBindingForm(rc); break;
                    case "changepw": dlg = new ChangePasswordForm(rc); break;
                    case "checkticket": dlg = new CheckTicketForm(rc); break;
                    case "troubleshoot": dlg = new TroubleshootForm(rc); break;
                    case "portal": dlg = new PortalDesignForm(rc); break;
                    case "files": dlg = new FilesForm(); break;
                    case "printer": dlg = new PrinterForm(); break;
                    case "income": dlg = new IncomeForm(rc); break;
                    case "voucherlife": dlg = new VoucherLifeForm(rc); break;
                    case "voucher": dlg = new VoucherDesignForm(); break;
                    case "voucherbt": dlg = new VoucherDesignForm(1); break;   // Bluetooth tab
                    case "powercycle": dlg = new PowerCycleForm(); break;
                    case "account": dlg = new AccountForm(); break;
                    case "activeusers": dlg = new ActiveUsersForm(rc); break;
                    case "manualip": dlg = new ManualIpDialog(); break;
                    case "confirm":  dlg = new ConfirmDialog("Delete router", "Delete \"Vvx\"? This removes it from this device and your cloud account.", "Delete", "Cancel", true); break;
                    case "complete": dlg = new SuccessDialog("Portal installed", new System.Collections.Generic.List<string>{ "Your login page is now live on the router.", "TicketProTemplate · 8 file(s) uploaded" }); break;
                    default: dlg = new AccountDialog(); break;
                }
                // A sign-out on an account page ends at the sign-in screen, as from the router list.
                bool sdOut = false;
                AccountForm sdAcc = dlg as AccountForm;
                // Closing the form ends the Application.Run below, and the flag records that a
                // sign-out caused the close.
                if (sdAcc != null) sdAcc.SignOutRequested += delegate { sdOut = true; sdAcc.Close(); };
                Application.Run(dlg);
                // A second message loop can start on this thread after the first one has ended.
                // That is how a sign-out ends at LoginForm.
                if (sdOut || (dlg is AccountDialog && ((AccountDialog)dlg).SignedOut)) Application.Run(new LoginForm());
                return;
            }
            // doSignup is passed through, so "signup" opens the form in that state and also turns
            // off automatic sign-in.
            LoginForm f = new LoginForm(doSignup);
            // Already signed in on a plain launch → sign in automatically with the login form hidden.
            if (!doSignup && AccountStore.IsSignedIn())
            {
                // Application.Run still shows the form, so it is hidden with zero opacity and no
                // taskbar entry. Shown then fires and triggers AutoSignIn.
                f.Opacity = 0; f.ShowInTaskbar = false;
                f.Shown += delegate { f.AutoSignIn(); };
            }
            Application.Run(f);
        }

        /// <summary>
        /// p is in screen coordinates. The whole sequence blocks the calling thread for about 180
        /// ms.
        /// </summary>
        static void SendClick(System.Drawing.Point p) {
            try {
                SetCursorPos(p.X, p.Y);
                // Pauses between moving the cursor and pressing, and again before releasing, so
                // the two events arrive as a distinct press and release at the new position.
                Thread.Sleep(120);
                mouse_event(MOUSEEVENTF_LEFTDOWN, 0, 0, 0, UIntPtr.Zero);
                Thread.Sleep(60);
                mouse_event(MOUSEEVENTF_LEFTUP, 0, 0, 0, UIntPtr.Zero);
            } catch (Exception) { }
        }
    }
}
