/*
 * Holds the data shapes and pure helpers for a router's hotspot, plus two small pieces of file and
 * network work. Plain classes carry rows read from the router: wireless interfaces, IP bindings,
 * hosts, active sessions, leases, users and profiles. ExpiryDrainer reads pipe-separated expiry
 * records from a router folder and passes each to CloudDb.RecordExpire. It deletes a record on the
 * router only after that call returns true. RouterStore keeps the saved router list and the
 * deleted-id set in one JSON file and rewrites both together on every write. Mkt packs plan
 * settings into a profile name and ticket details into a user comment, decodes them back, and uses
 * TicketCodeType and PrintOutput for their one-letter codes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;

namespace TorsaTor
{
    public class WifiIface
    {
        public string Id = "";
        public string Name = "";
        public string Ssid = "";
        public string Band = "";
        public bool Disabled;
        public string Path = "";

        // Display text for dropdowns/labels.
        public string Label
        {
            // An empty Band gives just the name; e.g. Name "wlan1" with Band "5ghz" gives "wlan1
            // (5ghz)".
            get { return Band.Length > 0 ? Name + " (" + Band + ")" : Name; }
        }
    }

    public class DnsConfig
    {
        public List<string> Servers = new List<string>();
        public bool AllowRemote = true;
        public string HotspotDnsName = "";
    }

    public class IpBinding
    {
        public string Id = "";
        public string MacAddress = "";
        public string Address = "";
        public string ToAddress = "";
        public string Server = "";
        public string Type = "";
        public string Comment = "";
        public bool Disabled;

        // ROS type token → display label.
        public string TypeLabel
        {
            get
            {
                // The three known tokens match in any case, so "BYPASSED" shows as "Bypassed"; any
                // other non-empty token is shown unchanged, and a null or empty Type shows an em
                // dash.
                string t = Type == null ? "" : Type.ToLowerInvariant();
                if (t == "bypassed") return "Bypassed";
                if (t == "blocked") return "Blocked";
                if (t == "regular") return "Regular";
                return Type != null && Type.Length > 0 ? Type : "—";
            }
        }
    }

    public class HotspotHost
    {
        public string MacAddress = "";
        public string Address = "";
        public string ToAddress = "";
        public string Server = "";
        public string Uptime = "";
        public bool Bypassed;
    }

    public class HotspotActive
    {
        public string Id = "";
        public long BytesIn;
        public long BytesOut;
        public string User = "";
        public string Address = "";
        public string MacAddress = "";
        public string Uptime = "";
    }

    public class DhcpLease
    {
        public string Address = "";
        public string ActiveAddress = "";
        public string MacAddress = "";
        public string Status = "";
        public string HostName = "";
    }

    // =====================================================================
    // Drains the ticket-expiry records the router keeps under expire/ into
    // the cloud database. Each record is pushed via CloudDb.RecordExpire and
    // deleted on the router only after the cloud write succeeds; on failure
    // the record stays behind and is retried on the next drain.
    // =====================================================================
    public static class ExpiryDrainer
    {
        /// <summary>
        /// Folder name handed to FilesIn; every file listed there is treated as one expiry record.
        /// </summary>
        public const string DIR = "expire";

        /// <summary>
        /// Counters for one Drain call. After a successful listing, Pending always equals Pushed
        /// plus Failed, because each file lands in exactly one of the two.
        /// </summary>
        public class Result
        {
            public int Pending;   // records found under expire/
            public int Pushed;    // written to the cloud and deleted on the router
            public int Failed;    // left on the router for the next drain
            /// <summary>
            /// Only a successful cloud write counts as work; a drain where every record failed
            /// reports false.
            /// </summary>
            public bool DidWork { get { return Pushed > 0; } }
        }

        // client must already be logged in. With an empty idToken/routerId
        // nothing is done. Never throws — any per-record failure just leaves
        // the record behind.
        public static Result Drain(MikrotikClient client, string idToken, string routerId)
        {
            // With a null client or an empty token or router id, the result keeps all counters at
            // 0.
            Result r = new Result();
            if (client == null || string.IsNullOrEmpty(idToken) || string.IsNullOrEmpty(routerId))
                return r;
            List<MikrotikClient.RouterFile> files;
            // A failed listing returns the empty result, so Pending stays 0 and no record is
            // attempted.
            try { files = client.FilesIn(DIR); }
            catch { return r; }
            r.Pending = files.Count;
            for (int i = 0; i < files.Count; i++)
            {
                MikrotikClient.RouterFile f = files[i];
                string body = f.Contents;
                if (string.IsNullOrEmpty(body))
                {
                    // The listing didn't carry the contents: read the file directly.
                    try { body = client.FileContents(f.Id); }
                    catch { body = ""; }
                }
                // An empty, short or code-less body counts as Failed and its file is not deleted,
                // so the file is listed again on the next drain.
                Record rec = Parse(body);
                if (rec == null) { r.Failed++; continue; }
                bool ok = false;
                try
                {
                    // A false return and an exception are handled alike: the record is counted as
                    // Failed and stays on the router.
                    ok = CloudDb.RecordExpire(idToken, routerId,
                        rec.Code, rec.Plan, rec.Price, rec.Used, rec.ExpIso,
                        rec.Operator);
                }
                catch { ok = false; }
                if (ok)
                {
                    // The cloud has it — safe to remove. A failed remove just
                    // means another attempt next time.
                    try { client.DeleteFile(f.Id); } catch { }
                    // Pushed is counted once the cloud write succeeds, whether or not the delete
                    // above went through.
                    r.Pushed++;
                }
                else r.Failed++;
            }
            return r;
        }

        /// <summary>
        /// Fields of one record in their line order; Price and Used stay 0 when their text is not a
        /// number.
        /// </summary>
        private class Record
        {
            public string Code = "";
            public string Plan = "";
            public int Price;
            public string Operator = "";
            public long Used;
            public string ExpIso = "";
        }

        // Record format: code|plan|price|operator|used|expiry
        // Numeric fields default to 0 when malformed.
        private static Record Parse(string s)
        {
            string t = (s == null ? "" : s).Trim();
            if (t.Length == 0) return null;
            // The split on '|' has no escaping. More than six fields is accepted and the extras
            // are dropped; fewer than six rejects the record. E.g. "K7Q2|Day|20|op|1048576|exp"
            // gives Price 20 and Used 1048576, while "K7Q2|Day|x|op|y|exp" is kept with Price 0
            // and Used 0.
            string[] p = t.Split('|');
            if (p.Length < 6) return null;
            string code = p[0].Trim();
            // A blank code rejects the whole record, even when the other five fields are present.
            if (code.Length == 0) return null;
            int price; long used;
            Record r = new Record();
            r.Code = code;
            r.Plan = p[1].Trim();
            r.Price = int.TryParse(p[2].Trim(), out price) ? price : 0;
            r.Operator = p[3].Trim();
            r.Used = long.TryParse(p[4].Trim(), out used) ? used : 0;
            r.ExpIso = p[5].Trim();
            return r;
        }
    }

    // =====================================================================
    // Local router list, kept at %APPDATA%\TorsaTor\routers.json
    // together with the ids of routers deleted on this install.
    // =====================================================================
    public static class RouterStore
    {
        /// <summary>
        /// Folder under the user's roaming application-data directory; WriteAll creates it on the
        /// first write.
        /// </summary>
        private static string DirPath
        {
            get
            {
                string dir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                return System.IO.Path.Combine(dir, "TorsaTor");
            }
        }

        /// <summary>
        /// This single file holds both the router array and the deletedIds array.
        /// </summary>
        public static string FilePath { get { return System.IO.Path.Combine(DirPath, "routers.json"); } }

        // Load returns an empty list on missing/corrupt file (never throws) so
        // first launch and a damaged store both boot cleanly. The store's own writes load with
        // strict: a file that exists but cannot be read (locked, partly written) then gives null,
        // so they never save a list without the routers still in it.
        public static List<RouterConfig> Load(bool strict = false)
        {
            List<RouterConfig> list = new List<RouterConfig>();
            try
            {
                if (!System.IO.File.Exists(FilePath)) return list;
                string text = System.IO.File.ReadAllText(FilePath, System.Text.Encoding.UTF8);
                object root = Json.Parse(text);
                List<object> arr = Json.AsArr(Json.Get(root, "routers"));
                if (arr == null) return list;
                for (int i = 0; i < arr.Count; i++)
                {
                    object o = arr[i];
                    RouterConfig r = new RouterConfig();
                    // The third argument of each read is the value used when the key is missing. A
                    // record without an id gets a fresh GUID on every Load, so that id stays the
                    // same only after a save writes it out.
                    r.Id = Json.S(o, "id", System.Guid.NewGuid().ToString());
                    r.Name = Json.S(o, "name", "");
                    r.Host = Json.S(o, "host", "");
                    // Missing keys give port 80, user "admin", FTP port 21, remote ports 0 and
                    // false for every flag.
                    r.Port = Json.I(o, "port", 80);
                    r.User = Json.S(o, "user", "admin");
                    r.Password = Json.S(o, "password", "");
                    r.UseHttps = Json.B(o, "useHttps", false);
                    r.Sn = Json.S(o, "sn", "");
                    r.SetupMethod = Json.S(o, "setupMethod", "");
                    r.UseRemote = Json.B(o, "useRemote", false);
                    r.RemoteHost = Json.S(o, "remoteHost", "");
                    r.RemoteRestPort = Json.I(o, "remoteRestPort", 0);
                    r.RemoteFtpPort = Json.I(o, "remoteFtpPort", 0);
                    r.RemoteWinboxPort = Json.I(o, "remoteWinboxPort", 0);
                    r.RemoteRevoked = Json.B(o, "remoteRevoked", false);
                    r.AgentToken = Json.S(o, "agentToken", "");
                    r.Ddns = Json.S(o, "ddns", "");
                    r.FtpPort = Json.I(o, "ftpPort", 21);
                    r.PwPending = Json.B(o, "pwPending", false);
                    // Null and empty entries in alts are skipped, so they vanish on the next save.
                    List<object> alts = Json.AsArr(Json.Get(o, "alts"));
                    if (alts != null)
                        for (int a = 0; a < alts.Count; a++)
                        {
                            string s = alts[a] == null ? "" : alts[a].ToString();
                            if (s.Length > 0) r.Alts.Add(s);
                        }
                    list.Add(r);
                }
            }
            catch { if (strict) return null; }
            return list;
        }

        // Save rewrites the whole store (UTF-8 no BOM), preserving whatever
        // deletedIds are already on file — callers that intend to delete use
        // MarkDeleted instead.
        public static void Save(List<RouterConfig> routers)
        {
            // The deleted-id list is re-read from disk first, so this write keeps it unchanged; a
            // file it cannot read is not written over.
            WriteAll(routers, DeletedIds(true));
        }

        // Ids of routers this install deleted. strict as in Load.
        public static List<string> DeletedIds(bool strict = false)
        {
            // Reads the same file as Load but takes only the "deletedIds" array, dropping null and
            // empty entries.
            List<string> ids = new List<string>();
            try
            {
                if (!System.IO.File.Exists(FilePath)) return ids;
                string text = System.IO.File.ReadAllText(FilePath, System.Text.Encoding.UTF8);
                object root = Json.Parse(text);
                List<object> arr = Json.AsArr(Json.Get(root, "deletedIds"));
                if (arr == null) return ids;
                for (int i = 0; i < arr.Count; i++)
                {
                    string s = arr[i] == null ? "" : arr[i].ToString();
                    if (s.Length > 0) ids.Add(s);
                }
            }
            catch { if (strict) return null; }
            return ids;
        }

        // Rewrites the whole deleted-id set.
        public static void SetDeleted(List<string> ids)
        {
            // The routers are read strictly so this write keeps them. A null ids list is written
            // as an empty set, which clears every deleted id.
            WriteAll(Load(true), ids == null ? new List<string>() : ids);
        }

        public static void MarkDeleted(string id)
        {
            // A null or empty id is ignored and nothing is read or written.
            if (string.IsNullOrEmpty(id)) return;
            List<string> ids = DeletedIds(true);
            // Duplicates are not added, and the file is rewritten only when the set changes (and
            // never when it could not be read).
            if (ids != null && !ids.Contains(id)) { ids.Add(id); SetDeleted(ids); }
        }

        public static void UnmarkDeleted(string id)
        {
            List<string> ids = DeletedIds(true);
            // Nothing is written when the id was not in the set, or the set could not be read.
            if (ids != null && ids.Remove(id)) SetDeleted(ids);
        }

        /// <summary>
        /// Writes both arrays in one pass, deletedIds first and then routers, one line per router
        /// with every field present. Any exception during the write is swallowed, so callers cannot
        /// tell whether the file changed.
        /// </summary>
        private static void WriteAll(List<RouterConfig> routers, List<string> deleted)
        {
            // null: a strict read of the file failed, so the file is left as it is.
            if (routers == null || deleted == null) return;
            try
            {
                // Needed on the first save, when the TorsaTor folder does not exist yet.
                if (!System.IO.Directory.Exists(DirPath))
                    System.IO.Directory.CreateDirectory(DirPath);
                // Hand-built so bool/int types round-trip exactly.
                StringBuilder sb = new StringBuilder();
                sb.Append("{\n  \"deletedIds\": [");
                for (int d = 0; d < deleted.Count; d++)
                {
                    if (d > 0) sb.Append(",");
                    // Strings pass through Json.Escape; numbers and bools are written bare, so
                    // Load reads them back with Json.I and Json.B.
                    sb.Append("\"").Append(Json.Escape(deleted[d])).Append("\"");
                }
                sb.Append("],\n  \"routers\": [");
                for (int i = 0; i < routers.Count; i++)
                {
                    RouterConfig r = routers[i];
                    if (i > 0) sb.Append(",");
                    sb.Append("\n    {");
                    sb.Append("\"id\":\"").Append(Json.Escape(r.Id)).Append("\",");
                    sb.Append("\"name\":\"").Append(Json.Escape(r.Name)).Append("\",");
                    sb.Append("\"host\":\"").Append(Json.Escape(r.Host)).Append("\",");
                    sb.Append("\"port\":").Append(r.Port).Append(",");
                    sb.Append("\"user\":\"").Append(Json.Escape(r.User)).Append("\",");
                    sb.Append("\"password\":\"").Append(Json.Escape(r.Password)).Append("\",");
                    sb.Append("\"useHttps\":").Append(r.UseHttps ? "true" : "false").Append(",");
                    sb.Append("\"sn\":\"").Append(Json.Escape(r.Sn)).Append("\",");
                    sb.Append("\"setupMethod\":\"").Append(Json.Escape(r.SetupMethod)).Append("\",");
                    sb.Append("\"useRemote\":").Append(r.UseRemote ? "true" : "false").Append(",");
                    sb.Append("\"remoteHost\":\"").Append(Json.Escape(r.RemoteHost)).Append("\",");
                    sb.Append("\"remoteRestPort\":").Append(r.RemoteRestPort).Append(",");
                    sb.Append("\"remoteFtpPort\":").Append(r.RemoteFtpPort).Append(",");
                    sb.Append("\"remoteWinboxPort\":").Append(r.RemoteWinboxPort).Append(",");
                    sb.Append("\"remoteRevoked\":").Append(r.RemoteRevoked ? "true" : "false").Append(",");
                    sb.Append("\"agentToken\":\"").Append(Json.Escape(r.AgentToken)).Append("\",");
                    sb.Append("\"ddns\":\"").Append(Json.Escape(r.Ddns)).Append("\",");
                    sb.Append("\"ftpPort\":").Append(r.FtpPort).Append(",");
                    sb.Append("\"pwPending\":").Append(r.PwPending ? "true" : "false").Append(",");
                    sb.Append("\"alts\":[");
                    for (int a = 0; a < r.Alts.Count; a++)
                    {
                        if (a > 0) sb.Append(",");
                        sb.Append("\"").Append(Json.Escape(r.Alts[a])).Append("\"");
                    }
                    sb.Append("]}");
                }
                sb.Append("\n  ]\n}\n");
                // Overwrites the whole file, encoded as UTF-8 without a byte-order mark.
                System.IO.File.WriteAllText(FilePath, sb.ToString(), new System.Text.UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Replaces the first router whose Id matches, else appends. Nothing is written when a
        /// strict read of the file fails. Save then re-reads the deleted ids before writing.
        /// </summary>
        public static void Upsert(RouterConfig r)
        {
            List<RouterConfig> list = Load(true);
            if (list == null) return;
            bool found = false;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Id == r.Id) { list[i] = r; found = true; break; }
            }
            if (!found) list.Add(r);
            Save(list);
        }

        /// <summary>
        /// Removes only the first match and rewrites the file even when no router matched. The id
        /// is not added to the deleted set here; MarkDeleted does that.
        /// </summary>
        public static void Delete(string id)
        {
            List<RouterConfig> list = Load(true);
            if (list == null) return;
            for (int i = 0; i < list.Count; i++)
                if (list[i].Id == id) { list.RemoveAt(i); break; }
            Save(list);
        }
    }

    public class HotspotUser
    {
        public string Id = "";
        public string Name = "";
        public string Profile = "";
        public string Server = "";
        public string Comment = "";
        public string Uptime = "";
        public long BytesIn;
        public long BytesOut;
        public long LimitBytesTotal;
        public bool Disabled;

        // Bytes used as stamped in the comment's "-ub:" field; -1 when absent.
        public long UsedBytes
        {
            get
            {
                if (string.IsNullOrEmpty(Comment)) return -1L;
                // The field is searched anywhere in the comment; e.g. "...-ub:1048576..." gives
                // 1048576, while digits too large for a long give -1.
                Match m = Regex.Match(Comment, "-ub:([0-9]+)");
                long v;
                if (m.Success && long.TryParse(m.Groups[1].Value, out v)) return v;
                return -1L;
            }
        }
    }

    public class HotspotProfile
    {
        public string Id = "";
        public string Name = "";
        public string SharedUsers = "";
        public string RateLimit = "";
        public string OnLogin = "";
    }

    // =====================================================================
    // Hotspot plan/ticket conventions: plan settings are packed into the
    // hotspot user-profile name, ticket details into the hotspot user
    // comment. Pure logic, no UI and no I/O.
    // =====================================================================
    public static class Mkt
    {
        /// <summary>
        /// A profile whose name lacks this prefix (case-sensitive) is not a plan; Decode returns
        /// null for it.
        /// </summary>
        public const string PROFILE_PREFIX = "profile_";
        /// <summary>
        /// Marks a comment as ours; LEGACY_MARK is accepted when reading but never written.
        /// </summary>
        public const string COMMENT_MARK = "TicketPro";
        public const string LEGACY_MARK = "Mikroticket";
        /// <summary>
        /// AGENT fills the "-em:" field and ORDER_TYPE fills the "-ot:" field of every comment
        /// built by Comment.
        /// </summary>
        public const string AGENT = "0";
        public const string ORDER_TYPE = "1";

        /// <summary>
        /// Seconds subtracted from the -ex: value before it becomes ExpiresAt. E.g. -ex:7200 with
        /// an offset of 3600 gives ExpiresAt 3600000 ms; at 0 the value is unchanged.
        /// </summary>
        public static int RouterOffsetSeconds = 0;

        /// <summary>
        /// The one layout shared by every date field, always parsed and written with the invariant
        /// culture.
        /// </summary>
        private const string DATE_FMT = "yyyy-MM-dd HH:mm:ss";
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        private static readonly Regex DcRx = new Regex("-dc:(\\d{4}-\\d{2}-\\d{2} \\d{2}:\\d{2}:\\d{2})");
        private static readonly Regex DaRx = new Regex("-da:(\\d{4}-\\d{2}-\\d{2} \\d{2}:\\d{2}:\\d{2})");
        private static readonly Regex ExDateRx = new Regex("-ex:(\\d{4}-\\d{2}-\\d{2} \\d{2}:\\d{2}:\\d{2})");
        /// <summary>
        /// ExDateRx is checked first, so this integer form decides only when the field is not a
        /// full date.
        /// </summary>
        private static readonly Regex ExRx = new Regex("-ex:([0-9]+)");
        private static readonly Regex ActRx = new Regex("act=(\\d{4}-\\d{2}-\\d{2} \\d{2}:\\d{2}:\\d{2})");
        private static readonly Regex PoRx = new Regex("-po:([A-Za-z])");
        // -dl: is a per-ticket data limit (MiB) that overrides the plan default.
        private static readonly Regex DlRx = new Regex("-dl:([0-9]+)");
        // Session duration in seconds, stamped into the comment as "dur=N".
        private static readonly Regex DurRx = new Regex("dur=([0-9]+)");

        /// <summary>
        /// Milliseconds since the Unix epoch, measured in UTC.
        /// </summary>
        public static long NowMs()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        /// <summary>
        /// A DateTime of Unspecified kind is treated as local time by ToUniversalTime; this is what
        /// lets ParseDateMs round-trip the local text written by FmtDate.
        /// </summary>
        public static long ToEpochMs(DateTime dt)
        {
            return (long)(dt.ToUniversalTime() -
                new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        public static DateTime FromEpochMs(long ms)
        {
            // Converts to local time, so FmtDate writes the machine's own clock.
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(ms).ToLocalTime();
        }

        // Local date/time "yyyy-MM-dd HH:mm:ss" for the comment date fields.
        public static string FmtDate(long epochMs)
        {
            return FromEpochMs(epochMs).ToString(DATE_FMT, Invariant);
        }

        /// <summary>
        /// Returns 0 for empty or mis-shaped text; the parsed time is read as local time (see
        /// ToEpochMs).
        /// </summary>
        private static long ParseDateMs(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0L;
            DateTime dt;
            if (!DateTime.TryParseExact(s, DATE_FMT, Invariant, DateTimeStyles.None, out dt)) return 0L;
            return ToEpochMs(dt);
        }

        // The -ex: field holds either a "yyyy-MM-dd HH:mm:ss" date (read as
        // UTC) or a legacy seconds integer. Returns epoch SECONDS or 0.
        private static long ExLocalEpochSeconds(string comment)
        {
            // Unlike the other date fields, this one is read as UTC. If the date pattern matches
            // but the text will not parse (e.g. month 13), the result is 0 and the integer form is
            // not tried.
            Match md = ExDateRx.Match(comment);
            if (md.Success)
            {
                DateTime dt;
                if (!DateTime.TryParseExact(md.Groups[1].Value, DATE_FMT, Invariant,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt))
                    return 0L;
                return (long)(dt - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            }
            Match m = ExRx.Match(comment);
            long v;
            if (m.Success && long.TryParse(m.Groups[1].Value, NumberStyles.Integer, Invariant, out v)) return v;
            return 0L;
        }

        // "profile_<Name>-se:-co:<Price>-pr:-lu:7-lp:7-ut:<Nd HH:MM:SS>-bt:<MB|->
        //  -kt:false-nu:true-np:true-tp:2-cl:<n>-ct:<N|A|X>-mb:<0|1>".
        // Dashes in the plan name become underscores so the tokens stay separable.
        public static string ProfileName(string planName, int price, int totalMinutes,
                                         int dataMb, int codeLen, TicketCodeType codeType, bool macBinding = true)
        {
            // E.g. ("Day-Pass", 20, 1440, 0, 8, NUMERIC) gives
            // "profile_Day_Pass-se:-co:20-pr:-lu:7-lp:7-ut:1d
            // 00:00:00-bt:--kt:false-nu:true-np:true-tp:2-cl:8-ct:N-mb:1". A blank plan name
            // becomes "PLAN".
            string nm = planName == null ? "" : planName.Trim().Replace('-', '_');
            if (nm.Length == 0) nm = "PLAN";
            string ut = RosDuration(totalMinutes);
            // A free plan is written as "0.0".
            string co = price <= 0 ? "0.0" : price.ToString(Invariant);
            // "-" marks no data limit. It produces the double dash "-bt:--kt", which Decode reads
            // as an empty bt token; that also maps to 0.
            string bt = dataMb > 0 ? dataMb.ToString(Invariant) : "-";
            var sb = new System.Text.StringBuilder();
            sb.Append(PROFILE_PREFIX).Append(nm);
            // "-se:" must directly follow the name, because Decode finds the end of the name by
            // searching for it.
            sb.Append("-se:");
            sb.Append("-co:").Append(co);     // cost
            sb.Append("-pr:");
            sb.Append("-lu:7-lp:7");
            sb.Append("-ut:").Append(ut);
            sb.Append("-bt:").Append(bt);
            sb.Append("-kt:false-nu:true-np:true-tp:2");
            sb.Append("-cl:").Append(codeLen.ToString(Invariant));
            sb.Append("-ct:").Append(codeType.Short);
            // Per-profile MAC-binding mode.
            sb.Append("-mb:").Append(macBinding ? "1" : "0");
            return sb.ToString();
        }

        public static string ProfileName(Plan p)
        {
            // Same encoding, with the arguments taken from the plan's own fields.
            return ProfileName(p.Name, p.Price, p.TotalMinutes, p.DataLimitMb, p.CodeLength, p.CodeType, p.MacBinding);
        }

        // Decodes a router profile. Shared users and rate limit come from the
        // profile itself. Null when the name is not a plan profile.
        public static Plan PlanFrom(HotspotProfile p)
        {
            // Decode leaves UsersPerTicket at 1 and both speeds at 0; the lines below fill them
            // from the profile's own settings.
            Plan pl = Decode(p.Name);
            if (pl == null) return null;
            pl.Id = p.Name;
            pl.ProfileName = p.Name;
            int su;
            // A shared-users value below 1 or not a number falls back to 1.
            pl.UsersPerTicket = int.TryParse((p.SharedUsers ?? "").Trim(), out su) && su >= 1 ? su : 1;
            // E.g. rate "2M/10M" gives DownloadMbps 10 and UploadMbps 2.
            pl.DownloadMbps = RateHalf(p.RateLimit, true);
            pl.UploadMbps = RateHalf(p.RateLimit, false);
            return pl;
        }

        public static Plan PlanFromName(string profileName)
        {
            return Decode(profileName);
        }

        private static Plan Decode(string name)
        {
            if (name == null || !name.StartsWith(PROFILE_PREFIX)) return null;
            string body = name.Substring(PROFILE_PREFIX.Length);
            int ap = body.IndexOf("-se:");
            if (ap < 0) return null;
            // The name is everything between the prefix and "-se:". Underscores that ProfileName
            // put in place of dashes are not turned back.
            string nameRaw = body.Substring(0, ap).Trim();
            if (nameRaw.Length == 0) nameRaw = "Plan";
            var toks = new Dictionary<string, string>();
            string rest = body.Substring(ap + 1);             // starts at "se:"
            // Each "key:value" piece between dashes becomes a token, and a later duplicate key
            // wins. Pieces without a colon are skipped, such as the empty one in "bt:--kt:false".
            foreach (string part in rest.Split('-'))
            {
                int ci = part.IndexOf(':');
                if (ci < 0) continue;
                toks[part.Substring(0, ci).Trim()] = part.Substring(ci + 1).Trim();
            }
            string ut; toks.TryGetValue("ut", out ut);
            // A missing ut token gives 0 minutes.
            int mins = MinutesFromRos(ut ?? "");
            string bt; toks.TryGetValue("bt", out bt);
            int bmb = (bt == null) ? 0 : (bt == "-" ? 0 : ToIntOr(bt, 0));
            string co; toks.TryGetValue("co", out co);
            // Plan price is integer-only: "co:5.5" → 5 (the fraction is cut);
            // a malformed/empty price defaults to 0.
            int pri = 0;
            if (co != null)
            {
                int dot = co.IndexOf('.');
                pri = ToIntOr(dot >= 0 ? co.Substring(0, dot) : co, 0);
            }

            string cl; toks.TryGetValue("cl", out cl);
            string ct; toks.TryGetValue("ct", out ct);
            string mb; toks.TryGetValue("mb", out mb);
            return new Plan
            {
                Id = name, Name = nameRaw, ProfileName = name,
                Price = pri, UsersPerTicket = 1,
                DataLimitMb = bmb, Days = mins / 1440, Hours = (mins % 1440) / 60, Minutes = mins % 60,
                CodeLength = ToIntOr(cl, 8), CodeType = TicketCodeType.OfShort(ct),
                // Absent MAC-binding token = ON; only an exact "0" turns it off.
                MacBinding = mb == null || mb != "0",
                Active = true
            };
        }

        // "TicketPro[-pn:<Plan>]-dc:<created>-ot:1-em:0-po:<print output>".
        public static string Comment(Ticket t)
        {
            // E.g. plan "Day-Pass" printed to A4 PDF gives "TicketPro-pn:Day_Pass-dc:<local
            // time>-ot:1-em:0-po:P"; an empty plan name leaves out "-pn:".
            var sb = new System.Text.StringBuilder();
            sb.Append(COMMENT_MARK);
            string pn = t.PlanName == null ? "" : t.PlanName.Trim().Replace('-', '_');
            if (pn.Length > 0) sb.Append("-pn:").Append(pn);
            sb.Append("-dc:").Append(FmtDate(t.CreatedAt));
            sb.Append("-ot:").Append(ORDER_TYPE);
            sb.Append("-em:").Append(AGENT);
            sb.Append("-po:").Append(t.PrintOutput.Short);
            return sb.ToString();
        }

        /// <summary>
        /// Hotspot user → Ticket. Null when the comment is neither one of ours
        /// (TicketPro or legacy mark) nor an "NSTP|plan|price" row. The plan
        /// decoded from the profile name wins; the row's plan/price are the
        /// fallback.
        /// </summary>
        public static Ticket TicketFrom(HotspotUser u)
        {
            string comment = u.Comment == null ? "" : u.Comment;
            // Either mark may appear anywhere in the comment and is matched case-sensitively;
            // native rows must begin with "NSTP|".
            bool owned = comment.IndexOf(COMMENT_MARK, System.StringComparison.Ordinal) >= 0
                      || comment.IndexOf(LEGACY_MARK, System.StringComparison.Ordinal) >= 0;
            bool native = comment.StartsWith("NSTP|");
            if (!owned && !native) return null;
            Plan pl = PlanFromName(u.Profile);
            // E.g. "NSTP|Daily|20" gives rowPlan "Daily" and rowPrice 20; for owned comments both
            // stay empty or 0.
            string[] rp = native ? comment.Split(new char[] { '|' }) : new string[0];
            string rowPlan = rp.Length > 1 ? rp[1].Trim() : "";
            int rowPrice = rp.Length > 2 ? ToIntOr(rp[2].Trim(), 0) : 0;
            Match durM = DurRx.Match(comment);
            long durSec = durM.Success ? ToLongOr(durM.Groups[1].Value, 0L) : 0L;
            int validity;
            // The plan's duration wins. Otherwise dur= seconds are cut to whole minutes (5430
            // gives 90); with neither, validity is 0.
            if (pl != null && pl.TotalMinutes > 0) validity = pl.TotalMinutes;
            else if (durSec > 0L) validity = (int)(durSec / 60L);
            else validity = 0;
            // Activation time: -da: first, else act=.
            long act = 0L;
            Match daM = DaRx.Match(comment);
            if (daM.Success) act = ParseDateMs(daM.Groups[1].Value);
            if (act == 0L)
            {
                Match actM = ActRx.Match(comment);
                if (actM.Success) act = ParseDateMs(actM.Groups[1].Value);
            }
            // ExpiresAt stays 0 when no usable -ex: field exists; otherwise it is the
            // offset-adjusted seconds in milliseconds.
            long exSec = ExLocalEpochSeconds(comment);
            long expiresAt = exSec > 0L ? (exSec - RouterOffsetSeconds) * 1000L : 0L;
            int dl = -1;
            Match dlM = DlRx.Match(comment);
            // A -dl: value, even 0, overrides the plan's limit; -1 means no -dl: was present.
            if (dlM.Success) dl = ToIntOr(dlM.Groups[1].Value, 0);
            int planDl = pl != null ? pl.DataLimitMb : 0;
            Ticket t = new Ticket();
            // An empty router id falls back to the code, i.e. the user name.
            t.Id = u.Id.Length == 0 ? u.Name : u.Id;
            t.Code = u.Name;
            t.PlanId = u.Profile;
            t.PlanName = pl != null ? pl.Name : (rowPlan.Length == 0 ? u.Profile : rowPlan);
            t.Price = pl != null ? pl.Price : rowPrice;
            // An empty server is reported as "all".
            t.Server = u.Server.Length == 0 ? "all" : u.Server;
            // Without a decoded plan, the length is the code's own length and the type is NUMERIC.
            t.Length = pl != null ? pl.CodeLength : (u.Name == null ? 0 : u.Name.Length);
            t.CodeType = pl != null ? pl.CodeType : TicketCodeType.NUMERIC;
            Match poM = PoRx.Match(comment);
            // A missing -po: passes null to OfShort, which gives A4_PDF.
            t.PrintOutput = PrintOutput.OfShort(poM.Success ? poM.Groups[1].Value : null);
            t.ValidityMinutes = validity;
            t.PlanProfile = u.Profile;
            t.DataLimitMb = dl >= 0 ? dl : planDl;
            t.Synced = true;
            long dcv = 0L; Match mdc = DcRx.Match(comment);
            if (mdc.Success) dcv = ParseDateMs(mdc.Groups[1].Value);
            // A missing or unreadable -dc: falls back to the current time, so such a ticket gets a
            // new CreatedAt each time it is read.
            t.CreatedAt = dcv > 0L ? dcv : Mkt.NowMs();
            t.Activation = act; t.ExpiresAt = expiresAt;
            // A "-xd:" marker disables the ticket even when the router user itself is enabled.
            t.Disabled = u.Disabled || comment.IndexOf("-xd:", System.StringComparison.Ordinal) >= 0;
            return t;
        }

        public static string RosDuration(int totalMinutes)
        {
            int m = totalMinutes < 0 ? 0 : totalMinutes;
            // E.g. 1530 gives "1d 01:30:00"; a negative value is treated as 0 and gives "0d
            // 00:00:00".
            return string.Format(Invariant, "{0}d {1:00}:{2:00}:00", m / 1440, (m % 1440) / 60, m % 60);
        }

        public static string RosUptime(int totalMinutes)
        {
            int m = totalMinutes < 0 ? 0 : totalMinutes;
            // Zero parts are dropped; e.g. 1530 gives "1d1h30m", 120 gives "2h", and 0 gives "0m".
            int d = m / 1440, h = (m % 1440) / 60, min = m % 60;
            var sb = new System.Text.StringBuilder();
            if (d > 0) sb.Append(d).Append('d');
            if (h > 0) sb.Append(h).Append('h');
            if (min > 0 || sb.Length == 0) sb.Append(min).Append('m');
            return sb.ToString();
        }

        // Inverse of RosDuration ("3d 00:00:00" → 4320).
        public static int MinutesFromRos(string s)
        {
            string v = s == null ? "" : s.Trim();
            if (v.Length == 0 || v == "-") return 0;
            int tot = 0;
            string rest = v;
            // A 'd' counts only when it is not the first character, and seconds are ignored. E.g.
            // "00:45:30" gives 45 and "2d" gives 2880.
            int di = rest.IndexOf('d');
            if (di > 0)
            {
                tot += ToIntOr(rest.Substring(0, di).Trim(), 0) * 24 * 60;
                rest = rest.Substring(di + 1).Trim();
            }
            string[] hms = rest.Split(':');
            if (hms.Length >= 2)
            {
                tot += ToIntOr(hms[0].Trim(), 0) * 60;
                tot += ToIntOr(hms[1].Trim(), 0);
            }
            return tot;
        }

        // Rate limit "rx/tx": the client's download is the second half.
        private static int RateHalf(string rate, bool download)
        {
            if (string.IsNullOrEmpty(rate)) return 0;
            string[] parts = rate.Split('/');
            int idx = download ? 1 : 0;
            // A rate with no '/' has no second half, so its download is 0.
            if (parts.Length <= idx) return 0;
            string tok = parts[idx].Trim().ToUpperInvariant();
            // Only the first run of digits is used; e.g. "10M" gives 10 and "1.5M" gives 1.
            Match m = Regex.Match(tok, "[0-9]+");
            if (!m.Success) return 0;
            int v = ToIntOr(m.Value, 0);
            // "K" rates are below 1 Mbps and count as 0.
            if (tok.EndsWith("K")) return 0;
            return v;
        }

        private static int ToIntOr(string s, int def)
        {
            int v;
            // NumberStyles.Any accepts signs, spaces, thousands separators and a decimal point. So
            // "1,000" gives 1000 and "5.0" gives 5, but "5.5" fails and returns def.
            if (!int.TryParse(s, NumberStyles.Any, Invariant, out v)) return def;
            return v;
        }

        private static long ToLongOr(string s, long def)
        {
            long v;
            if (!long.TryParse(s, NumberStyles.Any, Invariant, out v)) return def;
            return v;
        }
    }

    /// <summary>
    /// Closed set of code alphabets. Each has a display label and a one-letter code written into a
    /// profile name's "-ct:" field.
    /// </summary>
    public sealed class TicketCodeType
    {
        public static readonly TicketCodeType NUMERIC = new TicketCodeType("Numeric", "N");
        public static readonly TicketCodeType ALPHABETIC = new TicketCodeType("Alphabetic", "A");
        public static readonly TicketCodeType ALPHANUMERIC = new TicketCodeType("Alphanumeric", "X");
        public static readonly TicketCodeType[] Values = new TicketCodeType[] { NUMERIC, ALPHABETIC, ALPHANUMERIC };

        public readonly string Label;
        public readonly string Short;

        private TicketCodeType(string label, string sh)
        {
            Label = label;
            Short = sh;
        }

        // Unknown or null → NUMERIC.
        public static TicketCodeType Of(string label)
        {
            if (label != null)
                foreach (TicketCodeType v in Values)
                    if (string.Equals(v.Label, label.Trim(), StringComparison.OrdinalIgnoreCase)) return v;
            return NUMERIC;
        }

        /// <summary>
        /// Reads the "-ct:" letter in any case; e.g. "x" gives ALPHANUMERIC, and null or an unknown
        /// letter gives NUMERIC.
        /// </summary>
        public static TicketCodeType OfShort(string sh)
        {
            if (sh != null)
                foreach (TicketCodeType v in Values)
                    if (string.Equals(v.Short, sh.Trim(), StringComparison.OrdinalIgnoreCase)) return v;
            return NUMERIC;
        }

        public override string ToString()
        {
            return Label;
        }
    }

    /// <summary>
    /// Print targets for a ticket; the one-letter code goes into a ticket comment's "-po:" field.
    /// </summary>
    public sealed class PrintOutput
    {
        public static readonly PrintOutput BLUETOOTH = new PrintOutput("Bluetooth", "B");
        public static readonly PrintOutput A4_PDF = new PrintOutput("A4 PDF", "P");
        public static readonly PrintOutput VIRTUAL = new PrintOutput("Virtual Voucher", "V");
        public static readonly PrintOutput[] Values = new PrintOutput[] { BLUETOOTH, A4_PDF, VIRTUAL };

        public readonly string Label;
        public readonly string Short;

        private PrintOutput(string label, string sh)
        {
            Label = label;
            Short = sh;
        }

        // Unknown or null → A4_PDF.
        public static PrintOutput Of(string label)
        {
            // Matches the trimmed label in any case; e.g. "virtual voucher" gives VIRTUAL.
            if (label != null)
                foreach (PrintOutput v in Values)
                    if (string.Equals(v.Label, label.Trim(), StringComparison.OrdinalIgnoreCase)) return v;
            return A4_PDF;
        }

        /// <summary>
        /// E.g. "b" gives BLUETOOTH. Null or an unknown letter gives A4_PDF, which TicketFrom
        /// relies on when a comment has no "-po:".
        /// </summary>
        public static PrintOutput OfShort(string sh)
        {
            if (sh != null)
                foreach (PrintOutput v in Values)
                    if (string.Equals(v.Short, sh.Trim(), StringComparison.OrdinalIgnoreCase)) return v;
            return A4_PDF;
        }

        public override string ToString()
        {
            return Label;
        }
    }
} // namespace TorsaTor
