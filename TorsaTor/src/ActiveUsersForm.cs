using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TorsaTor {
    /// <summary>
    /// Hotspot sessions online now (the Home "Active" card): who, on which device, how fast, and a
    /// Kick button that drops the session.
    /// </summary>
    public class ActiveUsersForm : SDialog {
        readonly MikrotikClient client;
        readonly Label status;
        readonly Panel list;
        readonly Timer timer;
        bool busy;
        // Byte counters of the previous read by session id: speed is the change since then.
        Dictionary<string, long[]> prev = new Dictionary<string, long[]>();
        DateTime prevAt;

        public ActiveUsersForm(RouterConfig router) : base("Active Users", "Hotspot sessions online now", 600, 640) {
            client = new MikrotikClient(router);
            SetHeaderAction("Refresh", delegate { Reload(); });
            int x = Theme.Sp(16), w = ClientSize.Width - Theme.Sp(32);
            int y = Theme.Sp(14);
            status = SUi.Label("Reading active sessions…", Theme.F(10.5f), Theme.Text2, x, y, w, Theme.Sp(20));
            SBody.Controls.Add(status);
            y += Theme.Sp(28);
            list = new Panel(); list.SetBounds(x, y, w, ClientSize.Height - Theme.Sp(74) - y - Theme.Sp(16));
            list.BackColor = Theme.Bg; list.AutoScroll = true;
            SBody.Controls.Add(list);
            // Re-read every 5 s while open so the speeds stay live; stopped once the window closes.
            timer = new Timer(); timer.Interval = 5000;
            timer.Tick += delegate { Reload(); };
            FormClosed += delegate { timer.Stop(); };
            // First read once shown: Ui drops a reply that comes back before the window has a handle.
            Shown += delegate { Reload(); timer.Start(); };
        }

        void Reload() {
            // A tick that comes while a read is still out is skipped rather than queued.
            if (busy) return;
            busy = true;
            Bg(delegate {
                List<HotspotActive> found = null; string err = null;
                Dictionary<string, string> names = new Dictionary<string, string>();
                try {
                    found = client.ActiveSessions();
                    // Device names come from the DHCP leases; without them the MAC is shown.
                    try { foreach (DhcpLease l in client.DhcpLeases()) if (l.HostName.Length > 0) names[l.MacAddress] = l.HostName; } catch { }
                } catch (Exception ex) { err = ex.Message; }
                Ui(delegate {
                    busy = false;
                    if (err != null) { status.ForeColor = Theme.Red; status.Text = "Could not read sessions: " + err; return; }
                    status.ForeColor = Theme.Text2;
                    status.Text = found.Count == 0 ? "Nobody is online right now." : found.Count + " user(s) online  ·  updated " + DateTime.Now.ToString("HH:mm:ss");
                    Render(found, names);
                });
            });
        }

        void Render(List<HotspotActive> found, Dictionary<string, string> names) {
            double secs = (DateTime.Now - prevAt).TotalSeconds;
            Dictionary<string, long[]> now = new Dictionary<string, long[]>();
            list.Controls.Clear();
            int y = 0, cw = list.Width - Theme.Sp(20), rowH = Theme.Sp(66);
            for (int i = 0; i < found.Count; i++) {
                HotspotActive a = found[i];
                now[a.Id] = new long[] { a.BytesIn, a.BytesOut };
                string dev;
                if (!names.TryGetValue(a.MacAddress, out dev)) dev = a.MacAddress;
                // Router side: bytes-out went down to the user, bytes-in came up. The first read
                // of a session has nothing to compare with yet.
                long[] p;
                string speed = prev.TryGetValue(a.Id, out p) && secs > 0
                    ? "↓ " + SystemResource.FormatMbps((long)((a.BytesOut - p[1]) / secs)) + "   ↑ " + SystemResource.FormatMbps((long)((a.BytesIn - p[0]) / secs))
                    : "measuring speed…";
                list.Controls.Add(SUi.Label(a.User, Theme.FB(11.5f), Theme.Text, Theme.Sp(14), y + Theme.Sp(10), Theme.Sp(170), Theme.Sp(22)));
                list.Controls.Add(SUi.Label(speed, Theme.F(10f), Theme.Green, Theme.Sp(190), y + Theme.Sp(12), cw - Theme.Sp(300), Theme.Sp(20)));
                list.Controls.Add(SUi.Label(dev + "  ·  " + a.Address + "  ·  up " + a.Uptime + "  ·  " + SystemResource.FormatBytes(a.BytesIn + a.BytesOut), Theme.F(9.5f), Theme.Text2,
                    Theme.Sp(14), y + Theme.Sp(38), cw - Theme.Sp(124), Theme.Sp(18)));
                var kick = SUi.SoftBtn("Kick", cw - Theme.Sp(96), y + Theme.Sp(16), Theme.Sp(82), Theme.Sp(34));
                kick.ForeColor = Theme.Red; kick.BackColor = Color.FromArgb(253, 236, 236);
                string user = a.User;
                kick.Click += delegate { Kick(user); };
                list.Controls.Add(kick);
                SUi.Card(list, new Rectangle(0, y, cw, rowH));
                y += rowH + Theme.Sp(10);
            }
            prev = now; prevAt = DateTime.Now;
        }

        void Kick(string user) {
            if (!ConfirmDialog.Ask(DialogOwner(), "Kick user", "Disconnect " + user + " now? The code stays valid and can log in again.", "Kick", "Cancel", true)) return;
            Bg(delegate {
                int n;
                try { n = client.RemoveActiveFor(user); } catch (Exception ex) { Ui(delegate { Fail(ex.Message); }); return; }
                Ui(delegate { if (n == 0) Fail(user + " is no longer online."); Reload(); });
            });
        }
    }
}
