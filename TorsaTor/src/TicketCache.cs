/*
 * Keeps each router's voucher list on this machine. Every call first tries LocalDb when it is
 * available, and falls back to a JSON file named after the router id in the user's AppData folder.
 * If LocalDb is available, Load reads only from it, while the writers still use JSON when their
 * LocalDb call reports failure. The JSON is written by hand and read back through Json, field by
 * field.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace TorsaTor {
    public static class TicketCache {
        private static string Dir() {
            // Creation errors are swallowed; a later write to the missing folder fails silently in
            // SaveJson.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorsaTor");
            try { Directory.CreateDirectory(dir); } catch { }
            return dir;
        }
        // replace characters that are not allowed in file names
        private static string SafeRouterId(string routerId) {
            string s = (routerId == null ? "" : routerId).Trim();
            // Example: "a:b" becomes "a_b". Different ids can end up with the same file name this
            // way.
            foreach (char c in Path.GetInvalidFileNameChars())
                s = s.Replace(c, '_');
            return s.Length == 0 ? "default" : s;
        }
        private static string FileFor(string routerId) {
            // Example: router id "r1" maps to tickets-cache-r1.json inside the TorsaTor folder.
            return Path.Combine(Dir(), "tickets-cache-" + SafeRouterId(routerId) + ".json");
        }
        public static void Save(string routerId, List<Ticket> tickets) {
            if (LocalDb.Available && LocalDb.SaveAll(routerId, tickets)) return;
            SaveJson(routerId, tickets);
        }
        // merge what the router returned into the local store; the JSON
        // fallback writes the given list
        public static bool MergeDelta(string routerId, List<Ticket> seen) {
            // Returns true only when LocalDb merged; the JSON fallback overwrites the file with
            // seen alone and returns false.
            if (LocalDb.Available && LocalDb.Merge(routerId, seen)) return true;
            SaveJson(routerId, seen);
            return false;
        }
        // cheap count for the Vouchers header
        public static int Count(string routerId) {
            // A negative LocalDb count means it could not count, so the JSON file is parsed
            // instead.
            if (LocalDb.Available) { int c = LocalDb.Count(routerId); if (c >= 0) return c; }
            return LoadJson(routerId).Count;
        }
        private static void SaveJson(string routerId, List<Ticket> tickets) {
            var sb = new StringBuilder();
            sb.Append("[");
            for (int i = 0; i < tickets.Count; i++) {
                Ticket t = tickets[i];
                if (i > 0) sb.Append(",");
                sb.Append("{");
                sb.Append("\"code\":\"").Append(Json.Escape(t.Code)).Append("\",");
                sb.Append("\"planId\":\"").Append(Json.Escape(t.PlanId)).Append("\",");
                sb.Append("\"planName\":\"").Append(Json.Escape(t.PlanName)).Append("\",");
                sb.Append("\"price\":").Append(t.Price.ToString()).Append(",");
                sb.Append("\"server\":\"").Append(Json.Escape(t.Server)).Append("\",");
                sb.Append("\"length\":").Append(t.Length.ToString()).Append(",");
                // Code type and print output are stored by their Short form, which FromJson reads
                // back through OfShort.
                sb.Append("\"codeType\":\"").Append(t.CodeType.Short).Append("\",");
                sb.Append("\"printOutput\":\"").Append(t.PrintOutput.Short).Append("\",");
                sb.Append("\"validityMinutes\":").Append(t.ValidityMinutes.ToString()).Append(",");
                sb.Append("\"planProfile\":\"").Append(Json.Escape(t.PlanProfile)).Append("\",");
                sb.Append("\"dataLimitMb\":").Append(t.DataLimitMb.ToString()).Append(",");
                sb.Append("\"createdAt\":").Append(t.CreatedAt.ToString()).Append(",");
                sb.Append("\"activation\":").Append(t.Activation.ToString()).Append(",");
                sb.Append("\"expiresAt\":").Append(t.ExpiresAt.ToString()).Append(",");
                sb.Append("\"disabled\":").Append(t.Disabled ? "true" : "false");
                sb.Append("}");
            }
            sb.Append("]");
            // Write errors are swallowed, so a failed save leaves the previous file as it was. Id
            // and Synced are not written.
            try { File.WriteAllText(FileFor(routerId), sb.ToString(), Encoding.UTF8); } catch {}
        }
        public static List<Ticket> Load(string routerId) {
            // With LocalDb available no JSON fallback is tried, even if it returns an empty list.
            if (LocalDb.Available) return LocalDb.Load(routerId);
            return LoadJson(routerId);
        }
        // strict: a file that exists but cannot be read gives null rather than an empty or
        // partial list, so Add and Remove do not save that list over the vouchers in it.
        private static List<Ticket> LoadJson(string routerId, bool strict = false) {
            var result = new List<Ticket>();
            string path = FileFor(routerId);
            if (!File.Exists(path)) return result;
            try {
                string txt = File.ReadAllText(path, Encoding.UTF8);
                object root = Json.Parse(txt);
                var arr = Json.AsArr(root);
                // A root that is not an array counts as an empty cache.
                if (arr == null) return result;
                // If an entry fails partway through, the non-strict path returns the entries read
                // before it.
                for (int i = 0; i < arr.Count; i++) result.Add(FromJson(arr[i]));
            } catch { if (strict) return null; }
            return result;
        }
        public static void Add(string routerId, List<Ticket> newTickets) {
            if (newTickets == null || newTickets.Count == 0) return;
            if (LocalDb.Available && LocalDb.Add(routerId, newTickets)) return;
            // Keyed by code, so a new ticket replaces a cached one with the same code. The
            // output order follows the dictionary.
            var byCode = new Dictionary<string, Ticket>();
            var current = LoadJson(routerId, true);
            // An unreadable file is left as it is; the new vouchers are on the router, and the
            // next sync from it writes the cache again.
            if (current == null) return;
            for (int i = 0; i < current.Count; i++) byCode[current[i].Code] = current[i];
            for (int i = 0; i < newTickets.Count; i++) byCode[newTickets[i].Code] = newTickets[i];
            SaveJson(routerId, new List<Ticket>(byCode.Values));
        }
        public static void Remove(string routerId, string code) {
            if (LocalDb.Available && LocalDb.Remove(routerId, code)) return;
            var current = LoadJson(routerId, true);
            if (current == null) return;   // unreadable: left as it is, as in Add
            var kept = new List<Ticket>();
            // Drops every entry with that code; an unknown code rewrites the same list.
            for (int i = 0; i < current.Count; i++) { if (current[i].Code != code) kept.Add(current[i]); }
            SaveJson(routerId, kept);
        }
        private static Ticket FromJson(object o) {
            var t = new Ticket();
            t.Code = Json.S(o, "code", "");
            // Id is not stored in the file, so the code stands in as the ticket's Id.
            t.Id = t.Code;
            t.PlanId = Json.S(o, "planId", "");
            t.PlanName = Json.S(o, "planName", "");
            t.Price = Json.I(o, "price", 0);
            t.Server = Json.S(o, "server", "all");
            t.Length = Json.I(o, "length", 8);
            t.CodeType = TicketCodeType.OfShort(Json.S(o, "codeType", "N"));
            t.PrintOutput = PrintOutput.OfShort(Json.S(o, "printOutput", "P"));
            t.ValidityMinutes = Json.I(o, "validityMinutes", 0);
            t.PlanProfile = Json.S(o, "planProfile", "");
            t.DataLimitMb = Json.I(o, "dataLimitMb", 0);
            t.CreatedAt = Json.I(o, "createdAt", 0);
            // longs saved as numbers
            object cv = Json.Get(o, "createdAt");
            long lv;
            // Json.I returns an int, but millisecond timestamps are past the int range, so the raw
            // value is parsed again as a long.
            if (cv != null && long.TryParse(cv.ToString(), out lv)) t.CreatedAt = lv;
            object av = Json.Get(o, "activation");
            if (av != null && long.TryParse(av.ToString(), out lv)) t.Activation = lv;
            object ev = Json.Get(o, "expiresAt");
            if (ev != null && long.TryParse(ev.ToString(), out lv)) t.ExpiresAt = lv;
            t.Disabled = Json.B(o, "disabled", false);
            return t;
        }
    }
}
