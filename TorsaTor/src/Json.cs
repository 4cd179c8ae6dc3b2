using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TorsaTor
{
    /// <summary>
    /// Minimal JSON reader for the cloud, router and settings payloads. Objects parse to
    /// Dictionary&lt;string,object&gt;, arrays to List&lt;object&gt;, numbers to double, plus bool,
    /// string and null. Malformed text throws FormatException.
    /// </summary>
    public static class Json
    {
        public static object Parse(string text)
        {
            int i = 0;
            object v = Value(text, ref i);
            Ws(text, ref i);
            if (i != text.Length) throw new FormatException("Unexpected JSON text at " + i);
            return v;
        }

        /// <summary>The member of an object, or null when o is not an object or lacks the key.</summary>
        public static object Get(object o, string key)
        {
            Dictionary<string, object> d = o as Dictionary<string, object>;
            object v;
            return d != null && key != null && d.TryGetValue(key, out v) ? v : null;
        }

        /// <summary>
        /// A member as text, never null. Bools read as "true"/"false" (RouterOS flags are compared
        /// with "true"), numbers in invariant culture so ms times stay plain digits.
        /// </summary>
        public static string S(object o, string key, string def = "")
        {
            object v = Get(o, key);
            if (v == null) return def ?? "";
            if (v is bool) return (bool)v ? "true" : "false";
            if (v is double) return ((double)v).ToString("R", CultureInfo.InvariantCulture);
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>A member as int; def when missing, not numeric or past the int range.</summary>
        public static int I(object o, string key, int def)
        {
            object v = Get(o, key);
            double d;
            if (v is double) d = (double)v;
            else if (v == null || !double.TryParse(v.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return def;
            if (d < int.MinValue || d > int.MaxValue) return def;
            return (int)d;
        }

        /// <summary>A member as bool: a JSON bool, or the text "true"/"yes".</summary>
        public static bool B(object o, string key, bool def)
        {
            object v = Get(o, key);
            if (v is bool) return (bool)v;
            if (v == null) return def;
            string s = v.ToString().Trim().ToLowerInvariant();
            if (s == "true" || s == "yes") return true;
            if (s == "false" || s == "no") return false;
            return def;
        }

        public static Dictionary<string, object> AsObj(object o) { return o as Dictionary<string, object>; }
        public static List<object> AsArr(object o) { return o as List<object>; }

        /// <summary>Escapes text for use inside a JSON string literal; no quotes are added.</summary>
        public static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder b = new StringBuilder(s.Length + 8);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    case '\b': b.Append("\\b"); break;
                    case '\f': b.Append("\\f"); break;
                    default:
                        if (c < 0x20) b.Append("\\u").Append(((int)c).ToString("x4"));
                        else b.Append(c);
                        break;
                }
            }
            return b.ToString();
        }

        static void Ws(string t, ref int i) { while (i < t.Length && char.IsWhiteSpace(t[i])) i++; }

        static object Value(string t, ref int i)
        {
            Ws(t, ref i);
            if (i >= t.Length) throw new FormatException("Unexpected end of JSON");
            char c = t[i];
            if (c == '{')
            {
                Dictionary<string, object> d = new Dictionary<string, object>();
                i++; Ws(t, ref i);
                if (i < t.Length && t[i] == '}') { i++; return d; }
                while (true)
                {
                    Ws(t, ref i);
                    if (i >= t.Length || t[i] != '"') throw new FormatException("Expected a key at " + i);
                    string k = Str(t, ref i);
                    Ws(t, ref i);
                    Expect(t, ref i, ':');
                    d[k] = Value(t, ref i);
                    Ws(t, ref i);
                    if (i < t.Length && t[i] == ',') { i++; continue; }
                    Expect(t, ref i, '}');
                    return d;
                }
            }
            if (c == '[')
            {
                List<object> a = new List<object>();
                i++; Ws(t, ref i);
                if (i < t.Length && t[i] == ']') { i++; return a; }
                while (true)
                {
                    a.Add(Value(t, ref i));
                    Ws(t, ref i);
                    if (i < t.Length && t[i] == ',') { i++; continue; }
                    Expect(t, ref i, ']');
                    return a;
                }
            }
            if (c == '"') return Str(t, ref i);
            if (Word(t, ref i, "true")) return true;
            if (Word(t, ref i, "false")) return false;
            if (Word(t, ref i, "null")) return null;
            int s = i;
            while (i < t.Length && "+-0123456789.eE".IndexOf(t[i]) >= 0) i++;
            double n;
            if (i == s || !double.TryParse(t.Substring(s, i - s), NumberStyles.Float, CultureInfo.InvariantCulture, out n))
                throw new FormatException("Unexpected JSON character at " + s);
            return n;
        }

        static void Expect(string t, ref int i, char c)
        {
            if (i >= t.Length || t[i] != c) throw new FormatException("Expected '" + c + "' at " + i);
            i++;
        }

        static bool Word(string t, ref int i, string w)
        {
            if (string.CompareOrdinal(t, i, w, 0, w.Length) != 0) return false;
            i += w.Length;
            return true;
        }

        static string Str(string t, ref int i)
        {
            StringBuilder b = new StringBuilder();
            i++;
            while (true)
            {
                if (i >= t.Length) throw new FormatException("Unterminated JSON string");
                char c = t[i++];
                if (c == '"') return b.ToString();
                if (c != '\\') { b.Append(c); continue; }
                if (i >= t.Length) throw new FormatException("Unterminated JSON escape");
                char e = t[i++];
                switch (e)
                {
                    case 'n': b.Append('\n'); break;
                    case 'r': b.Append('\r'); break;
                    case 't': b.Append('\t'); break;
                    case 'b': b.Append('\b'); break;
                    case 'f': b.Append('\f'); break;
                    case 'u':
                        if (i + 4 > t.Length) throw new FormatException("Bad \\u escape");
                        b.Append((char)Convert.ToInt32(t.Substring(i, 4), 16)); i += 4; break;
                    default: b.Append(e); break;
                }
            }
        }
    }
}
