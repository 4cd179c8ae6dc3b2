/*
 * Holds the user's layout settings for two outputs, an A4 sheet of ticket cells and a one-card
 * Bluetooth receipt, and keeps them in a JSON file under the roaming application-data folder. Load
 * starts from the field defaults and overwrites each field with the value read for its key, while
 * Save writes every field back under the same key names, so a value survives a round trip only if
 * both methods list it. Grid counts are stored unclamped; readers go through Clamp or PerSheet to
 * get usable values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TorsaTor {
    /// Card-proof design. A4 page with a cols x rows grid of cells, each cell
    /// showing [shop name] / ticket code / plan[ - price] sections with two
    /// notice lines. (Bluetooth: one-card receipt.)
    public class VoucherDesign {

        // A4 sheet
        public int A4Cols = 4;                         // tickets per row (1-8)
        public int A4Rows = 11;                        // rows per sheet  (1-40)
        /// <summary>
        /// Sizes are upper bounds: VoucherPdf.FitText steps a size down from here until the text
        /// fits the cell width, so a long shop name may print smaller.
        /// </summary>
        public float A4ShopSize = 7f;                  // design pt, max
        public float A4CodeSize = 17f;                 // design pt, max
        public float A4PlanSize = 7f;                  // design pt, max
        public float A4NoteSize = 5.5f;                // design pt (notice lines), max
        public bool A4ShowShop = true;
        public bool A4ShowPlan = true;
        public bool A4ShowPrice = true;
        public bool A4ShowNote = true;
        public string A4Note1 = "Please keep it until it expires.";
        public string A4Note2 = "To check the remaining balance → vouchers.example";

        /// <summary>
        /// Uses the same limits as VoucherPdf.DrawSheet, so it matches what one page actually
        /// holds: A4Cols 10 and A4Rows 11 give 8 * 11 = 88, not 110.
        /// </summary>
        public int PerSheet {
            get { return Clamp(A4Cols, 1, 8) * Clamp(A4Rows, 1, 40); }
        }

        // Bluetooth (one card per receipt)
        public int BtPlanScale = 1;                    // plan name size multiplier
        public int BtCodeScale = 2;                    // ticket code size multiplier
        public bool BtBoldCode = true;
        public int BtFeed = 1;                         // blank lines at the end
        public bool BtShowShop;
        public bool BtShowNotice = true;
        public string BtNotice1 = "Please keep it until it expires.";
        public string BtNotice2 = "To check the remaining balance → vouchers.example";
        /// <summary>
        /// Builds a new list on every read, empty when BtShowNotice is off; a null or empty notice
        /// is skipped rather than printed as a blank line, so the list holds zero to two entries.
        /// </summary>
        public List<string> BtNoticeLines {
            get {
                List<string> l = new List<string>();
                if (!BtShowNotice) return l;
                if (!string.IsNullOrEmpty(BtNotice1)) l.Add(BtNotice1);
                if (!string.IsNullOrEmpty(BtNotice2)) l.Add(BtNotice2);
                return l;
            }
        }

        /// <summary>
        /// Returns lo when v is below it and hi when above, e.g. Clamp(0, 1, 8) is 1 and Clamp(12,
        /// 1, 8) is 8; it assumes lo &lt;= hi.
        /// </summary>
        internal static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }

        /// <summary>
        /// Creates the folder on each call when it is absent, so callers can write to the returned
        /// path without preparing it.
        /// </summary>
        public static string FilePath() {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorsaTor");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return Path.Combine(dir, "voucher_design.json");
        }

        /// <summary>
        /// Never throws: a missing file or a null parse result returns plain defaults, and an
        /// exception stops loading where it occurs, leaving fields read before it with their file
        /// values and the rest at defaults.
        /// </summary>
        public static VoucherDesign Load() {
            VoucherDesign d = new VoucherDesign();
            try {
                if (!File.Exists(FilePath())) return d;
                object o = Json.Parse(File.ReadAllText(FilePath()));
                if (o == null) return d;
                d.A4Cols = Json.I(o, "a4Cols", d.A4Cols);
                d.A4Rows = Json.I(o, "a4Rows", d.A4Rows);
                d.A4ShopSize = F(o, "a4ShopSize", d.A4ShopSize);
                d.A4CodeSize = F(o, "a4CodeSize", d.A4CodeSize);
                d.A4PlanSize = F(o, "a4PlanSize", d.A4PlanSize);
                d.A4NoteSize = F(o, "a4NoteSize", d.A4NoteSize);
                d.A4ShowShop = Json.B(o, "a4ShowShop", d.A4ShowShop);
                d.A4ShowPlan = Json.B(o, "a4ShowPlan", d.A4ShowPlan);
                d.A4ShowPrice = Json.B(o, "a4ShowPrice", d.A4ShowPrice);
                d.A4ShowNote = Json.B(o, "a4ShowNote", d.A4ShowNote);
                d.A4Note1 = Json.S(o, "a4Note1", d.A4Note1);
                d.A4Note2 = Json.S(o, "a4Note2", d.A4Note2);
                d.BtPlanScale = Json.I(o, "btPlanScale", d.BtPlanScale);
                d.BtCodeScale = Json.I(o, "btCodeScale", d.BtCodeScale);
                d.BtBoldCode = Json.B(o, "btBoldCode", d.BtBoldCode);
                d.BtFeed = Json.I(o, "btFeed", d.BtFeed);
                d.BtShowShop = Json.B(o, "btShowShop", d.BtShowShop);
                d.BtShowNotice = Json.B(o, "btShowNotice", d.BtShowNotice);
                d.BtNotice1 = Json.S(o, "btNotice1", d.BtNotice1);
                d.BtNotice2 = Json.S(o, "btNotice2", d.BtNotice2);
                // Receipt notices missing from the file fall back to the A4 notice text. A saved
                // blank stays blank: it is how the user hides that line (BtNoticeLines skips it).
                if (Json.Get(o, "btNotice1") == null) d.BtNotice1 = d.A4Note1;
                if (Json.Get(o, "btNotice2") == null) d.BtNotice2 = d.A4Note2;
            } catch { /* defaults stand */ }
            return d;
        }

        /// <summary>
        /// Writes keys with the names Load reads; strings go through Json.Escape and floats through
        /// Num so the file reads back the same under any locale. A write failure is swallowed, so
        /// the caller gets no sign the save failed.
        /// </summary>
        public void Save() {
            StringBuilder sb = new StringBuilder();
            sb.Append("{\n");
            sb.Append("  \"a4Cols\": ").Append(A4Cols).Append(",\n");
            sb.Append("  \"a4Rows\": ").Append(A4Rows).Append(",\n");
            sb.Append("  \"a4ShopSize\": ").Append(Num(A4ShopSize)).Append(",\n");
            sb.Append("  \"a4CodeSize\": ").Append(Num(A4CodeSize)).Append(",\n");
            sb.Append("  \"a4PlanSize\": ").Append(Num(A4PlanSize)).Append(",\n");
            sb.Append("  \"a4NoteSize\": ").Append(Num(A4NoteSize)).Append(",\n");
            sb.Append("  \"a4ShowShop\": ").Append(A4ShowShop ? "true" : "false").Append(",\n");
            sb.Append("  \"a4ShowPlan\": ").Append(A4ShowPlan ? "true" : "false").Append(",\n");
            sb.Append("  \"a4ShowPrice\": ").Append(A4ShowPrice ? "true" : "false").Append(",\n");
            sb.Append("  \"a4ShowNote\": ").Append(A4ShowNote ? "true" : "false").Append(",\n");
            sb.Append("  \"a4Note1\": \"").Append(Json.Escape(A4Note1)).Append("\",\n");
            sb.Append("  \"a4Note2\": \"").Append(Json.Escape(A4Note2)).Append("\",\n");
            sb.Append("  \"btPlanScale\": ").Append(BtPlanScale).Append(",\n");
            sb.Append("  \"btCodeScale\": ").Append(BtCodeScale).Append(",\n");
            sb.Append("  \"btBoldCode\": ").Append(BtBoldCode ? "true" : "false").Append(",\n");
            sb.Append("  \"btFeed\": ").Append(BtFeed).Append(",\n");
            sb.Append("  \"btShowShop\": ").Append(BtShowShop ? "true" : "false").Append(",\n");
            sb.Append("  \"btShowNotice\": ").Append(BtShowNotice ? "true" : "false").Append(",\n");
            sb.Append("  \"btNotice1\": \"").Append(Json.Escape(BtNotice1)).Append("\",\n");
            // The last entry has no trailing comma, as JSON does not allow one before the closing
            // brace.
            sb.Append("  \"btNotice2\": \"").Append(Json.Escape(BtNotice2)).Append("\"\n");
            sb.Append("}\n");
            try { File.WriteAllText(FilePath(), sb.ToString()); } catch { }
        }

        /// <summary>
        /// Accepts a parsed double directly and otherwise parses the value's text with the
        /// invariant culture, falling back to def when the key is absent or the text isn't a
        /// number.
        /// </summary>
        static float F(object o, string k, float def) {
            object v = Json.Get(o, k);
            if (v == null) return def;
            if (v is double) return (float)(double)v;
            float f;
            return float.TryParse(v.ToString(), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out f) ? f : def;
        }
        /// <summary>
        /// Writes whole values without a fraction, e.g. 7f as "7" and 5.5f as "5.5", always with a
        /// '.' separator so F parses it back regardless of the machine's locale.
        /// </summary>
        static string Num(float f) {
            return f == Math.Floor(f) ? ((int)f).ToString(System.Globalization.CultureInfo.InvariantCulture)
                                      : f.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

}
