using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TorsaTor
{
    // Shared settings, stored as JSON under the user's Roaming AppData.
    public static class Prefs
    {
        static readonly object gate = new object();
        static Dictionary<string, string> cache;
        static bool loaded;
        // Set when the file exists but could not be read or parsed at load.
        static bool unreadable;

        static string FilePath()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                      "TorsaTor");
            return Path.Combine(dir, "prefs.json");
        }

        static void Ensure()
        {
            if (loaded) return;
            lock (gate)
            {
                if (loaded) return;
                // loaded is set before reading, so a missing or unreadable file leaves an empty
                // cache and the file is never read again. An unreadable one is not written over
                // either (see Set), so its settings are there again on the next start.
                loaded = true;
                cache = new Dictionary<string, string>();
                unreadable = false;
                try
                {
                    string path = FilePath();
                    if (!File.Exists(path)) return;
                    object o = Json.Parse(File.ReadAllText(path, Encoding.UTF8));
                    Dictionary<string, object> m = Json.AsObj(o);
                    if (m == null) return;
                    foreach (KeyValuePair<string, object> kv in m)
                        cache[kv.Key] = kv.Value == null ? "" : kv.Value.ToString();
                }
                catch { unreadable = true; }
            }
        }

        /// <summary>
        /// Callers must hold gate, since this reads the shared cache; Set calls it inside the lock.
        /// Every value is written as a JSON string.
        /// </summary>
        static void Flush()
        {
            try
            {
                string path = FilePath();
                string dir = Path.GetDirectoryName(path);
                if (!String.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                StringBuilder sb = new StringBuilder();
                sb.Append("{");
                bool first = true;
                foreach (KeyValuePair<string, string> kv in cache)
                {
                    if (!first) sb.Append(",");
                    first = false;
                    sb.Append("\"").Append(Json.Escape(kv.Key)).Append("\":\"")
                      .Append(Json.Escape(kv.Value)).Append("\"");
                }
                sb.Append("}");
                // UTF-8 without a byte-order mark. A write failure is swallowed, so the in-memory
                // value stays in effect until the process ends.
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
            }
            catch { }
        }

        public static string GetString(string key, string def)
        {
            Ensure();
            lock (gate)
            {
                string v;
                return cache.TryGetValue(key, out v) ? v : def;
            }
        }

        public static int GetInt(string key, int def)
        {
            string v = GetString(key, null);
            int n;
            // An empty, missing or non-numeric value falls back to def.
            return (!String.IsNullOrEmpty(v) && int.TryParse(v, out n)) ? n : def;
        }

        public static bool GetBool(string key, bool def)
        {
            string v = GetString(key, null);
            if (String.IsNullOrEmpty(v)) return def;
            // Only "1" or "true" in any case reads as true; any other non-empty text reads as
            // false, not as def.
            return v == "1" || String.Equals(v, "true", StringComparison.OrdinalIgnoreCase);
        }

        public static void Set(string key, object val)
        {
            Ensure();
            lock (gate)
            {
                cache[key] = val == null ? "" : val.ToString();
                // The cache holds none of the settings of a file that could not be read, so
                // writing it would erase them; the value then applies in memory only.
                if (!unreadable) Flush();
            }
        }

        // ---- Shelf-life pruner ----
        public static bool PruneEnabled() { return GetBool("voucherPruneEnabled", false); }
        public static void SetPruneEnabled(bool on) { Set("voucherPruneEnabled", on ? "1" : "0"); }

        public const int ShelfLifeMin = 30;
        public const int ShelfLifeMax = 90;

        public static int ShelfLifeDays()
        {
            // A missing setting defaults to the maximum, and stored values are clamped to 30..90,
            // so 10 reads as 30 and 200 as 90.
            int d = GetInt("voucherShelfLifeDays", ShelfLifeMax);
            if (d < ShelfLifeMin) d = ShelfLifeMin;
            if (d > ShelfLifeMax) d = ShelfLifeMax;
            return d;
        }

        public static void SetShelfLifeDays(int days)
        {
            if (days < ShelfLifeMin) days = ShelfLifeMin;
            if (days > ShelfLifeMax) days = ShelfLifeMax;
            Set("voucherShelfLifeDays", days.ToString());
        }
    }
}
