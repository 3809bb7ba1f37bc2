using Welremex;
using SQLitePCL;
using System;
using BlockEntities;

namespace Saving
{
    public class ChunksDB : IDisposable
    {
        public readonly sqlite3 DataBase;
        public readonly sqlite3_stmt insert_or_update_chunk;
        public readonly sqlite3_stmt begin_transaction;
        public readonly sqlite3_stmt commit_transaction;
        public readonly sqlite3_stmt select_start_load_chunks;
        public readonly sqlite3_stmt find_chunk;

        public ChunksDB(string path)
        {
            CheckResult(raw.sqlite3_open(path, out DataBase));
            // WAL journaling together with synchronous=1 (NORMAL) avoids a full sync on every
            // commit. A negative cache_size is a size in KiB, so this gives about 20000 KiB of
            // page cache.
            CheckResult(raw.sqlite3_exec(DataBase, "PRAGMA journal_mode=WAL"));
            CheckResult(raw.sqlite3_exec(DataBase, "PRAGMA synchronous=1"));
            CheckResult(raw.sqlite3_exec(DataBase, "PRAGMA cache_size=-20000"));
            // The composite primary key on x, y and z is the target of the upsert's ON CONFLICT
            // clause, so each coordinate has at most one row.
            CheckResult(raw.sqlite3_exec(DataBase, "CREATE TABLE IF NOT EXISTS \"chunks\" (\"x\" INTEGER NOT NULL,\"y\" INTEGER NOT NULL,\"z\" INTEGER NOT NULL,\"loadonstart\" INTEGER,\"data\" BLOB,PRIMARY KEY(\"x\", \"y\", \"z\"))"));
            CheckResult(raw.sqlite3_prepare_v2(DataBase, "BEGIN", out begin_transaction));
            CheckResult(raw.sqlite3_prepare_v2(DataBase, "COMMIT", out commit_transaction));
            // A new position inserts a row, and an existing one has loadonstart and data
            // overwritten in place. Saving the same chunk twice therefore leaves one row that
            // holds the later bytes.
            CheckResult(raw.sqlite3_prepare_v2(DataBase, "INSERT INTO chunks (x, y, z, loadonstart, data) VALUES (?, ?, ?, ?, ?) ON CONFLICT (x, y, z) DO UPDATE SET loadonstart=excluded.loadonstart, data=excluded.data", out insert_or_update_chunk));
            CheckResult(raw.sqlite3_prepare_v2(DataBase, "SELECT x, y, z FROM chunks WHERE loadonstart=1", out select_start_load_chunks));
            CheckResult(raw.sqlite3_prepare_v2(DataBase, "SELECT loadonstart, data FROM chunks WHERE x=? AND y=? AND z=?", out find_chunk));
        }

        /// <summary>
        /// The reset after the step is required before the statement can run again. All five
        /// parameters are rebound on every call, so values from a previous chunk never carry over.
        /// </summary>
        public void Save(ChunkData chunk)
        {
            CheckResult(raw.sqlite3_bind_int(insert_or_update_chunk, 1, chunk.position.x));
            CheckResult(raw.sqlite3_bind_int(insert_or_update_chunk, 2, chunk.position.y));
            CheckResult(raw.sqlite3_bind_int(insert_or_update_chunk, 3, chunk.position.z));
            CheckResult(raw.sqlite3_bind_int(insert_or_update_chunk, 4, chunk.loadOnStart ? 1 : 0));
            CheckResult(raw.sqlite3_bind_blob(insert_or_update_chunk, 5, (ReadOnlySpan<byte>)chunk.data));
            CheckResult(raw.sqlite3_step(insert_or_update_chunk));
            CheckResult(raw.sqlite3_reset(insert_or_update_chunk));
        }

        /// <summary>
        /// Its storage must hold a byte array, because the ChunkData constructor casts it to one.
        /// </summary>
        public void Save(SaveManager.SaveJob chunk)
        {
            Save(new ChunkData(chunk));
        }

        /// <summary>
        /// Without an open transaction SQLite commits each Save on its own. Batching saves between
        /// this call and CommitTransaction avoids one commit per chunk.
        /// </summary>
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

