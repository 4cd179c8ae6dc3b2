/*
 * Keeps per-router voucher rows, archived vouchers and per-router key/value sync marks in one
 * SQLite file under the user's roaming application data folder. Each reading or writing method
 * first checks Available, which opens the file once through Ensure and creates the schema. Each
 * statement then runs under the same lock, so only one thread uses the single connection handle at
 * a time. Writes that touch several rows are wrapped in BEGIN IMMEDIATE and COMMIT, and roll back
 * on any exception. Reads turn raw column values into Ticket objects through Str and Lng, which
 * map nulls and unparsable values to empty strings and zero.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TorsaTor
{
    // Embedded per-router voucher store backed by sqlite3, with incremental row I/O.
    // Every method is fail-safe and returns false / empty when the database is unavailable,
    // so callers can always fall back to the TicketCache path.
    public static class LocalDb
    {
        /// <summary>
        /// Serializes Ensure and every statement on db, because all callers share the one native
        /// handle.
        /// </summary>
        static readonly object gate = new object();
        /// <summary>
        /// Assigned once by Ensure after a successful open and not closed anywhere in this class.
        /// </summary>
        static IntPtr db = IntPtr.Zero;
        // volatile, so a thread taking the lock-free path in Ensure also sees db and ok, set before it.
        static volatile bool tried;
        static bool ok;

        /// <summary>
        /// Recomputed on each call from the current user's roaming application data folder.
        /// </summary>
        public static string DbPath
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                          "TorsaTor");
                return Path.Combine(dir, "local.db");
            }
        }

        /// <summary>
        /// The first read of this property performs the open, so any caller may be the one that
        /// pays for it.
        /// </summary>
        public static bool Available { get { Ensure(); return ok; } }

        static void Ensure()
        {
            // Fast path without the lock: once tried is set, Ensure returns at once. tried is set
            // only when the open has finished (finally below), so a second thread waits on the
            // lock instead of reading ok while the open is still running; a failed open is never
            // retried in this process and Available stays false.
            if (tried) return;
            lock (gate)
            {
                if (tried) return;
                try
                {
                    string path = DbPath;
                    string dir = Path.GetDirectoryName(path);
                    // SQLite does not create missing folders, so the directory must exist before
                    // Open.
                    if (!String.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    IntPtr p;
                    int rc = Sqlite3.Open(path, out p);
                    // This return runs inside the try, so the finally still sets tried and a
                    // failed open is not retried.
                    if (rc != 0 || p == IntPtr.Zero) { ok = false; return; }
                    db = p;
                    try { Sqlite3.Exec(db, "PRAGMA journal_mode=WAL;"); } catch { }
                    try { Sqlite3.Exec(db, "PRAGMA synchronous=NORMAL;"); } catch { }
                    // If any CREATE statement throws, the catch below leaves ok false, so
                    // Available reports false even though db is set.
                    Schema();
                    ok = true;
                }
                catch { ok = false; }
                finally { tried = true; }
            }
        }

        // Table / index DDL.
        static void Schema()
        {
            // The primary key (router, code) lets the same code exist under different routers;
            // INSERT OR REPLACE on an existing pair overwrites the whole row.
            Sqlite3.Exec(db,
                "CREATE TABLE IF NOT EXISTS vouchers (" +
                " router TEXT NOT NULL, code TEXT NOT NULL, plan_id TEXT, plan_name TEXT, price INTEGER," +
                " server TEXT, length INTEGER, code_type TEXT, print_output TEXT, validity_minutes INTEGER," +
                " plan_profile TEXT, data_limit_mb INTEGER, created_at INTEGER, activation INTEGER," +
                " expires_at INTEGER, disabled INTEGER, updated_at INTEGER, PRIMARY KEY(router, code));");
            Sqlite3.Exec(db, "CREATE INDEX IF NOT EXISTS ix_v_router ON vouchers(router);");
            // Serves Load's per-router ORDER BY created_at and the created_at range in OldUnused.
            Sqlite3.Exec(db, "CREATE INDEX IF NOT EXISTS ix_v_created ON vouchers(router, created_at);");
            // Matches the disabled and activation filters that OldUnused applies per router.
            Sqlite3.Exec(db, "CREATE INDEX IF NOT EXISTS ix_v_status ON vouchers(router, disabled, activation);");
            Sqlite3.Exec(db,
                "CREATE TABLE IF NOT EXISTS archive (" +
                " router TEXT NOT NULL, code TEXT NOT NULL, plan_name TEXT, price INTEGER," +
                " reason TEXT, archived_at INTEGER, PRIMARY KEY(router, code));");
            // Holds full_sync_at and delta_sync_at, written by SaveAll and Merge, plus any key
            // given to MetaSet.
            Sqlite3.Exec(db,
                "CREATE TABLE IF NOT EXISTS meta (" +
                " router TEXT NOT NULL, k TEXT NOT NULL, v TEXT, PRIMARY KEY(router, k));");
        }

        /// <summary>
        /// Milliseconds since the Unix epoch in UTC; this is the unit for updated_at, archived_at
        /// and the sync marks.
        /// </summary>
        static long NowMs() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds; }

        /// <summary>
        /// The 17 placeholders must stay in the order InsertRow supplies its values, with
        /// updated_at last.
        /// </summary>
        const string UPSERT = "INSERT OR REPLACE INTO vouchers(router, code, plan_id, plan_name, price," +
            " server, length, code_type, print_output, validity_minutes, plan_profile, data_limit_mb," +
            " created_at, activation, expires_at, disabled, updated_at)" +
            " VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)";
        /// <summary>
        /// The column order must match the indices FromRow reads, r[0] through r[14]; router and
        /// updated_at are left out.
        /// </summary>
        const string COLS = "code, plan_id, plan_name, price, server, length, code_type, print_output," +
            " validity_minutes, plan_profile, data_limit_mb, created_at, activation, expires_at, disabled";

        // ---- meta (sync watermarks) ----

        public static string MetaGet(string router, string key)
        {
            if (!Available) return null;
            lock (gate)
            {
                try
                {
                    List<object[]> rows = Sqlite3.Query(db, "SELECT v FROM meta WHERE router=? AND k=?",
                        new object[] { router, key });
                    if (rows.Count == 0) return null;
                    // Values are returned as text; a stored NULL gives null, the same as a missing
                    // key.
                    return rows[0][0] == null ? null : rows[0][0].ToString();
                }
                catch { return null; }
            }
        }

        public static void MetaSet(string router, string key, string val)
        {
            if (!Available) return;
            lock (gate)
            {
                // INSERT OR REPLACE on the (router, k) key overwrites any earlier value for that
                // key.
                try { Sqlite3.Exec(db, "INSERT OR REPLACE INTO meta(router, k, v) VALUES(?,?,?)",
                    new object[] { router, key, val }); }
                catch { }
            }
        }

        /// <summary>
        /// Integer fields are widened to long before binding, Disabled is stored as 1 or 0, and
        /// CodeType and PrintOutput are stored by their Short form, which FromRow reads back with
        /// OfShort.
        /// </summary>
        static void InsertRow(string router, Ticket t, string sql, long now)
        {
            Sqlite3.Exec(db, sql, new object[] {
                router, t.Code, t.PlanId, t.PlanName, (long)t.Price, t.Server, (long)t.Length,
                t.CodeType.Short, t.PrintOutput.Short, (long)t.ValidityMinutes, t.PlanProfile,
                (long)t.DataLimitMb, t.CreatedAt, t.Activation, t.ExpiresAt, t.Disabled ? 1L : 0L, now });
        }

        // ---- writes ----

        // Replace this router's entire set atomically and mark it fully synced.
        public static bool SaveAll(string router, List<Ticket> tickets)
        {
            if (!Available) return false;
            lock (gate)
            {
                try
                {
                    // BEGIN IMMEDIATE takes the write lock at the start, so the delete, the
                    // inserts and the sync mark commit together or not at all.
                    Sqlite3.Exec(db, "BEGIN IMMEDIATE;");
                    // Clearing the router's rows first removes codes that are absent from the new
                    // list; a code listed twice ends up as its last occurrence.
                    Sqlite3.Exec(db, "DELETE FROM vouchers WHERE router=?", new object[] { router });
                    long now = NowMs();
                    for (int i = 0; i < tickets.Count; i++) InsertRow(router, tickets[i], UPSERT, now);
                    Sqlite3.Exec(db, "INSERT OR REPLACE INTO meta(router,k,v) VALUES(?,?,?)",
                        new object[] { router, "full_sync_at", now.ToString() });
                    Sqlite3.Exec(db, "COMMIT;");
                    return true;
                }
                catch { try { Sqlite3.Exec(db, "ROLLBACK;"); } catch { } return false; }
            }
        }

        // Reconcile against a snapshot: upsert everything seen, delete rows no longer on the router.
        public static bool Merge(string router, List<Ticket> seen)
        {
            if (!Available) return false;
            lock (gate)
            {
                try
                {
                    Sqlite3.Exec(db, "BEGIN IMMEDIATE;");
                    long now = NowMs();
                    // Collects the codes written in this pass; for example, with A, B and C stored
                    // and a snapshot of A and C, the loop below deletes only B.
                    HashSet<string> seenCodes = new HashSet<string>();
                    for (int i = 0; i < seen.Count; i++)
                    {
                        InsertRow(router, seen[i], UPSERT, now);
                        seenCodes.Add(seen[i].Code);
                    }
                    List<object[]> codes = Sqlite3.Query(db, "SELECT code FROM vouchers WHERE router=?",
                        new object[] { router });
                    for (int i = 0; i < codes.Count; i++)
                    {
                        // A NULL code is compared as an empty string, so the delete below binds an
                        // empty string rather than NULL.
                        string c = codes[i][0] == null ? "" : codes[i][0].ToString();
                        if (!seenCodes.Contains(c)) Sqlite3.Exec(db, "DELETE FROM vouchers WHERE router=? AND code=?",
                            new object[] { router, c });
                    }
                    Sqlite3.Exec(db, "INSERT OR REPLACE INTO meta(router,k,v) VALUES(?,?,?)",
                        new object[] { router, "delta_sync_at", now.ToString() });
                    Sqlite3.Exec(db, "COMMIT;");
                    return true;
                }
                catch { try { Sqlite3.Exec(db, "ROLLBACK;"); } catch { } return false; }
            }
        }

        // Upsert rows without touching anything else.
        public static bool Add(string router, List<Ticket> tickets)
        {
            // An empty list returns false without opening a transaction, so false here does not
            // always mean a failure.
            if (!Available || tickets.Count == 0) return false;
            lock (gate)
            {
                try
                {
                    Sqlite3.Exec(db, "BEGIN IMMEDIATE;");
                    long now = NowMs();
                    for (int i = 0; i < tickets.Count; i++) InsertRow(router, tickets[i], UPSERT, now);
                    Sqlite3.Exec(db, "COMMIT;");
                    return true;
                }
                catch { try { Sqlite3.Exec(db, "ROLLBACK;"); } catch { } return false; }
            }
        }

        // Drop one voucher.
        public static bool Remove(string router, string code)
        {
            if (!Available) return false;
            lock (gate)
            {
                // True means the statement ran, including when no row matched the code.
                try { Sqlite3.Exec(db, "DELETE FROM vouchers WHERE router=? AND code=?",
                        new object[] { router, code }); return true; }
                catch { return false; }
            }
        }

        // ---- reads ----

        static Ticket FromRow(object[] r)
        {
            Ticket t = new Ticket();
            // Id is set to the code because no separate id column is stored.
            t.Code = Str(r[0]); t.Id = t.Code;
            t.PlanId = Str(r[1]); t.PlanName = Str(r[2]); t.Price = (int)Lng(r[3]);
            t.Server = Str(r[4]); t.Length = (int)Lng(r[5]);
            t.CodeType = TicketCodeType.OfShort(Str(r[6]));
            t.PrintOutput = PrintOutput.OfShort(Str(r[7]));
            t.ValidityMinutes = (int)Lng(r[8]); t.PlanProfile = Str(r[9]); t.DataLimitMb = (int)Lng(r[10]);
            t.CreatedAt = Lng(r[11]); t.Activation = Lng(r[12]); t.ExpiresAt = Lng(r[13]);
            // Any nonzero stored value counts as disabled.
            t.Disabled = (Lng(r[14]) != 0L);
            return t;
        }

        // Every ticket for a router, newest first.
        public static List<Ticket> Load(string router)
        {
            List<Ticket> outList = new List<Ticket>();
            // An unavailable database, a failed query and a router with no rows all return an
            // empty list.
            if (!Available) return outList;
            lock (gate)
            {
                try
                {
                    List<object[]> rows = Sqlite3.Query(db,
                        "SELECT " + COLS + " FROM vouchers WHERE router=? ORDER BY created_at DESC",
                        new object[] { router });
                    for (int i = 0; i < rows.Count; i++) outList.Add(FromRow(rows[i]));
                }
                catch { }
            }
            return outList;
        }

        public static int Count(string router)
        {
            // -1 marks an unavailable database or a failed query, so callers can tell it apart
            // from an empty router, which gives 0.
            if (!Available) return -1;
            lock (gate)
            {
                try
                {
                    List<object[]> rows = Sqlite3.Query(db, "SELECT COUNT(*) FROM vouchers WHERE router=?",
                        new object[] { router });
                    if (rows.Count == 0) return 0;
                    // COUNT(*) comes back as an integer that Lng reads as a long before the
                    // narrowing cast.
                    return (int)Lng(rows[0][0]);
                }
                catch { return -1; }
            }
        }

        // ---- archive ----

        public class OldVoucher
        {
            public string Code = "";
            public string PlanName = "";
            public int Price;
            public long CreatedAt;
        }

        /// <summary>
        /// Selects rows that are not disabled, never activated and have a known creation time
        /// before cutoffMs; with a cutoff of now minus 90 days, a 100-day-old unused voucher
        /// qualifies, while one with created_at 0 never does.
        /// </summary>
        public static List<OldVoucher> OldUnused(string router, long cutoffMs)
        {
            List<OldVoucher> outList = new List<OldVoucher>();
            if (!Available) return outList;
            lock (gate)
            {
                try
                {
                    List<object[]> rows = Sqlite3.Query(db,
                        "SELECT code, plan_name, price, created_at FROM vouchers WHERE router=? AND disabled=0 AND" +
                        " activation=0 AND created_at>0 AND created_at<?",
                        new object[] { router, cutoffMs });
                    for (int i = 0; i < rows.Count; i++)
                    {
                        OldVoucher ov = new OldVoucher();
                        ov.Code = Str(rows[i][0]); ov.PlanName = Str(rows[i][1]);
                        ov.Price = (int)Lng(rows[i][2]); ov.CreatedAt = Lng(rows[i][3]);
                        outList.Add(ov);
                    }
                }
                catch { }
            }
            return outList;
        }

        // Move rows to the archive and delete them from the live set, atomically.
        public static void Archive(string router, List<OldVoucher> items, string reason)
        {
            if (!Available || items.Count == 0) return;
            lock (gate)
            {
                try
                {
                    Sqlite3.Exec(db, "BEGIN IMMEDIATE;");
                    long now = NowMs();
                    for (int i = 0; i < items.Count; i++)
                    {
                        // All rows in one call share the same reason and archived_at; re-archiving
                        // a code replaces its earlier archive row.
                        Sqlite3.Exec(db,
                            "INSERT OR REPLACE INTO archive(router, code, plan_name, price, reason, archived_at)" +
                            " VALUES(?,?,?,?,?,?)",
                            new object[] { router, items[i].Code, items[i].PlanName, (long)items[i].Price,
                                reason, now });
                        // The live row is deleted in the same transaction, so a voucher never sits
                        // in both tables after a commit.
                        Sqlite3.Exec(db, "DELETE FROM vouchers WHERE router=? AND code=?",
                            new object[] { router, items[i].Code });
                    }
                    // Nothing is returned, so callers cannot tell a committed batch from a
                    // rolled-back one.
                    Sqlite3.Exec(db, "COMMIT;");
                }
                catch { try { Sqlite3.Exec(db, "ROLLBACK;"); } catch { } }
            }
        }

        public static int ArchiveCount(string router)
        {
            if (!Available) return -1;
            lock (gate)
            {
                try
                {
                    List<object[]> rows = Sqlite3.Query(db, "SELECT COUNT(*) FROM archive WHERE router=?",
                        new object[] { router });
                    // Uses the same -1 and 0 conventions as Count, but for archived rows.
                    return rows.Count == 0 ? 0 : (int)Lng(rows[0][0]);
                }
                catch { return -1; }
            }
        }

        // ---- helpers ----
        static string Str(object o) { return o == null ? "" : o.ToString(); }
        /// <summary>
        /// Integers from the query come through the long branch; other values are parsed as text,
        /// so "42" gives 42 while "4.5", an empty string or a null gives 0.
        /// </summary>
        static long Lng(object o)
        {
            if (o == null) return 0L;
            if (o is long) return (long)o;
            long v;
            return long.TryParse(o.ToString(), out v) ? v : 0L;
        }
    }
}
