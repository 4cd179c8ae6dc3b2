using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TorsaTor {
    /// <summary>Built-in Wi-Fi names: one card per wireless interface, each with its own SSID field.</summary>
    public class WifiForm : SDialog {
        readonly MikrotikClient client;
        readonly Label status;
        readonly Panel list;

        public WifiForm(RouterConfig router) : base("WiFi Name", "Change the built-in Wi-Fi name (SSID)", 540, 560) {
            client = new MikrotikClient(router);
            SetHeaderAction("Refresh", delegate { Reload(); });
            int x = Theme.Sp(16), w = ClientSize.Width - Theme.Sp(32);
            int y = Theme.Sp(14);
            SBody.Controls.Add(SUi.Label(router.Host + ":" + router.Port + "  ·  " + router.User, Theme.F(10.5f), Theme.Text2, x, y, w, Theme.Sp(18)));
            y += Theme.Sp(24);
            status = SUi.Label("", Theme.F(11), Theme.Blue, x, y, w, Theme.Sp(20));
            SBody.Controls.Add(status);
            y += Theme.Sp(30);
            list = new Panel(); list.SetBounds(x, y, w, ClientSize.Height - Theme.Sp(74) - y - Theme.Sp(16));
            list.BackColor = Theme.Bg; list.AutoScroll = true;
            SBody.Controls.Add(list);
            // First read once shown: Ui drops a reply that comes back before the window has a handle.
            Shown += delegate { Reload(); };
        }

        void Reload() {
            status.ForeColor = Theme.Text2; status.Text = "Reading Wi-Fi interfaces…";
            list.Controls.Clear();
            Bg(delegate {
                // WifiInterfaces never throws: a router without either menu gives an empty list.
                List<WifiIface> found = client.WifiInterfaces();
                Ui(delegate {
                    status.Text = found.Count == 0 ? "No Wi-Fi interfaces on this router." : found.Count + " Wi-Fi interface(s)";
                    int y = 0, cw = list.Width - Theme.Sp(20);
                    for (int i = 0; i < found.Count; i++) {
                        WifiIface wi = found[i];
                        var card = new NstpCard(); card.SetBounds(0, y, cw, Theme.Sp(112)); list.Controls.Add(card);
                        card.Controls.Add(SUi.Label(wi.Label + (wi.Disabled ? "  ·  disabled" : ""), Theme.FB(11.5f), wi.Disabled ? Theme.Text3 : Theme.Text,
                            Theme.Sp(14), Theme.Sp(12), cw - Theme.Sp(28), Theme.Sp(20)));
                        var ssid = new OutlinedField("Wi-Fi name (SSID)", true);
                        ssid.SetBounds(Theme.Sp(14), Theme.Sp(40), cw - Theme.Sp(140), Theme.Sp(58));
                        ssid.Text = wi.Ssid;
                        card.Controls.Add(ssid);
                        var save = new PrimaryButton("Save");
                        save.SetBounds(cw - Theme.Sp(114), Theme.Sp(48), Theme.Sp(100), Theme.Sp(44));
                        save.Click += delegate { Apply(wi, ssid.Text); };
                        card.Controls.Add(save);
                        y += Theme.Sp(122);
                    }
                });
            });
        }

        void Apply(WifiIface wi, string text) {
            // Trimmed like the DNS name, so a name of only spaces counts as empty and is refused
            // before anything is sent.
            string nm = text.Trim();
            if (nm.Length == 0) { Fail("Enter a Wi-Fi name first"); return; }
            status.ForeColor = Theme.Text2; status.Text = "Renaming " + wi.Name + "…";
            Bg(delegate {
                try { client.SetWifiSsid(wi.Path, wi.Id, nm); }
                catch (Exception ex) { Ui(delegate { status.ForeColor = Theme.Red; status.Text = "Failed: " + ex.Message; }); return; }
                Ui(delegate {
                    ShowComplete("Wi-Fi name changed", wi.Name + "  →  " + nm + "\r\nPhones already connected may need to join the new name.");
                    Reload();
                });
            });
        }
    }
}
