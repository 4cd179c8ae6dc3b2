/*
 * Generates a RouterOS script as text, in either a flat two-bridge layout or a single
 * VLAN-filtering bridge layout. Both public builders first pass the router's port and wireless
 * names through Discover, which picks a WAN port, an optional management port and the hotspot
 * ports. They then append guarded steps to a Script buffer in a fixed order and return the
 * accumulated text. Each step is wrapped in :do/on-error, so a failure logs a warning and the
 * script carries on. Most create steps first look up an existing item by name, address or comment,
 * so a rerun does not add it twice. Nothing is sent to the router here; the caller only receives
 * the string.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TorsaTor
{
    /// <summary>
    /// One-click router provisioning. Builds a single .rsc script for a MikroTik
    /// router. Idempotent and factory-neutral: every step is guarded and wrapped
    /// so a missing device / removed bridge is skipped with a warning instead of
    /// aborting the whole script.
    /// </summary>
    public static class RouterProvision
    {
        /// <summary>
        /// BuildSource writes these same values as literals in its hotspot commands, so editing a
        /// constant here does not change that builder's script.
        /// </summary>
        public const string HOTSPOT_SERVER = "ticketpro_hopspot_server";
        public const string HOTSPOT_PROFILE = "ticketpro_hotspot_profile";
        public const string DNS_NAME = "ticket.pro";
        public const string LOGIN_BY = "cookie,http-pap,mac-cookie";
        /// <summary>
        /// Set as the broadcast name on every radio WifiSteps configures, in both builders.
        /// </summary>
        public const string WIFI_SSID = "Ticket Pro";
        public const string PORTAL_DIR = "TicketProTemplate";

        // ---- fixed interface names ----
        public const string WAN_IFACE = "eth1-WAN";
        /// <summary>
        /// Names used only by BuildVlanSource: one VLAN-filtering bridge and three VLAN interfaces
        /// on it, paired with IDs 100, 101 and 102 in that order.
        /// </summary>
        public const string V_BRIDGE = "Vlan_Bridge";
        public const string V_HOTSPOT = "hotspot_vlan100";
        public const string V_PPPOE = "pppoe_vlan101";
        public const string V_MGMT = "mgmt_vlan102";
        public const string V_HOTSPOT_PROFILE = "ticketpro_hotspot_profile";
        public const string V_HOTSPOT_SERVER = "ticketpro_hopspot_server";
        public const string V_DNS_NAME = "ticket.pro";
        public const string V_HTML_DIR = "flash/TicketProTemplate";
        /// <summary>
        /// Each gateway is the .1 of its VLAN's /22 network.
        /// </summary>
        public const string VLAN_HOTSPOT_GW = "10.100.0.1";
        public const string VLAN_MGMT_GW = "10.102.0.1";
        public const string FLAT_MGMT_GW = "192.168.8.1";
        /// <summary>
        /// Comment strings act as lookup keys: Ensure steps search rules by these comments to
        /// decide whether to create them, so renaming one makes a rerun add a second rule beside
        /// the old one.
        /// </summary>
        private const string V_BLOCK_OTHER = "NSTP: hotspot block other mgmt";
        private const string V_WG_COMMENT = "NSTP: allow mgmt (vlan)";
        private const string V_HS_MGMT_COMMENT = "NSTP: hotspot mgmt (vlan)";
        private const string NAT_COMMENT = "NSTP-ONECLICK";
        private const string TTL_COMMENT = "NSTP-TTL1";
        private const string WAN_MGMT_COMMENT = "NSTP: allow WAN mgmt";

        /// <summary>
        /// Flat-layout counterparts of the VLAN comment keys above.
        /// </summary>
        private const string WG_COMMENT = "NSTP: allow mgmt";
        private const string HS_MGMT_COMMENT = "NSTP: hotspot mgmt";
        /// <summary>
        /// The last step of both builders moves the router's www service to this port, and the WAN
        /// and hotspot accept rules open it.
        /// </summary>
        public const int WWW_PORT = 87;
        private const string HS_MGMT87_COMMENT = "NSTP: hotspot mgmt 87";
        private const string V_WG87_COMMENT = "NSTP: allow mgmt 87 (vlan)";
        private const string V_HS_MGMT87_COMMENT = "NSTP: hotspot mgmt 87 (vlan)";
        /// <summary>
        /// Matched by exact comment to find the factory input drop rule, so new accepts can be
        /// placed before it; if no such rule exists, the accepts are appended to the end of the
        /// chain.
        /// </summary>
        private const string DROP_RULE = "defconf: drop all not coming from LAN";

        /// <summary>
        /// The ?? fallback applies only when the key is absent; a key present with an empty value
        /// returns an empty string.
        /// </summary>
        public static string MgmtGateway(bool vlan)
        {
            // The same settings RouterConfig.Candidates reads, so the saved host follows them.
            return vlan ? (System.Configuration.ConfigurationManager.AppSettings["VlanMgmtGw"] ?? VLAN_MGMT_GW)
                        : (System.Configuration.ConfigurationManager.AppSettings["MgmtGw"] ?? FLAT_MGMT_GW);
        }

        // ---------------- layout discovery ----------------
        private class Layout
        {
            /// <summary>
            /// Discover always overwrites all three fields, so these defaults only matter for a
            /// Layout built elsewhere.
            /// </summary>
            public string Wan = "ether1";
            /// <summary>
            /// Empty means no dedicated management port; the builders test Length rather than null.
            /// </summary>
            public string Mgmt = "";
            public List<string> Hotspot = new List<string>();
        }

        /// <summary>
        /// WAN is wanHint if it is one of the ports, else the lowest-numbered ether, else the first
        /// other port, else the literal ether1. Mgmt is the highest-numbered ether when there are
        /// at least two and it is not the WAN. Every remaining port, then every wireless name,
        /// becomes a hotspot port. Example: ports ether1..ether5 and wlan1 with no hint give WAN
        /// ether1, Mgmt ether5, Hotspot ether2,ether3,ether4,wlan1.
        /// </summary>
        private static Layout Discover(List<string> ports, List<string> wireless, string wanHint)
        {
            // Null, empty and whitespace-only names and duplicates are dropped, but the names that
            // are kept stay untrimmed.
            List<string> all = new List<string>();
            foreach (string p in ports)
                if (!string.IsNullOrEmpty(p) && p.Trim().Length > 0 && !all.Contains(p)) all.Add(p);

            List<string> ethers = new List<string>(), others = new List<string>();
            // The prefix test is case-sensitive; names such as sfp1 or wlan1 go to others and keep
            // their input order.
            foreach (string p in all) { if (p.StartsWith("ether")) ethers.Add(p); else others.Add(p); }
            // Sorting by trailing number puts ether10 after ether9 rather than after ether1;
            // List.Sort is unstable, so names with equal index may swap places.
            ethers.Sort(CompareByEtherIndex);

            List<string> wifi = new List<string>();
            foreach (string w in wireless)
                if (!string.IsNullOrEmpty(w) && w.Trim().Length > 0 && !wifi.Contains(w)) wifi.Add(w);
        
            // A hint not found among the ports is ignored. With no ports at all, the WAN becomes
            // ether1 even though no such port was reported.
            string wan = (wanHint != null && wanHint.Length > 0 && all.Contains(wanHint)) ? wanHint
                       : (ethers.Count > 0 ? ethers[0] : (others.Count > 0 ? others[0] : "ether1"));

            string mgmt = "";
            // With one ether port, or when the highest ether is the hinted WAN, mgmt stays empty
            // and that ether falls into the hotspot list instead.
            if (ethers.Count > 1)
            {
                string highest = ethers[ethers.Count - 1];
                if (highest != wan) mgmt = highest;
            }

            List<string> hotspot = new List<string>();
            // This order fixes the hotspot port order: sorted ethers, then other ports, then
            // wireless. Wireless names already present in ports are skipped by the Contains check.
            List<string> order = new List<string>(); order.AddRange(ethers); order.AddRange(others); order.AddRange(wifi);
            foreach (string p in order)
            {
                if (p == wan || p == mgmt) continue;
                if (!hotspot.Contains(p)) hotspot.Add(p);
            }
            return new Layout { Wan = wan, Mgmt = mgmt, Hotspot = hotspot };
        }

        /// <summary>
        /// Takes the trailing digits of a name; a name without them, or with too many digits to fit
        /// an int, gets 999 and sorts last. Example: ether12 gives 12, ether gives 999.
        /// </summary>
        private static int EtherIndex(string n)
        {
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(n, @"([0-9]+)$");
            int v;
            return (m.Success && int.TryParse(m.Groups[1].Value, out v)) ? v : 999;
        }

        private static int CompareByEtherIndex(string a, string b)
        {
            return EtherIndex(a).CompareTo(EtherIndex(b));
        }

        // ---------------- script builder ----------------
        private class Script
        {
            /// <summary>
            /// Output uses bare LF line endings on every platform.
            /// </summary>
            private readonly StringBuilder sb = new StringBuilder();
            public void Line(string s) { sb.Append(s).Append('\n'); }
            public void Line() { sb.Append('\n'); }
            /// <summary>
            /// A blank line then the text, so Header("") emits two newlines as a section break.
            /// </summary>
            public void Header(string comment) { Line(); Line(comment); }

            /// <summary>
            /// Wraps the body in one :do block whose on-error logs a warning naming the tag.
            /// Because the whole body shares one block, a failing line skips the rest of that step
            /// but not the steps after it. Body lines are trimmed at the end, blank ones dropped
            /// and the rest indented two spaces.
            /// </summary>
            public void Step(string tag, string body) {
                sb.Append(":do {\n");
                // Bodies are split on \n; a \r left from CRLF text is removed by the TrimEnd
                // below.
                foreach (string raw in body.Trim().Split('\n'))
                {
                    string ln = raw.TrimEnd();
                    if (ln.Length > 0) sb.Append("  ").Append(ln).Append('\n');
                }
                sb.Append("} on-error={ :log warning \"NSTP: ")
                  .Append(tag).Append(" skipped\" }\n");
            }

            /// <summary>
            /// find must be a RouterOS find expression returning ids; create runs only when it
            /// returns none, so a rerun leaves an existing item unchanged even if its settings
            /// differ from create.
            /// </summary>
            public void Ensure(string tag, string find, string create) {
                Step(tag, ":if ([:len [" + find + "]] = 0) do={ " + create + " }");
            }

            public override string ToString() { return sb.ToString(); }
        }

        // ---------------- guarded steps ----------------
        private static void MovePortTagged(Script s, string iface, string bridge, int pvid)
        {
            // If the port is not yet on the target bridge, its membership in any other bridge is
            // removed and it is added with pvid. The second block corrects the pvid when the port
            // was already on this bridge with a different one.
            s.Step("port " + iface + " -> " + bridge,
                ":if ([:len [/interface bridge port find where interface=\"" + iface + "\" and bridge=\"" + bridge + "\"]] = 0) do={\n" +
                "  :local other [/interface bridge port find where interface=\"" + iface + "\"]\n" +
                "  :if ([:len $other] > 0) do={ /interface bridge port remove $other }\n" +
                "  /interface bridge port add bridge=\"" + bridge + "\" interface=\"" + iface + "\" pvid=" + pvid + "\n" +
                "}\n" +
                ":if ([:len [/interface bridge port find where interface=\"" + iface + "\" and bridge=\"" + bridge + "\" and pvid=" + pvid + "]] = 0) do={\n" +
                "  /interface bridge port set [find where interface=\"" + iface + "\" and bridge=\"" + bridge + "\"] pvid=" + pvid + "\n" +
                "}");
        }

        /// <summary>
        /// Same as MovePortTagged without pvid; a port already on the target bridge is left
        /// untouched.
        /// </summary>
        private static void MovePort(Script s, string iface, string bridge)
        {
            s.Step("port " + iface + " -> " + bridge,
                ":if ([:len [/interface bridge port find where interface=\"" + iface + "\" and bridge=\"" + bridge + "\"]] = 0) do={\n" +
                "  :local other [/interface bridge port find where interface=\"" + iface + "\"]\n" +
                "  :if ([:len $other] > 0) do={ /interface bridge port remove $other }\n" +
                "  /interface bridge port add bridge=\"" + bridge + "\" interface=\"" + iface + "\"\n" +
                "}");
        }

        /// <summary>
        /// Each part is its own step so one failure does not skip the others. The NAT rule is found
        /// by comment, not by interface, so if the WAN changes on a later run the existing
        /// masquerade keeps its old out-interface.
        /// </summary>
        private static void WanSteps(Script s, string wan)
        {
            s.Step("wan list", ":if ([:len [/interface list member find where list=\"WAN\" and interface=\"" + wan + "\"]] = 0) do={ /interface list member add list=WAN interface=\"" + wan + "\" }");
            s.Step("wan dhcp-client", ":if ([:len [/ip dhcp-client find where interface=\"" + wan + "\"]] = 0) do={ /ip dhcp-client add interface=\"" + wan + "\" disabled=no }");
            s.Step("wan nat", ":if ([:len [/ip firewall nat find where comment=\"" + NAT_COMMENT + "\"]] = 0) do={ /ip firewall nat add chain=srcnat out-interface=\"" + wan + "\" action=masquerade comment=\"" + NAT_COMMENT + "\" }");
        }

        /// <summary>
        /// Each radio gets commands for both the wireless and the wifi menu; commands for a menu
        /// the router lacks fail inside their own step and are logged as skipped. Radios are
        /// deduplicated as in Discover, from the raw wireless list rather than from the layout.
        /// </summary>
        private static void WifiSteps(Script s, List<string> radios)
        {
            List<string> rs = new List<string>();
            foreach (string r in radios)
                if (!string.IsNullOrEmpty(r) && r.Trim().Length > 0 && !rs.Contains(r)) rs.Add(r);
            // No usable radio names means no header and no steps.
            if (rs.Count == 0) return;
            s.Header("# Wi-Fi: enable radios + broadcast \"Ticket Pro\" (open / no password)");
            for (int i = 0; i < rs.Count; i++)
            {
                string r = rs[i];
                s.Step("wifi on " + r, "/interface wireless set [find where name=\"" + r + "\"] disabled=no");
                s.Step("wifi ssid " + r, "/interface wireless set [find where name=\"" + r + "\"] ssid=\"" + WIFI_SSID + "\" mode=ap-bridge");
                s.Step("wifi open " + r, "/interface wireless set [find where name=\"" + r + "\"] security-profile=default");
                s.Step("wifi2 on " + r, "/interface wifi set [find where name=\"" + r + "\"] disabled=no");
                s.Step("wifi2 mode " + r, "/interface wifi set [find where name=\"" + r + "\"] configuration.mode=ap");
                s.Step("wifi2 ssid " + r, "/interface wifi set [find where name=\"" + r + "\"] ssid=\"" + WIFI_SSID + "\"");
                s.Step("wifi2 cfg-ssid " + r, "/interface wifi set [find where name=\"" + r + "\"] configuration.ssid=\"" + WIFI_SSID + "\"");
                // An empty authentication-types list leaves the network without authentication,
                // matching the open network named in the header.
                s.Step("wifi2 open " + r, "/interface wifi set [find where name=\"" + r + "\"] security.authentication-types=\"\"");
            }
        }

        // From the WAN only the services this program uses: FTP (portal upload), the REST API on its
        // moved port and Winbox. A rule from an earlier run that accepted everything is narrowed too.
        private static void WanMgmtStep(Script s)
        {
            // With WWW_PORT at 87 this gives dst-port=21,87,8291.
            string only = "protocol=tcp dst-port=21," + WWW_PORT + ",8291";
            // The add branch runs only when no rule has this comment; the unconditional set at the
            // end then rewrites the protocol and ports of every rule with the comment on each run.
            s.Step("wan mgmt",
                ":if ([:len [/ip firewall filter find where comment=\"" + WAN_MGMT_COMMENT + "\"]] = 0) do={\n" +
                "  :local dropRule [/ip firewall filter find where comment=\"" + DROP_RULE + "\"]\n" +
                "  :if ([:len $dropRule] > 0) do={\n" +
                "    /ip firewall filter add chain=input action=accept in-interface-list=WAN " + only + " comment=\"" + WAN_MGMT_COMMENT + "\" place-before=$dropRule\n" +
                "  } else={\n" +
                "    /ip firewall filter add chain=input action=accept in-interface-list=WAN " + only + " comment=\"" + WAN_MGMT_COMMENT + "\"\n" +
                "  }\n" +
                "}\n" +
                "/ip firewall filter set [find where comment=\"" + WAN_MGMT_COMMENT + "\"] " + only);
        }

        private static void FasttrackOff(Script s)
        {
            // Disables, but does not remove, every filter rule whose action is
            // fasttrack-connection.
            s.Step("fasttrack off", ":local ft [/ip firewall filter find where action=\"fasttrack-connection\"]\n:if ([:len $ft] > 0) do={ /ip firewall filter set $ft disabled=yes }");
        }

        private static void FactoryBridgeCleanup(Script s)
        {
            s.Step("factory bridge cleanup",
                ":if ([:len [/interface bridge find where name=\"bridge\" and comment=\"defconf\"]] > 0) do={\n" +
                "  :if ([:len [/interface bridge port find where bridge=\"bridge\"]] = 0) do={\n" +
                "    /ip dhcp-server remove [find where interface=\"bridge\"]\n" +
                "    /ip dhcp-server network remove [find where address=\"192.168.88.0/24\"]\n" +
                "    /ip pool remove [find where name=\"default-dhcp\"]\n" +
                "    /interface list member remove [find where list=\"LAN\" and interface=\"bridge\"]\n" +
                "    /ip dns static remove [find where name=\"router.lan\"]\n" +
                "    /ip address remove [find where address=\"192.168.88.1/24\"]\n" +
                "    /interface bridge remove [find where name=\"bridge\" and comment=\"defconf\"]\n" +
                "  }\n" +
                "}");
        }

        /// <summary>
        /// Adds a TCP input accept for port on inIface, placed before the drop rule if it is found.
        /// The rule is keyed on comment, so each port needs its own comment. Only BuildSource calls
        /// this.
        /// </summary>
        private static void HsMgmtStep(Script s, string comment, string inIface, int port)
        {
            s.Step("hotspot mgmt " + port,
                ":if ([:len [/ip firewall filter find where comment=\"" + comment + "\"]] = 0) do={\n" +
                "  :local hd [/ip firewall filter find where comment=\"" + DROP_RULE + "\"]\n" +
                "  :if ([:len $hd] > 0) do={\n" +
                "    /ip firewall filter add chain=input action=accept in-interface=\"" + inIface + "\" protocol=tcp dst-port=" + port + " comment=\"" + comment + "\" place-before=$hd\n" +
                "  } else={\n" +
                "    /ip firewall filter add chain=input action=accept in-interface=\"" + inIface + "\" protocol=tcp dst-port=" + port + " comment=\"" + comment + "\"\n" +
                "  }\n" +
                "}");
        }

        // ---------------- public builders ----------------
        public static string BuildSource(List<string> ports, List<string> wireless, string wanHint)
        {
            Layout lay = Discover(ports, wireless, wanHint);
            Script s = new Script();

            s.Line("# Ticket Pro — OneClick provision (idempotent, fail-safe)");
            // The header line records the discovered layout for anyone reading the script.
            s.Line("# WAN=" + lay.Wan + "  MGMT=" + (lay.Mgmt.Length == 0 ? "(none)" : lay.Mgmt)
                   + "  HOTSPOT=" + (lay.Hotspot.Count == 0 ? "(none)" : string.Join(",", lay.Hotspot.ToArray())));

            WanSteps(s, lay.Wan);
            s.Ensure("Hotspot-bridge", "/interface bridge find where name=\"Hotspot-bridge\"", "/interface bridge add name=\"Hotspot-bridge\"");
            s.Ensure("Mgmt-bridge", "/interface bridge find where name=\"Mgmt-bridge\"", "/interface bridge add name=\"Mgmt-bridge\"");
            for (int i = 0; i < lay.Hotspot.Count; i++)
                MovePort(s, lay.Hotspot[i], "Hotspot-bridge");
            // Discover already keeps Mgmt distinct from Wan; this check keeps the WAN port off the
            // bridge regardless.
            if (lay.Mgmt.Length > 0 && lay.Mgmt != lay.Wan)
                MovePort(s, lay.Mgmt, "Mgmt-bridge");
            // Wireless names were already bridged as hotspot ports via Discover; this only sets
            // radio options.
            WifiSteps(s, wireless);

            s.Header("");
            s.Ensure("address hotspot", "/ip address find where address=\"172.21.10.1/23\"", "/ip address add address=172.21.10.1/23 interface=\"Hotspot-bridge\"");
            // Without a mgmt port no mgmt address or LAN membership is added, yet Mgmt-bridge, its
            // pool, DHCP server and network are still ensured.
            if (lay.Mgmt.Length > 0)
                s.Ensure("address mgmt", "/ip address find where address=\"192.168.8.1/24\"", "/ip address add address=192.168.8.1/24 interface=\"Mgmt-bridge\"");

            s.Ensure("pool hotspot", "/ip pool find where name=\"hotspot-pool\"", "/ip pool add name=hotspot-pool ranges=172.21.10.10-172.21.11.254");
            s.Ensure("pool mgmt", "/ip pool find where name=\"mgmt-pool\"", "/ip pool add name=mgmt-pool ranges=192.168.8.10-192.168.8.254");

            s.Ensure("dhcp hotspot", "/ip dhcp-server find where name=\"hotspot-dhcp\"", "/ip dhcp-server add name=hotspot-dhcp interface=\"Hotspot-bridge\" address-pool=hotspot-pool lease-time=30m disabled=no");
            s.Ensure("dhcp mgmt", "/ip dhcp-server find where name=\"mgmt-dhcp\"", "/ip dhcp-server add name=mgmt-dhcp interface=\"Mgmt-bridge\" address-pool=mgmt-pool lease-time=30m disabled=no");

            s.Ensure("dhcpnet hotspot", "/ip dhcp-server network find where address=\"172.21.10.0/23\"", "/ip dhcp-server network add address=172.21.10.0/23 gateway=172.21.10.1 dns-server=172.21.10.1");
            s.Ensure("dhcpnet mgmt", "/ip dhcp-server network find where address=\"192.168.8.0/24\"", "/ip dhcp-server network add address=192.168.8.0/24 gateway=192.168.8.1 dns-server=8.8.8.8,8.8.4.4");

            // allow-remote-requests lets clients that were given the router as DNS server query
            // it.
            s.Step("dns", "/ip dns set servers=8.8.8.8,8.8.4.4 allow-remote-requests=yes");
            s.Step("cloud ddns", "/ip cloud set ddns-enabled=yes update-time=yes");

            WanMgmtStep(s);
            FasttrackOff(s);

            if (lay.Mgmt.Length > 0)
                s.Ensure("lan mgmt", "/interface list member find where list=\"LAN\" and interface=\"Mgmt-bridge\"", "/interface list member add list=LAN interface=\"Mgmt-bridge\"");

            // Placed after the port moves, so the default bridge can be empty by now and its
            // leftovers removed.
            FactoryBridgeCleanup(s);

            s.Ensure("hotspot profile", "/ip hotspot profile find where name=\"ticketpro_hotspot_profile\"", "/ip hotspot profile add name=ticketpro_hotspot_profile hotspot-address=172.21.10.1 dns-name=ticket.pro html-directory=TicketProTemplate http-cookie-lifetime=4w2d login-by=cookie,http-pap,mac-cookie");
            // The server is found by interface, not by name, so any existing hotspot on
            // Hotspot-bridge under another name stops creation.
            s.Ensure("hotspot server", "/ip hotspot find where interface=\"Hotspot-bridge\"", "/ip hotspot add name=ticketpro_hopspot_server interface=\"Hotspot-bridge\" address-pool=hotspot-pool profile=ticketpro_hotspot_profile idle-timeout=none disabled=no");
            // Forces the login methods on this profile every run; the next step does the same for
            // any profile whose login-by matches http-chap, using the ~ regex match.
            s.Step("hotspot login-by", "/ip hotspot profile set [find where name=\"ticketpro_hotspot_profile\"] login-by=cookie,http-pap,mac-cookie");
            s.Step("hotspot login-by cleanup", "/ip hotspot profile set [find where login-by~\"http-chap\"] login-by=cookie,http-pap,mac-cookie");
            // Keyed on WG_COMMENT; lets hotspot clients reach the router's own hotspot address
            // 172.21.10.1.
            s.Ensure("walled-garden", "/ip hotspot walled-garden ip find where comment=\"" + WG_COMMENT + "\"", "/ip hotspot walled-garden ip add action=accept dst-address=172.21.10.1 comment=\"" + WG_COMMENT + "\"");
            // TCP 80 accept from Hotspot-bridge, keyed on HS_MGMT_COMMENT.
            HsMgmtStep(s, HS_MGMT_COMMENT, "Hotspot-bridge", 80);
            // Hotspot-bridge is not in the LAN list, so this accept too goes ahead of the drop rule.
            HsMgmtStep(s, HS_MGMT87_COMMENT, "Hotspot-bridge", WWW_PORT);
            // Sets TTL 1 on packets leaving through Hotspot-bridge, so those packets expire if a
            // client device forwards them on.
            s.Ensure("ttl", "/ip firewall mangle find where comment=\"" + TTL_COMMENT + "\"", "/ip firewall mangle add chain=postrouting out-interface=\"Hotspot-bridge\" action=change-ttl new-ttl=set:1 passthrough=no comment=\"" + TTL_COMMENT + "\"");
            // Runs on every run; the WAN and hotspot accepts above already open this port.
            s.Step("www port " + WWW_PORT, "/ip service set [find where name=\"www\"] port=" + WWW_PORT);
            return s.ToString();
        }

        public static string BuildVlanSource(List<string> ports, List<string> wireless, string wanHint)
        {
            // Passing null selects V_HTML_DIR inside the full overload.
            return BuildVlanSource(ports, wireless, wanHint, null);
        }

        public static string BuildVlanSource(List<string> ports, List<string> wireless, string wanHint, string htmlDir)
        {
            // Null or empty falls back to V_HTML_DIR; the value is written unquoted into
            // html-directory.
            string portalDir = string.IsNullOrEmpty(htmlDir) ? V_HTML_DIR : htmlDir;
            // VLAN layout: hotspot and mgmt ports join one filtering bridge as access ports,
            // hotspot untagged in VLAN 100 and mgmt in 102, while 101 is only tagged on the bridge
            // itself. Each VLAN interface gets a /22.
            Layout lay = Discover(ports, wireless, wanHint);
            Script s = new Script();

            s.Line("# Ticket Pro - OneClick provision (VLAN, idempotent, fail-safe)");
            s.Line("# WAN=" + lay.Wan + "  MGMT=" + (lay.Mgmt.Length == 0 ? "(none)" : lay.Mgmt)
                   + "  HOTSPOT=" + (lay.Hotspot.Count == 0 ? "(none)" : string.Join(",", lay.Hotspot.ToArray())));

            WanSteps(s, lay.Wan);
            s.Ensure(V_BRIDGE, "/interface bridge find where name=\"" + V_BRIDGE + "\"", "/interface bridge add name=\"" + V_BRIDGE + "\" vlan-filtering=yes");
            // Ensure leaves an existing bridge unchanged, so this step turns filtering on for a
            // bridge created without it.
            s.Step("Vlan_Bridge filtering", "/interface bridge set [find name=\"" + V_BRIDGE + "\"] vlan-filtering=yes");
            // Renames an interface called pppot_vlan101 to V_PPPOE before the Ensure loop below,
            // so that loop finds it instead of adding a second VLAN 101 interface.
            s.Step("vlan 101 legacy rename", ":if ([:len [/interface vlan find where name=\"pppot_vlan101\"]] > 0) do={ /interface vlan set [find where name=\"pppot_vlan101\"] name=\"" + V_PPPOE + "\" }");

            // vids and vnames are paired by index.
            int[] vids = { 100, 101, 102 };
            string[] vnames = { V_HOTSPOT, V_PPPOE, V_MGMT };
            for (int i = 0; i < vids.Length; i++)
                s.Ensure("vlan " + vids[i], "/interface vlan find where name=\"" + vnames[i] + "\"",
                    "/interface vlan add interface=\"" + V_BRIDGE + "\" name=" + vnames[i] + " vlan-id=" + vids[i]);

            for (int i = 0; i < lay.Hotspot.Count; i++)
                MovePortTagged(s, lay.Hotspot[i], V_BRIDGE, 100);
            if (lay.Mgmt.Length > 0 && lay.Mgmt != lay.Wan)
                MovePortTagged(s, lay.Mgmt, V_BRIDGE, 102);
            WifiSteps(s, wireless);

            // Untagged members are set only when a table entry is created; later runs do not
            // update them if the ports change.
            string untagHotspot = lay.Hotspot.Count > 0 ? " untagged=\"" + string.Join(",", lay.Hotspot.ToArray()) + "\"" : "";
            // Table entries are found by vlan-ids alone, on any bridge.
            s.Ensure("vlan table 100", "/interface bridge vlan find where vlan-ids=100", "/interface bridge vlan add bridge=\"" + V_BRIDGE + "\" vlan-ids=100 tagged=\"" + V_BRIDGE + "\"" + untagHotspot);
            s.Ensure("vlan table 101", "/interface bridge vlan find where vlan-ids=101", "/interface bridge vlan add bridge=\"" + V_BRIDGE + "\" vlan-ids=101 tagged=\"" + V_BRIDGE + "\"");
            string untagMgmt = lay.Mgmt.Length > 0 ? " untagged=\"" + lay.Mgmt + "\"" : "";
            s.Ensure("vlan table 102", "/interface bridge vlan find where vlan-ids=102", "/interface bridge vlan add bridge=\"" + V_BRIDGE + "\" vlan-ids=102 tagged=\"" + V_BRIDGE + "\"" + untagMgmt);

            // A /22 from x.x.0.1 spans x.x.0.0 to x.x.3.255; the pools below run from .0.2 to
            // .3.254.
            string[] apAddr = { VLAN_HOTSPOT_GW + "/22", "10.101.0.1/22", VLAN_MGMT_GW + "/22" };
            string[] apIf = { V_HOTSPOT, V_PPPOE, V_MGMT };
            for (int i = 0; i < apAddr.Length; i++)
                s.Ensure("addr " + apAddr[i], "/ip address find where address=\"" + apAddr[i] + "\"",
                    "/ip address add address=" + apAddr[i] + " interface=\"" + apIf[i] + "\"");

            s.Ensure("pool hotspot", "/ip pool find where name=\"hotpspot_pool\"", "/ip pool add name=hotpspot_pool ranges=10.100.0.2-10.100.3.254");
            s.Ensure("pool mgmt", "/ip pool find where name=\"mgmt_pool\"", "/ip pool add name=mgmt_pool ranges=10.102.0.2-10.102.3.254");
            // The pppoe pool gets no DHCP server in this script.
            s.Ensure("pool pppoe", "/ip pool find where name=\"pppoe_pool\"", "/ip pool add name=pppoe_pool ranges=10.101.0.2-10.101.3.254");
            s.Ensure("dhcp hotspot", "/ip dhcp-server find where name=\"hotspot_dhcp\"", "/ip dhcp-server add name=hotspot_dhcp interface=\"" + V_HOTSPOT + "\" address-pool=hotpspot_pool lease-time=30m disabled=no");
            s.Ensure("dhcp mgmt", "/ip dhcp-server find where name=\"mgmt_dhcp\"", "/ip dhcp-server add name=mgmt_dhcp interface=\"" + V_MGMT + "\" address-pool=mgmt_pool lease-time=30m disabled=no");
            s.Ensure("dhcpnet hotspot", "/ip dhcp-server network find where address=\"10.100.0.0/22\"", "/ip dhcp-server network add address=10.100.0.0/22 gateway=" + VLAN_HOTSPOT_GW + " dns-server=" + VLAN_HOTSPOT_GW);
            s.Ensure("dhcpnet mgmt", "/ip dhcp-server network find where address=\"" + VLAN_MGMT_GW.Substring(0, VLAN_MGMT_GW.LastIndexOf('.')) + ".0/22\"", "/ip dhcp-server network add address=" + VLAN_MGMT_GW.Substring(0, VLAN_MGMT_GW.LastIndexOf('.')) + ".0/22 gateway=" + VLAN_MGMT_GW + " dns-server=8.8.8.8,8.8.4.4");

            s.Step("dns", "/ip dns set servers=8.8.8.8,8.8.4.4 allow-remote-requests=yes");
            s.Step("cloud ddns", "/ip cloud set ddns-enabled=yes update-time=yes");

            WanMgmtStep(s);
            FasttrackOff(s);

            // All three VLAN interfaces join LAN here, whereas the flat builder never adds
            // Hotspot-bridge to LAN.
            string[] lanIf = { V_MGMT, V_HOTSPOT, V_PPPOE };
            for (int i = 0; i < lanIf.Length; i++)
                s.Ensure("lan " + lanIf[i], "/interface list member find where list=\"LAN\" and interface=\"" + lanIf[i] + "\"", "/interface list member add list=LAN interface=\"" + lanIf[i] + "\"");

            // Forward drops from the hotspot VLAN to these two addresses; both share one comment,
            // so each is found by comment plus dst-address.
            string[] blk = { "192.168.1.1", "192.168.100.1" };
            for (int i = 0; i < blk.Length; i++)
                s.Ensure("block " + blk[i], "/ip firewall filter find where comment=\"" + V_BLOCK_OTHER + "\" and dst-address=\"" + blk[i] + "\"",
                    "/ip firewall filter add chain=forward action=drop dst-address=" + blk[i] + " in-interface=\"" + V_HOTSPOT + "\" comment=\"" + V_BLOCK_OTHER + "\"");

            // This garden entry allows the mgmt gateway; the 87 entry below allows the hotspot
            // gateway.
            s.Ensure("walled-garden", "/ip hotspot walled-garden ip find where comment=\"" + V_WG_COMMENT + "\"", "/ip hotspot walled-garden ip add action=accept dst-address=" + VLAN_MGMT_GW + " comment=\"" + V_WG_COMMENT + "\"");
            s.Ensure("hotspot mgmt", "/ip firewall filter find where comment=\"" + V_HS_MGMT_COMMENT + "\"", "/ip firewall filter add chain=input action=accept in-interface=\"" + V_HOTSPOT + "\" protocol=tcp dst-port=80 comment=\"" + V_HS_MGMT_COMMENT + "\"");
            s.Ensure("walled-garden 87", "/ip hotspot walled-garden ip find where comment=\"" + V_WG87_COMMENT + "\"", "/ip hotspot walled-garden ip add action=accept dst-address=" + VLAN_HOTSPOT_GW + " comment=\"" + V_WG87_COMMENT + "\"");
            s.Ensure("hotspot mgmt 87", "/ip firewall filter find where comment=\"" + V_HS_MGMT87_COMMENT + "\"", "/ip firewall filter add chain=input action=accept in-interface=\"" + V_HOTSPOT + "\" protocol=tcp dst-port=" + WWW_PORT + " comment=\"" + V_HS_MGMT87_COMMENT + "\"");

            // Placed after the port moves, so the default bridge can be empty by now.
            FactoryBridgeCleanup(s);

            s.Ensure("hotspot profile", "/ip hotspot profile find where name=\"" + V_HOTSPOT_PROFILE + "\"",
                "/ip hotspot profile add name=" + V_HOTSPOT_PROFILE + " hotspot-address=10.100.0.1 dns-name=" + V_DNS_NAME + " html-directory=" + portalDir + " http-cookie-lifetime=4w2d login-by=cookie,http-pap,mac-cookie");
            // Found by interface, as in the flat builder, so any existing hotspot on V_HOTSPOT
            // stops creation.
            s.Ensure("hotspot server", "/ip hotspot find where interface=\"" + V_HOTSPOT + "\"",
                "/ip hotspot add name=" + V_HOTSPOT_SERVER + " interface=\"" + V_HOTSPOT + "\" address-pool=hotpspot_pool profile=" + V_HOTSPOT_PROFILE + " idle-timeout=none disabled=no");
            s.Step("hotspot login-by", "/ip hotspot profile set [find where name=\"" + V_HOTSPOT_PROFILE + "\"] login-by=cookie,http-pap,mac-cookie");
            s.Step("hotspot login-by cleanup", "/ip hotspot profile set [find where login-by~\"http-chap\"] login-by=cookie,http-pap,mac-cookie");
            // Shares TTL_COMMENT with the flat builder, so if the flat rule already exists this
            // Ensure keeps it, still pointing at Hotspot-bridge.
            s.Ensure("ttl", "/ip firewall mangle find where comment=\"" + TTL_COMMENT + "\"", "/ip firewall mangle add chain=postrouting out-interface=\"" + V_HOTSPOT + "\" action=change-ttl new-ttl=set:1 passthrough=no comment=\"" + TTL_COMMENT + "\"");
            s.Step("www port " + WWW_PORT, "/ip service set [find where name=\"www\"] port=" + WWW_PORT);

            return s.ToString();
        }
    }
}
