using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace TorsaTor
{
    // Cloud data layer: a few direct RTDB REST calls (authenticated with the
    // caller's Firebase ID token) plus op requests posted to the backend proxy.
    public static class CloudDb
    {
        internal static readonly string RTDB = System.Configuration.ConfigurationManager.AppSettings["RtdbUrl"] ?? "https://YOUR_PROJECT-default-rtdb.asia-southeast1.firebasedatabase.app";
        static readonly string BACKEND = System.Configuration.ConfigurationManager.AppSettings["BackendUrl"] ?? "https://script.google.com/macros/s/YOUR_DEPLOYMENT_ID/exec";

        // ---------- License ----------

        public class LicenseResult
        {
            /// <summary>
            /// Ok is true only when the backend answered "ok": true. Error then stays "" and the
            /// other fields hold its reply.
            /// </summary>
            public bool Ok;
            public int DaysAdded;
            public int MaxRouters;
            public string Error = "";
            public string ExpiresAt = "";
            public string Raw = "";
        }

        // Backend base URL.
        public static string BackendUrl() { return BACKEND; }

        // Create /users/{uid} for a first-time account: direct REST PUT first,
        // then the backend proxy. Returns false on any failure.
        public static bool SeedUser(string idToken, string uid, string email)
        {
            if (string.IsNullOrEmpty(idToken) || string.IsNullOrEmpty(uid)) return false;

            // A new account is seeded with role "user" and a one-router limit. The email is
            // JSON-escaped, but the timestamp comes from IsoNow and needs no escaping.
            string body = "{\"email\":\"" + Json.Escape(email) + "\",\"role\":\"user\",\"maxRouters\":1,"
                        + "\"createdAt\":\"" + IsoNow() + "\"}";

            // 1) Direct REST PUT.
            if (DirectPut(idToken, uid, body)) return true;

            // 2) Fall back to the backend proxy.
            return ProxyWrite(idToken, "users/" + uid, body);
        }

        // PUT the body to users/{uid} via RTDB REST. Returns false on any non-2xx response.
        static bool DirectPut(string idToken, string uid, string body)
        {
            try
            {
                // The uid and token are both URL-escaped. A uid containing '/' would otherwise
                // address a deeper node.
                string url = RTDB + "/users/" + Uri.EscapeDataString(uid) + ".json?auth=" + Uri.EscapeDataString(idToken);
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "PUT";
                req.ContentType = "application/json";
                req.Timeout = 15000;
                req.ReadWriteTimeout = 15000;
                byte[] data = Encoding.UTF8.GetBytes(body);
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);

                HttpWebResponse resp;
                // GetResponse throws on 4xx/5xx. Taking the response from the WebException lets
                // the status code be read rather than lost. A null response here means a transport
                // failure, such as DNS or timeout.
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException we) { resp = we.Response as HttpWebResponse; }
                if (resp == null) return false;
                int code = (int)resp.StatusCode;
                try { resp.Close(); } catch { }
                return code >= 200 && code < 300;
            }
            catch { return false; }
        }

        // Plain GET via RTDB REST (Firebase ID token as ?auth=). Returns false on
        // any failure or non-2xx response.
        static bool DirectGet(string idToken, string path, out string body)
        {
            body = null;
            try
            {
                // Unlike DirectPut, the path is not URL-escaped here. Callers must pass a path
                // that is already safe to put in a URL, such as "routers/" + uid.
                string url = RTDB + "/" + path + ".json?auth=" + Uri.EscapeDataString(idToken);
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                req.Accept = "application/json";
                req.Timeout = 8000;
                req.ReadWriteTimeout = 8000;
                // Turning off Expect: 100-continue saves the extra round trip that some servers
                // and proxies stall on. Failures setting it are ignored because the request still
                // works without it.
                try { req.ServicePoint.Expect100Continue = false; } catch { }
                HttpWebResponse resp;
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException we) { resp = we.Response as HttpWebResponse; }
                if (resp == null) return false;
                int code = (int)resp.StatusCode;
                string b;
                using (Stream s = resp.GetResponseStream())
                using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                    b = r.ReadToEnd();
                try { resp.Close(); } catch { }
                // The body is read even on error so the connection can be released. It is only
                // handed back for 2xx.
                if (code < 200 || code >= 300) return false;
                body = b;
                return true;
            }
            catch { return false; }
        }

        // POST a write op to the backend proxy, following one redirect by hand.
        static bool ProxyWrite(string idToken, string path, string valueJson)
        {
            try
            {
                // valueJson is inserted raw as the "value". It must already be valid JSON, or the
                // whole payload becomes invalid.
                string payload = "{\"op\":\"write\",\"path\":\"" + Json.Escape(path) + "\","
                               + "\"idToken\":\"" + Json.Escape(idToken) + "\","
                               + "\"value\":" + valueJson + "}";

                // First POST does not auto-follow.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(BACKEND);
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Accept = "application/json";
                req.AllowAutoRedirect = false;
                req.Timeout = 25000;
                req.ReadWriteTimeout = 25000;
                try { req.ServicePoint.Expect100Continue = false; } catch { }
                byte[] data = Encoding.UTF8.GetBytes(payload);
                req.ContentLength = data.Length;
                using (Stream reqStream = req.GetRequestStream()) reqStream.Write(data, 0, data.Length);

                HttpWebResponse resp;
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException we) { resp = we.Response as HttpWebResponse; }
                if (resp == null) return false;
                int code = (int)resp.StatusCode;
                string location = resp.Headers["Location"];
                string body;
                using (Stream s = resp.GetResponseStream())
                using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                    body = r.ReadToEnd();
                try { resp.Close(); } catch { }

                // A 3xx reply with a Location header is not the answer. The reply sits at the
                // redirect target, so the code fetches it with a GET. A 3xx without Location falls
                // to the 2xx check below and fails.
                if (code >= 300 && code < 400 && !string.IsNullOrEmpty(location))
                {
                    // Manual GET to the Location URL, which holds the real reply.
                    HttpWebRequest greq = (HttpWebRequest)WebRequest.Create(location);
                    greq.Method = "GET";
                    greq.Timeout = 25000;
                    greq.ReadWriteTimeout = 25000;
                    HttpWebResponse gresp;
                    try { gresp = (HttpWebResponse)greq.GetResponse(); }
                    catch (WebException gwe) { gresp = gwe.Response as HttpWebResponse; }
                    if (gresp == null) return false;
                    int gcode = (int)gresp.StatusCode;
                    using (Stream s2 = gresp.GetResponseStream())
                    using (StreamReader r2 = new StreamReader(s2, Encoding.UTF8))
                        body = r2.ReadToEnd();
                    try { gresp.Close(); } catch { }
                    if (gcode < 200 || gcode >= 300) return false;
                }
                else if (code < 200 || code >= 300) return false;

                // A body that is not JSON makes Parse throw. The outer catch turns that into
                // false. Only an explicit "ok": true counts as success.
                return Json.B(Json.Parse(body), "ok", false);
            }
            catch { return false; }
        }

        public static LicenseResult Activate(string idToken, string key)
        {
            LicenseResult result = new LicenseResult();
            if (string.IsNullOrEmpty(idToken)) { result.Error = "Not signed in"; return result; }

            // Keys are matched after trimming and upper-casing, so " abcd-1234 " is sent as
            // "ABCD-1234". A null key becomes "", and the backend decides how to answer that.
            string norm = (key ?? "").Trim().ToUpperInvariant();
            string payload = "{\"op\":\"activate\",\"key\":\"" + Json.Escape(norm) + "\","
                           + "\"idToken\":\"" + Json.Escape(idToken) + "\"}";

            string body = Backend(payload);
            if (body == null)
            {
                result.Error = "Network error - no response";
                return result;
            }
            // Raw keeps the unparsed reply even when Ok ends up false, so callers can show or log
            // what the server said.
            result.Raw = body;

            object root = null;
            // A parse failure is swallowed here, so a non-JSON reply, such as an HTML error page,
            // is reported as "Unexpected server response" rather than thrown.
            try { root = Json.Parse(body); } catch { }
            if (root == null)
            {
                result.Error = "Unexpected server response";
                return result;
            }
            if (Json.B(root, "ok", false))
            {
                result.Ok = true;
                result.ExpiresAt = Json.S(root, "expiresAt");
                result.DaysAdded = Json.I(root, "daysAdded", 0);
                result.MaxRouters = Json.I(root, "maxRouters", 0);
            }
            else
            {
                result.Error = FriendlyBackend(Json.S(root, "error", "Could not activate license"));
            }
            return result;
        }

        public class ProfileResult
        {
            public bool Ok;
            // True when the request worked but no /users/{uid} record exists yet.
            public bool Missing;
            public int MaxRouters;
            public string Error = "";
            public string LicenseKey = "";
            public string LicenseExpiresAt = "";
            public string Role = "user";
            public string BoundSN = "";
            public string Raw = "";
        }

        // Read the caller's own profile via the backend proxy.
        public static ProfileResult ReadProfile(string idToken, string uid)
        {
            ProfileResult result = new ProfileResult();
            if (string.IsNullOrEmpty(idToken) || string.IsNullOrEmpty(uid)) { result.Error = "Not signed in"; return result; }

            string payload = "{\"op\":\"read\",\"path\":\"users/" + Json.Escape(uid) + "\",\"idToken\":\"" + Json.Escape(idToken) + "\"}";
            string body = Backend(payload);
            if (body == null)
            {
                result.Error = "Network error - no response";
                return result;
            }
            result.Raw = body;

            object root = null;
            try { root = Json.Parse(body); } catch { }
            if (root == null)
            {
                result.Error = "Unexpected server response";
                return result;
            }
            if (!Json.B(root, "ok", false))
            {
                result.Error = FriendlyBackend(Json.S(root, "error", "read failed"));
                return result;
            }

            object value = Json.Get(root, "value");
            result.Ok = true;
            // A successful read with a null value means the account has no profile node yet. Ok
            // stays true and Missing marks it, so callers can seed the user rather than treat this
            // as an error.
            if (value == null)
            {
                result.Role = "user";
                result.Missing = true;
                return result;
            }
            result.LicenseKey = Json.S(value, "licenseKey");
            result.LicenseExpiresAt = Json.S(value, "licenseExpiresAt");
            result.MaxRouters = Json.I(value, "maxRouters", 0);
            result.Role = Json.S(value, "role", "user");
            // An explicitly empty role string is also forced back to "user", so Role is never
            // empty.
            if (string.IsNullOrEmpty(result.Role)) result.Role = "user";
            result.BoundSN = Json.S(value, "boundSN");
            return result;
        }

        // Map the backend's raw error strings to user-facing phrases.
        static string FriendlyBackend(string e)
        {
            if (string.IsNullOrEmpty(e)) return "Request failed";
            string low = e.ToLowerInvariant();
            // Checks run in order and match substrings without regard to case. Any text not
            // recognised is passed through unchanged.
            if (low.Contains("unauthenticated")) return "Session expired - please sign in again";
            if (low.Contains("invalid license")) return "Invalid license key";
            // "not found" also maps to an invalid key. A backend error mentioning any other
            // missing item would show the same message.
            if (low.Contains("not found") || low.Contains("unknown key")) return "Invalid license key";
            return e;
        }

        static string Backend(string payload)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(BACKEND);
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Accept = "application/json";
                req.AllowAutoRedirect = false;          // we follow manually below
                req.Timeout = 25000;
                req.ReadWriteTimeout = 25000;
                try { req.ServicePoint.Expect100Continue = false; } catch { }

                byte[] data = Encoding.UTF8.GetBytes(payload);
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);

                HttpWebResponse resp;
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException we) { resp = we.Response as HttpWebResponse; }
                if (resp == null) return null;

                int code = (int)resp.StatusCode;
                string location = resp.Headers["Location"];
                string body;
                using (Stream s = resp.GetResponseStream())
                using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                    body = r.ReadToEnd();
                try { resp.Close(); } catch { }

                // Manually follow one redirect: its target holds the script's
                // real reply. AllowAutoRedirect would drop the POST body here.
                if (code >= 300 && code < 400 && !string.IsNullOrEmpty(location))
                {
                    HttpWebRequest greq = (HttpWebRequest)WebRequest.Create(location);
                    greq.Method = "GET";
                    greq.Timeout = 25000;
                    greq.ReadWriteTimeout = 25000;
                    greq.AllowAutoRedirect = false;
                    HttpWebResponse gresp;
                    try { gresp = (HttpWebResponse)greq.GetResponse(); }
                    catch (WebException gwe) { gresp = gwe.Response as HttpWebResponse; }
                    if (gresp == null) return null;
                    int gcode = (int)gresp.StatusCode;
                    using (Stream s = gresp.GetResponseStream())
                    using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                        body = r.ReadToEnd();
                    try { gresp.Close(); } catch { }
                    // The body from the first response is overwritten above, so a failed GET never
                    // yields the 3xx page's HTML as a reply.
                    if (gcode < 200 || gcode >= 300) return null;
                }
                else if (code < 200 || code >= 300) return null;

                return body;
            }
            catch { return null; }
        }

        static string Op(string op, string idToken)
        {
            // The object is deliberately left open, with no closing brace. Every caller must
            // append ",\"field\":..." and end with "}". For example, Op("deleteRouter", t) +
            // ",\"id\":\"x\"}" gives a complete object.
            return "{\"op\":\"" + Json.Escape(op) + "\",\"idToken\":\"" + Json.Escape(idToken) + "\"";
        }

        // ---------- Router profiles ----------
        // The caller's own routers/{uid} node. Read by direct REST GET first,
        // falling back to a read op through the backend proxy.
        public class RoutersResult
        {
            public bool Ok;
            public string Error = "";
            public List<RouterConfig> Routers = new List<RouterConfig>();
            public string Raw = "";
        }

        public class CreateRouterResult
        {
            public bool Ok;
            public string Error = "";
            public string Id = "";
            public string AgentToken = "";
            public string Raw = "";
        }

        public static RoutersResult ListRouters(string idToken, string uid)
        {
            RoutersResult result = new RoutersResult();
            if (string.IsNullOrEmpty(idToken) || string.IsNullOrEmpty(uid)) { result.Error = "Not signed in"; return result; }

            Dictionary<string, object> root = null;

            // Direct GET first.
            string direct;
            // A non-2xx reply or a network failure on the direct GET falls back to the proxy read
            // below. A 2xx reply is trusted and the proxy is never asked.
            if (DirectGet(idToken, "routers/" + uid, out direct))
            {
                result.Raw = direct ?? "";
                string t = (direct ?? "").Trim();
                // RTDB answers a missing node with the literal text null. That counts as success
                // with an empty router list, not as an error.
                if (t.Length == 0 || t == "null") { result.Ok = true; return result; }
                object parsed = null;
                try { parsed = Json.Parse(direct); } catch { }
                if (parsed == null) { result.Error = "Unexpected server response"; return result; }
                root = parsed as Dictionary<string, object>;
                result.Ok = true;
                // A top-level value that is not an object, such as a bare number, is also treated
                // as "no routers" with Ok true.
                if (root == null) return result;
            }
            else
            {
                string payload = "{\"op\":\"read\",\"path\":\"routers/" + Json.Escape(uid) + "\","
                               + "\"idToken\":\"" + Json.Escape(idToken) + "\"}";
                string body = Backend(payload);
                if (body == null) { result.Error = "Network error - no response"; return result; }
                result.Raw = body;

                object pr = null;
                try { pr = Json.Parse(body); } catch { }
                if (pr == null) { result.Error = "Unexpected server response"; return result; }
                if (!Json.B(pr, "ok", false))
                {
                    result.Error = FriendlyBackend(Json.S(pr, "error", "read failed"));
                    return result;
                }

                result.Ok = true;
                root = Json.Get(pr, "value") as Dictionary<string, object>;
                // The proxy wraps the node as { ok, value }, so only "value" holds the router map.
                // The direct GET returns the node itself.
                if (root == null) return result; // value is null / omitted → no routers yet
            }

            // id → RouterConfig.
            foreach (KeyValuePair<string, object> kv in root)
            {
                Dictionary<string, object> node = kv.Value as Dictionary<string, object>;
                // Entries that are not objects are skipped silently rather than failing the whole
                // list.
                if (node == null) continue;
                RouterConfig c = new RouterConfig();
                c.Id = kv.Key;
                c.Name = Json.S(node, "name");
                c.Host = Json.S(node, "host");
                // Missing fields fall back to 80 for the REST port, "admin" for the user and 21
                // for FTP. Remote ports default to 0, meaning not provisioned.
                c.Port = Json.I(node, "port", 80);
                c.User = Json.S(node, "username", "admin");
                c.Password = Json.S(node, "password");
                c.UseHttps = Json.B(node, "useHttps", false);
                c.Sn = Json.S(node, "sn");
                c.AgentToken = Json.S(node, "agentToken");
                c.Ddns = Json.S(node, "ddns");
                c.FtpPort = Json.I(node, "ftpPort", 21);
                int remoteRestPort = Json.I(node, "remoteRestPort", 0);
                int remoteFtpPort = Json.I(node, "remoteFtpPort", 0);
                int remoteWinboxPort = Json.I(node, "remoteWinboxPort", 0);
                bool remoteRevoked = Json.B(node, "remoteRevoked", false);
                string remoteHubHost = Json.S(node, "remoteHubHost");
                // A router saved without its own hub host uses the shared one from
                // RemoteProvision.
                if (remoteHubHost.Length == 0) remoteHubHost = RemoteProvision.HubHost();
                c.RemoteRevoked = remoteRevoked;
                // A revoked router keeps no remote ports or host.
                c.RemoteRestPort = remoteRevoked ? 0 : remoteRestPort;
                c.RemoteFtpPort = remoteRevoked ? 0 : remoteFtpPort;
                c.RemoteWinboxPort = remoteRevoked ? 0 : remoteWinboxPort;
                // RemoteHost is set only when a REST port was assigned. A router with a hub host
                // but a remote REST port of 0 keeps RemoteHost empty.
                c.RemoteHost = (!remoteRevoked && remoteRestPort > 0) ? remoteHubHost : "";
                // Remote mode needs all three conditions: not revoked, REST port > 0, and a
                // non-empty hub host. Revoked always wins, even when ports are still stored.
                c.UseRemote = !remoteRevoked && remoteRestPort > 0 && remoteHubHost.Length > 0;
                result.Routers.Add(c);
            }
            // Sorting by name is case-insensitive and ordinal, so "alpha" and "Alpha" sit
            // together. The order between them is not fixed because List.Sort is not stable.
            result.Routers.Sort(delegate (RouterConfig a, RouterConfig b)
            {
                return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
            return result;
        }

        /// <summary>
        /// Null becomes "", so comparisons never throw and two missing values compare equal.
        /// </summary>
        static string Norm(string s) { return (s ?? "").Trim().ToLowerInvariant(); }

        // Find the cloud copy of a router. Matches by S/N when set on both
        // sides, else by host/port/name. Returns null if none matches.
        public static RouterConfig FindRouter(string idToken, string uid, RouterConfig r)
        {
            if (string.IsNullOrEmpty(idToken) || string.IsNullOrEmpty(uid) || r == null) return null;
            RoutersResult res;
            // A failed listing and "no match" both return null, so callers cannot tell them apart.
            try { res = ListRouters(idToken, uid); } catch { return null; }
            if (!res.Ok) return null;
            string snWant = Norm(r.Sn);
            for (int i = 0; i < res.Routers.Count; i++)
            {
                RouterConfig c = res.Routers[i];
                string snHave = Norm(c.Sn);
                // When both sides carry an S/N, only the S/N decides. A router at the same host
                // and name but with a different S/N is skipped, not matched. Host, name and port
                // are used only when either S/N is empty.
                if (snWant.Length > 0 && snHave.Length > 0)
                {
                    if (snWant == snHave) return c;
                    continue;
                }
                if (Norm(c.Host) == Norm(r.Host) && Norm(c.Name) == Norm(r.Name) && c.Port == r.Port) return c;
            }
            return null;
        }

        // Private router-agent token, read through the backend proxy.
        public static string RouterAgentToken(string idToken, string uid, string routerId)
        {
            // Missing credentials, a network failure or an unparsable reply all give "". Callers
            // should treat an empty token as unavailable.
            if (string.IsNullOrEmpty(idToken) || string.IsNullOrEmpty(uid)) return "";
            string payload = "{\"op\":\"read\",\"path\":\"routers/" + Json.Escape(uid) + "/" + Json.Escape(routerId) + "\","
                           + "\"idToken\":\"" + Json.Escape(idToken) + "\"}";
            string body = Backend(payload);
            if (body == null) return "";
            object root = null;
            try { root = Json.Parse(body); } catch { }
            if (root == null) return "";
            return Json.S(Json.Get(root, "value"), "agentToken");
        }

        // ---------- Income (read paths only) ----------
        // Skips any node whose "day" falls outside [fromDay,toDay], each end an
        // inclusive "yyyy-MM-dd" string compare (chronological for ISO dates).
        public class IncomeRow
        {
            public long Total;
            public int Tickets;
            public string Day = "";
        }

        // Per-router rows come from incomeRouterDaily/{uid}, the rest from incomeDaily/{uid}.
        public static List<IncomeRow> IncomeBetween(string idToken, string uid, string routerId, string fromDay, string toDay)
        {
            List<IncomeRow> rows = new List<IncomeRow>();
            if (string.IsNullOrEmpty(idToken) || string.IsNullOrEmpty(uid)) return rows;
            // With no routerId, the account-wide daily totals are read. With a routerId, the
            // per-router node is read and then filtered by each entry's "routerId" field below.
            string path = string.IsNullOrEmpty(routerId) ? "incomeDaily/" + uid : "incomeRouterDaily/" + uid;
            string payload = "{\"op\":\"read\",\"path\":\"" + Json.Escape(path) + "\","
                           + "\"idToken\":\"" + Json.Escape(idToken) + "\"}";
            string body = Backend(payload);
            if (body == null) return rows;
            object root = null;
            try { root = Json.Parse(body); } catch { }
            // Network, parse and backend failures all return an empty list, indistinguishable from
            // a range with no income.
            if (root == null || !Json.B(root, "ok", false)) return rows;
            Dictionary<string, object> obj = Json.Get(root, "value") as Dictionary<string, object>;
            if (obj == null) return rows;
            foreach (KeyValuePair<string, object> kv in obj)
            {
                Dictionary<string, object> node = kv.Value as Dictionary<string, object>;
                if (node == null) continue;
                if (!string.IsNullOrEmpty(routerId) && Json.S(node, "routerId") != routerId) continue;
                string d = Json.S(node, "day");
                // Entries without a "day" field fall back to their key, which is assumed to be the
                // day string itself.
                if (d.Length == 0) d = kv.Key;
                // The comparison is ordinal, which is chronological only for zero-padded
                // yyyy-MM-dd strings. A month written as "3" instead of "03" would sort out of
                // place. Both ends are inclusive, and a null bound sorts before everything.
                if (string.CompareOrdinal(d, fromDay) < 0 || string.CompareOrdinal(d, toDay) > 0) continue;
                IncomeRow r = new IncomeRow();
                r.Day = d;
                r.Total = Json.I(node, "total", 0);
                r.Tickets = Json.I(node, "tickets", 0);
                rows.Add(r);
            }
            rows.Sort(delegate (IncomeRow a, IncomeRow b)
            {
                // b is compared to a rather than a to b, which reverses the order so the latest
                // day comes first.
                return string.CompareOrdinal(b.Day, a.Day); // newest first
            });
            return rows;
        }

        // ---------- Expired tickets ----------
        // Expired tickets are parked at expired/{uid}/{routerId}_{code}.

        public class ExpiredRow
        {
            public bool Found;
            public int Price;
            public long UsedBytes;
            public string Code = "";
            public string RouterId = "";
            public string Plan = "";
            public string ExpiredAt = ""; // ISO string when parked, if present
        }

        // Record an expired ticket through the backend proxy.
        public static bool RecordExpire(string idToken, string routerId, string code, string plan, int price, long used, string expIso, string opName)
        {
            // Router id and ticket code are required because together they form the stored key.
            // Plan, expiry and operator may be null and are sent as "".
            if (string.IsNullOrEmpty(idToken) || string.IsNullOrEmpty(routerId) || string.IsNullOrEmpty(code)) return false;
            string payload = Op("recordExpire", idToken)
                + ",\"rid\":\"" + Json.Escape(routerId) + "\","
                + "\"code\":\"" + Json.Escape(code) + "\","
                + "\"plan\":\"" + Json.Escape(plan ?? "") + "\","
                + "\"price\":" + price + ","
                + "\"used\":" + used + ","
                + "\"exp\":\"" + Json.Escape(expIso ?? "") + "\","
                + "\"operator\":\"" + Json.Escape(opName ?? "") + "\"}";
            string body = Backend(payload);
            if (body == null) return false;
            object root = null;
            try { root = Json.Parse(body); } catch { }
            return root != null && Json.B(root, "ok", false);
        }

        // usedBytes may arrive as a JSON number or a string, so parse it here
        // rather than through the typed helpers.
        public static ExpiredRow FindExpired(string idToken, string uid, string routerId, string code)
        {
            ExpiredRow result = new ExpiredRow();
            if (string.IsNullOrEmpty(idToken) || string.IsNullOrEmpty(uid)
                || string.IsNullOrEmpty(routerId) || string.IsNullOrEmpty(code)) return result;

            // The key joins router and code with '_'. For example, routerId "r1" and code "AB12"
            // read expired/{uid}/r1_AB12. An id that itself contains '_' could collide with
            // another pair.
            string path = "expired/" + uid + "/" + routerId + "_" + code;
            string payload = "{\"op\":\"read\",\"path\":\"" + Json.Escape(path) + "\","
                           + "\"idToken\":\"" + Json.Escape(idToken) + "\"}";
            string body = Backend(payload);
            if (body == null) return result;
            object root = null;
            try { root = Json.Parse(body); } catch { }
            if (root == null || !Json.B(root, "ok", false)) return result;

            Dictionary<string, object> obj = Json.Get(root, "value") as Dictionary<string, object>;
            if (obj == null) return result;

            // Found is true only when the node exists as an object. A missing record leaves every
            // other field at its default.
            result.Found = true;
            // Stored values win. The arguments are used only when the record lacks its own code or
            // routerId.
            result.Code = Json.S(obj, "code", code);
            result.RouterId = Json.S(obj, "routerId", routerId);
            result.Plan = Json.S(obj, "plan");
            result.Price = Json.I(obj, "price", 0);
            // Tolerate either a JSON number or a quoted string representation.
            object ub = Json.Get(obj, "usedBytes");
            double bytesNum;
            // NumberStyles.Any with the invariant culture accepts "1500", "1,500" and "1.5E3". The
            // cast to long truncates any fraction, so 1500.9 becomes 1500.
            if (ub != null && double.TryParse(ub.ToString(), System.Globalization.NumberStyles.Any,
                                              System.Globalization.CultureInfo.InvariantCulture, out bytesNum))
            {
                result.UsedBytes = (long)bytesNum;
            }
            result.ExpiredAt = Json.S(obj, "expiredAt");
            return result;
        }

        static string IsoNow()
        {
            // The time is UTC with a literal 'Z' and the invariant culture, so the format does not
            // depend on the PC's locale or time zone.
            return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
        }

        // ---------- Router writes ----------

        // readd: ask the backend to restore a previously deleted router.
        public static CreateRouterResult CreateRouter(string idToken, RouterConfig r, bool readd = false)
        {
            CreateRouterResult result = new CreateRouterResult();
            if (string.IsNullOrEmpty(idToken)) { result.Error = "Not signed in"; return result; }

            // r is dereferenced without a null check, so callers must pass a router. A null name
            // or host is escaped by Json.Escape.
            string payload = Op("createRouter", idToken)
                + ",\"name\":\"" + Json.Escape(r.Name) + "\","
                + "\"host\":\"" + Json.Escape(r.Host) + "\","
                + "\"port\":" + r.Port + ","
                + "\"username\":\"" + Json.Escape(r.User) + "\","
                + "\"password\":\"" + Json.Escape(r.Password) + "\","
                + "\"https\":" + (r.UseHttps ? "true" : "false") + ","
                + "\"sn\":\"" + Json.Escape(r.Sn) + "\","
                + "\"readd\":" + (readd ? "true" : "false") + "}";

            string body = Backend(payload);
            if (body == null) { result.Error = "Network error - no response"; return result; }
            result.Raw = body;

            object root = null;
            try { root = Json.Parse(body); } catch { }
            if (root == null) { result.Error = "Unexpected server response"; return result; }
            if (!Json.B(root, "ok", false)) { result.Error = FriendlyBackend(Json.S(root, "error", "create failed")); return result; }

            result.Ok = true;
            // Id and AgentToken come from the backend reply. They are "" if the backend omits
            // them, even when Ok is true.
            result.Id = Json.S(root, "id");
            result.AgentToken = Json.S(root, "agentToken");
            return result;
        }

        public static bool UpdateRouter(string idToken, RouterConfig r)
        {
            if (string.IsNullOrEmpty(idToken)) return false;
            // The router is identified by r.Id. The other fields are sent as they are and fully
            // replace the stored values.
            string payload = Op("updateRouter", idToken)
                + ",\"id\":\"" + Json.Escape(r.Id) + "\","
                + "\"name\":\"" + Json.Escape(r.Name) + "\","
                + "\"host\":\"" + Json.Escape(r.Host) + "\","
                + "\"port\":" + r.Port + ","
                + "\"username\":\"" + Json.Escape(r.User) + "\","
                + "\"password\":\"" + Json.Escape(r.Password) + "\","
                + "\"https\":" + (r.UseHttps ? "true" : "false") + ","
                + "\"sn\":\"" + Json.Escape(r.Sn) + "\"}";
            string body = Backend(payload);
            if (body == null) return false;
            object root = null;
            try { root = Json.Parse(body); } catch { }
            return root != null && Json.B(root, "ok", false);
        }

        public static bool DeleteRouter(string idToken, string id)
        {
            if (string.IsNullOrEmpty(idToken)) return false;
            string payload = Op("deleteRouter", idToken) + ",\"id\":\"" + Json.Escape(id) + "\"}";
            string body = Backend(payload);
            if (body == null) return false;
            object root = null;
            try { root = Json.Parse(body); } catch { }
            return root != null && Json.B(root, "ok", false);
        }

        // ---------- Remote access (embedded WireGuard) ----------

        public class RemoteRouteResult
        {
            public bool Ok;
            public int RestPort;
            public int FtpPort;
            public int WinboxPort;
            public string Error = "";
            public string Raw = "";
            public string HubHost = "";
            public string HubPub = "";
            /// <summary>
            /// These defaults apply only until a successful reply. The same values are reused as
            /// fallbacks when the backend omits a field. A /19 tunnel net spans 8192 addresses.
            /// </summary>
            public int HubPort = 51821;
            public string TunnelIp = "";
            public string TunnelNet = "10.0.0.0/19";
            public int TunnelPrefix = 19;
        }

        // Ask the backend to enable remote access for a router.
        public static RemoteRouteResult EnableRemote(string idToken, string routerId, string wgPub, string sn, int restPort)
        {
            RemoteRouteResult result = new RemoteRouteResult();
            if (string.IsNullOrEmpty(idToken)) { result.Error = "Not signed in"; return result; }

            string payload = Op("enableRemote", idToken)
                + ",\"id\":\"" + Json.Escape(routerId) + "\","
                + "\"wgPub\":\"" + Json.Escape(wgPub) + "\","
                + "\"sn\":\"" + Json.Escape(sn) + "\","
                + "\"restPort\":" + (restPort > 0 ? restPort : 80) + "}";

            string body = Backend(payload);
            if (body == null) { result.Error = "Network error - no response"; return result; }
            result.Raw = body;

            object root = null;
            try { root = Json.Parse(body); } catch { }
            if (root == null) { result.Error = "Unexpected server response"; return result; }
            if (!Json.B(root, "ok", false)) { result.Error = FriendlyBackend(Json.S(root, "error", "could not enable remote")); return result; }

            result.Ok = true;
            result.HubHost = Json.S(root, "hubHost");
            result.HubPub = Json.S(root, "hubPub");
            result.HubPort = Json.I(root, "hubPort", 51821);
            result.TunnelIp = Json.S(root, "tunnelIp");
            result.TunnelNet = Json.S(root, "tunnelNet", "10.0.0.0/19");
            result.TunnelPrefix = Json.I(root, "tunnelPrefix", 19);
            // A port of 0 means the backend assigned none for that service.
            result.RestPort = Json.I(root, "restPort", 0);
            result.FtpPort = Json.I(root, "ftpPort", 0);
            result.WinboxPort = Json.I(root, "winboxPort", 0);
            return result;
        }

        public static bool DisableRemote(string idToken, string routerId)
        {
            if (string.IsNullOrEmpty(idToken)) return false;
            string payload = Op("disableRemote", idToken) + ",\"id\":\"" + Json.Escape(routerId) + "\"}";
            string body = Backend(payload);
            if (body == null) return false;
            object root = null;
            try { root = Json.Parse(body); } catch { }
            return root != null && Json.B(root, "ok", false);
        }
    }
}
