/*
 * Talks to a RouterOS router through its REST interface over HTTP or HTTPS with Basic
 * authentication. Each public method wraps one or more menu reads, creates (PUT), patches or
 * deletes. Every call goes through Request, which tries each candidate host address in turn, caps
 * the timeouts for fallback hosts, turns HTTP status codes into MikrotikException messages, and
 * returns the raw JSON text for the caller to parse. Higher-level methods combine listings with
 * by-name lookups to upsert objects, run one-shot scripts under a process-wide lock, install or
 * remove the expiry automation, link a WireGuard tunnel, and manage hotspot users, profiles, files
 * and settings. Read helpers built on Arr swallow errors and return empty lists, while most writes
 * let the exception reach the caller unless the method reports status lines per step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace TorsaTor {
    /// <summary>
    /// RouterOS REST API client over plain HTTP(S) + HTTP Basic auth.
    /// The router supplies plans, ticket records (comments), live status and usage.
    /// </summary>
    public class MikrotikClient {
        /// <summary>
        /// Names of the scripts and schedulers this client installs. The expiry script and
        /// scheduler share the name "tp-expire" but live in different menus (/system/script and
        /// /system/scheduler), so by-name lookups never confuse them. AutomationInstalled checks
        /// five of these objects, and RemoveExpiryAutomation deletes all seven.
        /// </summary>
        public const string EXPIRE_SCRIPT = "tp-expire", EXPIRE_SCHEDULER = "tp-expire", LOGIN_SCRIPT = "tp-login", CLOCK_SCRIPT = "tp-clock", CLOCK_SCHEDULER = "tp-clock";
        /// <summary>
        /// Only looked up so they can be deleted: InstallExpiryAutomation removes any existing push
        /// script and scheduler, and RemoveExpiryAutomation deletes them too.
        /// </summary>
        public const string PUSH_SCRIPT = "tp-push", PUSH_SCHEDULER = "tp-push";
        // Legacy remote tunnel interface name, removed when the remote link is set up.
        public const string LEGACY_REMOTE_IFACE = "nstp-remote";
        /// <summary>
        /// Added after the caller's NTP server in InstallExpiryAutomation. Each address is created
        /// only when no /system/ntp/client/servers entry already has that exact address.
        /// </summary>
        public static readonly string[] EXTRA_NTP = { "time.google.com", "time.cloudflare.com" };
        // Admin voucher profile = RouterOS "default" hotspot user profile.
        public const string ADMIN_PROFILE = "default", ADMIN_COMMENT = "TP-ADMIN";
        /// <summary>
        /// login-by values that EnsurePortalLoginBy appends, in this order, to every hotspot server
        /// profile that lacks them.
        /// </summary>
        private static readonly string[] LOGIN_BY_WANTED = { "cookie", "http-pap", "mac-cookie" };
        /// <summary>
        /// login-by values that EnsurePortalLoginBy strips from each profile. The comparison is
        /// made after lowercasing the router's values.
        /// </summary>
        private static readonly string[] LOGIN_BY_DROP = { "http-chap" };

        /// <summary>
        /// Source of host candidates, port, HTTPS flag and credentials. These are read again at
        /// each request rather than copied at construction, so a change to the configuration object
        /// affects the next call. Name is the fallback for IdentityName, and User selects the
        /// account in SetAdminPassword.
        /// </summary>
        private readonly RouterConfig router;
        public MikrotikClient(RouterConfig router) { this.router = router; }
        /// <summary>
        /// Returns the same configuration object this client reads from, not a copy.
        /// </summary>
        public RouterConfig Router { get { return router; } }

        private HttpWebRequest OpenHost(string host, string path, string method, string body, int connectMs, int readMs) {
            string scheme = router.UseHttps ? "https" : "http";
            string url = scheme + "://" + host + ":" + router.Port + "/rest" + path;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            // Timeout bounds the wait for the request stream and the response. ReadWriteTimeout
            // bounds each read or write on those streams. Request passes smaller values for
            // fallback hosts.
            req.Timeout = connectMs;
            req.ReadWriteTimeout = readMs;
            req.AllowAutoRedirect = false;
            req.KeepAlive = false;
            req.Proxy = null;
            string auth = Convert.ToBase64String(Encoding.UTF8.GetBytes(router.User + ":" + router.Password));
            req.Headers["Authorization"] = "Basic " + auth;
            req.Accept = "application/json";
            // A JSON body gets its exact byte length before the stream is opened. Opening the
            // stream connects to the host, so a connection failure already surfaces here, and
            // Request reports it as "cannot reach".
            if (body != null) {
                byte[] data = Encoding.UTF8.GetBytes(body);
                req.ContentType = "application/json";
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            // A bodiless DELETE states its empty body: without it Mono now and then fails the
            // request with "Error writing headers" when the router closes the connection.
            else if (method == "DELETE") req.ContentLength = 0;
            // The returned request has already sent its body. The caller must call GetResponse and
            // close the response.
            return req;
        }

        /// <summary>
        /// Plain read with a 15 s connect timeout and a 45 s read timeout, the same values most
        /// writes in this class use.
        /// </summary>
        public string Get(string path) { return Request("GET", path, null, 15000, 45000); }

        // ---- sequential host fallback ----------------------------------------
        public string Request(string method, string path, string body, int connectMs, int readMs) {
            // Hosts are tried in order. When Candidates yields none, only the configured Host is
            // used. This list is rebuilt on every call.
            List<string> hosts = router.Candidates();
            if (hosts.Count == 0) hosts.Add(router.Host);
            // Both errors are set together. The first one is thrown at the end, so when every host
            // fails the message describes the earliest host tried, not the last fallback.
            MikrotikException firstHostErr = null;
            MikrotikException lastErr = null;
            for (int i = 0; i < hosts.Count; i++) {
                string h = hosts[i];
                // Only the first host gets the caller's full timeouts. Later hosts are capped at
                // 2.5 s connect and 6 s read, so HotspotUsers' 90000/180000 becomes 2500/6000 on
                // the second address, while 15000/45000 becomes 2500/6000 as well.
                int cTo = i == 0 ? connectMs : Math.Min(connectMs, 2500);
                int rTo = i == 0 ? readMs : Math.Min(readMs, 6000);
                HttpWebResponse resp = null;
                try {
                    HttpWebRequest req = OpenHost(h, path, method, body, cTo, rTo);
                    resp = (HttpWebResponse)req.GetResponse();
                } catch (WebException e) {
                    // A WebException that carries a response means the router answered with an
                    // error status. That response goes through the status handling below like a
                    // normal one. Without a response (refused, unresolved, timed out), the loop
                    // moves on to the next host.
                    resp = e.Response as HttpWebResponse;
                    if (resp == null) { lastErr = new MikrotikException("cannot reach " + h + " - " + Short(e.Message)); if (firstHostErr == null) firstHostErr = lastErr; continue; }
                } catch (Exception e) { lastErr = new MikrotikException("cannot reach " + h + " - " + Short(e.Message)); if (firstHostErr == null) firstHostErr = lastErr; continue; }
                // The finally block closes the response on every path out of this block: return,
                // throw, and also the continue statements.
                try {
                    int code = (int)resp.StatusCode;
                    string rb;
                    // A failed body read moves on to the next host even after a 2xx status, so the
                    // same request can then be sent again to another address.
                    try { rb = ReadAll(resp); }
                    catch (Exception e) { lastErr = new MikrotikException("cannot read " + h + " - " + Short(e.Message)); if (firstHostErr == null) firstHostErr = lastErr; continue; }
                    // 2xx returns the raw body. 401/403 throws at once without trying other hosts,
                    // since they share the credentials. 404 counts as a host without the v7 REST
                    // API and tries the next one. 400 throws the router's own message. Any other
                    // status throws immediately.
                    if (code >= 200 && code <= 299) return rb;
                    if (code == 401 || code == 403) throw new MikrotikException("login failed, check username / password");
                    if (code == 404) { lastErr = new MikrotikException("REST API not found at " + path + " - the router at " + h + " did not answer the v7 REST API (check IP > Services > www / www-ssl)"); if (firstHostErr == null) firstHostErr = lastErr; continue; }
                    if (code == 400) throw new MikrotikException(RouterError(rb));
                    throw new MikrotikException("router returned HTTP " + code);
                } finally {
                    if (resp != null) resp.Close();
                }
            }
            // Reached only when every host failed with a network error, a read error or a 404. The
            // final generic throw is for an empty loop, which the Host fallback above prevents.
            if (firstHostErr != null) throw firstHostErr;
            if (lastErr != null) throw lastErr;
            throw new MikrotikException("cannot reach " + router.Host);
        }

        /// <summary>
        /// Returns "" when the response has no stream. Otherwise it decodes the whole body as
        /// UTF-8, and disposing the reader also closes the stream.
        /// </summary>
        private static string ReadAll(HttpWebResponse resp) {
            Stream s = resp.GetResponseStream();
            if (s == null) return "";
            using (StreamReader sr = new StreamReader(s, Encoding.UTF8)) return sr.ReadToEnd();
        }

        /// <summary>
        /// Builds the message for an HTTP 400. The first non-empty value among "detail", "message"
        /// and "error" wins, skipping a bare "400" because that repeats the status. For a body that
        /// has a detail of "no such item", the result is "no such item". When parsing fails or none
        /// matches, up to 120 characters of the raw body are wrapped in a generic message.
        /// </summary>
        private static string RouterError(string body) {
            string detail = "";
            try {
                object o = Json.Parse(body);
                string[] keys = { "detail", "message", "error" };
                for (int i = 0; i < keys.Length; i++) {
                    string v = Json.S(o, keys[i], "");
                    if (v.Length > 0 && v != "400") { detail = v; break; }
                }
            } catch { }
            if (detail.Length > 0) return detail;
            string shown = body == null ? "" : body;
            if (shown.Length > 120) shown = shown.Substring(0, 120);
            return "router rejected the request (" + shown + ")";
        }

        /// <summary>
        /// Keeps only the first line of an exception message, trimmed, so a multi-line message
        /// becomes one line in "cannot reach" errors. A null or empty message gives "network
        /// error". A newline at position 0 is not cut, and Trim removes it.
        /// </summary>
        private static string Short(string s) {
            if (string.IsNullOrEmpty(s)) return "network error";
            int nl = s.IndexOf('\n');
            if (nl > 0) s = s.Substring(0, nl);
            return s.Trim();
        }

        // ---- status ---------------------------------------------------------
        public SystemResource Resource() {
            // Throws when the request fails, unlike the other status readers. cpu-load loses a
            // trailing "%" before parsing, so "12%" gives 12. Numbers that fail to parse become 0
            // through ToInt/ToLong.
            object o = Json.Parse(Get("/system/resource"));
            return new SystemResource {
                CpuLoad = ToInt(Json.S(o, "cpu-load", "0").TrimEnd('%')),
                FreeMemory = ToLong(Json.S(o, "free-memory", "0")),
                TotalMemory = ToLong(Json.S(o, "total-memory", "0")),
                Uptime = Json.S(o, "uptime", "—"),
                BoardName = Json.S(o, "board-name", "MikroTik"),
                Version = Json.S(o, "version", "—")
            };
        }

        /// <summary>
        /// Counts the entries in /ip/hotspot/active. Arr already turns any failure into an empty
        /// list, so an unreachable router reads as 0 sessions, not as an error.
        /// </summary>
        public int HotspotActiveCount() {
            try {
                List<object> arr = Arr("/ip/hotspot/active");
                return arr == null ? 0 : arr.Count;
            } catch { return 0; }
        }

        /// <summary>
        /// Falls back to the name stored in the configuration when the request fails or the router
        /// returns an empty identity.
        /// </summary>
        public string IdentityName() {
            try {
                string name = Json.S(Json.Parse(Get("/system/identity")), "name", "");
                if (!string.IsNullOrEmpty(name)) return name;
            } catch { }
            return router.Name;
        }

        // Board serial, or "" when the model has none (CHR / x86 VM).
        public string RouterboardSerial() {
            // Trimmed serial-number. Any request or parse failure gives "", the same result as a
            // board without a serial.
            try { return Json.S(Json.Parse(Get("/system/routerboard")), "serial-number", "").Trim(); }
            catch { return ""; }
        }

        // RouterOS version, e.g. "7.20.7 (stable)".
        public string Version() {
            // Makes its own /system/resource request instead of reusing Resource(); any failure
            // gives "".
            try { return Json.S(Json.Parse(Get("/system/resource")), "version", ""); }
            catch { return ""; }
        }

        // The router's clock in seconds: its *local* time minus *UTC*. Expiry
        // compares the router's date/time with its UTC offset subtracted, so the
        // software must use the same offset when it writes those fields.
        // 0 = read failed / UTC.
        public int ClockGmtOffsetSeconds() {
            try { return ParseGmtOffset(Json.S(Json.Parse(Get("/system/clock")), "gmt-offset", "")); }
            catch { return 0; }
        }

        // RouterOS gmt-offset as "+hh:mm": "+07:00"=25200, "-03:30"=-12600.
        private static int ParseGmtOffset(string s) {
            // Sign comes from a leading "-"; TrimStart then removes every leading sign before
            // splitting on ':'. Missing minutes count as 0, so "+05" gives 18000. Parts that fail
            // to parse become 0 through ToInt, so "abc" gives 0.
            if (string.IsNullOrEmpty(s)) return 0;
            string t = s.Trim();
            if (t.Length == 0) return 0;
            int sign = t.StartsWith("-") ? -1 : 1;
            string d = t.TrimStart('+', '-');
            string[] p = d.Split(':');
            int hours = p.Length > 0 ? ToInt(p[0].Trim()) : 0;
            int minutes = p.Length > 1 ? ToInt(p[1].Trim()) : 0;
            return sign * (hours * 3600 + minutes * 60);
        }

        // Port of www (http) or www-ssl (https) as enabled on the router, matching this client's https
        // setting first; -1 if the REST listener disabled.
        public int WebRestPort() {
            // Skips services whose disabled field is the string "true" and those without a
            // positive port. It prefers the service that matches UseHttps and falls back to the
            // other: with HTTPS set, www-ssl disabled and www on 8080, the result is 8080. Gives
            // -1 when neither qualifies or anything fails.
            try {
                object o = Json.Parse(Get("/ip/service"));
                List<object> arr = Json.AsArr(o);
                if (arr == null) return -1;
                int wwwPort = -1, wwwsslPort = -1;
                for (int i = 0; i < arr.Count; i++) {
                    object e = arr[i];
                    if (Json.S(e, "disabled", "") == "true") continue;
                    int p = ToInt(Json.S(e, "port", ""));
                    if (p <= 0) continue;
                    string nm = Json.S(e, "name", "");
                    if (nm == "www") wwwPort = p;
                    else if (nm == "www-ssl") wwwsslPort = p;
                }
                // Only the last www and www-ssl entries seen count, since each match overwrites
                // the earlier port.
                if (router.UseHttps) return wwwsslPort > 0 ? wwwsslPort : wwwPort;
                return wwwPort > 0 ? wwwPort : wwwsslPort;
            } catch { return -1; }
        }

        // Fast reachability probe: one sequential attempt per host with a hard timeout.
        // Returns true if the router's REST listener responds at all (2xx OR 401/403).
        public bool Reachable(int timeoutMs) {
            // Uses the same timeout for connect and read on every host, 3000 ms when the argument
            // is zero or negative. Unlike Request, fallback hosts get no shorter cap.
            if (timeoutMs <= 0) timeoutMs = 3000;
            List<string> hosts = router.Candidates();
            if (hosts.Count == 0) hosts.Add(router.Host);
            for (int i = 0; i < hosts.Count; i++) {
                HttpWebResponse resp = null;
                try {
                    HttpWebRequest req;
                    try {
                        // Probes GET /system/identity. The first host that answers 2xx, or
                        // 401/403, ends the loop with true.
                        req = OpenHost(hosts[i], "/system/identity", "GET", null, timeoutMs, timeoutMs);
                        resp = (HttpWebResponse)req.GetResponse();
                        int code = (int)resp.StatusCode;
                        if (code >= 200 && code <= 299) return true;
                    } catch (WebException e) {
                        HttpWebResponse er = e.Response as HttpWebResponse;
                        if (er != null) {
                            int code = (int)er.StatusCode;
                            // The error response is closed here because resp stays null on this
                            // path and the finally block would not reach it.
                            er.Close();
                            if (code == 401 || code == 403) return true;
                        }
                    } catch { }
                } finally {
                    if (resp != null) resp.Close();
                }
            }
            return false;
        }

        // Stricter than Reachable: does NOT treat 401/403 as success, so a
        // reachable-but-wrong-credentials router reads as unreachable.
        public bool VerifyCredentials(int timeoutMs) {
            // Same loop as Reachable but defaults to 6000 ms, and only a 2xx counts. Error
            // responses are closed and the next host is tried.
            if (timeoutMs <= 0) timeoutMs = 6000;
            List<string> hosts = router.Candidates();
            if (hosts.Count == 0) hosts.Add(router.Host);
            for (int i = 0; i < hosts.Count; i++) {
                HttpWebResponse resp = null;
                try {
                    HttpWebRequest req = OpenHost(hosts[i], "/system/identity", "GET", null, timeoutMs, timeoutMs);
                    resp = (HttpWebResponse)req.GetResponse();
                    if ((int)resp.StatusCode >= 200 && (int)resp.StatusCode <= 299) return true;
                } catch (WebException e) { if (e.Response != null) e.Response.Close(); }
                catch { }
                finally {
                    if (resp != null) resp.Close();
                }
            }
            return false;
        }

        /// <summary>
        /// Resource() has no catch, so a failed connection or a login error reaches the caller as a
        /// MikrotikException. The identity name is read only after that succeeds, and it falls back
        /// to the configured name.
        /// </summary>
        public string TestConnection() {
            Resource();
            return IdentityName();
        }

        // ---- port detection + WAN -------------------------------------------
        // Ethernet ports of the router (default-name, else name), sorted numerically,
        // deduplicated. []: none.
        public List<string> EthernetPorts() {
            // Uses default-name first, so a renamed port is still listed under its factory name.
            // Duplicates are dropped. A failed request throws here, unlike WirelessPorts.
            List<string> nameSet = new List<string>();
            List<object> arr = Json.AsArr(Json.Parse(Get("/interface/ethernet")));
            if (arr == null) return nameSet;
            for (int i = 0; i < arr.Count; i++) {
                string def = Json.S(arr[i], "default-name", "");
                if (def.Length == 0) def = Json.S(arr[i], "name", "");
                if (def.Length > 0 && !nameSet.Contains(def)) nameSet.Add(def);
            }
            // Sorted by the trailing number from EtherIdx: "ether10", "sfp1", "ether2" become
            // "sfp1"(1), "ether2"(2), "ether10"(10). Names without trailing digits sort after them
            // as 999. List.Sort does not keep the order of equal keys, so ties may come out in any
            // order.
            nameSet.Sort(delegate(string a, string b) { return EtherIdx(a).CompareTo(EtherIdx(b)); });
            return nameSet;
        }

        // Wireless ports that are not already enslaved under a master.
        // Newer MikroTiks have /interface/wifi in addition to /interface/wireless.
        public List<string> WirelessPorts() {
            // Reads both menus, and a menu that fails or is missing is skipped. Entries with a
            // master-interface (slave or virtual interfaces) are left out. Unlike EthernetPorts,
            // the current name is preferred over default-name, and names are not sorted.
            List<string> nameSet = new List<string>();
            string[] refs = { "/interface/wireless", "/interface/wifi" };
            for (int i = 0; i < refs.Length; i++) {
                try {
                    List<object> arr = Json.AsArr(Json.Parse(Get(refs[i])));
                    if (arr == null) continue;
                    for (int j = 0; j < arr.Count; j++) {
                        if (Json.S(arr[j], "master-interface", "") != "") continue;
                        string nm = Json.S(arr[j], "name", "");
                        if (nm.Length == 0) nm = Json.S(arr[j], "default-name", "");
                        if (nm.Length > 0 && !nameSet.Contains(nm)) nameSet.Add(nm);
                    }
                } catch { }
            }
            return nameSet;
        }

        // WAN interface: first enabled /ip/dhcp-client that is a real ethernet port;
        // else a WAN list member that is one. null when unknown.
        public string WanInterface() {
            // An interface is accepted only if its name equals an entry of EthernetPorts, which
            // lists default names. When EthernetPorts fails, the list stays empty and no interface
            // can match, so the result is null.
            List<string> eth = new List<string>();
            try { eth = EthernetPorts(); } catch { }
            try {
                // First pass: the first /ip/dhcp-client entry that is not marked disabled and runs
                // on an ethernet port.
                List<object> arr = Json.AsArr(Json.Parse(Get("/ip/dhcp-client")));
                if (arr != null) {
                    for (int i = 0; i < arr.Count; i++) {
                        if (Json.S(arr[i], "disabled", "") == "true") continue;
                        string itf = Json.S(arr[i], "interface", "");
                        if (itf.Length > 0 && eth.Contains(itf)) return itf;
                    }
                }
            } catch { }
            try {
                List<object> arr = Json.AsArr(Json.Parse(Get("/interface/list/member")));
                if (arr != null) {
                    for (int i = 0; i < arr.Count; i++) {
                        // Second pass: members of the list named "WAN" in any case, in listing
                        // order. This pass does not look at the members' disabled field.
                        if (string.Compare(Json.S(arr[i], "list", ""), "WAN", true) != 0) continue;
                        string itf = Json.S(arr[i], "interface", "");
                        if (itf.Length > 0 && eth.Contains(itf)) return itf;
                    }
                }
            } catch { }
            return null;
        }

        /// <summary>
        /// Trailing decimal digits of the name: "ether12" gives 12. A name without them, or digits
        /// too large for int, gives 999.
        /// </summary>
        private static int EtherIdx(string n) {
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(n, "([0-9]+)$");
            int v;
            if (m.Success && int.TryParse(m.Groups[1].Value, out v)) return v;
            return 999;
        }

        // ---- object provisioning --------------------------------------------
        // Returns the .id of the menu item whose prop equals value; null if absent.
        public string IdByProp(string path, string prop, string value) {
            // Unlike Arr, request and parse errors propagate to the caller. The first item whose
            // field equals the value exactly (case-sensitive) wins. Null means no match.
            List<object> arr = Json.AsArr(Json.Parse(Get(path)));
            if (arr == null) return null;
            for (int i = 0; i < arr.Count; i++) {
                if (Json.S(arr[i], prop, "") == value) return Json.S(arr[i], ".id", "");
            }
            return null;
        }

        // Create or refresh a system script. Caller passes name+source. Uses PUT
        // for a new one and PATCH for an update.
        public void WriteScript(string name, string source) {
            // Both branches set the policy to read,write,policy,test. Creating uses PUT with name,
            // source and policy. Updating PATCHes source and policy by .id and leaves the name
            // alone. Request errors propagate.
            string id = IdByProp("/system/script", "name", name);
            if (string.IsNullOrEmpty(id)) {
                string body = "{\"name\":\"" + Json.Escape(name) + "\",\"source\":\"" + Json.Escape(source) +
                              "\",\"policy\":\"read,write,policy,test\"}";
                Request("PUT", "/system/script", body, 15000, 45000);
            } else {
                string patch = "{\"source\":\"" + Json.Escape(source) + "\",\"policy\":\"read,write,policy,test\"}";
                Request("PATCH", "/system/script/" + id, patch, 15000, 45000);
            }
        }

        // One-shot: write -> run -> delete, so the script leaves no residue.
        // lock: serializes ALL one-shot runs across the app.
        private static readonly object runLock = new object();
        /// <summary>
        /// The lock is static, so one-shot runs are serialized across every client instance and
        /// router in the process. The script's .id is looked up again after writing because the PUT
        /// response is not parsed. The run uses the caller's read timeout (45000 when zero or
        /// negative). The delete runs in finally with a 10 s read timeout, and its own errors are
        /// ignored so the run's error is the one that surfaces.
        /// </summary>
        public void RunScriptOnce(string name, string source, int readMs) {
            if (readMs <= 0) readMs = 45000;
            lock (runLock) {
                WriteScript(name, source);
                string id = IdByProp("/system/script", "name", name);
                if (string.IsNullOrEmpty(id)) throw new MikrotikException("could not create the setup script");
                try {
                    Request("POST", "/system/script/run", "{\".id\":\"" + Json.Escape(id) + "\"}", 15000, readMs);
                } finally {
                    try { Request("DELETE", "/system/script/" + id, null, 15000, 10000); } catch { }
                }
            }
        }

        // ---- one-click provisioning -----------------------------------------
        // Detect ports, generate the provisioning script, run it once, return a summary.
        // False=flat bridge, true=VLAN. Script errors are swallowed.
        public List<string> ProvisionOneClick(bool vlan) {
            // Detection failures leave an empty port list or a null WAN, and the script builders
            // receive those values as they are.
            List<string> eth = new List<string>();
            List<string> wifi = new List<string>();
            string wan = null;
            try { eth = EthernetPorts(); } catch { }
            try { wifi = WirelessPorts(); } catch { }
            try { wan = WanInterface(); } catch { }

            string src;
            if (vlan) {
                string portalDir = null;
                // Resolve BEFORE anything is written
                try { portalDir = PortalDir(); } catch { }
                // The VLAN builder also receives the portal directory. PortalDir is resolved from
                // the router's current profiles and files, and a failed read leaves it null.
                src = RouterProvision.BuildVlanSource(eth, wifi, wan, portalDir);
            } else {
                src = RouterProvision.BuildSource(eth, wifi, wan);
            }

            // Short wait (6s) on the run request.
            try { RunScriptOnce("tp-provision", src, 6000); } catch { }

            // With no detected ethernet ports the label reads "default 5-port". Wireless ports are
            // appended after " + ". The second summary line is fixed text.
            string portsLabel = eth.Count == 0 ? "default 5-port" : string.Join(", ", eth.ToArray());
            string wifiLabel = wifi.Count == 0 ? "" : " + " + string.Join(", ", wifi.ToArray());

            List<string> done = new List<string>();
            done.Add("Ports: " + portsLabel + wifiLabel);
            done.Add("Hotspot ticketpro_hopspot_server · ticketpro_hotspot_profile");
            return done;
        }

        /// <summary>
        /// POSTs to "&lt;path&gt;/set". The caller supplies already-escaped "name":"value" pairs,
        /// and only the braces are added here. Errors propagate.
        /// </summary>
        public void SetSingleton(string path, string props) {
            // /set on a singleton; props is a comma-separated list of "name":"value" pairs
            Request("POST", path + "/set", "{" + props + "}", 15000, 45000);
        }

        /// <summary>
        /// Create sends name plus props via PUT; update PATCHes only the props on the first item
        /// with that name. Props must already be escaped JSON pairs, and an empty string on update
        /// sends "{}".
        /// </summary>
        public void UpsertByName(string path, string name, string props) {
            string id = IdByProp(path, "name", name);
            if (string.IsNullOrEmpty(id)) {
                string body = "{\"name\":\"" + Json.Escape(name) + "\"" + (props.Length > 0 ? "," + props : "") + "}";
                Request("PUT", path, body, 15000, 45000);
            } else {
                Request("PATCH", path + "/" + id, "{" + props + "}", 15000, 45000);
            }
        }

        // Source of the named script on the device; null when it does not exist.
        public string ScriptSource(string name) {
            // Filters by name in the query string, then checks the exact name again on each
            // result. Arr swallows errors, so an unreachable router also yields null, the same as
            // a missing script.
            List<object> arr = Arr("/system/script?name=" + Uri.EscapeDataString(name));
            for (int i = 0; i < arr.Count; i++) {
                if (Json.S(arr[i], "name", "") == name) return Json.S(arr[i], "source", "");
            }
            return null;
        }

        // Hotspot profile names (for binding the login auto-reset hook).
        public List<string> HotspotProfileNames() {
            // Names from /ip/hotspot/user/profile (the voucher plans, not the server profiles);
            // empty on any error. Names are not deduplicated.
            List<string> nameSet = new List<string>();
            List<object> arr = Arr("/ip/hotspot/user/profile");
            for (int i = 0; i < arr.Count; i++) {
                string nm = Json.S(arr[i], "name", "");
                if (nm.Length > 0) nameSet.Add(nm);
            }
            return nameSet;
        }

        // Time zone + NTP, login hook, expiry script + 30 s scheduler, clock guard, profile binding.
        // Returns one status line per step; each step's failure is reported and nonfatal.
        public List<string> InstallExpiryAutomation(string tz, string ntpServer, string source,
                                                    string loginSource, string clockSource, string pushSource,
                                                    string supabaseUrl, string supabaseKey, string agentToken, List<string> profileNames) {
            // Each step has its own try, so a failure adds an error line and the later steps still
            // run. Scripts are written before the schedulers that call them, and the login script
            // before step 5 binds it to profiles.
            List<string> done = new List<string>();
            // 1. clock + NTP
            try { SetSingleton("/system/clock", "\"time-zone-name\":\"" + Json.Escape(tz) + "\""); done.Add("Time zone → " + tz); }
            catch (Exception e) { done.Add("Time zone: " + e.Message); }
            try { SetSingleton("/system/ntp/client", "\"enabled\":\"yes\""); done.Add("NTP enabled"); }
            catch (Exception e) { done.Add("NTP: " + e.Message); }
            // Candidate list is the caller's server followed by EXTRA_NTP. Blank or null entries
            // are skipped, and addresses already present are not added again. The status line
            // joins the list as given, including any blank entries.
            try {
                List<string> ntp = new List<string>();
                ntp.Add(ntpServer);
                for (int i = 0; i < EXTRA_NTP.Length; i++) ntp.Add(EXTRA_NTP[i]);
                for (int i = 0; i < ntp.Count; i++) {
                    string addr = ntp[i] == null ? "" : ntp[i].Trim();
                    if (addr.Length == 0) continue;
                    if (IdByProp("/system/ntp/client/servers", "address", addr) != null) continue;
                    Request("PUT", "/system/ntp/client/servers", "{\"address\":\"" + Json.Escape(addr) + "\"}", 15000, 45000);
                }
                done.Add("NTP servers → " + string.Join(", ", ntp.ToArray()));
            } catch (Exception e) { done.Add("NTP servers: " + e.Message); }
            // Turns on update-time under /ip/cloud.
            try { SetSingleton("/ip/cloud", "\"update-time\":\"yes\""); done.Add("Cloud time fallback on"); }
            catch (Exception e) { done.Add("Cloud time: " + e.Message); }

            // 2. login hook script
            try { UpsertByName("/system/script", LOGIN_SCRIPT, "\"source\":\"" + Json.Escape(loginSource) + "\",\"policy\":\"read,write,policy,test\",\"dont-require-permissions\":\"yes\""); done.Add("Login hook installed"); }
            catch (Exception e) { done.Add("Login hook: " + e.Message); }

            // 3. expiry + optional push script (placeholders substituted here)
            try {
              // The three placeholders are replaced before upload. With an empty agent token the
              // status line reports a local-only install. Unlike the login script, the expiry
              // script is written without dont-require-permissions.
              string src = source.Replace("__SUPA_URL__", supabaseUrl).Replace("__SUPA_KEY__", supabaseKey).Replace("__AGENT_TOKEN__", agentToken);
              UpsertByName("/system/script", EXPIRE_SCRIPT, "\"source\":\"" + Json.Escape(src) + "\",\"policy\":\"read,write,policy,test\"");
              done.Add(string.IsNullOrEmpty(agentToken) ? "Reaper installed (no account token — local only)" : "Reaper + income push installed");
            } catch (Exception e) { done.Add("Script: " + e.Message); }
            // The scheduler runs the script by name every 30 s. It is upserted by name, so a rerun
            // resets its interval and re-enables it.
            try { UpsertByName("/system/scheduler", EXPIRE_SCHEDULER, "\"interval\":\"00:00:30\",\"on-event\":\"" + Json.Escape("/system script run " + EXPIRE_SCRIPT) + "\",\"disabled\":\"false\""); done.Add("Scheduler every 30 s (idle-gated)"); }
            catch (Exception e) { done.Add("Scheduler: " + e.Message); }
            // remove any leftover separate push script/scheduler from older installs
            try {
                // Deletes the push scheduler before the push script and reports success when both
                // lookups come back empty.
                string s = IdByProp("/system/scheduler", "name", PUSH_SCHEDULER);
                if (!string.IsNullOrEmpty(s)) Request("DELETE", "/system/scheduler/" + s, null, 15000, 45000);
                string r = IdByProp("/system/script", "name", PUSH_SCRIPT);
                if (!string.IsNullOrEmpty(r)) Request("DELETE", "/system/script/" + r, null, 15000, 45000);
                done.Add("Push merged into the reaper");
            } catch (Exception e) { done.Add("Push cleanup: " + e.Message); }

            // 4. clock guard
            try { UpsertByName("/system/script", CLOCK_SCRIPT, "\"source\":\"" + Json.Escape(clockSource) + "\",\"policy\":\"read,write,policy,test\""); done.Add("Clock guard installed"); }
            catch (Exception e) { done.Add("Clock guard: " + e.Message); }
            // start-time "startup" makes the clock script run at boot, then hourly.
            try { UpsertByName("/system/scheduler", CLOCK_SCHEDULER, "\"start-time\":\"startup\",\"interval\":\"01:00:00\",\"on-event\":\"" + Json.Escape("/system script run " + CLOCK_SCRIPT) + "\",\"disabled\":\"false\""); done.Add("Clock sync on boot + every hour"); }
            catch (Exception e) { done.Add("Clock scheduler: " + e.Message); }

            // 5. bind login hook to profiles
            try {
                // Targets are the caller's names (trimmed, blanks and duplicates dropped) plus
                // every user profile whose name starts with Mkt.PROFILE_PREFIX. Each name is
                // looked up again by IdByProp, so a name missing on the router is skipped without
                // counting.
                List<string> names = new List<string>();
                if (profileNames != null) {
                    foreach (string n in profileNames) {
                        string t = n == null ? "" : n.Trim();
                        if (t.Length > 0 && !names.Contains(t)) names.Add(t);
                    }
                }
                foreach (string n in HotspotProfileNames()) {
                    if (n.StartsWith(Mkt.PROFILE_PREFIX) && !names.Contains(n)) names.Add(n);
                }
                int pn = 0;
                foreach (string nm in names) {
                    string id = IdByProp("/ip/hotspot/user/profile", "name", nm);
                    if (string.IsNullOrEmpty(id)) continue;
                    // Overwrites whatever on-login the profile had with the login script's name.
                    // The count in the status line includes only successful patches before any
                    // error.
                    Request("PATCH", "/ip/hotspot/user/profile/" + id, "{\"on-login\":\"" + Json.Escape(LOGIN_SCRIPT) + "\"}", 15000, 45000);
                    pn++;
                }
                done.Add("Login hook bound to " + pn + " profile(s)");
            } catch (Exception e) { done.Add("Profile binding: " + e.Message); }
            return done;
        }

        /// <summary>
        /// True only when all five objects exist; the push pair is not checked. Lookups stop at the
        /// first missing object, and any request error reads as not installed.
        /// </summary>
        public bool AutomationInstalled() {
            try {
                return IdByProp("/system/script", "name", EXPIRE_SCRIPT) != null &&
                       IdByProp("/system/script", "name", LOGIN_SCRIPT) != null &&
                       IdByProp("/system/script", "name", CLOCK_SCRIPT) != null &&
                       IdByProp("/system/scheduler", "name", EXPIRE_SCHEDULER) != null &&
                       IdByProp("/system/scheduler", "name", CLOCK_SCHEDULER) != null;
            } catch { return false; }
        }

        // Detach the login hook and remove the automation scripts and schedulers.
        public List<string> RemoveExpiryAutomation() {
            // Only profiles whose on-login is exactly the login script name are cleared to "". The
            // deletes then run in a fixed order, each scheduler before the script it calls, and
            // each one reports its own line.
            List<string> done = new List<string>();
            try {
                int n = 0;
                List<object> arr = Arr("/ip/hotspot/user/profile");
                for (int i = 0; i < arr.Count; i++) {
                    if (Json.S(arr[i], "on-login", "") == LOGIN_SCRIPT) {
                        Request("PATCH", "/ip/hotspot/user/profile/" + Json.S(arr[i], ".id", ""), "{\"on-login\":\"\"}", 15000, 45000);
                        n++;
                    }
                }
                done.Add("Login hook detached from " + n + " profile(s)");
            } catch (Exception e) { done.Add("Detach: " + e.Message); }
            done.Add(DeleteByName("/system/scheduler", EXPIRE_SCHEDULER, "Scheduler"));
            done.Add(DeleteByName("/system/script", EXPIRE_SCRIPT, "Script"));
            done.Add(DeleteByName("/system/script", LOGIN_SCRIPT, "Login hook"));
            done.Add(DeleteByName("/system/scheduler", PUSH_SCHEDULER, "Push scheduler"));
            done.Add(DeleteByName("/system/script", PUSH_SCRIPT, "Push script"));
            done.Add(DeleteByName("/system/scheduler", CLOCK_SCHEDULER, "Clock scheduler"));
            done.Add(DeleteByName("/system/script", CLOCK_SCRIPT, "Clock guard"));
            return done;
        }

        /// <summary>
        /// Never throws: returns "&lt;label&gt; not found", "&lt;label&gt; removed" or
        /// "&lt;label&gt;: &lt;error&gt;". Only the first object with the name is deleted.
        /// </summary>
        private string DeleteByName(string path, string name, string label) {
            try {
                string id = IdByProp(path, "name", name);
                if (string.IsNullOrEmpty(id)) return label + " not found";
                Request("DELETE", path + "/" + id, null, 15000, 45000);
                return label + " removed";
            } catch (Exception e) { return label + ": " + e.Message; }
        }

        // True when a hotspot user with this name exists.
        public bool HotspotUserByNameFast(string name) {
            // Uses a name filter in the query. Arr returns an empty list on any error, so an
            // unreadable router reports the name as free.
            List<object> arr = Arr("/ip/hotspot/user?name=" + Uri.EscapeDataString(name));
            return arr.Count > 0;
        }

        // Admin voucher on the default profile; user = password = generated code.
        public string CreateAdminVoucher() {
            // Up to 25 attempts, each with a fresh code and an existence check. A null code stops
            // at once. The voucher uses the code as both name and password on the default profile
            // with the admin comment. A PUT error propagates. Null after 25 collisions.
            for (int tries = 0; tries < 25; tries++) {
                string code = AdminCode.Generate(new List<string>());     // random, shape-checked
                if (code == null) return null;                            // CSPRNG unavailable
                if (!HotspotUserByNameFast(code)) {
                    string body = "{\"name\":\"" + Json.Escape(code) + "\",\"password\":\"" + Json.Escape(code) +
                                  "\",\"profile\":\"" + ADMIN_PROFILE + "\",\"comment\":\"" + ADMIN_COMMENT + "\"}";
                    Request("PUT", "/ip/hotspot/user", body, 15000, 45000);
                    return code;
                }
            }
            return null;
        }

        // ---- storage mode detection ----
        // Directory prefix of the hotspot files, e.g. "" or "flash/".
        public string StoragePrefix() {
            // First source: html-directory and html-directory-override of each hotspot server
            // profile, with the leading slash removed. A value containing a slash returns
            // everything up to the last slash, so "flash/hotspot" gives "flash/" and
            // "/flash/tp/portal" gives "flash/tp/". A slash-free value only records that a profile
            // used the root. The first slashed value found wins, even after root-level values.
            List<object> profiles;
            try { profiles = Arr("/ip/hotspot/profile"); } catch { profiles = new List<object>(); }
            bool sawProfile = false;
            for (int i = 0; i < profiles.Count; i++) {
                string[] keys = { "html-directory", "html-directory-override" };
                for (int k = 0; k < keys.Length; k++) {
                    string d = Json.S(profiles[i], keys[k], "").Trim().TrimStart('/');
                    if (d.Length == 0) continue;
                    int slash = d.LastIndexOf('/');
                    if (slash > 0) return d.Substring(0, slash + 1);
                    sawProfile = true;
                }
            }
            if (sawProfile) return "";                                   // profile but root directory
            // Fallback: the first file path containing "hotspot" or the portal directory name
            // gives its top-level folder, so "flash/hotspot/login.html" gives "flash/". A
            // top-level entry named "flash" alone gives "flash/". Otherwise, or on error, "".
            try {
                List<object> files = Arr("/file");
                bool flashRoot = false;
                for (int i = 0; i < files.Count; i++) {
                    string nm = Json.S(files[i], "name", "").Trim().TrimStart('/');
                    if (nm.Length == 0) continue;
                    int slash = nm.IndexOf('/');
                    if (slash > 0 && (nm.Contains("hotspot") || nm.Contains(RouterProvision.PORTAL_DIR))) {
                        return nm.Substring(0, slash + 1);
                    }
                    if (slash < 0 && nm == "flash") flashRoot = true;
                }
                if (flashRoot) return "flash/";
            } catch { }
            return "";                                                   // root default ("")
        }

        /// <summary>
        /// True only when StoragePrefix resolves to exactly "flash/"; deeper prefixes such as
        /// "flash/tp/" give false.
        /// </summary>
        public bool UsesFlashPrefix() { return StoragePrefix() == "flash/"; }

        /// <summary>
        /// Prefix plus RouterProvision.PORTAL_DIR, e.g. "flash/" followed by that name. Each call
        /// re-reads profiles and possibly the file list.
        /// </summary>
        public string PortalDir() { return StoragePrefix() + RouterProvision.PORTAL_DIR; }

        // Anchor on one consistent directory for hotspot profiles + uploads.
        // Repoints non-compliant profiles; returns candidate list (always just the portal dir).
        public List<string> PreparePortalDir() {
            // Every hotspot server profile whose html-directory (leading slash removed) differs
            // from the portal directory is repointed to it. The override field is left alone, and
            // failed patches are ignored.
            string portalDir = PortalDir();                            // configured directory
            List<object> profiles = new List<object>();
            try { profiles = Arr("/ip/hotspot/profile"); } catch { }
            for (int i = 0; i < profiles.Count; i++) {
                string id = Json.S(profiles[i], ".id", "");
                string d = Json.S(profiles[i], "html-directory", "").Trim().TrimStart('/');
                if (id.Length == 0 || d == portalDir) continue;
                try { Request("PATCH", "/ip/hotspot/profile/" + id, "{\"html-directory\":\"" + Json.Escape(portalDir) + "\"}", 15000, 45000); }
                catch { }
            }
            return new List<string> { portalDir };
        }

        /// <summary>RouterOS menu listing; [] on error or absence.</summary>
        private List<object> Arr(string path) {
            // Any request, parse or shape error becomes an empty list, so callers cannot tell an
            // empty menu from a failed read.
            try {
                List<object> a = Json.AsArr(Json.Parse(Get(path)));
                return a == null ? new List<object>() : a;
            } catch { return new List<object>(); }
        }

        // ============================================================
        //  Remote access (WireGuard)
        // ============================================================

        private object FindWgInterface(string name) {
            // First WireGuard interface with exactly this name. Because Arr swallows errors, an
            // unreachable router looks the same as a missing interface.
            List<object> arr = Arr("/interface/wireguard");
            for (int i = 0; i < arr.Count; i++) { if (Json.S(arr[i], "name", "") == name) return arr[i]; }
            return null;
        }

        // Tunnel interface whose private key stays on the router so the public key stays
        // constant; returns its PUBLIC key.
        public string EnsureRemoteInterface(string name, int listenPort) {
            // The legacy interface and its objects are removed first, with errors ignored. For an
            // existing interface, a disabled state or a listen-port that differs (compared as
            // text, e.g. "13231") triggers one PATCH. The interface is then read again so the
            // returned public key reflects the router's current state.
            try { if (FindWgInterface(LEGACY_REMOTE_IFACE) != null) RemoveRemote(LEGACY_REMOTE_IFACE); } catch { }  // tidy the pre-rename default
            object existing = FindWgInterface(name);
            if (existing != null) {
                // heal drift: a disabled or re-ported tunnel would silently break re-links
                bool disabled = Json.S(existing, "disabled", "") == "true";
                bool portDrift = Json.S(existing, "listen-port", "") != listenPort.ToString();
                if (disabled || portDrift) {
                    try {
                        Request("PATCH", "/interface/wireguard/" + Json.S(existing, ".id", ""),
                                "{\"disabled\":\"no\",\"listen-port\":" + listenPort + "}", 15000, 45000);
                    } catch { }
                }
                object e = FindWgInterface(name);
                if (e != null) return Json.S(e, "public-key", "");
                return "";
            }
            // The create sends no private key, so the router generates one. Creation errors are
            // ignored. The interface is read back, and "" is returned when it still does not
            // exist.
            try {
                Request("PUT", "/interface/wireguard", "{\"name\":\"" + Json.Escape(name) + "\",\"listen-port\":" + listenPort +
                        ",\"comment\":\"tp-remote\"}", 15000, 45000);
            } catch { }
            object created = FindWgInterface(name);
            if (created != null) return Json.S(created, "public-key", "");
            return "";
        }

        // Pin the interface's tunnel address to EXACTLY `cidr`: heals a wrong/duplicate/absent address in one call.
        private void EnsureRemoteAddress(string iface, string cidr) {
            List<object> all = Arr("/ip/address");
            for (int i = 0; i < all.Count; i++) {                 // 1. already pinned - no-op
                if (Json.S(all[i], "interface", "") == iface && Json.S(all[i], "address", "") == cidr) return;
            }
            for (int i = 0; i < all.Count; i++) {                 // 2. interface's stale/conflicting addresses
                if (Json.S(all[i], "interface", "") != iface) continue;
                if (Json.S(all[i], "address", "") == cidr) continue;
                try { Request("DELETE", "/ip/address/" + Json.S(all[i], ".id", ""), null, 15000, 45000); } catch { }
            }
            for (int i = 0; i < all.Count; i++) {                 // 3. another iface holding our CIDR
                if (Json.S(all[i], "address", "") != cidr || Json.S(all[i], "interface", "") == iface) continue;
                try { Request("DELETE", "/ip/address/" + Json.S(all[i], ".id", ""), null, 15000, 45000); } catch { }
            }
            try {
                Request("PUT", "/ip/address", "{\"address\":\"" + Json.Escape(cidr) + "\",\"interface\":\"" + Json.Escape(iface) + "\",\"comment\":\"tp-remote\"}", 15000, 45000);
            } catch { }
        }

        // Point the tunnel at the hub: drop existing peers with the hub key, then add a fresh one.
        public void ApplyRemotePeer(string iface, string hubHost, int hubPort, string hubPubKey, string tunnelNet) {
            // 1. drop every peer on the iface pointing at the hub key
            List<object> peers = Arr("/interface/wireguard/peers");
            // Only peers on this interface with the hub's public key are deleted; other peers are
            // left in place. Delete failures are ignored, but the PUT below is not wrapped, so its
            // error propagates.
            for (int i = 0; i < peers.Count; i++) {
                if (Json.S(peers[i], "interface", "") != iface) continue;
                if (Json.S(peers[i], "public-key", "") != hubPubKey) continue;
                try { Request("DELETE", "/interface/wireguard/peers/" + Json.S(peers[i], ".id", ""), null, 15000, 45000); } catch { }
            }
            // 2. add fresh
            Request("PUT", "/interface/wireguard/peers", "{\"interface\":\"" + Json.Escape(iface) + "\",\"public-key\":\"" +
                    Json.Escape(hubPubKey) + "\",\"endpoint-address\":\"" + Json.Escape(hubHost) + "\",\"endpoint-port\":" + hubPort +
                    ",\"allowed-address\":\"" + Json.Escape(tunnelNet) + "\",\"persistent-keepalive\":\"25s\",\"comment\":\"tp-hub\"}", 15000, 45000);
        }

        // Open the input chain for the tunnel interface alone. place-before the first drop when present.
        public void EnsureRemoteFirewall(string iface) {
            // Scans accept rules in the input chain. Any rule on this interface counts as present.
            // An accept rule carrying this class's comment but on another interface is deleted.
            List<object> rules = Arr("/ip/firewall/filter");
            bool have = false;
            for (int i = 0; i < rules.Count; i++) {
                if (Json.S(rules[i], "chain", "") != "input") continue;
                if (Json.S(rules[i], "action", "") != "accept") continue;
                if (Json.S(rules[i], "in-interface", "") == iface) have = true;
                else if (Json.S(rules[i], "comment", "") == "NSTP: remote access (wg)") {       // heal a mis-targeted predecessor
                    try { Request("DELETE", "/ip/firewall/filter/" + Json.S(rules[i], ".id", ""), null, 15000, 45000); } catch { }
                }
            }
            if (have) return;
            string dropId = null;
            // The new rule goes before the first input drop rule in listing order. With no drop
            // rule, no place-before is sent and the rule is added at the end. Add errors are
            // ignored.
            for (int i = 0; i < rules.Count; i++) {
                if (Json.S(rules[i], "chain", "") == "input" && Json.S(rules[i], "action", "") == "drop") {
                    dropId = Json.S(rules[i], ".id", ""); break;
                }
            }
            string body = "{\"chain\":\"input\",\"action\":\"accept\",\"in-interface\":\"" + Json.Escape(iface) + "\",\"comment\":\"NSTP: remote access (wg)\"";
            if (!string.IsNullOrEmpty(dropId)) body += ",\"place-before\":\"" + Json.Escape(dropId) + "\"";
            body += "}";
            try { Request("PUT", "/ip/firewall/filter", body, 15000, 45000); } catch { }
        }

        // "up" only with a running interface and a peer showing a handshake or received bytes.
        public bool RemoteTunnelUp(string iface) {
            // Requires the interface's running field to be "true", then any peer on it with a
            // non-empty last-handshake or a positive rx. rx that fails to parse counts as 0.
            object w = FindWgInterface(iface);
            if (w == null || Json.S(w, "running", "") != "true") return false;
            List<object> peers = Arr("/interface/wireguard/peers");
            for (int i = 0; i < peers.Count; i++) {
                if (Json.S(peers[i], "interface", "") != iface) continue;
                long rx = ToLong(Json.S(peers[i], "rx", "0"));
                if (Json.S(peers[i], "last-handshake", "").Length > 0 || rx > 0) return true;
            }
            return false;
        }

        // Interface exists on the router.
        public bool RemoteConfigured(string iface) {
            try { return FindWgInterface(iface) != null; } catch { return false; }
        }

        // Ensure all remote objects for the hub link - idempotent, correct any drift. Returns the interface public key.
        public string SetupRemote(string hubHost, int hubPort, string hubPubKey, string tunnelIp, string iface,
                                  string tunnelNet, int prefix) {
            string pub = EnsureRemoteInterface(iface, 13231);
            EnsureRemoteAddress(iface, tunnelIp + "/" + prefix);
            ApplyRemotePeer(iface, hubHost, hubPort, hubPubKey, tunnelNet);
            EnsureRemoteFirewall(iface);
            return pub;
        }

        // Remote REST nat-redirect (port 80 on the tunnel iface -> wwwPort), idempotent; nothing when www is on :80.
        public void EnsureRemoteRestRedirect(string iface, int wwwPort) {
            // Does nothing for a port of zero or less, or 80. Among dstnat dst-nat tcp rules on
            // this interface for dst-port 80, one whose to-ports equals the port is kept, and any
            // with another target is deleted. A new rule is added only when none matched, with add
            // errors ignored.
            if (wwwPort <= 0 || wwwPort == 80) return;
            List<object> nat = Arr("/ip/firewall/nat");
            bool have = false;
            for (int i = 0; i < nat.Count; i++) {
                if (Json.S(nat[i], "chain", "") != "dstnat") continue;
                if (Json.S(nat[i], "action", "") != "dst-nat") continue;
                if (Json.S(nat[i], "in-interface", "") != iface) continue;
                if (Json.S(nat[i], "protocol", "") != "tcp") continue;
                if (Json.S(nat[i], "dst-port", "") != "80") continue;
                if (Json.S(nat[i], "to-ports", "") == wwwPort.ToString()) { have = true; continue; }
                try { Request("DELETE", "/ip/firewall/nat/" + Json.S(nat[i], ".id", ""), null, 15000, 45000); } catch { }
            }
            if (have) return;
            try {
                Request("PUT", "/ip/firewall/nat", "{\"chain\":\"dstnat\",\"protocol\":\"tcp\",\"in-interface\":\"" + Json.Escape(iface) +
                        "\",\"dst-port\":80,\"action\":\"dst-nat\",\"to-ports\":" + wwwPort + ",\"comment\":\"NSTP: remote REST -> www:" + wwwPort + "\"}", 15000, 45000);
            } catch { }
        }

        // Remove tunnel objects (peers first so the interface can go).
        public void RemoveRemote(string iface) {
            // Each stage has its own try, so a failure in one does not stop the rest. Peers go
            // first and the interface last. Filter rules are removed for any action in the input
            // chain on this interface.
            try {
                List<object> peers = Arr("/interface/wireguard/peers");
                for (int i = 0; i < peers.Count; i++) {
                    if (Json.S(peers[i], "interface", "") != iface) continue;
                    try { Request("DELETE", "/interface/wireguard/peers/" + Json.S(peers[i], ".id", ""), null, 15000, 45000); } catch { }
                }
            } catch { }
            try {
                List<object> rules = Arr("/ip/firewall/filter");
                for (int i = 0; i < rules.Count; i++) {
                    if (Json.S(rules[i], "chain", "") != "input") continue;
                    if (Json.S(rules[i], "in-interface", "") != iface) continue;
                    try { Request("DELETE", "/ip/firewall/filter/" + Json.S(rules[i], ".id", ""), null, 15000, 45000); } catch { }
                }
            } catch { }
            try {
                // sweep every address on the tunnel iface
                List<object> addrs = Arr("/ip/address");
                for (int i = 0; i < addrs.Count; i++) {
                    if (Json.S(addrs[i], "interface", "") != iface) continue;
                    try { Request("DELETE", "/ip/address/" + Json.S(addrs[i], ".id", ""), null, 15000, 45000); } catch { }
                }
            } catch { }
            try {
                List<object> nat = Arr("/ip/firewall/nat");
                for (int i = 0; i < nat.Count; i++) {
                    // NAT rules are removed if they carry a comment starting "NSTP: remote" on any
                    // interface, or sit in dstnat on this interface.
                    bool ours = Json.S(nat[i], "comment", "").StartsWith("NSTP: remote");
                    bool natOnIface = Json.S(nat[i], "chain", "") == "dstnat" && Json.S(nat[i], "in-interface", "") == iface;
                    if (!ours && !natOnIface) continue;
                    try { Request("DELETE", "/ip/firewall/nat/" + Json.S(nat[i], ".id", ""), null, 15000, 45000); } catch { }
                }
            } catch { }
            try {
                object w = FindWgInterface(iface);
                if (w != null) Request("DELETE", "/interface/wireguard/" + Json.S(w, ".id", ""), null, 15000, 45000);
            } catch { }
        }

        /// <summary>
        /// Both return 0 for any text that fails to parse, including "", signs with no digits and
        /// values out of range.
        /// </summary>
        private static int ToInt(string s) { int v; return int.TryParse(s, out v) ? v : 0; }
        private static long ToLong(string s) { long v; return long.TryParse(s, out v) ? v : 0; }

        // ---- hotspot profiles ----
        public List<HotspotProfile> HotspotProfiles() {
            // Reads voucher profiles from /ip/hotspot/user/profile and returns them in listing
            // order. The list is empty on any error.
            List<HotspotProfile> result = new List<HotspotProfile>();
            List<object> arr = Arr("/ip/hotspot/user/profile");
            for (int i = 0; i < arr.Count; i++) {
                object o = arr[i];
                HotspotProfile p = new HotspotProfile();
                p.Id = Json.S(o, ".id", "");
                p.Name = Json.S(o, "name", "");
                p.SharedUsers = Json.S(o, "shared-users", "");
                p.RateLimit = Json.S(o, "rate-limit", "");
                p.OnLogin = Json.S(o, "on-login", "");
                result.Add(p);
            }
            return result;
        }

        // /ip/hotspot/user in ONE request with long timeouts; throws on failure.
        public List<HotspotUser> HotspotUsers() {
            // Unlike most readers, this one throws: request errors propagate, and a body that is
            // not an array raises a MikrotikException. Callers such as HotspotUserNamesFast rely
            // on that to tell a failed read from an empty router.
            string r = Request("GET", "/ip/hotspot/user", null, 90000, 180000);
            List<object> arr = Json.AsArr(Json.Parse(r));
            if (arr == null) throw new MikrotikException("unexpected response for /ip/hotspot/user");
            List<HotspotUser> result = new List<HotspotUser>();
            for (int i = 0; i < arr.Count; i++) result.Add(ReadUser(arr[i]));
            return result;
        }

        /// <summary>
        /// Maps one listing item to a HotspotUser. Byte counters that fail to parse become 0, and
        /// Disabled is true only for the string "true".
        /// </summary>
        private static HotspotUser ReadUser(object o) {
            HotspotUser u = new HotspotUser();
            u.Id = Json.S(o, ".id", "");
            u.Name = Json.S(o, "name", "");
            u.Profile = Json.S(o, "profile", "");
            u.Server = Json.S(o, "server", "");
            u.Comment = Json.S(o, "comment", "");
            u.Uptime = Json.S(o, "uptime", "");
            u.BytesIn = ToLong(Json.S(o, "bytes-in", "0"));
            u.BytesOut = ToLong(Json.S(o, "bytes-out", "0"));
            u.LimitBytesTotal = ToLong(Json.S(o, "limit-bytes-total", "0"));
            u.Disabled = Json.S(o, "disabled", "") == "true";
            return u;
        }

        // Single user by its code, or null.
        public HotspotUser FindHotspotUser(string name) {
            // Null or empty names return null without a request. Results of the name filter are
            // checked for an exact match. Read errors also yield null.
            if (string.IsNullOrEmpty(name)) return null;
            List<object> arr = Arr("/ip/hotspot/user?name=" + Uri.EscapeDataString(name));
            for (int i = 0; i < arr.Count; i++) {
                if (Json.S(arr[i], "name", "") == name) return ReadUser(arr[i]);
            }
            return null;
        }

        // HashSet of every router voucher name; empty on error.
        public HashSet<string> HotspotUserNames() {
            // Built on Arr, so a failed read gives an empty set that looks like a router without
            // vouchers.
            HashSet<string> nameSet = new HashSet<string>();
            List<object> arr = Arr("/ip/hotspot/user");
            for (int i = 0; i < arr.Count; i++) nameSet.Add(Json.S(arr[i], "name", ""));
            return nameSet;
        }

        // Non-empty voucher names from one bulk read; throws when the read fails,
        // so the caller skips the sweep instead of reporting "removed 0".
        public HashSet<string> HotspotUserNamesFast() {
            HashSet<string> nameSet = new HashSet<string>();
            List<HotspotUser> all = HotspotUsers();
            for (int i = 0; i < all.Count; i++) {
                string nm = all[i].Name;
                if (nm.Length > 0) nameSet.Add(nm);
            }
            return nameSet;
        }

        // Legacy name preserved: now a full pull (proplist ignored).
        public List<HotspotUser> HotspotUsersDelta(string proplist) { return HotspotUsers(); }

        // Remove many vouchers in ONE request (script remove by names) instead of
        // one 'remove' call per voucher.
        public int DeleteHotspotUsersBatch(List<string> codes) {
            // Builds a RouterOS script with the escaped names quoted and separated by ";". Codes
            // "ab" and "c$d" give :foreach n in={"ab";"c\$d"}. Each remove sits in its own
            // :do/on-error, so a missing name does not stop the loop. The return value is the
            // number of codes sent, not the number the router removed.
            if (codes == null || codes.Count == 0) return 0;
            StringBuilder names = new StringBuilder();
            for (int i = 0; i < codes.Count; i++) {
                if (i > 0) names.Append(";");
                names.Append("\"").Append(EscRos(codes[i])).Append("\"");
            }
            StringBuilder src = new StringBuilder();
            src.Append(":foreach n in={").Append(names.ToString()).Append("} do={\n");
            src.Append("  :do { /ip hotspot user remove [find where name=$n]; } on-error={}\n}\n");
            RunScriptOnce("tp-bulk-del", src.ToString(), 45000);
            return codes.Count;
        }

        // Names of the hotspot servers that exist on the router.
        public List<string> HotspotServers() {
            // Hotspot server names from /ip/hotspot with duplicates and blanks dropped, in listing
            // order; empty on error.
            List<string> nameSet = new List<string>();
            List<object> arr = Arr("/ip/hotspot");
            for (int i = 0; i < arr.Count; i++) {
                string nm = Json.S(arr[i], "name", "");
                if (nm.Length > 0 && !nameSet.Contains(nm)) nameSet.Add(nm);
            }
            return nameSet;
        }

        /// <summary>
        /// True when a script named LOGIN_SCRIPT exists; request errors read as false.
        /// </summary>
        private bool LoginHookInstalled() {
            try { return IdByProp("/system/script", "name", LOGIN_SCRIPT) != null; }
            catch { return false; }
        }

        // Create or update a plan as a hotspot-user-profile.
        //   Add:  name + shared-users + rate-limit (+ on-login if the login hook is installed)
        //   Edit: shared-users + rate-limit on the existing profile (by .id), add on-login if missing
        public void UpsertHotspotProfile(Plan plan) {
            // shared-users is at least 1, so a plan value of 0 gives "1". The first profile whose
            // name equals plan.Profile is the one updated.
            string name = plan.Profile;
            string shared = (plan.UsersPerTicket < 1 ? 1 : plan.UsersPerTicket).ToString();
            HotspotProfile existing = null;
            List<HotspotProfile> profiles = HotspotProfiles();
            for (int i = 0; i < profiles.Count; i++) if (profiles[i].Name == name) { existing = profiles[i]; break; }
            bool hook = LoginHookInstalled();

            // On create, rate-limit is sent only when non-empty, and on-login only when the hook
            // script exists.
            if (existing == null) {
                StringBuilder b = new StringBuilder();
                b.Append("{\"name\":\"").Append(Json.Escape(name)).Append("\",");
                b.Append("\"shared-users\":\"").Append(Json.Escape(shared)).Append("\"");
                if (plan.RateLimit.Length > 0) b.Append(",\"rate-limit\":\"").Append(Json.Escape(plan.RateLimit)).Append("\"");
                if (hook) b.Append(",\"on-login\":\"").Append(Json.Escape(LOGIN_SCRIPT)).Append("\"");
                b.Append("}");
                Request("PUT", "/ip/hotspot/user/profile", b.ToString(), 15000, 45000);
            } else {
                // On edit, rate-limit is always sent with the plan's value, even an empty one.
                // on-login is added only when the hook exists and differs; an existing on-login is
                // never removed here. Errors propagate.
                StringBuilder b = new StringBuilder();
                b.Append("{\"shared-users\":\"").Append(Json.Escape(shared)).Append("\",");
                b.Append("\"rate-limit\":\"").Append(Json.Escape(plan.RateLimit)).Append("\"");
                if (hook && existing.OnLogin != LOGIN_SCRIPT) b.Append(",\"on-login\":\"").Append(Json.Escape(LOGIN_SCRIPT)).Append("\"");
                b.Append("}");
                Request("PATCH", "/ip/hotspot/user/profile/" + existing.Id, b.ToString(), 15000, 45000);
            }
        }

        /// <summary>
        /// Deletes only the first profile with the exact name. False when none matches; a delete
        /// error propagates.
        /// </summary>
        public bool DeleteHotspotProfile(string name) {
            List<HotspotProfile> profiles = HotspotProfiles();
            HotspotProfile target = null;
            for (int i = 0; i < profiles.Count; i++) if (profiles[i].Name == name) { target = profiles[i]; break; }
            if (target == null) return false;
            Request("DELETE", "/ip/hotspot/user/profile/" + target.Id, null, 15000, 45000);
            return true;
        }

        // Does a hotspot-user-profile with this exact name exist on the router?
        public bool HotspotProfileExists(string name) {
            if (string.IsNullOrEmpty(name)) return false;
            List<HotspotProfile> profiles = HotspotProfiles();
            for (int i = 0; i < profiles.Count; i++) if (profiles[i].Name == name) return true;
            return false;
        }

        // Delete EVERY hotspot-user-profile named exactly <name>, returning how
        // many were removed. Vouchers left on a removed profile keep a dangling
        // profile reference; the caller reassigns them.
        public int DeleteHotspotProfilesNamed(string name) {
            // Each delete error is ignored, and only successful deletes are counted.
            if (string.IsNullOrEmpty(name)) return 0;
            List<HotspotProfile> profiles = HotspotProfiles();
            int removed = 0;
            for (int i = 0; i < profiles.Count; i++) {
                if (profiles[i].Name != name) continue;
                try { Request("DELETE", "/ip/hotspot/user/profile/" + profiles[i].Id, null, 15000, 45000); removed++; }
                catch { }
            }
            return removed;
        }

        // Collapse MULTIPLE same-named profiles to one survivor (the first one).
        // Returns how many were removed; 0 when already single.
        public int CollapseHotspotProfile(string name) {
            // The survivor is the first match in the router's listing order. Each further copy is
            // deleted, and failures are skipped without counting.
            if (string.IsNullOrEmpty(name)) return 0;
            List<HotspotProfile> profiles = HotspotProfiles();
            bool kept = false;
            int removed = 0;
            for (int i = 0; i < profiles.Count; i++) {
                if (profiles[i].Name != name) continue;
                if (!kept) { kept = true; continue; }
                try { Request("DELETE", "/ip/hotspot/user/profile/" + profiles[i].Id, null, 15000, 45000); removed++; }
                catch { }
            }
            return removed;
        }

        // Rename a hotspot-user-profile IN PLACE, keeping its .id. Returns false
        // when the new name already exists or the old one is absent.
        public bool RenameHotspotProfile(string oldName, string newName) {
            // A single pass over the profiles: if any profile already has the new name, the result
            // is false even if the old one was seen earlier. With several profiles named oldName,
            // the last one listed is renamed. A PATCH error propagates.
            if (string.IsNullOrEmpty(oldName) || string.IsNullOrEmpty(newName) || oldName == newName) return false;
            List<HotspotProfile> profiles = HotspotProfiles();
            HotspotProfile target = null;
            for (int i = 0; i < profiles.Count; i++) {
                if (profiles[i].Name == newName) return false;          // dest exists - avoid clobbering
                if (profiles[i].Name == oldName) target = profiles[i];
            }
            if (target == null) return false;
            Request("PATCH", "/ip/hotspot/user/profile/" + target.Id,
                    "{\"name\":\"" + Json.Escape(newName) + "\"}", 15000, 45000);
            return true;
        }

        // Reassign vouchers from oldProfile to newProfile. Returns count reassigned.
        public int ReassignHotspotUsers(string oldProfile, string newProfile) {
            // One PATCH per matching user, with failures skipped. An unreadable user list gives 0.
            // Matching is on the exact profile name.
            if (string.IsNullOrEmpty(oldProfile) || oldProfile == newProfile) return 0;
            int n = 0;
            List<object> users = Arr("/ip/hotspot/user");
            for (int i = 0; i < users.Count; i++) {
                if (Json.S(users[i], "profile", "") != oldProfile) continue;
                try {
                    Request("PATCH", "/ip/hotspot/user/" + Json.S(users[i], ".id", ""),
                            "{\"profile\":\"" + Json.Escape(newProfile) + "\"}", 15000, 45000);
                    n++;
                } catch { }
            }
            return n;
        }

        // Refresh limit counters on the profile's own vouchers not yet activated (no "-da:" in the comment); best-effort.
        public int RefreshUnusedVoucherCounters(string profileName, int dataMb, int validityMinutes) {
            // Only users of this profile whose comment carries Mkt.COMMENT_MARK or Mkt.LEGACY_MARK
            // and no "-da:" tag are patched. Each gets the same byte limit for total, in and out,
            // plus an uptime limit. Failures are skipped and the count holds the successful
            // patches.
            if (string.IsNullOrEmpty(profileName)) return 0;
            int n = 0;
            List<object> users = Arr("/ip/hotspot/user");
            for (int i = 0; i < users.Count; i++) {
                if (Json.S(users[i], "profile", "") != profileName) continue;
                string cm = Json.S(users[i], "comment", "");
                bool hot = cm.IndexOf(Mkt.COMMENT_MARK, System.StringComparison.Ordinal) >= 0 || cm.IndexOf(Mkt.LEGACY_MARK, System.StringComparison.Ordinal) >= 0;
                if (!hot || cm.IndexOf("-da:", System.StringComparison.Ordinal) >= 0) continue;
                // The long cast keeps the product from overflowing int: 500 MB gives 524288000,
                // and 4096 MB gives 4294967296, which int cannot hold. A value of zero or less
                // sends "0".
                string tot = dataMb > 0 ? (((long)dataMb) * 1024L * 1024L).ToString() : "0";
                string up = validityMinutes > 0 ? Mkt.RosUptime(validityMinutes) : "0";
                string b = "{\"limit-bytes-total\":\"" + tot + "\",\"limit-bytes-in\":\"" + tot + "\",\"limit-bytes-out\":\"" + tot +
                           "\",\"limit-uptime\":\"" + Json.Escape(up) + "\"}";
                try { Request("PATCH", "/ip/hotspot/user/" + Json.S(users[i], ".id", ""), b, 15000, 45000); n++; }
                catch { }
            }
            return n;
        }

        // ---- one-click batch voucher creation ----
        public const string BULK_SCRIPT = "tp-bulk";

        // One script adds all vouchers with the first ticket's shared settings.
        public int CreateHotspotUsersBatch(List<Ticket> tickets) {
            // Returns the number of tickets submitted, not the number added. Per-voucher add
            // errors are swallowed inside the script, while a failure of the run itself propagates
            // from RunScriptOnce.
            if (tickets == null || tickets.Count == 0) return 0;
            string src = BulkAddSource(tickets);
            RunScriptOnce(BULK_SCRIPT, src, 45000);
            return tickets.Count;
        }

        // Script: shared props as locals, one loop over the voucher names.
        private static string BulkAddSource(List<Ticket> tickets) {
            // Profile, comment, limits and server all come from the first ticket and apply to
            // every name in the loop. A server counts as scoped when it is non-empty, not "all" in
            // any case, and does not start with "All". For uptime "1h", no byte limit and server
            // "all", the script declares p, c and lu, then runs "add name=$n password=$n
            // profile=$p comment=$c limit-uptime=$lu" for each name.
            Ticket t0 = tickets[0];
            StringBuilder names = new StringBuilder();
            for (int i = 0; i < tickets.Count; i++) {
                if (i > 0) names.Append(";");
                names.Append("\"").Append(EscRos(tickets[i].Code)).Append("\"");
            }
            bool scoped = t0.Server.Length > 0 && !string.Equals(t0.Server, "all", StringComparison.OrdinalIgnoreCase) &&
                          !t0.Server.StartsWith("All");
            long limitBytes = t0.LimitBytesTotal;
            string uptime = t0.LimitUptime;
            StringBuilder s = new StringBuilder();
            s.Append(":local p \"").Append(EscRos(t0.Profile)).Append("\";\n");
            s.Append(":local c \"").Append(EscRos(t0.Comment)).Append("\";\n");
            // The byte limit is written as a bare number; profile, comment, uptime and server are
            // quoted and escaped strings.
            if (limitBytes > 0) s.Append(":local lb ").Append(limitBytes).Append(";\n");
            if (uptime.Length > 0) s.Append(":local lu \"").Append(EscRos(uptime)).Append("\";\n");
            if (scoped) s.Append(":local sv \"").Append(EscRos(t0.Server)).Append("\";\n");
            s.Append(":foreach n in={").Append(names.ToString()).Append("} do={\n");
            s.Append("  :do { /ip hotspot user add name=$n password=$n profile=$p comment=$c");
            if (limitBytes > 0) s.Append(" limit-bytes-total=$lb limit-bytes-in=$lb limit-bytes-out=$lb");
            if (uptime.Length > 0) s.Append(" limit-uptime=$lu");
            if (scoped) s.Append(" server=$sv");
            s.Append(" } on-error={}\n}\n");
            return s.ToString();
        }

        // Router-script string escape (backslashes, quotes and $ substitutions)
        private static string EscRos(string s) {
            // Backslashes are doubled first so the escapes added for quotes and "$" are not
            // doubled afterwards: a"b$c becomes a\"b\$c. Null gives "".
            if (s == null) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$");
        }

        // Delete a hotspot user by its code (used to roll back a failed create).
        public bool DeleteHotspotUserByCode(string name) {
            // FindHotspotUser swallows read errors, so an unreadable list returns false just like
            // a missing user. A delete error propagates.
            HotspotUser t = FindHotspotUser(name);
            if (t == null) return false;
            Request("DELETE", "/ip/hotspot/user/" + t.Id, null, 15000, 45000);
            return true;
        }

        // Ensure "login-by" covers every value a voucher QR login can use
        // (http-chap dropped). Patches only where needed. Returns per-profile summary.
        public List<string> EnsurePortalLoginBy() {
            // For each hotspot server profile, login-by is split on commas, lowercased, stripped
            // of dropped values, deduplicated, and then gets any missing wanted value appended.
            // "http-chap,cookie" becomes "cookie,http-pap,mac-cookie" and is patched.
            List<string> done = new List<string>();
            List<object> arr = Arr("/ip/hotspot/profile");
            for (int i = 0; i < arr.Count; i++) {
                string nm = Json.S(arr[i], "name", "");
                string id = Json.S(arr[i], ".id", "");
                List<string> have = new List<string>();
                foreach (string t in Json.S(arr[i], "login-by", "").Split(',')) {
                    string x = t.Trim(); if (x.Length > 0) have.Add(x);
                }
                List<string> want = new List<string>();
                for (int j = 0; j < have.Count; j++) {
                    string lb = have[j].ToLowerInvariant();
                    if (Array.IndexOf(LOGIN_BY_DROP, lb) < 0 && !want.Contains(lb)) want.Add(lb);   // drop weak, de-dup
                }
                for (int j = 0; j < LOGIN_BY_WANTED.Length; j++) if (!want.Contains(LOGIN_BY_WANTED[j])) want.Add(LOGIN_BY_WANTED[j]);
                // The list is left alone only when the rebuilt list matches the original entry by
                // entry, in the same order, case aside. A different order or a duplicate therefore
                // also triggers a PATCH.
                bool same = want.Count == have.Count;
                if (same) for (int k = 0; k < want.Count; k++) if (want[k] != have[k].ToLowerInvariant()) { same = false; break; }
                if (same) { done.Add(nm + " · login-by ok"); continue; }
                try { Request("PATCH", "/ip/hotspot/profile/" + id, "{\"login-by\":\"" + Json.Escape(string.Join(",", want.ToArray())) + "\"}", 15000, 45000); done.Add(nm + " · login-by → " + string.Join(",", want.ToArray())); }
                catch (Exception e) { done.Add(nm + ": " + e.Message); }
            }
            // One line per profile, or this single line when the listing is empty or unreadable.
            if (done.Count == 0) done.Add("no hotspot profiles found");
            return done;
        }

        // True when login.html is in any candidate hotspot directory;
        // probes via the flat /file list.
        public bool TemplateInstalled(List<string> dirs) {
            // Looks for the exact path "<dir>/login.html" in the /file names, so directories are
            // given without a trailing slash, e.g. "flash/portal". Any error, including a null
            // list, gives false.
            try {
                HashSet<string> paths = new HashSet<string>();
                List<object> arr = Arr("/file");
                for (int i = 0; i < arr.Count; i++) paths.Add(Json.S(arr[i], "name", ""));
                for (int i = 0; i < dirs.Count; i++) {
                    if (paths.Contains(dirs[i] + "/login.html")) return true;
                }
            } catch { }
            return false;
        }

        // ---- WiFi interfaces ----
        // Newer RouterOS has /interface/wifi (with a configuration sub-item for
        // ssid); /interface/wireless still exists on classic firmware. We read
        // wifi first, wireless only when wifi yields nothing.
        public List<WifiIface> WifiInterfaces() {
            // The classic menu is read only when the wifi menu fails or returns no entries, so a
            // router with both lists only its wifi interfaces.
            List<WifiIface> a = null;
            try { a = ReadWifiMenu("/interface/wifi"); } catch { a = null; }
            if (a != null && a.Count > 0) return a;
            try { return ReadWifiMenu("/interface/wireless"); } catch { return new List<WifiIface>(); }
        }

        /// <summary>
        /// Path is stored on each item so SetWifiSsid later patches the same menu. An empty name
        /// falls back to default-name.
        /// </summary>
        private List<WifiIface> ReadWifiMenu(string path) {
            List<WifiIface> result = new List<WifiIface>();
            List<object> arr = Arr(path);
            for (int i = 0; i < arr.Count; i++) {
                object o = arr[i];
                object cfg = Json.Get(o, "configuration");
                // SSID may live directly on the interface or on the config sub-item.
                string ssid = Json.S(o, "ssid", "");
                if (ssid.Length == 0 && cfg != null) ssid = Json.S(cfg, "ssid", "");
                WifiIface w = new WifiIface();
                w.Id = Json.S(o, ".id", "");
                w.Name = Json.S(o, "name", "");
                if (w.Name.Length == 0) w.Name = Json.S(o, "default-name", "");
                w.Ssid = ssid;
                w.Band = Json.S(o, "band", "");
                w.Path = path;
                w.Disabled = Json.S(o, "disabled", "") == "true";
                result.Add(w);
            }
            return result;
        }

        // Rename an SSID. If a wifi PATCH is rejected we fall back to the
        // configuration sub-item; if still rejected the error propagates.
        public void SetWifiSsid(string path, string id, string ssid) {
            // The fallback applies only to /interface/wifi: the interface is read again and its
            // configuration item's .id is patched at "/interface/wifi/configuration/<id>". Without
            // that id, the original error is rethrown. Errors from the fallback's own read or
            // patch propagate.
            string json = "{\"ssid\":\"" + Json.Escape(ssid) + "\"}";
            try {
                Request("PATCH", path + "/" + id, json, 15000, 45000);
            } catch (Exception first) {
                if (path != "/interface/wifi") throw;          // wireless rejected -> real error
                object iface = Json.Parse(Get(path + "/" + id));        // wifi: hop to config
                object cfg = Json.Get(iface, "configuration");
                string cid = cfg == null ? "" : Json.S(cfg, ".id", "");
                if (cid.Length == 0) throw first;
                Request("PATCH", path + "/configuration/" + cid, json, 15000, 45000);
            }
        }

        // ---- DNS settings ----
        // Reads the router's upstream DNS and the dns-name of its hotspot profiles:
        //   * /ip/dns  servers, allow-remote-requests
        //   * first /ip/hotspot/profile with a dns-name
        public DnsConfig DnsConfig() {
            // Each of the two reads has its own try, so a DNS read failure still lets the hotspot
            // dns-name be filled. Servers are split on commas and trimmed. AllowRemote is set from
            // any value other than the string "false".
            DnsConfig c = new DnsConfig();
            try {
                object o = Json.Parse(Get("/ip/dns"));
                string srv = Json.S(o, "servers", "");
                foreach (string part in srv.Split(',')) {
                    string a = part.Trim();
                    if (a.Length > 0) c.Servers.Add(a);
                }
                c.AllowRemote = Json.S(o, "allow-remote-requests", "") != "false";
            } catch { }
            try {
                List<object> arr = Arr("/ip/hotspot/profile");
                for (int i = 0; i < arr.Count; i++) {
                    string d = Json.S(arr[i], "dns-name", "").Trim();
                    // Only the first hotspot server profile with a non-empty dns-name is used.
                    if (d.Length > 0) { c.HotspotDnsName = d; break; }
                }
            } catch { }
            return c;
        }

        /// <summary>
        /// Trims the server list, turns null into "", and maps allowRemote to "yes" or "no" for
        /// /ip/dns.
        /// </summary>
        public void SetDnsServers(string servers, bool allowRemote) {
            string j = "{\"servers\":\"" + Json.Escape(servers == null ? "" : servers.Trim()) +
                       "\",\"allow-remote-requests\":\"" + (allowRemote ? "yes" : "no") + "\"}";
            SetSingleton("/ip/dns", j);
        }

        // Set dns-name on every hotspot profile; returns how many were changed.
        public int SetHotspotDnsName(string name) {
            // A blank name changes nothing and returns 0. Profiles that already have the value, or
            // lack an .id, are skipped, and failed patches are not counted.
            string v = name == null ? "" : name.Trim();
            if (v.Length == 0) return 0;
            int n = 0;
            List<object> arr = Arr("/ip/hotspot/profile");
            for (int i = 0; i < arr.Count; i++) {
                string id = Json.S(arr[i], ".id", "");
                if (id.Length == 0) continue;
                if (Json.S(arr[i], "dns-name", "").Trim() == v) continue;   // already matches
                try { Request("PATCH", "/ip/hotspot/profile/" + id, "{\"dns-name\":\"" + Json.Escape(v) + "\"}", 15000, 45000); n++; }
                catch { }
            }
            return n;
        }

        // Change the password of the router login user (first user as fallback).
        public void SetAdminPassword(string newPassword) {
            // Picks the account whose name equals the configured user, otherwise the first user
            // listed, and throws when the listing is empty. The stored password in the
            // configuration is not changed here, so later requests from this client still send the
            // old one until the caller updates it.
            List<object> users = Arr("/user");
            string id = null;
            for (int i = 0; i < users.Count; i++) {
                if (Json.S(users[i], "name", "") == router.User) { id = Json.S(users[i], ".id", ""); break; }
            }
            if (id == null && users.Count > 0) id = Json.S(users[0], ".id", "");   // fall back to first user
            if (string.IsNullOrEmpty(id)) throw new Exception("router user not found");
            Request("PATCH", "/user/" + id, "{\"password\":\"" + Json.Escape(newPassword) + "\"}", 15000, 45000);
        }

        // ---- IP bindings (hotspot/ip-binding) ----
        // List existing IP bindings (bypassed/blocked/regular).
        public List<IpBinding> IpBindings() {
            // Reads /ip/hotspot/ip-binding into IpBinding records; the list is empty on error.
            List<IpBinding> result = new List<IpBinding>();
            List<object> arr = Arr("/ip/hotspot/ip-binding");
            for (int i = 0; i < arr.Count; i++) {
                object o = arr[i];
                IpBinding b = new IpBinding();
                b.Id = Json.S(o, ".id", "");
                b.MacAddress = Json.S(o, "mac-address", "");
                b.Address = Json.S(o, "address", "");
                b.ToAddress = Json.S(o, "to-address", "");
                b.Server = Json.S(o, "server", "");
                b.Type = Json.S(o, "type", "");
                b.Comment = Json.S(o, "comment", "");
                b.Disabled = Json.S(o, "disabled", "") == "true";
                result.Add(b);
            }
            return result;
        }

        // Upsert an IP binding by MAC
        public bool UpsertIpBinding(string mac, string type, string comment, string address) {
            // The MAC is matched case-insensitively against the first binding that has it. A
            // create sends mac, type, optional comment and optional address. An update sends only
            // type and a non-empty comment, so an empty comment leaves the old one in place.
            // Errors propagate, and the result is always true otherwise.
            IpBinding existing = null;
            List<IpBinding> all = IpBindings();
            for (int i = 0; i < all.Count; i++) {
                if (string.Equals(all[i].MacAddress, mac, StringComparison.OrdinalIgnoreCase)) { existing = all[i]; break; }
            }

            StringBuilder body = new StringBuilder();
            body.Append("{");
            if (existing == null) {
                body.Append("\"mac-address\":\"").Append(Json.Escape(mac)).Append("\",");
            }
            body.Append("\"type\":\"").Append(Json.Escape(type)).Append("\"");
            if (comment != null && comment.Length > 0) {
                body.Append(",\"comment\":\"").Append(Json.Escape(comment)).Append("\"");
            }
            if (existing == null && address != null && address.Length > 0) {
                // Only set when creating; never clobber an existing binding
                body.Append(",\"address\":\"").Append(Json.Escape(address)).Append("\"");
            }
            body.Append("}");

            if (existing == null) {
                Request("PUT", "/ip/hotspot/ip-binding", body.ToString(), 15000, 45000);
            } else {
                Request("PATCH", "/ip/hotspot/ip-binding/" + existing.Id, body.ToString(), 15000, 45000);
            }
            return true;
        }

        // Delete an ip-binding by id
        public bool DeleteIpBinding(string id) {
            // Deletes by .id; errors propagate, and true is returned otherwise.
            Request("DELETE", "/ip/hotspot/ip-binding/" + id, null, 15000, 45000);
            return true;
        }

        // ---- dashboard / voucher management ---------------------------------
        public List<HotspotHost> HotspotHosts() {
            // Hosts seen by the hotspot, in listing order; Bypassed is true only for the string
            // "true".
            List<HotspotHost> result = new List<HotspotHost>();
            List<object> arr = Arr("/ip/hotspot/host");
            for (int i = 0; i < arr.Count; i++) {
                object o = arr[i];
                HotspotHost h = new HotspotHost();
                h.MacAddress = Json.S(o, "mac-address", "");
                h.Address = Json.S(o, "address", "");
                h.ToAddress = Json.S(o, "to-address", "");
                h.Server = Json.S(o, "server", "");
                h.Uptime = Json.S(o, "uptime", "");
                h.Bypassed = Json.S(o, "bypassed", "") == "true";
                result.Add(h);
            }
            return result;
        }

        /// <summary>
        /// Exact match on the session user. Unlike ActiveSessions, these records leave address and
        /// uptime unset.
        /// </summary>
        public List<HotspotActive> ActiveSessionsFor(string user) {
            List<HotspotActive> result = new List<HotspotActive>();
            List<object> arr = Arr("/ip/hotspot/active");
            for (int i = 0; i < arr.Count; i++) {
                if (Json.S(arr[i], "user", "") != user) continue;
                HotspotActive a = new HotspotActive();
                a.Id = Json.S(arr[i], ".id", "");
                a.User = Json.S(arr[i], "user", "");
                a.MacAddress = Json.S(arr[i], "mac-address", "");
                a.BytesIn = ToLong(Json.S(arr[i], "bytes-in", "0"));
                a.BytesOut = ToLong(Json.S(arr[i], "bytes-out", "0"));
                result.Add(a);
            }
            return result;
        }

        // Drop a user's live sessions.
        public int RemoveActiveFor(string user) {
            // Deletes every live session of the user and counts only successful deletes. An
            // unreadable session list gives 0.
            int n = 0;
            List<object> arr = Arr("/ip/hotspot/active");
            for (int i = 0; i < arr.Count; i++) {
                if (Json.S(arr[i], "user", "") != user) continue;
                try { Request("DELETE", "/ip/hotspot/active/" + Json.S(arr[i], ".id", ""), null, 15000, 45000); n++; }
                catch { }
            }
            return n;
        }

        /// <summary>
        /// All live sessions with address, MAC, uptime and byte counters; empty on error.
        /// </summary>
        public List<HotspotActive> ActiveSessions() {
            List<HotspotActive> result = new List<HotspotActive>();
            List<object> arr = Arr("/ip/hotspot/active");
            for (int i = 0; i < arr.Count; i++) {
                object o = arr[i];
                HotspotActive a = new HotspotActive();
                a.Id = Json.S(o, ".id", "");
                a.User = Json.S(o, "user", "");
                a.Address = Json.S(o, "address", "");
                a.MacAddress = Json.S(o, "mac-address", "");
                a.Uptime = Json.S(o, "uptime", "");
                a.BytesIn = ToLong(Json.S(o, "bytes-in", "0"));
                a.BytesOut = ToLong(Json.S(o, "bytes-out", "0"));
                result.Add(a);
            }
            return result;
        }

        /// <summary>
        /// Reads /ip/dhcp-server/lease in listing order; the list is empty on error.
        /// </summary>
        public List<DhcpLease> DhcpLeases() {
            List<DhcpLease> result = new List<DhcpLease>();
            List<object> arr = Arr("/ip/dhcp-server/lease");
            for (int i = 0; i < arr.Count; i++) {
                object o = arr[i];
                DhcpLease l = new DhcpLease();
                l.Address = Json.S(o, "address", "");
                l.ActiveAddress = Json.S(o, "active-address", "");
                l.MacAddress = Json.S(o, "mac-address", "");
                l.Status = Json.S(o, "status", "");
                l.HostName = Json.S(o, "host-name", "");
                result.Add(l);
            }
            return result;
        }

        // Reset a voucher's device lock: drop its live sessions, strip the "-mc:" tag from its comment and clear its MAC.
        public bool ResetVoucherMac(string name) {
            // Live sessions are dropped before the user record is patched. The regex removes each
            // "-mc:" followed by hex digits and colons, so "TP-mc:AA:BB:CC:DD:EE:FF-x" becomes
            // "TP-x". A PATCH error propagates after the sessions are already gone.
            HotspotUser t = FindHotspotUser(name);
            if (t == null) return false;
            RemoveActiveFor(name);
            string cm = System.Text.RegularExpressions.Regex.Replace(t.Comment == null ? "" : t.Comment, "-mc:[0-9A-Fa-f:]*", "");
            Request("PATCH", "/ip/hotspot/user/" + t.Id,
                    "{\"comment\":\"" + Json.Escape(cm) + "\",\"mac-address\":\"00:00:00:00:00:00\"}", 15000, 45000);
            return true;
        }

        // Re-create a voucher exactly as at creation: drop the user + its live sessions, then PUT it back with the SAME name/pass,
        // plan profile, comment and usage limits (resets the device lock + the spent clock).
        public bool FullResetVoucher(Ticket t) {
            // The router refuses the re-create below when the plan profile is gone; that is known
            // before anything is deleted, so the voucher is left as it is.
            if (string.IsNullOrEmpty(IdByProp("/ip/hotspot/user/profile", "name", t.Profile)))
                throw new Exception("Plan profile \"" + t.Profile + "\" is no longer on the router");
            // After the profile check, live sessions are dropped and the user is deleted if
            // present. The new record reuses the code as name and password, the ticket's profile
            // and comment, and only the limits and server that are set.
            RemoveActiveFor(t.Code);
            if (FindHotspotUser(t.Code) != null) DeleteHotspotUserByCode(t.Code);
            StringBuilder b = new StringBuilder();
            b.Append("{\"name\":\"").Append(Json.Escape(t.Code)).Append("\",");
            b.Append("\"password\":\"").Append(Json.Escape(t.Code)).Append("\",");
            b.Append("\"profile\":\"").Append(Json.Escape(t.Profile)).Append("\",");
            b.Append("\"comment\":\"").Append(Json.Escape(t.Comment)).Append("\"");
            // Total, in and out byte limits get the same value, sent as strings.
            if (t.LimitBytesTotal > 0) {
                string v = t.LimitBytesTotal.ToString();
                b.Append(",\"limit-bytes-total\":\"").Append(v).Append("\"");
                b.Append(",\"limit-bytes-in\":\"").Append(v).Append("\"");
                b.Append(",\"limit-bytes-out\":\"").Append(v).Append("\"");
            }
            if (t.LimitUptime.Length > 0) b.Append(",\"limit-uptime\":\"").Append(Json.Escape(t.LimitUptime)).Append("\"");
            // Server scoping follows the same test as BulkAddSource, except that the "All" prefix
            // is matched case-insensitively here.
            if (t.Server.Length > 0 && !t.Server.StartsWith("All", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(t.Server, "all", StringComparison.OrdinalIgnoreCase))
                b.Append(",\"server\":\"").Append(Json.Escape(t.Server)).Append("\"");
            b.Append("}");
            // Sent as a plain PUT with no rollback. If it still fails, the old user is already gone.
            Request("PUT", "/ip/hotspot/user", b.ToString(), 15000, 45000);
            return true;
        }

        // ---- /file manager ----------------------------------------------------
        public class RouterFile {
            /// <summary>
            /// Fields start as "" so callers never see null for a file built here.
            /// </summary>
            public string Id = "";
            public string Name = "";
            public string Contents = "";
        }

        // Direct children of dir (RouterOS lists the whole filesystem in one menu).
        public List<RouterFile> FilesIn(string dir) {
            // The prefix is the directory with its slashes trimmed plus "/", so "flash/portal/"
            // matches "flash/portal/login.html" but skips "flash/portal/css/a.css" and the
            // directory entry itself. Contents come from the listing field, not from a separate
            // read.
            List<RouterFile> result = new List<RouterFile>();
            string pre = (dir == null ? "" : dir.Trim('/')) + "/";
            List<object> arr = Arr("/file");
            for (int i = 0; i < arr.Count; i++) {
                string nm = Json.S(arr[i], "name", "");
                if (!nm.StartsWith(pre, System.StringComparison.Ordinal)) continue;
                if (nm.Substring(pre.Length).Contains("/")) continue;       // skip nested
                RouterFile f = new RouterFile();
                f.Id = Json.S(arr[i], ".id", "");
                f.Name = nm;
                f.Contents = Json.S(arr[i], "contents", "");
                result.Add(f);
            }
            return result;
        }

        // Fetch a single file's contents ("" if unavailable).
        public string FileContents(string id) {
            // Reads one file by .id. An empty id, a failed request or a failed parse all give "".
            if (string.IsNullOrEmpty(id)) return "";
            try { return Json.S(Json.Parse(Get("/file/" + id)), "contents", ""); }
            catch { return ""; }
        }

        public bool DeleteFile(string id) {
            // False for an empty id without a request; otherwise deletes by .id and lets errors
            // propagate.
            if (string.IsNullOrEmpty(id)) return false;
            Request("DELETE", "/file/" + id, null, 15000, 45000);
            return true;
        }

        // ---- device-mode ------------------------------------------------------
        // true = hotspot allowed by device-mode, false = not allowed, null = unreadable.
        public bool? DeviceModeHotspot() {
            // The hotspot value is turned into text and lowercased: "true"/"yes" give true,
            // "false"/"no" give false. Anything else, an absent field or any error gives null.
            try {
                object o = Json.Parse(Get("/system/device-mode"));
                object v = Json.Get(o, "hotspot");
                if (v == null) return null;
                string s = (v.ToString() ?? "").Trim().ToLowerInvariant();
                if (s == "true" || s == "yes") return true;
                if (s == "false" || s == "no") return false;
                return null;
            } catch { return null; }
        }

        // REQUEST the switch to advanced device-mode; the router may need a confirmation and reboot,
        // so a timeout counts as sent. One short bounded attempt per host.
        public void RequestDeviceModeAdvanced() {
            // Each host gets one attempt: a 5 s connect timeout on the first host, 2.5 s on the
            // others, and 4 s to read. The body asks for advanced mode with container enabled.
            List<string> hosts = router.Candidates();
            if (hosts.Count == 0) hosts.Add(router.Host);
            MikrotikException firstHostErr = null;
            for (int i = 0; i < hosts.Count; i++) {
                string h = hosts[i];
                int cTo = i == 0 ? 5000 : 2500;
                int rTo = 4000;

                HttpWebResponse resp = null;
                try {
                    HttpWebRequest req = OpenHost(h, "/system/device-mode/update", "POST", "{\"mode\":\"advanced\",\"container\":\"yes\"}", cTo, rTo);
                    resp = (HttpWebResponse)req.GetResponse();
                } catch (WebException e) {
                    // A timeout status, or a message containing "timeout", ends the method without
                    // error. Other network errors record the first message and try the next host.
                    if (e.Status == WebExceptionStatus.Timeout) return;
                    resp = e.Response as HttpWebResponse;
                    if (resp == null) {
                        string msg = e.Message ?? "";
                        if (msg.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0) return;
                        if (firstHostErr == null) firstHostErr = new MikrotikException("cannot reach " + h + " - " + Short(msg));
                        continue;
                    }
                } catch (Exception e) {
                    string msg = e.Message ?? "";
                    if (msg.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0) return;
                    if (firstHostErr == null) firstHostErr = new MikrotikException("cannot reach " + h + " - " + Short(msg));
                    continue;
                }
                try {
                    int code = (int)resp.StatusCode;
                    // The body is read and discarded with errors ignored, so only the status
                    // decides the outcome.
                    try { ReadAll(resp); } catch { }
                    // A 2xx or a 400 returns without error, 401/403 throws at once, and any other
                    // status records the first error and tries the next host.
                    if (code >= 200 && code <= 299) return;
                    if (code == 400) return;
                    if (code == 401 || code == 403) throw new MikrotikException("login failed, check username / password");
                    if (firstHostErr == null) firstHostErr = new MikrotikException("router returned HTTP " + code);
                } finally {
                    if (resp != null) resp.Close();
                }
            }
            // Reached only when no host accepted the request. The first recorded error is thrown,
            // or a generic one if none was recorded.
            if (firstHostErr != null) throw firstHostErr;
            throw new MikrotikException("cannot reach " + router.Host);
        }
    }
}
