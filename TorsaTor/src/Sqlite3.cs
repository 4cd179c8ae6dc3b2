/*
 * Calls the system SQLite library through P/Invoke and wraps its C calls in a few .NET methods.
 * Open returns a connection handle that the caller owns and must pass to Close. Exec and Query
 * each prepare a statement, bind the arguments to its ? placeholders in order, step it, and always
 * finalize it. SQL text and paths go in as NUL-terminated UTF-8, and SQLite errors come back as
 * exceptions carrying SQLite's own message.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace TorsaTor {
    public static class Sqlite3 {
        // Microsoft's built-in SQLite — ships with Windows 10/11, zero install
        private const string DLL = "winsqlite3.dll";
        /// <summary>
        /// SQLite result codes; a step returns ROW for each result row and DONE when it has
        /// finished.
        /// </summary>
        public const int SQLITE_OK = 0, SQLITE_ROW = 100, SQLITE_DONE = 101;
        /// <summary>
        /// SQLite's fundamental column types, as reported by sqlite3_column_type.
        /// </summary>
        public const int SQLITE_INTEGER = 1, SQLITE_FLOAT = 2, SQLITE_TEXT = 3, SQLITE_BLOB = 4, SQLITE_NULL = 5;
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_open_v2(byte[] filename, out IntPtr db, int flags, IntPtr vfs);
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_close(IntPtr db);
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_exec(IntPtr db, byte[] sql, IntPtr cb, IntPtr arg, out IntPtr errmsg);
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern void sqlite3_free(IntPtr p);
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr sqlite3_errmsg(IntPtr db);
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_prepare_v2(IntPtr db, byte[] sql, int n, out IntPtr stmt, out IntPtr tail);
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_bind_text(IntPtr stmt, int idx, byte[] val, int n, IntPtr destructor);
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_bind_int64(IntPtr stmt, int idx, long val);
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_bind_null(IntPtr stmt, int idx);
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_step(IntPtr stmt);
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_reset(IntPtr stmt);
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_clear_bindings(IntPtr stmt);
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_finalize(IntPtr stmt);
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_column_count(IntPtr stmt);
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_column_type(IntPtr stmt, int col);
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr sqlite3_column_text(IntPtr stmt, int col);
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_column_bytes(IntPtr stmt, int col);
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern long sqlite3_column_int64(IntPtr stmt, int col);
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern double sqlite3_column_double(IntPtr stmt, int col);
        /// <summary>
        /// READWRITE|CREATE opens the file or creates it if missing; FULLMUTEX selects SQLite's
        /// serialized mode, in which one handle may be used from several threads.
        /// </summary>
        private const int SQLITE_OPEN_READWRITE = 0x00000002, SQLITE_OPEN_CREATE = 0x00000004,
                          SQLITE_OPEN_FULLMUTEX = 0x00010000;

        /// <summary>
        /// NUL-terminated form for C-string arguments: paths and SQL passed with length -1.
        /// </summary>
        private static byte[] U8(string s) { return Encoding.UTF8.GetBytes((s ?? "") + "\0"); }
        /// <summary>
        /// No terminator here; bind_text is given the exact byte length instead.
        /// </summary>
        private static byte[] U8Raw(string s) { return Encoding.UTF8.GetBytes(s ?? ""); }
        // SQLITE_TRANSIENT (-1): bind texts are copied by SQLite, safe for the
        // temporary pointers we pass
        private static readonly IntPtr SQLITE_TRANSIENT = new IntPtr(-1);

        public static int Open(string path, out IntPtr db) {
            db = IntPtr.Zero;
            // Returns SQLite's result code rather than throwing. SQLite may still set a handle
            // when opening fails, so Close it either way.
            return sqlite3_open_v2(U8(path), out db, SQLITE_OPEN_READWRITE | SQLITE_OPEN_CREATE | SQLITE_OPEN_FULLMUTEX, IntPtr.Zero);
        }
        /// <summary>
        /// A zero handle is ignored and close errors are swallowed.
        /// </summary>
        public static void Close(IntPtr db) { if (db != IntPtr.Zero) { try { sqlite3_close(db); } catch {} } }
        /// <summary>
        /// Never returns; callers depend on that, since code after a failed prepare or step does
        /// not run.
        /// </summary>
        private static void Throw(IntPtr db, string what) {
            string msg = "";
            try { msg = Marshal.PtrToStringAnsi(sqlite3_errmsg(db)); } catch {}
            throw new Exception("sqlite " + what + ": " + msg);
        }
        public static void Exec(IntPtr db, string sql) {
            IntPtr err;
            // Unlike the overload with args, sqlite3_exec runs every statement in sql, in order.
            int rc = sqlite3_exec(db, U8(sql), IntPtr.Zero, IntPtr.Zero, out err);
            if (rc != SQLITE_OK) {
                // The message is allocated by SQLite, so it is copied into a .NET string before
                // sqlite3_free releases it.
                string m = err == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(err);
                if (err != IntPtr.Zero) sqlite3_free(err);
                throw new Exception("sqlite exec: " + m);
            }
        }
        private static void Bind(IntPtr db, IntPtr stmt, object[] args) {
            if (args == null) return;
            for (int i = 0; i < args.Length; i++) {
                object v = args[i];
                // SQLite parameters are 1-based: args[0] fills the first ?.
                int idx = i + 1;
                if (v == null) { sqlite3_bind_null(stmt, idx); continue; }
                if (v is string) {
                    byte[] b = U8Raw((string)v);
                    sqlite3_bind_text(stmt, idx, b, b.Length, SQLITE_TRANSIENT);
                } else if (v is bool) {
                    // Booleans are stored as integers 1 and 0.
                    sqlite3_bind_int64(stmt, idx, ((bool)v) ? 1 : 0);
                } else if (v is int) {
                    sqlite3_bind_int64(stmt, idx, (int)v);
                } else if (v is long) {
                    sqlite3_bind_int64(stmt, idx, (long)v);
                } else {
                    long lv;
                    // Other types go through their ToString form under the current culture: a
                    // short or a double 2.0 ("2") binds as an integer, while 2.5 binds as text.
                    if (long.TryParse(v.ToString(), out lv)) { sqlite3_bind_int64(stmt, idx, lv); continue; }
                    byte[] b = U8Raw(v.ToString());
                    sqlite3_bind_text(stmt, idx, b, b.Length, SQLITE_TRANSIENT);
                }
            }
        }
        // run a statement (no result rows). args per ? placeholder.
        public static void Exec(IntPtr db, string sql, object[] args) {
            IntPtr st, tail;
            // With length -1 SQLite reads up to the NUL, and only the first statement in sql is
            // compiled; any text after it is left unrun.
            int rc = sqlite3_prepare_v2(db, U8(sql), -1, out st, out tail);
            if (rc != SQLITE_OK || st == IntPtr.Zero) Throw(db, "prepare");
            try {
                Bind(db, st, args);
                rc = sqlite3_step(st);
                // A ROW result is accepted too, so a statement that returns rows runs only up to
                // its first row.
                if (rc != SQLITE_DONE && rc != SQLITE_ROW) Throw(db, "step");
            } finally { sqlite3_finalize(st); }
        }
        // run a query; returns rows as object[] (string/number/null)
        public static List<object[]> Query(IntPtr db, string sql, object[] args) {
            var rows = new List<object[]>();
            IntPtr st, tail;
            int rc = sqlite3_prepare_v2(db, U8(sql), -1, out st, out tail);
            if (rc != SQLITE_OK || st == IntPtr.Zero) Throw(db, "prepare");
            try {
                Bind(db, st, args);
                // Read once before stepping; every row array gets this many slots, and a statement
                // with no columns gives empty arrays.
                int colCount = sqlite3_column_count(st);
                while ((rc = sqlite3_step(st)) == SQLITE_ROW) {
                    object[] row = new object[colCount];
                    for (int c = 0; c < colCount; c++) {
                        int t = sqlite3_column_type(st, c);
                        if (t == SQLITE_NULL) { row[c] = null; continue; }
                        // Integers come back boxed as long and floats as double.
                        if (t == SQLITE_INTEGER) { row[c] = sqlite3_column_int64(st, c); continue; }
                        if (t == SQLITE_FLOAT) { row[c] = sqlite3_column_double(st, c); continue; }
                        // TEXT and BLOB columns both arrive here and are decoded as UTF-8 strings.
                        IntPtr p = sqlite3_column_text(st, c);
                        int len = sqlite3_column_bytes(st, c);
                        // An empty value becomes "" rather than null; only SQL NULL gives null.
                        if (p == IntPtr.Zero || len <= 0) { row[c] = ""; continue; }
                        byte[] b = new byte[len];
                        Marshal.Copy(p, b, 0, len);
                        row[c] = Encoding.UTF8.GetString(b);
                    }
                    rows.Add(row);
                }
                // Any end other than DONE throws, and the rows gathered so far are lost.
                if (rc != SQLITE_DONE) Throw(db, "step");
            } finally { sqlite3_finalize(st); }
            return rows;
        }
    }
}