        /// <summary>
        /// The scan runs inside its own BEGIN/COMMIT so it reads one consistent snapshot, and the
        /// action is called once per row whose loadonstart is 1.
        /// </summary>
        public void ForeachLoadOnStartChunkPosition(Action<Vector3Int> action)
        {
            BeginTransaction();
            bool reading = true;
            while (reading) {
                int result = raw.sqlite3_step(select_start_load_chunks);
                switch (result) {
                    case raw.SQLITE_DONE:
                        raw.sqlite3_reset(select_start_load_chunks);
                        reading = false;
                        break;
                    case raw.SQLITE_ROW: {
                            var position = new Vector3Int(
                                raw.sqlite3_column_int(select_start_load_chunks, 0),
                                raw.sqlite3_column_int(select_start_load_chunks, 1),
                                raw.sqlite3_column_int(select_start_load_chunks, 2)
                            );
                            // A throwing callback is logged and the scan moves on to the next row,
                            // so the statement still gets its reset and the transaction still
                            // commits.
                            try {
                                action(position);
                            } catch (Exception error) {
                                Log.WriteException("Exception in startup-chunk-position-handler: ", error);
                            }
                        }
                        break;
                    // Any result other than ROW or DONE ends the scan, and the reset keeps the
                    // statement reusable for a later call.
                    default:
                        Log.WriteError($"Unexpected SQLite result: {result}");
                        raw.sqlite3_reset(select_start_load_chunks);
                        reading = false;
                        break;
                }
            }
            CommitTransaction();
        }

        public struct ChunkData
        {
            public Vector3Int position;
            public byte[] data;
            public bool loadOnStart;

            public ChunkData(SaveManager.SaveJob job)
            {
                position = job.position;
                data = (byte[])job.storage;
                // Only the LoadChunkOnStartup bit decides the stored flag; no other bits are kept.
                loadOnStart = (job.entityWriteType & ESerializeEntityResult.LoadChunkOnStartup) != 0;
            }

            public ChunkData(Vector3Int position, byte[] bytes, ESerializeEntityResult entityWriteType)
            {
                this.position = position;
                this.data = bytes;
                this.loadOnStart = (entityWriteType & ESerializeEntityResult.LoadChunkOnStartup) != 0;
            }
        }

        /// <summary>
        /// On a hit it returns true with the flag and a ByteBuilder holding the blob, which the
        /// caller must dispose. On a miss or an error it returns false with bytes set to null.
        /// </summary>
        public bool TryLoad(Vector3Int chunk, out ByteBuilder bytes, out bool isLoadOnStart)
        {
            CheckResult(raw.sqlite3_bind_int(find_chunk, 1, chunk.x));
            CheckResult(raw.sqlite3_bind_int(find_chunk, 2, chunk.y));
            CheckResult(raw.sqlite3_bind_int(find_chunk, 3, chunk.z));
            int result = raw.sqlite3_step(find_chunk);
            switch (result) {
                case raw.SQLITE_ROW:
                    isLoadOnStart = raw.sqlite3_column_int(find_chunk, 0) != 0;
                    // The blob is copied out before the reset, because SQLite column data stays
                    // valid only until the statement is reset or stepped.
                    bytes = SQLiteHelper.ReadColumnBlob(find_chunk, 1);
                    CheckResult(raw.sqlite3_reset(find_chunk));
                    return true;
                case raw.SQLITE_DONE:
                    bytes = null;
                    isLoadOnStart = false;
                    CheckResult(raw.sqlite3_reset(find_chunk));
                    return false;
                default:
                    Log.WriteError($"SQLiteChunksDB unexpected result type: {result}");
                    bytes = null;
                    isLoadOnStart = false;
                    CheckResult(raw.sqlite3_reset(find_chunk));
                    return false;
            }
        }

        /// <summary>
        /// VACUUM rebuilds the file to reclaim free pages. The statements are then finalized before
        /// the connection that owns them.
        /// </summary>
        public void Dispose()
        {
            CheckResult(raw.sqlite3_exec(DataBase, "VACUUM"));
            insert_or_update_chunk.Dispose();
            begin_transaction.Dispose();
            commit_transaction.Dispose();
            select_start_load_chunks.Dispose();
            find_chunk.Dispose();
            DataBase.Dispose();
        }

        /// <summary>
        /// OK, DONE and ROW count as success, and any other code is only logged. Callers therefore
        /// carry on past a failure instead of getting an exception.
        /// </summary>
        static void CheckResult(int val)
        {
            if (val == raw.SQLITE_OK) {
                return;
            }
            if (val == raw.SQLITE_DONE || val == raw.SQLITE_ROW) {
                return;
            }
            Log.WriteError($"SQLiteChunksDB unexpected result type: {val}");
        }
    }
}
