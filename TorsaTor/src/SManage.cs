using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TorsaTor {
    /// <summary>Hotspot DNS name (the portal domain).</summary>
    public class DnsForm : SDialog {
        readonly MikrotikClient client;
        readonly Label status; readonly OutlinedField dnsName;

        /// <summary>
        /// The constructor stacks controls top to bottom by advancing a running y offset. Reload is
        /// attached to Shown rather than called here, so the first DNS read starts once the dialog
        /// is on screen. The Refresh header action runs the same Reload again.
        /// </summary>
        public DnsForm(RouterConfig router) : base("Hotspot DNS", "Portal domain", 540, 400) {
            client = new MikrotikClient(router);
            SetHeaderAction("Refresh", delegate { Reload(); });
            // x is the left margin and w the content width shared by every row; w is the client
            // width less a margin on each side.
            int x = Theme.Sp(16), w = ClientSize.Width - Theme.Sp(32);
            int y = Theme.Sp(14);
            SBody.Controls.Add(SUi.Label(router.Host + ":" + router.Port + "  ·  " + router.User, Theme.F(10.5f), Theme.Text2, x, y, w, Theme.Sp(18)));
            y += Theme.Sp(24);
            status = SUi.Label("Reading router DNS…", Theme.F(11), Theme.Blue, x, y, w, Theme.Sp(20));
            SBody.Controls.Add(status);
            y += Theme.Sp(30);

            var l = new SectionLabel("Hotspot DNS name (portal domain)"); l.Location = new Point(x, y); SBody.Controls.Add(l);
            y += Theme.Sp(32);
            int cardH = Theme.Sp(198);
            // Controls added to the card are placed in the card's own coordinates, so their
            // offsets start again from the card's top-left corner rather than from y.
            var card = new NstpCard(); card.SetBounds(x, y, w, cardH); SBody.Controls.Add(card);
            card.Controls.Add(SUi.Label("The domain customers type to reach the login / check page, e.g. ticket.pro. Set on every hotspot profile.",
                Theme.F(9.5f), Theme.Text2, Theme.Sp(14), Theme.Sp(12), w - Theme.Sp(28), Theme.Sp(54)));
            dnsName = new OutlinedField("Portal domain", true);
            dnsName.SetBounds(Theme.Sp(14), Theme.Sp(74), w - Theme.Sp(30), Theme.Sp(58));
            card.Controls.Add(dnsName);
            var go = new PrimaryButton("Apply DNS name");
            go.SetBounds(Theme.Sp(14), Theme.Sp(142), w - Theme.Sp(30), Theme.Sp(44));
            go.Click += delegate { ApplyName(); };
            card.Controls.Add(go);

            Shown += delegate { Reload(); };
        }

        /// <summary>
        /// The status is reset before the read, so a red error from an earlier attempt goes back to
        /// the neutral colour. An exception from client.DnsConfig is caught and kept as its
        /// message. The delegate passed to Ui then picks the error path or the success path.
        /// </summary>
        void Reload() {
            status.ForeColor = Theme.Text2; status.Text = "Reading router DNS…";
            Bg(delegate {
                DnsConfig d = null; string err = null;
                try { d = client.DnsConfig(); } catch (Exception ex) { err = ex.Message; }
                Ui(delegate {
                    // On error the domain field keeps whatever text it had. On success it is
                    // overwritten with the router's HotspotDnsName, which discards any unsaved
                    // edit.
                    if (err != null) { status.ForeColor = Theme.Red; status.Text = "Could not read DNS: " + err; return; }
                    dnsName.Text = d.HotspotDnsName;
                    status.Text = "Loaded";
                });
            });
        }

        /// <summary>
        /// The name is trimmed, and a blank or all-space entry is rejected before any router call.
        /// nm is a local copy, so typing in the field after Apply does not change the value sent.
        /// </summary>
        void ApplyName() {
            string nm = dnsName.Text.Trim();
            if (nm.Length == 0) { Fail("Enter a DNS name first"); return; }
            status.ForeColor = Theme.Text2; status.Text = "Applying DNS name…";
            Bg(delegate {
                int changed;
                // SetHotspotDnsName returns a count, which the completion message reports. A
                // failure is shown only on the status line, in red, with no dialog.
                try { changed = client.SetHotspotDnsName(nm); } catch (Exception ex) { Ui(delegate { status.ForeColor = Theme.Red; status.Text = "Failed: " + ex.Message; }); return; }
                Ui(delegate {
                    status.ForeColor = Theme.Green; status.Text = "Hotspot DNS name → " + nm;
                    // For a domain of ticket.pro and a returned count of 3, the message reads
                    // "Hotspot DNS name → ticket.pro · 3 profile(s) updated".
                    ShowComplete("DNS name updated", "Hotspot DNS name → " + nm + "  ·  " + changed + " profile(s) updated");
                });
            });
        }
    }

    /// <summary>Set a custom router (admin) login password, applied on the router and saved here.</summary>
    public class ChangePasswordForm : SDialog {
        /// <summary>
        /// This is the caller's RouterConfig instance, not a copy made here. DoChange mutates its
        /// Password and PwPending and persists it with RouterStore.Upsert, so anyone holding the
        /// same reference sees the change.
        /// </summary>
        readonly RouterConfig router;
        readonly OutlinedField np, cp;
        readonly Label err;

        public ChangePasswordForm(RouterConfig router) : base("Change Router Password", "Set a new admin password on the router", 500, 440) {
            this.router = router;
            int x = Theme.Sp(16), w = ClientSize.Width - Theme.Sp(32);
            int y = Theme.Sp(16), cardH = Theme.Sp(316);
            var card = new NstpCard(); card.SetBounds(x, y, w, cardH); SBody.Controls.Add(card);
            card.Controls.Add(SUi.Label("Router  ·  " + router.Name + "  ·  " + router.Host + ":" + router.Port + "  ·  " + router.User,
                Theme.F(10), Theme.Text2, Theme.Sp(14), Theme.Sp(12), w - Theme.Sp(28), Theme.Sp(20)));
            np = new OutlinedField("New password", true); np.SetBounds(Theme.Sp(14), Theme.Sp(46), w - Theme.Sp(30), Theme.Sp(58)); np.SetPassword(true); card.Controls.Add(np);
            cp = new OutlinedField("Type it again", true); cp.SetBounds(Theme.Sp(14), Theme.Sp(114), w - Theme.Sp(30), Theme.Sp(58)); cp.SetPassword(true); card.Controls.Add(cp);
            err = SUi.Label("", Theme.F(10), Theme.Red, Theme.Sp(14), Theme.Sp(180), w - Theme.Sp(28), Theme.Sp(18)); card.Controls.Add(err);
            var ok = new PrimaryButton("Change password");
            ok.SetBounds(Theme.Sp(14), Theme.Sp(206), w - Theme.Sp(30), Theme.Sp(46));
            ok.Click += delegate { DoChange(); };
            card.Controls.Add(ok);
            card.Controls.Add(SUi.Label("At least 4 characters. The new password is saved on this computer first, then applied to the router.",
                Theme.F(9), Theme.Text3, Theme.Sp(14), Theme.Sp(264), w - Theme.Sp(28), Theme.Sp(38)));
        }

        /// <summary>
        /// Checks run in this order: clear the old error, check the length, check that the entries
        /// match, then ask for confirmation. The length check uses the untrimmed text, so spaces
        /// count: "abc" is rejected and "abcd" passes. Choosing anything but OK in the confirmation
        /// leaves both the stored and the router password untouched.
        /// </summary>
        void DoChange() {
            string a = np.Text, b = cp.Text;
            err.Text = "";
            if (a.Length < 4) { err.Text = "Password must be at least 4 characters."; return; }
            if (a != b) { err.Text = "The two passwords do not match."; return; }
            if (MessageBox.Show(this, "Change the admin password on \"" + router.Name + "\"?\r\n\r\nThe new password is saved on this computer first, then applied to the router.",
                    "Ticket Pro", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            // oldPw is kept for two reasons. The change is sent over a session that logs in with
            // the old credentials, and the old value is restored if the change cannot be
            // confirmed.
            string oldPw = router.Password;
            Bg(delegate {
                // Save the new password locally FIRST (so the client can reconnect with it).
                router.Password = a; router.PwPending = true;
                // An error while saving locally is swallowed, so the router change still goes
                // ahead even if the local save failed.
                try { RouterStore.Upsert(router); } catch { }
                // Change over the OLD session; if that errors, check whether the new password works anyway.
                string err = null;
                try {
                    // A clone is needed because router already holds the new password at this
                    // point. A client built from router itself would try to log in with the new
                    // one.
                    RouterConfig old = router.Clone(); old.Password = oldPw;
                    new MikrotikClient(old).SetAdminPassword(a);
                } catch (Exception ex) { err = ex.Message; }
                bool verified = err == null;
                // If SetAdminPassword threw, a login is tried with the new password that router
                // now holds, passing 12000 to VerifyCredentials. This covers a change that took
                // effect even though the call reported an error. Any exception during this check
                // counts as not verified.
                if (!verified) { try { verified = new MikrotikClient(router).VerifyCredentials(12000); } catch { verified = false; } }
                if (!verified) {
                    // Rollback restores the old password, clears the pending flag and saves again,
                    // so the local store matches what the router still accepts.
                    router.Password = oldPw; router.PwPending = false; try { RouterStore.Upsert(router); } catch { }
                    Ui(delegate { Fail("Failed: " + (err == null ? "the router did not accept the new password" : err)); });
                    return;
                }
                Ui(delegate {
                    // Only after success is the pending flag cleared and saved. RouterSync.Mirror
                    // runs only when AccountStore.Uid returns a non-empty value, and its errors
                    // are ignored. The dialog then closes.
                    router.PwPending = false; try { RouterStore.Upsert(router); } catch { }
                    if (!string.IsNullOrEmpty(AccountStore.Uid())) { try { RouterSync.Mirror(router, false, null); } catch { } }
                    ShowComplete("Password changed", "The router password is now active.\r\nThe new password is saved on this computer.");
                    Close();
                });
            });
        }
    }

    /// <summary>Winbox connection info (remote + local).</summary>
    public class WinboxForm : SDialog {
        readonly RouterConfig router;
        public WinboxForm(RouterConfig router) : base("Winbox", "Manage this router remotely", 520, 600) {
            this.router = router;
            int x = Theme.Sp(24), w = ClientSize.Width - Theme.Sp(48);
            int y = Theme.Sp(18);
            SBody.Controls.Add(SUi.Label("Winbox login", Theme.FB(12f), Theme.Text, x, y, w, Theme.Sp(20))); y += Theme.Sp(24);
            SBody.Controls.Add(SUi.Label("Open Winbox on your PC and enter these to reach this router.", Theme.F(10f), Theme.Text2, x, y, w, Theme.Sp(20))); y += Theme.Sp(30);

            // The same username and password are shown, and copied, in both the remote and the
            // local rows.
            string user = router.User, pw = router.Password;
            // Remote: the cloud hub's publicly reachable Winbox endpoint (host:port). Shows a message until Remote Access is set up.
            string remoteAddr = router.RemoteReady ? router.RemoteHost + ":" + (router.RemoteWinboxPort > 0 ? ("" + router.RemoteWinboxPort) : "8291") : "";
            y = Row(x, y, w, "Remote (cloud)", remoteAddr, "Not enabled — turn on Remote Access first", user, pw);
            y += Theme.Sp(8);
            // The local row always uses router.Host with the fixed port 8291. Because the fallback
            // is null, the host text is shown even when it is empty.
            y = Row(x, y, w, "Local (LAN)", router.Host + ":8291", null, user, pw);
            y += Theme.Sp(8);
            // other addresses
            SBody.Controls.Add(SUi.Label("Other addresses", Theme.FB(11f), Theme.Text, x, y, w, Theme.Sp(18))); y += Theme.Sp(24);
            // Each entry of router.Alts gets its own bullet line, 22 units apart. An empty list
            // shows a single placeholder line instead.
            if (router.Alts.Count == 0) { SBody.Controls.Add(SUi.Label("No other addresses.", Theme.F(10f), Theme.Text2, x, y, w, Theme.Sp(20))); y += Theme.Sp(26); }
            else for (int i = 0; i < router.Alts.Count; i++) { SBody.Controls.Add(SUi.Label("• " + router.Alts[i], Theme.F(10f), Theme.Text2, x, y, w, Theme.Sp(20))); y += Theme.Sp(22); }
            y += Theme.Sp(8);
            SBody.Controls.Add(SUi.Label("Remote works through the cloud hub on any network; Local works on the same Wi-Fi / LAN. Enter these in Winbox → Connect to.",
                Theme.F(9.5f), Theme.Text2, x, y, w, Theme.Sp(56)));
        }

        /// <summary>
        /// Row draws a bold heading followed by address, username and password lines, each with a
        /// Copy button on the right. It returns the y just below the block, which is 22+26+26+32
        /// units after the starting y, so callers can keep stacking. The address Copy does nothing
        /// while addr is empty, so the fallback text is never copied. Clipboard exceptions are
        /// swallowed on every button.
        /// </summary>
        int Row(int x, int y, int w, string label, string addr, string fallback, string user, string pass) {
            SBody.Controls.Add(SUi.Label(label, Theme.FB(11f), Theme.Blue, x, y, w, Theme.Sp(18))); y += Theme.Sp(22);
            string show = (addr != null && addr.Length > 0) ? addr : fallback;
            SBody.Controls.Add(SUi.Label("Address (IP:Port):  " + show, Theme.F(10.5f), Theme.Text, x, y, w - Theme.Sp(90), Theme.Sp(20)));
            var b1 = SUi.Btn("Copy", false, x + w - Theme.Sp(80), y, Theme.Sp(80), Theme.Sp(28));
            b1.Click += delegate { if (addr != null && addr.Length > 0) try { Clipboard.SetText(addr); } catch { } };
            SBody.Controls.Add(b1); y += Theme.Sp(26);
            SBody.Controls.Add(SUi.Label("Username:  " + (user.Length > 0 ? user : "—"), Theme.F(10.5f), Theme.Text, x, y, w - Theme.Sp(90), Theme.Sp(20)));
            var b2 = SUi.Btn("Copy", false, x + w - Theme.Sp(80), y, Theme.Sp(80), Theme.Sp(28));
            b2.Click += delegate { try { Clipboard.SetText(user); } catch { } };
            SBody.Controls.Add(b2); y += Theme.Sp(26);
            SBody.Controls.Add(SUi.Label("Password:  " + (pass.Length > 0 ? pass : "(no password)"), Theme.F(10.5f), Theme.Text, x, y, w - Theme.Sp(90), Theme.Sp(20)));
            var b3 = SUi.Btn("Copy", false, x + w - Theme.Sp(80), y, Theme.Sp(80), Theme.Sp(28));
            b3.Click += delegate { try { Clipboard.SetText(pass); } catch { } };
            SBody.Controls.Add(b3); y += Theme.Sp(32);
            return y;
        }
    }

    /// <summary>IP Binding (bypassed/blocked MACs).</summary>
    public class IpBindingForm : SDialog {
        readonly RouterConfig router;
        readonly MikrotikClient client;
        readonly Label status;
        readonly Panel list;
        /// <summary>
        /// The whole list is replaced by each successful Reload, and Render reads it. A failed read
        /// keeps the previous list here.
        /// </summary>
        List<IpBinding> bindings = new List<IpBinding>();

        public IpBindingForm(RouterConfig router) : base("IP Binding", "Keep APs / devices online (bypass the login page)", 580, 690) {
            this.router = router;
            client = new MikrotikClient(router);
            int x = Theme.Sp(16), w = ClientSize.Width - Theme.Sp(32);
            int y = Theme.Sp(16);

            // All three buttons share one row. The Add button takes the width left after the scan
            // button, the guide button and two gaps: w minus 118, 108, 10 and 10 units.
            int btnH = Theme.Sp(46), gap = Theme.Sp(10);
            int scanW = Theme.Sp(118), uW = Theme.Sp(108);
            int addW = w - scanW - uW - gap - gap;
            var add = new PrimaryButton("+  Add binding");
            add.SetBounds(x, y, addW, btnH);
            add.Click += delegate { ShowAdd(null); };
            SBody.Controls.Add(add);
            var scanBtn = SUi.SoftBtn("Scan devices", x + addW + gap, y + Theme.Sp(2), scanW, Theme.Sp(42));
            scanBtn.Click += delegate { Scan(); };
            SBody.Controls.Add(scanBtn);
            var ubtn = SUi.SoftBtn("User Guide", x + addW + gap + scanW + gap, y + Theme.Sp(2), uW, Theme.Sp(42));
            ubtn.Click += delegate { Guide(); };
            SBody.Controls.Add(ubtn);
            y += Theme.Sp(62);
            status = SUi.Label("Reading IP bindings…", Theme.F(10.5f), Theme.Text2, x, y, w, Theme.Sp(20));
            SBody.Controls.Add(status);
            y += Theme.Sp(26);
            // The list fills the rest of the client height, less a 20-unit bottom margin.
            // AutoScroll lets long binding lists scroll inside it.
            list = new Panel(); list.SetBounds(x, y, w, ClientSize.Height - y - Theme.Sp(20));
            list.BackColor = Theme.Bg; list.AutoScroll = true;
            SBody.Controls.Add(list);

            Shown += delegate { Reload(); };
        }

        /// <summary>
        /// The list is cleared before the read, so nothing is shown while the router is queried. On
        /// error it stays empty and only the status reports the failure.
        /// </summary>
        void Reload() {
            status.ForeColor = Theme.Text2; status.Text = "Reading IP bindings…";
            list.Controls.Clear();
            Bg(delegate {
                List<IpBinding> found = null; string err = null;
                try { found = client.IpBindings(); } catch (Exception ex) { err = ex.Message; }
                Ui(delegate {
                    if (err != null) { status.ForeColor = Theme.Red; status.Text = "Could not read bindings: " + err; return; }
                    bindings = found;
                    status.Text = found.Count == 0 ? "No IP bindings yet." : (found.Count + " binding(s)");
                    Render();
                });
            });
        }

        /// <summary>
        /// Render rebuilds every row from bindings. Each row is rowH tall, followed by a 10-unit
        /// gap, so rows stack at a fixed stride. An empty list shows a single hint label instead.
        /// </summary>
        void Render() {
            list.Controls.Clear();
            if (bindings.Count == 0) {
                list.Controls.Add(SUi.Label("No IP bindings yet. Add one so an AP (Ruijie, etc.) stays online without a code.",
                    Theme.F(10f), Theme.Text2, 0, Theme.Sp(6), list.Width, Theme.Sp(48))); return;
            }
            int y = 0;
            for (int i = 0; i < bindings.Count; i++) {
                var b = bindings[i];
                int rowH = Theme.Sp(66);
                // An empty MAC is shown as a dash so the row never has a blank title.
                var mac = SUi.Label(b.MacAddress.Length > 0 ? b.MacAddress : "—", Theme.FB(11.5f), Theme.Text, Theme.Sp(14), y + Theme.Sp(12), list.Width - Theme.Sp(130), Theme.Sp(20));
                list.Controls.Add(mac);
                // Empty parts are skipped along with their separator. With TypeLabel T, comment
                // "AP 2F" and no address, the line reads "T · AP 2F".
                string sub = b.TypeLabel + (b.Comment.Length > 0 ? "  ·  " + b.Comment : "") + (b.Address.Length > 0 ? "  ·  " + b.Address : "");
                var sublbl = SUi.Label(sub, Theme.F(9.5f), Theme.Text2, Theme.Sp(14), y + Theme.Sp(36), list.Width - Theme.Sp(130), Theme.Sp(18));
                list.Controls.Add(sublbl);
                var del = SUi.SoftBtn("Delete", list.Width - Theme.Sp(100), y + Theme.Sp(16), Theme.Sp(84), Theme.Sp(34));
                del.ForeColor = Theme.Red; del.BackColor = Color.FromArgb(253, 236, 236);
                // b is declared inside the loop body, so each Delete button captures its own
                // binding rather than the last one.
                del.Click += delegate { ConfirmDelete(b); };
                list.Controls.Add(del);
                SUi.Card(list, new Rectangle(0, y, list.Width - Theme.Sp(20), rowH));
                y += rowH + Theme.Sp(10);
            }
        }

        /// <summary>
        /// Deletion goes by the binding's Id. On success the list is read again from the router
        /// rather than edited locally, and on failure Fail shows the exception message.
        /// </summary>
        void ConfirmDelete(IpBinding b) {
            if (MessageBox.Show(this, "Remove the binding for " + b.MacAddress + "?", "Ticket Pro", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            Bg(delegate {
                try { client.DeleteIpBinding(b.Id); } catch (Exception ex) { Ui(delegate { Fail(ex.Message); }); return; }
                Ui(delegate { Reload(); });
            });
        }

        /// <summary>
        /// The picker opens only when the scan succeeds and finds at least one host. The chosen
        /// host is passed to ShowAdd so its MAC is prefilled.
        /// </summary>
        void Scan() {
            status.ForeColor = Theme.Text2; status.Text = "Scanning devices…";
            Bg(delegate {
                List<HotspotHost> hosts = null; string err = null;
                try { hosts = client.HotspotHosts(); } catch (Exception ex) { err = ex.Message; }
                Ui(delegate {
                    if (err != null) { status.ForeColor = Theme.Red; status.Text = "Scan failed: " + err; return; }
                    status.Text = hosts.Count + " device(s) seen";
                    if (hosts.Count == 0) { MessageBox.Show(this, "No devices seen by the hotspot right now.", "Ticket Pro", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                    using (var pick = new HostPickDialog(hosts)) {
                        // Selected is checked too, because the picker can close with OK without
                        // having a selection.
                        if (pick.ShowDialog(this) == DialogResult.OK && pick.Selected != null) ShowAdd(pick.Selected);
                    }
                });
            });
        }

        /// <summary>
        /// from is null when the dialog is opened by the Add button, which leaves the MAC field
        /// empty. The results are copied into locals before the dialog is disposed, and the
        /// delegate uses those copies. The last argument to UpsertIpBinding is always an empty
        /// string here.
        /// </summary>
        void ShowAdd(HotspotHost from) {
            using (var d = new AddBindingDialog(from)) {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                string m = d.Mac, t = d.Type, c = d.Comment;
                Bg(delegate {
                    try { client.UpsertIpBinding(m, t, c, ""); } catch (Exception ex) { Ui(delegate { Fail(ex.Message); }); return; }
                    Ui(delegate { ShowComplete("Binding added", m + "  ·  " + t); Reload(); });
                });
            }
        }

        void Guide() {
            string txt = "IP Binding keeps an AP (Ruijie / TP-Link, etc.) online without a hotspot code.\r\n\r\n"
                + "Steps\r\n1. Add binding.\r\n2. Enter the AP MAC (e.g. 00:11:22:33:44:55) - or use Scan devices.\r\n"
                + "3. Type = Bypassed (free / always online).\r\n4. Give it a label and Save.\r\n\r\n"
                + "Note: use the AP's uplink/WAN port MAC (the one the router sees).";
            MessageBox.Show(this, txt, "IP Binding — User Guide", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>Pick a device from the scan list — returns the chosen host.</summary>
    public class HostPickDialog : Form {
        /// <summary>
        /// Selected is set only by the OK button, so it stays null after Cancel or closing the
        /// window.
        /// </summary>
        public HotspotHost Selected;
        readonly ListBox lb;
        public HostPickDialog(List<HotspotHost> hosts) {
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Scan devices"; Icon = Theme.LoadIcon(); BackColor = Theme.Bg; Font = Theme.F(10.5f);
            ClientSize = new Size(Theme.Sp(420), Theme.Sp(360));
            lb = new ListBox(); lb.Font = Theme.F(10); lb.SetBounds(Theme.Sp(16), Theme.Sp(16), ClientSize.Width - Theme.Sp(32), Theme.Sp(250));
            // Items are added in the same order as hosts, so a list index maps straight back to
            // hosts[index].
            for (int i = 0; i < hosts.Count; i++) lb.Items.Add(hosts[i].MacAddress + "   " + hosts[i].Address + "   " + hosts[i].Uptime);
            // The first device is preselected so OK works without a click, as long as the list is
            // not empty.
            if (lb.Items.Count > 0) lb.SelectedIndex = 0;
            Controls.Add(lb);
            var ok = SUi.Btn("Use this device", true, Theme.Sp(16), ClientSize.Height - Theme.Sp(56), Theme.Sp(170), Theme.Sp(40));
            ok.Click += delegate {
                int ix = lb.SelectedIndex;
                // A negative index still closes with OK, but Selected is null; IpBindingForm.Scan
                // checks for that.
                if (ix < 0) Selected = null; else Selected = hosts[ix];
                DialogResult = DialogResult.OK; Close();
            };
            Controls.Add(ok);
            var cancel = SUi.Btn("Cancel", false, ClientSize.Width - Theme.Sp(16) - Theme.Sp(110), ClientSize.Height - Theme.Sp(56), Theme.Sp(110), Theme.Sp(40));
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancel);
        }
    }

    /// <summary>Add an IP binding: MAC + type + label.</summary>
    public class AddBindingDialog : Form {
        /// <summary>
        /// These public fields carry the result back to the caller. They keep their defaults (empty
        /// MAC, "bypassed", empty comment) unless Save succeeds.
        /// </summary>
        public string Mac = "", Type = "bypassed", Comment = "";
        readonly TextBox mac, comment;
        readonly ComboBox type;
        public AddBindingDialog(HotspotHost from) {
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Add IP binding"; Icon = Theme.LoadIcon(); BackColor = Theme.Bg;
            ClientSize = new Size(Theme.Sp(440), Theme.Sp(340));
            int x = Theme.Sp(20), w = ClientSize.Width - Theme.Sp(40);
            int y = Theme.Sp(18);
            Controls.Add(SUi.Label("MAC address", Theme.FB(11), Theme.Text, x, y, w, Theme.Sp(18))); y += Theme.Sp(22);
            mac = SUi.Field(from != null ? from.MacAddress : "", x, y, w); Controls.Add(mac); y += Theme.Sp(38);
            Controls.Add(SUi.Label("Label (e.g. Ruijie AP - 2F)", Theme.FB(11), Theme.Text, x, y, w, Theme.Sp(18))); y += Theme.Sp(22);
            comment = SUi.Field("", x, y, w); Controls.Add(comment); y += Theme.Sp(38);
            Controls.Add(SUi.Label("Type", Theme.FB(11), Theme.Text, x, y, w, Theme.Sp(18))); y += Theme.Sp(22);
            // The order of the entries matters: Save maps index 1 to blocked, index 2 to regular
            // and anything else to bypassed. That is why index 0 is selected first.
            type = SUi.Combo(new string[] { "Bypassed (free / always online)", "Blocked", "Regular" }, 0, x, y, w); Controls.Add(type); y += Theme.Sp(44);
            var ok = SUi.Btn("Save", true, x, y, Theme.Sp(120), Theme.Sp(40));
            ok.Click += delegate { Save(); };
            Controls.Add(ok);
            var cancel = SUi.Btn("Cancel", false, ClientSize.Width - Theme.Sp(20) - Theme.Sp(110), y, Theme.Sp(110), Theme.Sp(40));
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancel);
        }
        /// <summary>
        /// An invalid MAC shows a warning and leaves the dialog open with its fields intact. Only a
        /// valid MAC sets the result fields and closes the dialog with OK.
        /// </summary>
        void Save() {
            string m = mac.Text.Trim();
            if (!IsMac(m)) { MessageBox.Show(this, "Enter a valid MAC address (e.g. 00:11:22:33:44:55)", "Ticket Pro", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            Mac = m; Comment = comment.Text.Trim();
            // A SelectedIndex of -1 (no selection) also maps to "bypassed", because only 1 and 2
            // are matched explicitly.
            Type = type.SelectedIndex == 1 ? "blocked" : (type.SelectedIndex == 2 ? "regular" : "bypassed");
            DialogResult = DialogResult.OK; Close();
        }
        /// <summary>
        /// A valid value is exactly six colon-separated parts of two hex digits each, in either
        /// case. "00:11:22:33:44:55" and "aa:BB:cc:dd:ee:ff" pass. "0:11:22:33:44:55" fails on
        /// length, "00-11-22-33-44-55" splits into one part, and "GG" fails the hex parse.
        /// </summary>
        static bool IsMac(string s) {
            string[] p = s.Split(':');
            if (p.Length != 6) return false;
            int hex;
            for (int i = 0; i < p.Length; i++) if (p[i].Length != 2 || !int.TryParse(p[i], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out hex)) return false;
            return true;
        }
    }
}
