/*
 * Keeps one catalog as JSON in a single SQLite row, calling the system's winsqlite3.dll directly
 * through P/Invoke. LoadAsync and SaveAsync each run on a thread-pool task, open a fresh
 * connection, make sure the table exists, then read or upsert row 1. Both swallow failures, and a
 * failed load returns null. The nested Connection wraps the native handle: Open it, run Execute or
 * Query (each prepares, binds, steps and finalizes its own statement), then Dispose closes it.
 * RowReader reads text columns from the row Query is currently on.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using FendeTro.Models;

namespace FendeTro.Services
{
    // Saves the brain list in the browser database (garnono.db) as one JSON row, so
    // routing can start from a saved copy at once instead of asking the network first.
    // Uses winsqlite3.dll directly. It is already in the Windows folder, so nothing extra is added.
    public static class GeminiModelStore
    {
        // How to read the JSON, same rules as the rest of the app.
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// The file is created on first open because OpenFlags includes the create bit.
        /// </summary>
        private static string DbPath => Path.Combine(AppDataHelper.LocalFolderPath, "garnono.db");

        // One row, id is always 1, holding the whole catalog as JSON.
        private const string CreateTableSql =
            "CREATE TABLE IF NOT EXISTS gemini_models (id INTEGER PRIMARY KEY CHECK (id = 1), catalog TEXT NOT NULL, updated_at TEXT NOT NULL);";

        // A null if there is nothing saved yet, or if the saved copy cannot be read.
        public static Task<GeminiCatalog?> LoadAsync() => Task.Run(() =>
        {
            try
            {
                using var db = Connection.Open(DbPath);
                // Runs on every open, so a first run or a missing table still works, and IF NOT
                // EXISTS makes repeats do nothing.
                db.Execute(CreateTableSql);

                string? json = null;
                string? updatedAt = null;
                // The CHECK on id allows only row 1, so the callback runs at most once; with no
                // row, json stays null and the method returns null.
                db.Query("SELECT catalog, updated_at FROM gemini_models WHERE id = 1;",
                    row => { json = row.GetString(0); updatedAt = row.GetString(1); });

                if (json == null) return null;
                var catalog = JsonSerializer.Deserialize<GeminiCatalog>(json, JsonOptions);
                // A timestamp that does not parse is not applied, and the catalog is still
                // returned.
                if (catalog != null && updatedAt != null &&
                    DateTimeOffset.TryParse(updatedAt, out var when))
                {
                    catalog.UpdatedAt = when;
                }
                return catalog;
            }
            catch
            {
                return null;
            }
        });

        public static Task SaveAsync(GeminiCatalog catalog) => Task.Run(() =>
        {
            try
            {
                // An existing timestamp is kept, and only a missing one becomes now. This sets the
                // value on the caller's object.
                catalog.UpdatedAt ??= DateTimeOffset.UtcNow;
                var json = JsonSerializer.Serialize(catalog, JsonOptions);

                using var db = Connection.Open(DbPath);
                db.Execute(CreateTableSql);
                // The first save inserts row 1, and later saves overwrite both columns through
                // excluded, so the table never holds more than one row. The "O" round-trip format
                // lets TryParse in LoadAsync restore the same instant.
                db.Execute(
                    "INSERT INTO gemini_models (id, catalog, updated_at) VALUES (1, ?, ?) " +
                    "ON CONFLICT(id) DO UPDATE SET catalog = excluded.catalog, updated_at = excluded.updated_at;",
                    json, catalog.UpdatedAt.Value.ToString("O"));
            }
            catch
            {
                // a save that fails is not fatal, the next try will save again
            }
        });

        // ----------- sqlite3 through winsqlite3.dll -----------

        private const int SQLITE_OK = 0;
        private const int SQLITE_ROW = 100;
        private const int OpenFlags = 6; // SQLITE_OPEN_READWRITE(2) | SQLITE_OPEN_CREATE(4)
        /// <summary>
        /// A destructor of -1 tells SQLite to copy the bound text at once, because the marshalled
        /// UTF-8 buffer is freed when the call returns.
        /// </summary>
        private static readonly IntPtr SQLITE_TRANSIENT = new IntPtr(-1);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int sqlite3_open_v2(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string filename, out IntPtr db, int flags,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string? vfs);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int sqlite3_prepare_v2(
            IntPtr db, [MarshalAs(UnmanagedType.LPUTF8Str)] string sql, int sqlBytes,
            out IntPtr statement, IntPtr tail);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int sqlite3_bind_text(
            IntPtr statement, int index, [MarshalAs(UnmanagedType.LPUTF8Str)] string value, int length, IntPtr destructor);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int sqlite3_step(IntPtr statement);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int sqlite3_finalize(IntPtr statement);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern IntPtr sqlite3_column_text(IntPtr statement, int column);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int sqlite3_close(IntPtr db);

        internal sealed class Connection : IDisposable
        {
            private IntPtr _handle;

            private Connection(IntPtr handle) { _handle = handle; }

            public static Connection Open(string path)
            {
                // SQLite can hand back a handle even when opening fails, so it is closed before
                // throwing.
                if (sqlite3_open_v2(path, out var handle, OpenFlags, null) != SQLITE_OK)
                {
                    if (handle != IntPtr.Zero) sqlite3_close(handle);
                    throw new InvalidOperationException("The database could not be opened.");
                }
                return new Connection(handle);
            }

            // Runs a statement with its ? placeholders bound from the given values, in order.
            public void Execute(string sql, params string[] values)
            {
                // A length of -1 makes SQLite read the SQL up to its terminator. Only the first
                // statement is prepared, because the tail is not read.
                if (sqlite3_prepare_v2(_handle, sql, -1, out var statement, IntPtr.Zero) != SQLITE_OK)
                    throw new InvalidOperationException("The statement could not be prepared.");
                try
                {
                    for (var i = 0; i < values.Length; i++)
                        sqlite3_bind_text(statement, i + 1, values[i], -1, SQLITE_TRANSIENT);
                    sqlite3_step(statement);
                }
                finally
                {
                    sqlite3_finalize(statement);
                }
            }

            // Runs a query and calls readRow once for each row returned.
            public void Query(string sql, Action<RowReader> readRow)
            {
                if (sqlite3_prepare_v2(_handle, sql, -1, out var statement, IntPtr.Zero) != SQLITE_OK)
                    throw new InvalidOperationException("The statement could not be prepared.");
                try
                {
                    // One reader serves every row and reads whichever row the statement is on, so
                    // it is only valid inside readRow.
                    var row = new RowReader(statement);
                    while (sqlite3_step(statement) == SQLITE_ROW)
                        readRow(row);
                }
                finally
                {
                    // Finalize runs even when readRow throws, so the statement never outlives the
                    // call.
                    sqlite3_finalize(statement);
                }
            }

            public void Dispose()
            {
                if (_handle != IntPtr.Zero)
                {
                    sqlite3_close(_handle);
                    // Zeroing the handle makes a second Dispose do nothing.
                    _handle = IntPtr.Zero;
                }
            }
        }

        internal sealed class RowReader
        {
            private readonly IntPtr _statement;
            public RowReader(IntPtr statement) { _statement = statement; }

            public string? GetString(int column)
            {
                var ptr = sqlite3_column_text(_statement, column);
                // The text pointer belongs to SQLite and is valid only until the next step or
                // finalize, so it is copied into a managed string at once; a NULL column gives
                // null.
                return ptr == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(ptr);
            }
        }
    }
}
