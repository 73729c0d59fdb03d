namespace Gallato
{
    // 仅用系统自带的 winsqlite3.dll。
    internal static class NativeSqlite
    {
        [System.Runtime.InteropServices.DllImport("winsqlite3.dll", EntryPoint = "sqlite3_open_v2", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern int sqlite3_open_v2(byte[] filename, out System.IntPtr database, int flags, System.IntPtr vfs);
        [System.Runtime.InteropServices.DllImport("winsqlite3.dll", EntryPoint = "sqlite3_close", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern int sqlite3_close(System.IntPtr database);
        [System.Runtime.InteropServices.DllImport("winsqlite3.dll", EntryPoint = "sqlite3_prepare_v2", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern int sqlite3_prepare_v2(System.IntPtr database, byte[] sql, int length, out System.IntPtr statement, System.IntPtr tail);
        [System.Runtime.InteropServices.DllImport("winsqlite3.dll", EntryPoint = "sqlite3_step", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern int sqlite3_step(System.IntPtr statement);
        [System.Runtime.InteropServices.DllImport("winsqlite3.dll", EntryPoint = "sqlite3_column_text", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern System.IntPtr sqlite3_column_text(System.IntPtr statement, int column);
        [System.Runtime.InteropServices.DllImport("winsqlite3.dll", EntryPoint = "sqlite3_column_bytes", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern int sqlite3_column_bytes(System.IntPtr statement, int column);
        [System.Runtime.InteropServices.DllImport("winsqlite3.dll", EntryPoint = "sqlite3_finalize", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern int sqlite3_finalize(System.IntPtr statement);
        [System.Runtime.InteropServices.DllImport("winsqlite3.dll", EntryPoint = "sqlite3_busy_timeout", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern int sqlite3_busy_timeout(System.IntPtr database, int milliseconds);

        /// <summary>
        /// The NUL terminator is appended for native calls that expect C strings.
        /// </summary>
        static byte[] Utf8(string text) { return System.Text.Encoding.UTF8.GetBytes(text + "\0"); }

        // 返回 is_current 项的 id；无行时返回 null，多于一行时抛出。
        internal static string QueryCurrent(string path)
        {
            System.IntPtr database = System.IntPtr.Zero, statement = System.IntPtr.Zero;
            try
            {
                // Flag 1 opens the database read-only, so this path never writes to the tool's
                // database. Flag 0x6 in CreateFixture opens it read-write and creates it if
                // needed.
                if (sqlite3_open_v2(Utf8(path), out database, 1, System.IntPtr.Zero) != 0) throw new System.InvalidOperationException();
                // This waits up to 1.5 s if the tool holds a lock, rather than failing at once.
                sqlite3_busy_timeout(database, 1500);
                var sql = Utf8("SELECT id FROM providers WHERE app_type='codex' AND is_current=1 LIMIT 2");
                // The length passed excludes the trailing NUL that Utf8 appends.
                if (sqlite3_prepare_v2(database, sql, sql.Length - 1, out statement, System.IntPtr.Zero) != 0) throw new System.InvalidOperationException();
                int step = sqlite3_step(statement);
                // In SQLite, 101 means done and 100 means a row is ready. Done on the first step
                // means no current entry, which returns null.
                if (step == 101) return null;
                if (step != 100) throw new System.InvalidOperationException();
                int length = sqlite3_column_bytes(statement, 0);
                // The id is copied as raw UTF-8 bytes, bounded to 1–512. An empty id or an
                // oversized one is treated as a read failure rather than trusted.
                if (length < 1 || length > 512) throw new System.InvalidOperationException();
                var bytes = new byte[length];
                System.Runtime.InteropServices.Marshal.Copy(sqlite3_column_text(statement, 0), bytes, 0, length);
                // A second step must report done (101). A second row means more than one current
                // entry, which counts as unreadable. The query's LIMIT 2 exists so this check can
                // see that row.
                if (sqlite3_step(statement) != 101) throw new System.InvalidOperationException();
                return System.Text.Encoding.UTF8.GetString(bytes);
            }
            finally
            {
                // Finalize comes before close, so close is not left with an unfinalized statement
                // on either the success path or the error path.
                if (statement != System.IntPtr.Zero) sqlite3_finalize(statement);
                if (database != System.IntPtr.Zero) sqlite3_close(database);
            }
        }

        // 测试夹具辅助：按分号拆分并执行静态 SQL。
        internal static void CreateFixture(string path, string sqlText)
        {
            System.IntPtr database = System.IntPtr.Zero;
            try
            {
                if (sqlite3_open_v2(Utf8(path), out database, 0x6, System.IntPtr.Zero) != 0) throw new System.InvalidOperationException();
                foreach (var part in sqlText.Split(';'))
                {
                    if (string.IsNullOrWhiteSpace(part)) continue;
                    System.IntPtr statement = System.IntPtr.Zero;
                    try
                    {
                        var bytes = Utf8(part);
                        if (sqlite3_prepare_v2(database, bytes, bytes.Length - 1, out statement, System.IntPtr.Zero) != 0 || sqlite3_step(statement) != 101) throw new System.InvalidOperationException();
                    }
                    finally { if (statement != System.IntPtr.Zero) sqlite3_finalize(statement); }
                }
            }
            finally { if (database != System.IntPtr.Zero) sqlite3_close(database); }
        }
    }
}
