using Welremex;
using SQLitePCL;
using System;
using System.Linq;
using System.IO;

namespace Saving
{
    public class FileTableDB : IDisposable
    {
        readonly sqlite3 DataBase;
        readonly sqlite3_stmt begin_transaction;
        readonly sqlite3_stmt commit_transaction;
        readonly sqlite3_stmt insert_or_update_mapping;
        readonly sqlite3_stmt try_extract_mapping;

        public FileTableDB(string path)
        {
            var directory = Path.GetDirectoryName(path);
            // The folder is created first, because SQLite cannot open a file in a directory that
            // does not exist.
            Directory.CreateDirectory(directory);

            CheckResult(raw.sqlite3_open(path, out DataBase));
            CheckResult(raw.sqlite3_exec(DataBase, "PRAGMA journal_mode=WAL"));
            CheckResult(raw.sqlite3_exec(DataBase, "PRAGMA synchronous=1"));
            CheckResult(raw.sqlite3_exec(DataBase, "PRAGMA cache_size=-20000"));
            // The composite key on hash0 and hash1 is the conflict target of the upsert below, so
            // each key pair has one row.
            CheckResult(raw.sqlite3_exec(DataBase, "CREATE TABLE IF NOT EXISTS \"files\" (\"hash0\" INTEGER NOT NULL,\"hash1\" INTEGER NOT NULL,\"content0\" INTEGER NOT NULL,\"content1\" INTEGER NOT NULL,PRIMARY KEY(\"hash0\", \"hash1\"))"));
            CheckResult(raw.sqlite3_prepare_v2(DataBase, "INSERT INTO files (hash0, hash1, content0, content1) VALUES (?, ?, ?, ?) ON CONFLICT (hash0, hash1) DO UPDATE SET content0=excluded.content0, content1=excluded.content1", out insert_or_update_mapping));
            CheckResult(raw.sqlite3_prepare_v2(DataBase, "SELECT content0, content1 FROM files WHERE hash0=? AND hash1=?", out try_extract_mapping));
            CheckResult(raw.sqlite3_prepare_v2(DataBase, "BEGIN", out begin_transaction));
            CheckResult(raw.sqlite3_prepare_v2(DataBase, "COMMIT", out commit_transaction));
        }

        public void BeginTransaction()
        {
            CheckResult(raw.sqlite3_step(begin_transaction));
            CheckResult(raw.sqlite3_reset(begin_transaction));
        }

        public void CommitTransaction()
        {
            CheckResult(raw.sqlite3_step(commit_transaction));
            CheckResult(raw.sqlite3_reset(commit_transaction));
        }

        static void CheckResult(int val)
        {
            if (val == raw.SQLITE_OK) {
                return;
            }
            if (val == raw.SQLITE_DONE || val == raw.SQLITE_ROW) {
                return;
            }
            Log.WriteError($"FileTableDB unexpected result type: {val}");
        }

        /// <summary>
        /// Returns true with the stored pair when the key exists. Otherwise, including after an
        /// unexpected step result, it returns false with (0, 0).
        /// </summary>
        public bool TryGetEntry((ulong, ulong) hashKey, out (ulong, ulong) hashResult)
        {
            // SQLite integers are signed 64-bit, so each ulong is cast to long here and back on
            // read, and the bits survive the round trip. For example, ulong.MaxValue is stored as
            // -1 and read back as ulong.MaxValue.
            CheckResult(raw.sqlite3_bind_int64(try_extract_mapping, 1, (long)hashKey.Item1));
            CheckResult(raw.sqlite3_bind_int64(try_extract_mapping, 2, (long)hashKey.Item2));
            int result = raw.sqlite3_step(try_extract_mapping);
            switch (result) {
                case raw.SQLITE_ROW:
                    hashResult = (
                        (ulong)raw.sqlite3_column_int64(try_extract_mapping, 0),
                        (ulong)raw.sqlite3_column_int64(try_extract_mapping, 1)
                        );
                    CheckResult(raw.sqlite3_reset(try_extract_mapping));
                    return true;
                case raw.SQLITE_DONE:
                    hashResult = default;
                    CheckResult(raw.sqlite3_reset(try_extract_mapping));
                    return false;
                default:
                    Log.WriteError($"FileTable unexpected result type: {result}");
                    hashResult = default;
                    CheckResult(raw.sqlite3_reset(try_extract_mapping));
                    return false;
            }
        }

        /// <summary>
        /// Inserts the key or replaces the value of an existing key, so the last AddEntry for a key
        /// wins.
        /// </summary>
        public void AddEntry((ulong, ulong) hashKey, (ulong, ulong) hashValue)
        {
            CheckResult(raw.sqlite3_bind_int64(insert_or_update_mapping, 1, (long)hashKey.Item1));
            CheckResult(raw.sqlite3_bind_int64(insert_or_update_mapping, 2, (long)hashKey.Item2));
            CheckResult(raw.sqlite3_bind_int64(insert_or_update_mapping, 3, (long)hashValue.Item1));
            CheckResult(raw.sqlite3_bind_int64(insert_or_update_mapping, 4, (long)hashValue.Item2));
            CheckResult(raw.sqlite3_step(insert_or_update_mapping));
            CheckResult(raw.sqlite3_reset(insert_or_update_mapping));
        }

        /// <summary>
        /// Reflection collects each non-public instance field of type sqlite3_stmt and disposes it,
        /// so an added statement field is covered without editing this method. The connection is
        /// disposed last, after its statements.
        /// </summary>
        public void Dispose()
        {
            foreach (var sqlite3Stmt in this.GetType()
                .GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Where(field => field.FieldType == typeof(sqlite3_stmt))
                .Select(field => field.GetValue(this) as sqlite3_stmt)) {
                sqlite3Stmt.Dispose();
            }
            DataBase.Dispose();
        }
    }
}
