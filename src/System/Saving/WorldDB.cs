using Jobs;
using Newtonsoft.Json.Linq;
using NPC;
using Notifications;
using Welremex;
using Shared.Notifications;
using SQLitePCL;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using static TimeCycle;
using UnityEngine;
using Vector3Int = Welremex.Vector3Int;

namespace Saving {
    /// <summary>
    /// Owns one SQLite connection and a fixed set of prepared statements on it. Each statement is a
    /// single shared object whose parameters stay bound between calls, so two interleaved uses of
    /// the same statement would mix their values. Each public method therefore finishes its bind,
    /// step and reset before returning.
    /// </summary>
    public class WorldDB : IDisposable {
        /// <summary>
        /// Connection handle opened in the constructor. Dispose closes it last, after every
        /// statement built on it has been released.
        /// </summary>
        public readonly sqlite3 DataBase;
        /// <summary>
        /// Prepared BEGIN and COMMIT statements, stepped by BeginTransaction and CommitTransaction.
        /// Every extraction runs its whole scan between the two.
        /// </summary>
        public readonly sqlite3_stmt begin_transaction;
        public readonly sqlite3_stmt commit_transaction;
        /// <summary>
        /// Set by BeginTransaction and cleared by CommitTransaction.
        /// </summary>
        bool isInTransaction = false;

        #region sqlite3_stmt
        /// <summary>
        /// One insert and one extract statement per mapping table, all built from the same text
        /// templates. Inserts take two parameters, name then index, and extracts return those two
        /// columns in the same order.
        /// </summary>
        public readonly sqlite3_stmt insert_item_mapping;
        public readonly sqlite3_stmt insert_npc_mapping;
        public readonly sqlite3_stmt insert_recipe_mapping;
        public readonly sqlite3_stmt insert_science_mapping;
        public readonly sqlite3_stmt insert_upgrade_mapping;
        public readonly sqlite3_stmt insert_areatype_mapping;

        public readonly sqlite3_stmt extract_item_mapping;
        public readonly sqlite3_stmt extract_npc_mapping;
        public readonly sqlite3_stmt extract_recipe_mapping;
        public readonly sqlite3_stmt extract_science_mapping;
        public readonly sqlite3_stmt extract_upgrade_mapping;
        public readonly sqlite3_stmt extract_areatype_mapping;

        /// <summary>
        /// Players are keyed on the pair (id_type, id) and written with INSERT OR REPLACE, so
        /// saving the same player again overwrites its row instead of adding one.
        /// </summary>
        public readonly sqlite3_stmt insert_player;
        public readonly sqlite3_stmt extract_players;

        /// <summary>
        /// Monsters are stored as a full snapshot. clear_monsters empties the table, then
        /// insert_monster adds rows with plain INSERT, so the id primary key only holds if the
        /// table was cleared first.
        /// </summary>
        public readonly sqlite3_stmt insert_monster;
        public readonly sqlite3_stmt extract_monsters;
        public readonly sqlite3_stmt clear_monsters;

        /// <summary>
        /// NPC rows are keyed by npcID and written with INSERT OR REPLACE. delete_npc takes that ID
        /// as its single parameter.
        /// </summary>
        public readonly sqlite3_stmt insert_npc;
        public readonly sqlite3_stmt extract_npcs;
        public readonly sqlite3_stmt delete_npc;

        /// <summary>
        /// Area jobs are keyed by job_index, upserted on save and deleted by index.
        /// </summary>
        public readonly sqlite3_stmt insert_areajob;
        public readonly sqlite3_stmt extract_areajobs;
        public readonly sqlite3_stmt delete_areajob;

        /// <summary>
        /// Colonies are keyed by id and carry the ID of their owning colony group.
        /// </summary>
        public readonly sqlite3_stmt insert_colony;
        public readonly sqlite3_stmt extract_colonies;

        /// <summary>
        /// colonygroups has two read statements: extract_colonygroups leaves out the stats blob,
        /// and extract_colonygroups_stats reads only id and stats.
        /// </summary>
        public readonly sqlite3_stmt insert_colonygroup;
        public readonly sqlite3_stmt extract_colonygroups;
        public readonly sqlite3_stmt extract_colonygroups_stats;

        /// <summary>
        /// The world table is a key/value store. These statements upsert a value, select one value
        /// by key and delete a key.
        /// </summary>
        public readonly sqlite3_stmt insert_world_value;
        public readonly sqlite3_stmt select_world_value;
        public readonly sqlite3_stmt remove_world_key;

        /// <summary>
        /// Job configs are keyed by the triple colony group, NPC type and config index.
        /// </summary>
        public readonly sqlite3_stmt extract_jobconfigs;
        public readonly sqlite3_stmt insert_jobconfig;
        public readonly sqlite3_stmt remove_jobconfig;

        /// <summary>
        /// The water table has no key; it is filled with plain inserts after clear_water_spread
        /// empties it.
        /// </summary>
        public readonly sqlite3_stmt insert_water_spread;
        public readonly sqlite3_stmt extract_water_spread;
        public readonly sqlite3_stmt clear_water_spread;

        /// <summary>
        /// Notifications are keyed by id and upserted on save.
        /// </summary>
        public readonly sqlite3_stmt notification_insert;
        public readonly sqlite3_stmt notification_remove;
        public readonly sqlite3_stmt notification_iterator;
        #endregion

        // Constructor, creates statements

        public WorldDB(string path) {
            // Checked before sqlite3_open, because opening a missing path creates an empty file
            // and the world would no longer look new.
            bool exists = File.Exists(path);

            Check(raw.sqlite3_open(path, out DataBase));
            // WAL journaling writes changes to a separate log file and lets readers work alongside
            // the writer. synchronous=1 is NORMAL, which syncs less often than FULL. A negative
            // cache_size counts KiB rather than pages, so -20000 asks for a page cache of about
            // 20000 KiB.
            Check(raw.sqlite3_exec(DataBase, "PRAGMA journal_mode=WAL"));
            Check(raw.sqlite3_exec(DataBase, "PRAGMA synchronous=1"));
            Check(raw.sqlite3_exec(DataBase, "PRAGMA cache_size=-20000"));

            // Reads the schema version before the schema is touched. A new file reports 0, but
            // that value only matters in the upgrade branch, which a new file never enters.
            int foundVersion = ProcessVersion();

            // New file: every table is created in its current shape and the file is stamped with
            // version 5, so no upgrade step runs for it.
            if (!exists) {
                Check(raw.sqlite3_exec(DataBase, GetMappingCreateTableCommand("item_mapping")));
                Check(raw.sqlite3_exec(DataBase, GetMappingCreateTableCommand("npc_mapping")));
                Check(raw.sqlite3_exec(DataBase, GetMappingCreateTableCommand("recipe_mapping")));
                Check(raw.sqlite3_exec(DataBase, GetMappingCreateTableCommand("science_mapping")));
                Check(raw.sqlite3_exec(DataBase, GetMappingCreateTableCommand("upgrade_mapping")));
                Check(raw.sqlite3_exec(DataBase, GetMappingCreateTableCommand("areatype_mapping")));
                Check(raw.sqlite3_exec(DataBase, CreatePlayerTable()));
                Check(raw.sqlite3_exec(DataBase, CreateMonstersTable()));
                Check(raw.sqlite3_exec(DataBase, CreateNPCsTable()));
                Check(raw.sqlite3_exec(DataBase, CreateAreaJobsTable()));
                Check(raw.sqlite3_exec(DataBase, CreateColoniesTableStatement()));
                Check(raw.sqlite3_exec(DataBase, CreateColonyGroupsTableStatement()));
                Check(raw.sqlite3_exec(DataBase, CreateWorldTableStatement()));
                Check(raw.sqlite3_exec(DataBase, CreateJobConfigStatement()));
                Check(raw.sqlite3_exec(DataBase, CreateWaterTableStatement()));
                Check(raw.sqlite3_exec(DataBase, CreateNotificationsTableStatement()));
                WriteVersion();
            } //upgrade where needed
            else if (foundVersion < 5) {
                if (foundVersion == 0) { Check(raw.sqlite3_exec(DataBase, "ALTER TABLE \"npcs\" ADD \"misc\" TEXT")); foundVersion++; }
                // Version 1 has no migration. The code logs an error and moves to the next step
                // with the schema as it found it.
                if (foundVersion == 1) { Log.WriteError($"FAIL: loading incompatible old savegame (v: {foundVersion})"); foundVersion++; }
                // Check only logs a failed statement, so foundVersion advances even if an ALTER or
                // DROP here fails.
                if (foundVersion == 2) { Check(raw.sqlite3_exec(DataBase, @"ALTER TABLE ""colonies"" DROP ""stats""" )); Check(raw.sqlite3_exec(DataBase, @"ALTER TABLE ""colonygroups"" ADD ""stats"" BLOB")); foundVersion++; }
                if (foundVersion == 3) { Check(raw.sqlite3_exec(DataBase, "DROP TABLE \"colonyjobconfig\"" )); Check(raw.sqlite3_exec(DataBase, "DROP TABLE \"globaljobconfig\"" )); Check(raw.sqlite3_exec(DataBase, CreateJobConfigStatement() )); foundVersion++; }
                if (foundVersion == 4) { Check(raw.sqlite3_exec(DataBase, "ALTER TABLE \"npcs\" ADD \"name\" TEXT")); foundVersion++; }
                // The version stamp is written once, after every needed step has run.
                WriteVersion(foundVersion);
            }

            // Statements are prepared only after the schema exists or has been upgraded, because
            // preparing SQL that names a missing table or column fails.
            Check(raw.sqlite3_prepare_v2(DataBase, GetMappingInsertCommand("item_mapping"), out insert_item_mapping));
            Check(raw.sqlite3_prepare_v2(DataBase, GetMappingInsertCommand("npc_mapping"), out insert_npc_mapping));
            Check(raw.sqlite3_prepare_v2(DataBase, GetMappingInsertCommand("recipe_mapping"), out insert_recipe_mapping));
            Check(raw.sqlite3_prepare_v2(DataBase, GetMappingInsertCommand("science_mapping"), out insert_science_mapping));
            Check(raw.sqlite3_prepare_v2(DataBase, GetMappingInsertCommand("upgrade_mapping"), out insert_upgrade_mapping));
            Check(raw.sqlite3_prepare_v2(DataBase, GetMappingInsertCommand("areatype_mapping"), out insert_areatype_mapping));

            Check(raw.sqlite3_prepare_v2(DataBase, GetMappingExtractCommand("item_mapping"), out extract_item_mapping));
            Check(raw.sqlite3_prepare_v2(DataBase, GetMappingExtractCommand("npc_mapping"), out extract_npc_mapping));
            Check(raw.sqlite3_prepare_v2(DataBase, GetMappingExtractCommand("recipe_mapping"), out extract_recipe_mapping));
            Check(raw.sqlite3_prepare_v2(DataBase, GetMappingExtractCommand("science_mapping"), out extract_science_mapping));
            Check(raw.sqlite3_prepare_v2(DataBase, GetMappingExtractCommand("upgrade_mapping"), out extract_upgrade_mapping));
            Check(raw.sqlite3_prepare_v2(DataBase, GetMappingExtractCommand("areatype_mapping"), out extract_areatype_mapping));

            Check(raw.sqlite3_prepare_v2(DataBase, InsertPlayerStatement(), out insert_player));
            Check(raw.sqlite3_prepare_v2(DataBase, SelectAllPlayersStatement(), out extract_players));

            Check(raw.sqlite3_prepare_v2(DataBase, InsertMonsterStatement(), out insert_monster));
            Check(raw.sqlite3_prepare_v2(DataBase, SelectAllMonsterStatement(), out extract_monsters));
            Check(raw.sqlite3_prepare_v2(DataBase, ClearMonstersTable(), out clear_monsters));

            Check(raw.sqlite3_prepare_v2(DataBase, InsertNPCStatement(), out insert_npc));
            Check(raw.sqlite3_prepare_v2(DataBase, SelectAllNPCStatement(), out extract_npcs));
            Check(raw.sqlite3_prepare_v2(DataBase, DeleteNPCStatement(), out delete_npc));

            Check(raw.sqlite3_prepare_v2(DataBase, InsertAreaJobStatement(), out insert_areajob));
            Check(raw.sqlite3_prepare_v2(DataBase, SelectAllAreaJobsStatement(), out extract_areajobs));
            Check(raw.sqlite3_prepare_v2(DataBase, DeleteAreaJobsStatement(), out delete_areajob));

            Check(raw.sqlite3_prepare_v2(DataBase, InsertColonyCompleteStatement(), out insert_colony));
            Check(raw.sqlite3_prepare_v2(DataBase, ExtractColoniesStatement(), out extract_colonies));

            Check(raw.sqlite3_prepare_v2(DataBase, InsertColonyGroupCompleteStatement(), out insert_colonygroup));
            Check(raw.sqlite3_prepare_v2(DataBase, ExtractColonyGroupsStatement(), out extract_colonygroups));
            Check(raw.sqlite3_prepare_v2(DataBase, ExtractColonyGroupsStatsStatement(), out extract_colonygroups_stats));

            Check(raw.sqlite3_prepare_v2(DataBase, InsertWorldKeyValueStatement(), out insert_world_value));
            Check(raw.sqlite3_prepare_v2(DataBase, SelectWorldKeyValueStatement(), out select_world_value));
            Check(raw.sqlite3_prepare_v2(DataBase, RemoveWorldKeyStatement(), out remove_world_key));

            Check(raw.sqlite3_prepare_v2(DataBase, ExtractJobConfigs(), out extract_jobconfigs));
            Check(raw.sqlite3_prepare_v2(DataBase, InsertJobConfig(), out insert_jobconfig));
            Check(raw.sqlite3_prepare_v2(DataBase, RemoveJobConfig(), out remove_jobconfig));

            Check(raw.sqlite3_prepare_v2(DataBase, InsertWaterSpreadStatement(), out insert_water_spread));
            Check(raw.sqlite3_prepare_v2(DataBase, ExtractWaterSpreadStatement(), out extract_water_spread));
            Check(raw.sqlite3_prepare_v2(DataBase, ClearWaterSpreadStatement(), out clear_water_spread));

            Check(raw.sqlite3_prepare_v2(DataBase, InsertNotificationStatement(), out notification_insert));
            Check(raw.sqlite3_prepare_v2(DataBase, RemoveNotificationStatement(), out notification_remove));
            Check(raw.sqlite3_prepare_v2(DataBase, IterateNotificationsStatement(), out notification_iterator));

            // Transaction control is kept as reusable prepared statements and is stepped and reset
            // like any other statement.
            Check(raw.sqlite3_prepare_v2(DataBase, "BEGIN", out begin_transaction));
            Check(raw.sqlite3_prepare_v2(DataBase, "COMMIT", out commit_transaction));

            int ProcessVersion() {
                Check(raw.sqlite3_prepare_v2(DataBase, "PRAGMA user_version", out sqlite3_stmt versionStmt));
                int version = 0;
                if (CheckResultTryGet(raw.sqlite3_step(versionStmt))) {
                    version = raw.sqlite3_column_int(versionStmt, 0);
                }
                Check(raw.sqlite3_reset(versionStmt));
                versionStmt.Dispose();
                Log.Write($"Read worldDB version {version}");
                return version;
            }

            // Always writes 5, the current schema version. The argument only decides whether an
            // upgrade message is logged.
            void WriteVersion(int? upgradedVersion = null) {
                if (upgradedVersion.HasValue) {
                    Log.Write($"Upgraded worldDB from {upgradedVersion.Value} to {5}");
                }
                Check(raw.sqlite3_exec(DataBase, $"PRAGMA user_version = {5}"));
            }

            // Both name and index are UNIQUE, so a mapping table cannot hold two names for one
            // index or two indexes for one name.
            string GetMappingCreateTableCommand(string type) {
                return "CREATE TABLE IF NOT EXISTS \"" + type + "\" (\"name\" TEXT NOT NULL UNIQUE, \"index\" INTEGER NOT NULL UNIQUE)";
            }

            // The table name goes into the SQL unquoted; the only values passed are the fixed
            // table names in the constructor.
            string GetMappingInsertCommand(string type) {
                return "INSERT INTO " + type + " (\"name\", \"index\") VALUES (?, ?)";
            }

            string GetMappingExtractCommand(string type) {
                return "SELECT \"name\", \"index\" FROM " + type;
            }

            // Position columns are REAL. Rotation keeps only the x and y Euler angles, and misc
            // holds the player's JSON.
            string CreatePlayerTable() {
                return "CREATE TABLE IF NOT EXISTS \"players\" (\"id_type\" INTEGER NOT NULL,\"id\" INTEGER NOT NULL,\"name\" TEXT,\"health\" REAL NOT NULL,\"position_x\" REAL NOT NULL,\"position_y\" REAL NOT NULL,\"position_z\" REAL NOT NULL,\"rotation_x\" REAL NOT NULL,\"rotation_y\" REAL NOT NULL,\"misc\" TEXT,UNIQUE(\"id_type\", \"id\"),PRIMARY KEY (\"id_type\",\"id\"));";
            }

            // Monster positions are INTEGER block coordinates, while lastgoaltime is REAL.
            string CreateMonstersTable() {
                return "CREATE TABLE IF NOT EXISTS \"monsters\" (\"id\" INTEGER NOT NULL,\"type\" INTEGER NOT NULL,\"cid\" INTEGER NOT NULL,\"health\" REAL NOT NULL,\"position_x\" INTEGER NOT NULL,\"position_y\" INTEGER NOT NULL,\"position_z\" INTEGER NOT NULL,\"lastgoaltime\" REAL NOT NULL, \"misc\" TEXT,UNIQUE(\"id\"),PRIMARY KEY (\"id\"));";
            }

            string InsertPlayerStatement() {
                return "INSERT OR REPLACE INTO \"players\"(\"id_type\", \"id\", \"name\", \"health\", \"position_x\", \"position_y\", \"position_z\", \"rotation_x\", \"rotation_y\", \"misc\") VALUES(?, ?, ?, ?, ?, ?, ?, ?, ?, ?);";
            }

            string SelectAllPlayersStatement() {
                return "SELECT \"id_type\", \"id\", \"name\", \"health\", \"position_x\", \"position_y\", \"position_z\", \"rotation_x\", \"rotation_y\", \"misc\" FROM \"players\"";
            }

            string InsertMonsterStatement() {
                return "INSERT INTO \"monsters\"(\"id\", \"type\", \"cid\", \"health\", \"position_x\", \"position_y\", \"position_z\", \"lastgoaltime\", \"misc\") VALUES(?, ?, ?, ?, ?, ?, ?, ?, ?)";
            }

            string SelectAllMonsterStatement() {
                return "Select \"id\", \"type\", \"cid\", \"health\", \"position_x\", \"position_y\", \"position_z\", \"lastgoaltime\", \"misc\" FROM \"monsters\"";
            }

            string ClearMonstersTable() {
                return "DELETE FROM \"monsters\"";
            }

            // New files already get misc and name, the two columns the upgrade chain adds to older
            // npcs tables, so new and upgraded files end up with the same columns.
            string CreateNPCsTable() {
                return "CREATE TABLE IF NOT EXISTS \"npcs\" (\"npcID\" INTEGER NOT NULL UNIQUE, \"colonyID\" INTEGER NOT NULL, \"x\" INTEGER NOT NULL, \"y\" INTEGER NOT NULL, \"z\" INTEGER NOT NULL, \"inventory\" TEXT, \"health\" REAL NOT NULL, \"ticksNextShopVisit\" INTEGER NOT NULL, \"ticksLastShopVisit\" INTEGER NOT NULL, \"misc\" TEXT, \"name\" TEXT, PRIMARY KEY (\"npcID\"))";
            }

            string InsertNPCStatement() {
                return "INSERT OR REPLACE INTO \"npcs\" (\"npcID\", \"colonyID\", \"x\", \"y\", \"z\", \"inventory\", \"health\", \"ticksNextShopVisit\", \"ticksLastShopVisit\", \"misc\", \"name\") VALUES(?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";
            }

            string SelectAllNPCStatement() {
                return "SELECT \"npcID\", \"colonyID\", \"x\", \"y\", \"z\", \"inventory\", \"health\", \"ticksNextShopVisit\", \"ticksLastShopVisit\", \"misc\", \"name\" FROM \"npcs\"";
            }

            string DeleteNPCStatement() {
                return "DELETE FROM \"npcs\" WHERE \"npcID\" = ?";
            }

            // npc_id is the only nullable integer here. SaveAreaJob writes NULL when the job has
            // no NPC.
            string CreateAreaJobsTable() {
                return "CREATE TABLE IF NOT EXISTS \"areajobs\" (\"job_index\" INTEGER NOT NULL UNIQUE, \"job_type\" INTEGER NOT NULL, \"min_x\" INTEGER NOT NULL, \"min_y\" INTEGER NOT NULL, \"min_z\" INTEGER NOT NULL, \"max_x\" INTEGER NOT NULL, \"max_y\" INTEGER NOT NULL, \"max_z\" INTEGER NOT NULL, \"colony_id\" INTEGER NOT NULL, \"npc_id\" INTEGER, \"misc\" TEXT, PRIMARY KEY (\"job_index\"));";
            }

            string InsertAreaJobStatement() {
                return "INSERT OR REPLACE INTO \"areajobs\" (\"job_index\", \"job_type\", \"min_x\", \"min_y\", \"min_z\", \"max_x\", \"max_y\", \"max_z\", \"colony_id\", \"npc_id\", \"misc\") VALUES(?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";
            }

            string SelectAllAreaJobsStatement() {
                return "SELECT \"job_index\", \"job_type\", \"min_x\", \"min_y\", \"min_z\", \"max_x\", \"max_y\", \"max_z\", \"colony_id\", \"npc_id\", \"misc\" FROM \"areajobs\"";
            }

            string DeleteAreaJobsStatement() {
                return "DELETE FROM \"areajobs\" WHERE \"job_index\" = ?";
            }

            string CreateColoniesTableStatement() {
                return "CREATE TABLE IF NOT EXISTS \"colonies\" ( \"id\" INTEGER NOT NULL UNIQUE, \"name\" TEXT NOT NULL, \"json\" TEXT, \"group_id\" INTEGER NOT NULL, PRIMARY KEY (\"id\") );";
            }

            string InsertColonyCompleteStatement() {
                return "INSERT OR REPLACE INTO \"colonies\" (\"id\", \"name\", \"json\", \"group_id\") VALUES (?, ?, ?, ?);";
            }

            string ExtractColoniesStatement() {
                return "SELECT \"id\", \"name\", \"json\", \"group_id\" FROM \"colonies\"";
            }

            // stats is a BLOB holding binary group statistics. The version 2 upgrade moves this
            // column here from colonies.
            string CreateColonyGroupsTableStatement() {
                return "CREATE TABLE IF NOT EXISTS \"colonygroups\" ( \"id\" INTEGER NOT NULL UNIQUE, \"json\" TEXT, \"points\" INTEGER NOT NULL, \"creation_date\" INTEGER NOT NULL, \"main_colony\" INTEGER NOT NULL, \"stats\" BLOB,  PRIMARY KEY (\"id\") );";
            }

            string InsertColonyGroupCompleteStatement() {
                return "INSERT OR REPLACE INTO \"colonygroups\" (\"id\", \"json\", \"points\", \"creation_date\", \"main_colony\", \"stats\") VALUES (?, ?, ?, ?, ?, ?);";
            }

            string ExtractColonyGroupsStatement() {
                return "SELECT \"id\", \"json\", \"points\", \"creation_date\", \"main_colony\" FROM \"colonygroups\"";
            }

            string ExtractColonyGroupsStatsStatement() {
                return "SELECT \"id\", \"stats\" FROM \"colonygroups\"";
            }

            // value is declared TEXT, but the ByteBuilder overload of SetWorldKeyValue stores a
            // blob. SQLite keeps a BLOB value unchanged in a TEXT-affinity column, so each key
            // must be read with the TryGetWorldKeyValue overload that matches how it was written.
            string CreateWorldTableStatement() {
                return "CREATE TABLE IF NOT EXISTS \"world\" ( \"key\" TEXT NOT NULL UNIQUE, \"value\" TEXT NOT NULL, PRIMARY KEY (\"key\") );";
            }

            string InsertWorldKeyValueStatement() {
                return "INSERT OR REPLACE INTO \"world\" (\"key\", \"value\") VALUES (?, ?);";
            }

            string SelectWorldKeyValueStatement() {
                return "SELECT \"value\" FROM \"world\" WHERE \"key\" = ?";
            }

            string RemoveWorldKeyStatement() {
                return "DELETE FROM \"world\" WHERE \"key\" = ?";
            }

            // Water rows have no key, so duplicate positions would be kept. SetWaterSpread clears
            // the table before each write.
            string CreateWaterTableStatement() {
                return "CREATE TABLE IF NOT EXISTS \"water\" ( \"x\" INTEGER NOT NULL, \"y\" INTEGER NOT NULL, \"z\" INTEGER NOT NULL );";
            }

            // jobgroups replaces the two job config tables that the version 3 upgrade drops. The
            // UNIQUE triple is what lets INSERT OR REPLACE overwrite a single config.
            string CreateJobConfigStatement() {
                return "CREATE TABLE IF NOT EXISTS \"jobgroups\" ( \"colonyGroupID\" INTEGER NOT NULL, \"npcType\" INTEGER NOT NULL, \"configIndex\" INTEGER NOT NULL, \"settings\" TEXT, UNIQUE (\"colonyGroupID\", \"npcType\", \"configIndex\") );";
            }

            string ExtractJobConfigs() {
                return "SELECT \"colonyGroupID\", \"npcType\", \"configIndex\", \"settings\" FROM \"jobgroups\"";
            }

            string InsertJobConfig() {
                return "INSERT OR REPLACE INTO \"jobgroups\" ( \"colonyGroupID\", \"npcType\", \"configIndex\", \"settings\") VALUES (?, ?, ?, ?)";
            }

            string RemoveJobConfig() {
                return "DELETE FROM \"jobgroups\" WHERE \"colonyGroupID\" = ? AND \"npcType\" = ? AND \"configIndex\" = ?";
            }

            string InsertWaterSpreadStatement() {
                return "INSERT INTO \"water\" ( \"x\", \"y\", \"z\" ) VALUES (?, ?, ?)";
            }

            string ExtractWaterSpreadStatement() {
                return "SELECT \"x\", \"y\", \"z\" FROM \"water\"";
            }

            string ClearWaterSpreadStatement() {
                return "DELETE FROM \"water\"";
            }

            string CreateNotificationsTableStatement() {
                // The dates and timeout are stored as tick counts, and timeoutSpan is the only
                // nullable one.
                return "CREATE TABLE IF NOT EXISTS \"notifications\" (\"id\" INTEGER NOT NULL UNIQUE, \"cid\" INTEGER NOT NULL, \"creationDate\" INTEGER NOT NULL, \"editDate\" INTEGER NOT NULL, \"timeoutSpan\" INTEGER, \"type\" TEXT NOT NULL, \"context\" TEXT, PRIMARY KEY (\"id\"));";
            }

            string InsertNotificationStatement() {
                return "INSERT OR REPLACE INTO \"notifications\" (\"id\", \"cid\", \"creationDate\", \"editDate\", \"timeoutSpan\", \"type\", \"context\") VALUES(?, ?, ?, ?, ?, ?, ?)";
            }

            string RemoveNotificationStatement() {
                return "DELETE FROM \"notifications\" where \"id\" = ?";
            }

            string IterateNotificationsStatement() {
                return "SELECT \"id\", \"cid\", \"creationDate\", \"editDate\", \"timeoutSpan\", \"type\", \"context\" FROM \"notifications\"";
            }
        }

        #region Notifications
        /// <summary>
        /// Columns 3 to 5 hold the Ticks of the creation, edit and timeout values, and
        /// extractNotification turns them back with GameTimeSpan.FromGameTicks. The context column
        /// holds the notification's CreateSaveJSON output. Every parameter is bound on each call,
        /// because reset keeps old bindings and a skipped one would carry over from the previous
        /// notification.
        /// </summary>
        public void SaveNotification(INotification notification) {
            Check(raw.sqlite3_bind_int(notification_insert, 1, notification.ID.Value));
            Check(raw.sqlite3_bind_int(notification_insert, 2, notification.ColonyGroupID.Value));
            Check(raw.sqlite3_bind_int64(notification_insert, 3, notification.DateCreation.Value.Ticks));
            Check(raw.sqlite3_bind_int64(notification_insert, 4, notification.DateEdit.Value.Ticks));
            Check(raw.sqlite3_bind_int64(notification_insert, 5, notification.Timeout.Value.Ticks));
            Check(raw.sqlite3_bind_text(notification_insert, 6, notification.Type));
            SQLiteHelper.BindJToken(notification_insert, notification.CreateSaveJSON(), 7);
            Check(raw.sqlite3_step(notification_insert));
            Check(raw.sqlite3_reset(notification_insert));
        }

        /// <summary>
        /// Deletes by ID. An ID with no row changes nothing and still steps to DONE.
        /// </summary>
        public void ClearNotification(NotificationID notification) {
            Check(raw.sqlite3_bind_int(notification_remove, 1, notification.Value));
            Check(raw.sqlite3_step(notification_remove));
            Check(raw.sqlite3_reset(notification_remove));
        }

        /// <summary>
        /// Lazy: nothing runs, not even BEGIN, until the caller starts enumerating. COMMIT is
        /// reached only after the scan hits SQLITE_DONE or an error code, so the caller has to
        /// enumerate to the end for the transaction to close. Rows that fail to load come back null
        /// from extractNotification and are skipped.
        /// </summary>
        public IEnumerable<INotification> ExtractNotifications() {
            BeginTransaction();

            while (true) {
                int result = raw.sqlite3_step(notification_iterator);
                // DONE resets the statement, so a later call scans again from the first row.
                if (result == raw.SQLITE_DONE) {
                    raw.sqlite3_reset(notification_iterator);
                    break;
                }

                // Any code other than ROW or DONE is logged, the statement is reset and the scan
                // ends early. Rows already yielded stay with the caller.
                if (result != raw.SQLITE_ROW) {
                    Log.WriteError($"Unexpected SQLite result: {result}");
                    raw.sqlite3_reset(notification_iterator);
                    break;
                }

                INotification notif = extractNotification();
                if (notif != null) {
                    yield return notif;
                }
            }
            CommitTransaction();
        }
        #endregion

        #region WorldKeyValue
        /// <summary>
        /// Binds the key and steps once. On ROW, column 0 is read as UTF-8 text; on DONE the key is
        /// absent, val is null and the result is false. The finally block resets the shared
        /// select_world_value even if reading throws, so the next lookup starts clean.
        /// </summary>
        public bool TryGetWorldKeyValue(string key, out string val) {
            try {
                Check(raw.sqlite3_bind_text(select_world_value, 1, key));
                if (CheckResultTryGet(raw.sqlite3_step(select_world_value))) {
                    val = raw.sqlite3_column_text(select_world_value, 0).utf8_to_string();
                    return true;
                } else {
                    val = null;
                    return false;
                }
            } finally {
                Check(raw.sqlite3_reset(select_world_value));
            }
        }

        /// <summary>
        /// Same lookup as the string overload, but SQLiteHelper.ReadJToken parses the stored value
        /// into a JToken.
        /// </summary>
        public bool TryGetWorldKeyValue(string key, out JToken val) {
            try {
                Check(raw.sqlite3_bind_text(select_world_value, 1, key));
                if (CheckResultTryGet(raw.sqlite3_step(select_world_value))) {
                    val = SQLiteHelper.ReadJToken(select_world_value, 0);
                    return true;
                } else {
                    val = null;
                    return false;
                }
            } finally {
                Check(raw.sqlite3_reset(select_world_value));
            }
        }

        /// <summary>
        /// Same lookup, reading the value as a blob into a ByteBuilder. Pairs with the ByteBuilder
        /// overload of SetWorldKeyValue.
        /// </summary>
        public bool TryGetWorldKeyValue(string key, out ByteBuilder val) {
            try {
                Check(raw.sqlite3_bind_text(select_world_value, 1, key));
                if (CheckResultTryGet(raw.sqlite3_step(select_world_value))) {
                    val = SQLiteHelper.ReadColumnBlob(select_world_value, 0);
                    return true;
                } else {
                    val = null;
                    return false;
                }
            } finally {
                Check(raw.sqlite3_reset(select_world_value));
            }
        }

        /// <summary>
        /// Removes the key if it is present. A missing key is not an error and steps to DONE.
        /// </summary>
        public void ClearWorldKey(string keyval) {
            Check(raw.sqlite3_bind_text(remove_world_key, 1, keyval));
            Check(raw.sqlite3_step(remove_world_key));
            Check(raw.sqlite3_reset(remove_world_key));
        }

        /// <summary>
        /// INSERT OR REPLACE on the primary key, so setting an existing key replaces its value.
        /// </summary>
        public void SetWorldKeyValue(string key, string val) {
            Check(raw.sqlite3_bind_text(insert_world_value, 1, key));
            Check(raw.sqlite3_bind_text(insert_world_value, 2, val));
            Check(raw.sqlite3_step(insert_world_value));
            Check(raw.sqlite3_reset(insert_world_value));
        }

        /// <summary>
        /// Only the written part of the builder's buffer is stored, taken through
        /// WrittenBufferAsReadonlySpan.
        /// </summary>
        public void SetWorldKeyValue(string key, ByteBuilder val) {
            Check(raw.sqlite3_bind_text(insert_world_value, 1, key));
            Check(raw.sqlite3_bind_blob(insert_world_value, 2, val.WrittenBufferAsReadonlySpan()));
            Check(raw.sqlite3_step(insert_world_value));
            Check(raw.sqlite3_reset(insert_world_value));
        }

        /// <summary>
        /// JSON form, bound through SQLiteHelper.BindJToken and read back by the JToken overload of
        /// TryGetWorldKeyValue.
        /// </summary>
        public void SetWorldKeyValue(string key, JToken val) {
            Check(raw.sqlite3_bind_text(insert_world_value, 1, key));
            SQLiteHelper.BindJToken(insert_world_value, val, 2);
            Check(raw.sqlite3_step(insert_world_value));
            Check(raw.sqlite3_reset(insert_world_value));
        }
        #endregion

        /// <summary>
        /// Each forwards to InsertMapping with the prepared statement for its own table.
        /// </summary>
        public void InsertItemMapping(string type, int index) { InsertMapping(insert_item_mapping, type, index); }
        public void InsertNPCMapping(string type, int index) { InsertMapping(insert_npc_mapping, type, index); }
        public void InsertRecipeMapping(string type, int index) { InsertMapping(insert_recipe_mapping, type, index); }
        public void InsertScienceMapping(string type, int index) { InsertMapping(insert_science_mapping, type, index); }
        public void InsertUpgradeMapping(string type, int index) { InsertMapping(insert_upgrade_mapping, type, index); }

        /// <summary>
        /// Area types come in as a wrapper index type. Its Value goes into the same integer column
        /// the other mappings use.
        /// </summary>
        public void InsertAreaTypeMapping(string type, AreaJobDefinitionIndex index) {
            InsertMapping(insert_areatype_mapping, type, index.Value);
        }

        /// <summary>
        /// Plain INSERT into a table with UNIQUE name and index, so repeating either makes the step
        /// fail. Check logs the failure and the reset still runs, leaving the statement usable.
        /// </summary>
        private void InsertMapping(sqlite3_stmt stmt, string type, int index) {
            Check(raw.sqlite3_bind_text(stmt, 1, type));
            Check(raw.sqlite3_bind_int(stmt, 2, index));
            Check(raw.sqlite3_step(stmt));
            Check(raw.sqlite3_reset(stmt));
        }

        #region colony_groups
        /// <summary>
        /// Writes a whole group row with INSERT OR REPLACE on id. The stats blob covers stats.Array
        /// from 0 to stats.Length, so for a Length of 40 only the first 40 bytes are stored,
        /// whatever the array's capacity. The creation date goes in as seconds and comes back
        /// unchanged through extractColonyGroup.
        /// </summary>
        public void SaveColonyGroup(ColonyGroupID groupID, JToken json, long points, long secondsCreationDate, ColonyID mainColony, ByteBuilder stats) {
            Check(raw.sqlite3_bind_int(insert_colonygroup, 1, groupID.Value));
            SQLiteHelper.BindJToken(insert_colonygroup, json, 2);
            Check(raw.sqlite3_bind_int64(insert_colonygroup, 3, points));
            Check(raw.sqlite3_bind_int64(insert_colonygroup, 4, secondsCreationDate));
            Check(raw.sqlite3_bind_int(insert_colonygroup, 5, mainColony.Value));
            Check(raw.sqlite3_bind_blob(insert_colonygroup, 6, new ReadOnlySpan<byte>(stats.Array, 0, stats.Length)));
            Check(raw.sqlite3_step(insert_colonygroup));
            Check(raw.sqlite3_reset(insert_colonygroup));
        }
        /// <summary>
        /// Upserts a colony by ID together with its owning group ID. The JSON goes through
        /// BindJToken.
        /// </summary>
        public void SaveColony(int colonyID, string name, JToken json, ColonyGroupID colonyGroupID) {
            Check(raw.sqlite3_bind_int(insert_colony, 1, colonyID));
            Check(raw.sqlite3_bind_text(insert_colony, 2, name));
            SQLiteHelper.BindJToken(insert_colony, json, 3);
            Check(raw.sqlite3_bind_int(insert_colony, 4, colonyGroupID.Value));
            Check(raw.sqlite3_step(insert_colony));
            Check(raw.sqlite3_reset(insert_colony));
        }

        /// <summary>
        /// Yields one GlobalJobData per jobgroups row inside one transaction. Rows whose extraction
        /// throws are logged and skipped.
        /// </summary>
        public IEnumerable<GlobalJobData> ExtractGlobalJobConfigs() {
            BeginTransaction();

            while (true) {
                int result = raw.sqlite3_step(extract_jobconfigs);
                if (result == raw.SQLITE_DONE) {
                    raw.sqlite3_reset(extract_jobconfigs);
                    break;
                }

                if (result != raw.SQLITE_ROW) {
                    Log.WriteError($"Unexpected SQLite result: {result}");
                    raw.sqlite3_reset(extract_jobconfigs);
                    break;
                }

                var gc = extractGlobalJobConfig();
                if (gc != null) {
                    yield return gc.Value;
                }
            }
            CommitTransaction();
        }

        /// <summary>
        /// Reads the stats blobs in a separate pass from ExtractColonyGroups, which leaves that
        /// column out. Each yielded ByteBuilder is obtained from ByteBuilder.Get.
        /// </summary>
        public IEnumerable<ColonyGroupStats> ExtractColonyGroupsStats() {
            BeginTransaction();

            while (true) {
                int result = raw.sqlite3_step(extract_colonygroups_stats);
                if (result == raw.SQLITE_DONE) {
                    raw.sqlite3_reset(extract_colonygroups_stats);
                    break;
                }

                if (result != raw.SQLITE_ROW) {
                    Log.WriteError($"Unexpected SQLite result: {result}");
                    raw.sqlite3_reset(extract_colonygroups_stats);
                    break;
                }

                var cgs = extractColonyGroupStats();
                if (cgs != null) {
                    yield return cgs.Value;
                }
            }
            CommitTransaction();
        }

        /// <summary>
        /// Yields group rows without the stats blob. extractColonyGroup leaves Json null when the
        /// stored value is not a JSON object.
        /// </summary>
        public IEnumerable<ColonyGroupData> ExtractColonyGroups() {
            BeginTransaction();

            while (true) {
                int result = raw.sqlite3_step(extract_colonygroups);
                if (result == raw.SQLITE_DONE) {
                    raw.sqlite3_reset(extract_colonygroups);
                    break;
                }

                if (result != raw.SQLITE_ROW) {
                    Log.WriteError($"Unexpected SQLite result: {result}");
                    raw.sqlite3_reset(extract_colonygroups);
                    break;
                }

                var cg = extractColonyGroup();
                if (cg != null ) {
                    yield return cg.Value;
                }
            }
            CommitTransaction();
        }

        /// <summary>
        /// Yields colony rows, with a missing name or JSON replaced by defaults in extractColony.
        /// </summary>
        public IEnumerable<ColonyData> ExtractColonies() {
            BeginTransaction();

            while (true) {
                int result = raw.sqlite3_step(extract_colonies);
                if (result == raw.SQLITE_DONE) {
                    raw.sqlite3_reset(extract_colonies);
                    break;
                }

                if (result != raw.SQLITE_ROW) {
                    Log.WriteError($"Unexpected SQLite result: {result}");
                    raw.sqlite3_reset(extract_colonies);
                    break;
                }

                var colony = extractColony();
                if (colony != null) {
                    yield return colony.Value;
                }
            }
            CommitTransaction();
        }
        #endregion

        /// <summary>
        /// Eleven parameters bound in column order: ID, colony ID, position, inventory JSON, health
        /// as double, the next and last shop tick counts, misc JSON and name. INSERT OR REPLACE on
        /// npcID, so saving an NPC again overwrites its earlier row.
        /// </summary>
        public void SaveNPC(NPCBase npc) {
            Check(raw.sqlite3_bind_int(insert_npc, 1, npc.ID.id));
            Check(raw.sqlite3_bind_int(insert_npc, 2, npc.Colony.ColonyID.Value));
            Check(raw.sqlite3_bind_int(insert_npc, 3, npc.Position.x));
            Check(raw.sqlite3_bind_int(insert_npc, 4, npc.Position.y));
            Check(raw.sqlite3_bind_int(insert_npc, 5, npc.Position.z));
            SQLiteHelper.BindJToken(insert_npc, npc.Inventory.GetJSON(), 6);
            Check(raw.sqlite3_bind_double(insert_npc, 7, npc.health));
            Check(raw.sqlite3_bind_int64(insert_npc, 8, npc.NextNPCShopVisitTimeGameTicks));
            Check(raw.sqlite3_bind_int64(insert_npc, 9, npc.LastNPCShopVisitSuccessTimeGameTicks));
            SQLiteHelper.BindJToken(insert_npc, npc.GetMiscJSON(), 10);
            Check(raw.sqlite3_bind_text(insert_npc, 11, npc.Name));
            Check(raw.sqlite3_step(insert_npc));
            Check(raw.sqlite3_reset(insert_npc));
        }

        /// <summary>
        /// Deletes the NPC row by ID. A missing row is not an error.
        /// </summary>
        public void DeleteNPC(NPCID npcID) {
            Check(raw.sqlite3_bind_int(delete_npc, 1, npcID.id));
            Check(raw.sqlite3_step(delete_npc));
            Check(raw.sqlite3_reset(delete_npc));
        }

        /// <summary>
        /// Lazy like the other extractors. Each row becomes an NPCBase through extractNPC, and rows
        /// that throw are logged and skipped.
        /// </summary>
        public IEnumerable<NPCBase> LoadNPCs() {
            BeginTransaction();

            while (true) {
                int result = raw.sqlite3_step(extract_npcs);
                if (result == raw.SQLITE_DONE) {
                    raw.sqlite3_reset(extract_npcs);
                    break;
                }

                if (result != raw.SQLITE_ROW) {
                    Log.WriteError($"Unexpected SQLite result: {result}");
                    raw.sqlite3_reset(extract_npcs);
                    break;
                }

                NPCBase npc = extractNPC();
                if (npc != null) {
                    yield return npc;
                }
            }
            CommitTransaction();
        }

        /// <summary>
        /// Writes a full snapshot of the tracked monsters. A null dictionary from
        /// GetAllMonstersByID returns early, which leaves the stored monsters as they were.
        /// </summary>
        public void SaveMonsters() {
		    if (Monsters.MonsterTracker.GetAllMonstersByID() == null) {
			    //if we have a new savegame and don't have any monsters, it will be null
			    return;
		    }

            // Empties the table before inserting, so monsters that no longer exist drop out of the
            // save. Without it, the plain INSERT would collide on the id primary key for monsters
            // saved last time.
            Check(raw.sqlite3_step(clear_monsters));

            foreach (Monsters.IMonster mon in Monsters.MonsterTracker.GetAllMonstersByID().Values) {
                // Monsters that are not valid are not written, so they are absent after the next
                // load.
                if (mon.IsValid) {
                    JToken miscData = mon.GetSaveMiscData();
                    Vector3Int pos = mon.Position;

                    Check(raw.sqlite3_bind_int(insert_monster, 1, mon.ID.id));
                    Check(raw.sqlite3_bind_int(insert_monster, 2, (int)mon.NPCType.Type));
                    // A monster without an original goal stores colony 0.
                    Check(raw.sqlite3_bind_int(insert_monster, 3, mon.OriginalGoal?.ColonyID.Value ?? 0));
                    Check(raw.sqlite3_bind_double(insert_monster, 4, mon.CurrentHealth));
                    Check(raw.sqlite3_bind_int(insert_monster, 5, pos.x));
                    Check(raw.sqlite3_bind_int(insert_monster, 6, pos.y));
                    Check(raw.sqlite3_bind_int(insert_monster, 7, pos.z));
                    Check(raw.sqlite3_bind_double(insert_monster, 8, mon.LastValidGoalTime));
                    // A null misc value becomes SQL NULL directly instead of going through
                    // BindJToken.
                    if (miscData == null)
                        Check(raw.sqlite3_bind_null(insert_monster, 9));
                    else
                        SQLiteHelper.BindJToken(insert_monster, miscData, 9);
                    Check(raw.sqlite3_step(insert_monster));
                    Check(raw.sqlite3_reset(insert_monster));
                }
            }
        }

        public struct MonsterData {
            public int NpcID;
            public ushort NpcType;
            public int GoalColonyID;
            public float Health;
            public int PosX;
            public int PosY;
            public int PosZ;
            public double LastValidGoalTime;
            public JToken Misc;
        }

        /// <summary>
        /// Yields raw MonsterData without building monsters. There is no per-row catch here, so an
        /// exception from reading a row propagates to the caller before COMMIT is reached.
        /// </summary>
        public IEnumerable<MonsterData> ExtractMonsters() {
            BeginTransaction();
            while (true) {
                int result = raw.sqlite3_step(extract_monsters);
                if (result == raw.SQLITE_DONE) {
                    raw.sqlite3_reset(extract_monsters);
                    break;
                }

                if (result != raw.SQLITE_ROW) {
                    Log.WriteError($"Unexpected SQLite result: {result}");
                    raw.sqlite3_reset(extract_monsters);
                    break;
                }

                // Column indexes follow the select order: id, type, cid, health, x, y, z,
                // lastgoaltime, misc. Type is narrowed to ushort and health to float.
                yield return new MonsterData() {
                    NpcID = raw.sqlite3_column_int(extract_monsters, 0),
                    NpcType = (ushort)raw.sqlite3_column_int(extract_monsters, 1),
                    GoalColonyID = raw.sqlite3_column_int(extract_monsters, 2),
                    Health = (float)raw.sqlite3_column_double(extract_monsters, 3),
                    PosX = raw.sqlite3_column_int(extract_monsters, 4),
                    PosY = raw.sqlite3_column_int(extract_monsters, 5),
                    PosZ = raw.sqlite3_column_int(extract_monsters, 6),
                    LastValidGoalTime = raw.sqlite3_column_double(extract_monsters, 7),
                    Misc = SQLiteHelper.ReadJToken(extract_monsters, 8)
                };
            }
            CommitTransaction();
        }

        /// <summary>
        /// Binds the job's own index, its definition's identifier index, the minimum and maximum
        /// corners, the owning colony, the optional NPC and the misc JSON. INSERT OR REPLACE on
        /// job_index overwrites an earlier save of the same job.
        /// </summary>
        public void SaveAreaJob(IAreaJob job) {
            Check(raw.sqlite3_bind_int(insert_areajob, 1, job.AreaJobIndex.Value));
            Check(raw.sqlite3_bind_int(insert_areajob, 2, job.Definition.IdentifierIndex.Value));
            Check(raw.sqlite3_bind_int(insert_areajob, 3, job.Minimum.x));
            Check(raw.sqlite3_bind_int(insert_areajob, 4, job.Minimum.y));
            Check(raw.sqlite3_bind_int(insert_areajob, 5, job.Minimum.z));
            Check(raw.sqlite3_bind_int(insert_areajob, 6, job.Maximum.x));
            Check(raw.sqlite3_bind_int(insert_areajob, 7, job.Maximum.y));
            Check(raw.sqlite3_bind_int(insert_areajob, 8, job.Maximum.z));
            Check(raw.sqlite3_bind_int(insert_areajob, 9, job.Owner.ColonyID.Value));
            // A job without an NPC stores NULL, which extractAreaJob reads back as NPC ID 0.
            if (job.NPC != null)
                Check(raw.sqlite3_bind_int(insert_areajob, 10, job.NPC.ID.id));
            else
                Check(raw.sqlite3_bind_null(insert_areajob, 10));
            SQLiteHelper.BindJToken(insert_areajob, job.GetMiscSaveData(), 11);
            Check(raw.sqlite3_step(insert_areajob));
            Check(raw.sqlite3_reset(insert_areajob));
        }

        /// <summary>
        /// Each row goes to AreaJobTracker.LoadAreaJob through extractAreaJob. Null results and
        /// rows that throw are skipped.
        /// </summary>
        public IEnumerable<IAreaJob> LoadAreaJobs() {
            BeginTransaction();

            while (true) {
                int result = raw.sqlite3_step(extract_areajobs);
                if (result == raw.SQLITE_DONE) {
                    raw.sqlite3_reset(extract_areajobs);
                    break;
                }

                if (result != raw.SQLITE_ROW) {
                    Log.WriteError($"Unexpected SQLite result: {result}");
                    raw.sqlite3_reset(extract_areajobs);
                    break;
                }

                IAreaJob job = extractAreaJob();
                if (job != null) {
                    yield return job;
                }
            }
            CommitTransaction();
        }

        /// <summary>
        /// Deletes one area job by index. A missing index changes nothing.
        /// </summary>
        public void DeleteAreaJob(AreaJobIndex areaJobIndex) {
            Check(raw.sqlite3_bind_int(delete_areajob, 1, areaJobIndex.Value));
            Check(raw.sqlite3_step(delete_areajob));
            Check(raw.sqlite3_reset(delete_areajob));
        }

        /// <summary>
        /// Yields players rebuilt by extractPlayer. Rows that fail to load are logged and skipped.
        /// </summary>
        public IEnumerable<Players.Player> LoadPlayers() {
            BeginTransaction();

            while (true) {
                int result = raw.sqlite3_step(extract_players);
                if (result == raw.SQLITE_DONE) {
                    raw.sqlite3_reset(extract_players);
                    break;
                }

                if (result != raw.SQLITE_ROW) {
                    Log.WriteError($"Unexpected SQLite result: {result}");
                    raw.sqlite3_reset(extract_players);
                    break;
                }

                Players.Player player = extractPlayer();
                if (player != null) {
                    yield return player;
                }
            }
            CommitTransaction();
        }

        /// <summary>
        /// Column 1 (id_type) takes player.ID.ID.ID and column 2 (id) takes the Steam ID. The ulong
        /// is cast to long because SQLite integers are signed 64-bit, and extractPlayer casts it
        /// back to ulong, which restores the same bits: 2^64-1 is stored as -1 and read back as
        /// 2^64-1.
        /// </summary>
        public void SavePlayer(Players.Player player) {
            Check(raw.sqlite3_bind_int(insert_player, 1, player.ID.ID.ID));
            Check(raw.sqlite3_bind_int64(insert_player, 2, (long)player.ID.SteamID.m_SteamID));
            Check(raw.sqlite3_bind_text(insert_player, 3, player.Name));
            Check(raw.sqlite3_bind_double(insert_player, 4, player.Health));
            Check(raw.sqlite3_bind_double(insert_player, 5, player.Position.x));
            Check(raw.sqlite3_bind_double(insert_player, 6, player.Position.y));
            Check(raw.sqlite3_bind_double(insert_player, 7, player.Position.z));
            // Only the x and y Euler angles are saved. The z angle is dropped, and extractPlayer
            // rebuilds the rotation with z set to 0.
            var rot = player.Rotation.eulerAngles;
            Check(raw.sqlite3_bind_double(insert_player, 8, rot.x));
            Check(raw.sqlite3_bind_double(insert_player, 9, rot.y));
            SQLiteHelper.BindJToken(insert_player, player.GetJSON(), 10);
            Check(raw.sqlite3_step(insert_player));
            Check(raw.sqlite3_reset(insert_player));
        }

        /// <summary>
        /// Upserts on the (colonyGroupID, npcType, configIndex) triple. The ushort values widen to
        /// int without loss.
        /// </summary>
        public void InsertJobConfig(int colonyGroupID, ushort npcType, ushort configIndex, JToken json) {
            Check(raw.sqlite3_bind_int(insert_jobconfig, 1, colonyGroupID));
            Check(raw.sqlite3_bind_int(insert_jobconfig, 2, npcType));
            Check(raw.sqlite3_bind_int(insert_jobconfig, 3, configIndex));
            SQLiteHelper.BindJToken(insert_jobconfig, json, 4);
            Check(raw.sqlite3_step(insert_jobconfig));
            Check(raw.sqlite3_reset(insert_jobconfig));
        }

        /// <summary>
        /// Deletes one config by the full triple. A triple with no row changes nothing.
        /// </summary>
        public void RemoveJobConfig(int colonyGroupID, ushort npcType, ushort configIndex) {
            Check(raw.sqlite3_bind_int(remove_jobconfig, 1, colonyGroupID));
            Check(raw.sqlite3_bind_int(remove_jobconfig, 2, npcType));
            Check(raw.sqlite3_bind_int(remove_jobconfig, 3, configIndex));
            Check(raw.sqlite3_step(remove_jobconfig));
            Check(raw.sqlite3_reset(remove_jobconfig));
        }

        /// <summary>
        /// Replaces the whole stored set: the table is cleared, then positions[0] to
        /// positions[count-1] are inserted. count can be smaller than the array, so a partly filled
        /// buffer can be passed, but it must not exceed positions.Length. With count 3 and a
        /// 64-slot array, 3 rows are written; a count of 0 or less only clears the table.
        /// </summary>
        public void SetWaterSpread(Vector3Int[] positions, int count) {
            Check(raw.sqlite3_step(clear_water_spread));
            Check(raw.sqlite3_reset(clear_water_spread));

            if (count > 0) {
                for (int i = 0; i < count; i++) {
                    var vec = positions[i];
                    Check(raw.sqlite3_bind_int(insert_water_spread, 1, vec.x));
                    Check(raw.sqlite3_bind_int(insert_water_spread, 2, vec.y));
                    Check(raw.sqlite3_bind_int(insert_water_spread, 3, vec.z));
                    Check(raw.sqlite3_step(insert_water_spread));
                    Check(raw.sqlite3_reset(insert_water_spread));
                }
            }
        }

        /// <summary>
        /// Yields the stored positions in scan order inside one transaction. The table has no key,
        /// so no order is defined.
        /// </summary>
        public IEnumerable<Vector3Int> ExtractWaterSpread() {
            BeginTransaction();

            while (true) {
                int result = raw.sqlite3_step(extract_water_spread);
                if (result == raw.SQLITE_DONE) {
                    raw.sqlite3_reset(extract_water_spread);
                    break;
                }

                if (result != raw.SQLITE_ROW) {
                    Log.WriteError($"Unexpected SQLite result: {result}");
                    raw.sqlite3_reset(extract_water_spread);
                    break;
                }

                int x = raw.sqlite3_column_int(extract_water_spread, 0);
                int y = raw.sqlite3_column_int(extract_water_spread, 1);
                int z = raw.sqlite3_column_int(extract_water_spread, 2);

                yield return new Vector3Int(x, y, z);
            }
            CommitTransaction();
        }

        /// <summary>
        /// Each builds a new name-to-index dictionary from one mapping table.
        /// </summary>
        public Dictionary<string, int> ExtractItemMapping() { return ExtractMapping(extract_item_mapping); }
        public Dictionary<string, int> ExtractNPCMapping() { return ExtractMapping(extract_npc_mapping); }
        public Dictionary<string, int> ExtractRecipeMapping() { return ExtractMapping(extract_recipe_mapping); }
        public Dictionary<string, int> ExtractScienceMapping() { return ExtractMapping(extract_science_mapping); }
        public Dictionary<string, int> ExtractUpgradeMapping() { return ExtractMapping(extract_upgrade_mapping); }

        /// <summary>
        /// Fills the caller's dictionary instead of returning a new one. Existing entries are kept
        /// unless a stored name overwrites them.
        /// </summary>
        public void ExtractAreaTypeMapping(Dictionary<string, int> mapping) { ExtractMapping(extract_areatype_mapping, mapping); }

        private Dictionary<string, int> ExtractMapping(sqlite3_stmt stmt) {
            var results = new Dictionary<string, int>();
            ExtractMapping(stmt, results);
            return results;
        }

        /// <summary>
        /// For each row, the name is read as UTF-8 and the index as int. The indexer assignment
        /// keeps the last value for a repeated key instead of throwing as Add would; the table's
        /// UNIQUE name column already keeps stored names distinct.
        /// </summary>
        private void ExtractMapping(sqlite3_stmt stmt, Dictionary<string, int> results) {
            BeginTransaction();

            while (true) {
                int result = raw.sqlite3_step(stmt);
                if (result == raw.SQLITE_DONE) {
                    raw.sqlite3_reset(stmt);
                    break;
                }

                if (result != raw.SQLITE_ROW) {
                    Log.WriteError($"Unexpected SQLite result: {result}");
                    raw.sqlite3_reset(stmt);
                    break;
                }

                string key = raw.sqlite3_column_text(stmt, 0).utf8_to_string();
                int val = raw.sqlite3_column_int(stmt, 1);
                results[key] = val;
            }
            CommitTransaction();
        }

        /// <summary>
        /// Steps a plain BEGIN. SQLite does not nest transactions, so calling this while one is
        /// open fails, and Check only logs the failure.
        /// </summary>
        public void BeginTransaction() {
            isInTransaction = true;
            Check(raw.sqlite3_step(begin_transaction));
            Check(raw.sqlite3_reset(begin_transaction));
        }

        /// <summary>
        /// Steps COMMIT. With no transaction open, COMMIT fails and Check logs it.
        /// </summary>
        public void CommitTransaction() {
            isInTransaction = false;
            Check(raw.sqlite3_step(commit_transaction));
            Check(raw.sqlite3_reset(commit_transaction));
        }

        /// <summary>
        /// VACUUM runs first and rewrites the file to reclaim free pages. Reflection then finds the
        /// public instance fields of type sqlite3_stmt and disposes each prepared statement,
        /// including BEGIN and COMMIT. DataBase is of type sqlite3, so the filter skips it and it
        /// is closed last. A new statement field is released here only if it is public and of type
        /// sqlite3_stmt.
        /// </summary>
        public void Dispose() {
            Check(raw.sqlite3_exec(DataBase, "VACUUM"));
            foreach (sqlite3_stmt stmt in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public).Where(field => field.FieldType == typeof(sqlite3_stmt)).Select(field => field.GetValue(this) as sqlite3_stmt))
                stmt.Dispose();
            DataBase.Dispose();
        }

        /// <summary>
        /// Accepts OK, DONE and ROW. Any other code is logged with the extended error code read
        /// from the connection, and execution carries on without an exception.
        /// </summary>
        private void Check(int val) {
            if (val == raw.SQLITE_OK || val == raw.SQLITE_DONE || val == raw.SQLITE_ROW)
                return;
            Log.WriteError($"WorldDB unexpected result type: {val}. Extended: {raw.sqlite3_extended_errcode(DataBase)}");
        }

        /// <summary>
        /// Used for single-row reads: ROW means a value is available and DONE means there is none.
        /// Any other code is logged and treated as no row.
        /// </summary>
        private static bool CheckResultTryGet(int val) {
            switch (val) {
                case raw.SQLITE_ROW:
                    return true;
                case raw.SQLITE_DONE:
                    return false;
                default:
                    Log.WriteError($"WorldDB unexpected result type: {val}");
                    return false;
            }
        }

        #region Specific Extractions
        /// <summary>
        /// Reads the current notification row and passes its type text, ID, colony group, the three
        /// time spans and the context JSON to ServerManager.NotificationManager.LoadNotification,
        /// returning that result. Any exception is logged and turned into null, which
        /// ExtractNotifications skips.
        /// </summary>
        INotification extractNotification() {
            try {
                NotificationID notif = new NotificationID(raw.sqlite3_column_int(notification_iterator, 0));
                int cid = raw.sqlite3_column_int(notification_iterator, 1);
                GameTimeSpan CreationDate = GameTimeSpan.FromGameTicks(raw.sqlite3_column_int64(notification_iterator, 2));
                GameTimeSpan EditDate = GameTimeSpan.FromGameTicks(raw.sqlite3_column_int64(notification_iterator, 3));
                GameTimeSpan Timeout = GameTimeSpan.FromGameTicks(raw.sqlite3_column_int64(notification_iterator, 4));
                string Type = raw.sqlite3_column_text(notification_iterator, 5).utf8_to_string();
                JToken context = SQLiteHelper.ReadJToken(notification_iterator, 6);
                return ServerManager.NotificationManager.LoadNotification(Type, notif, new ColonyGroupID(cid), CreationDate, EditDate, Timeout, context);
            } catch (Exception e) {
                Log.WriteException($"Exception loading notification row:", e);
                return null;
            }
        }

        /// <summary>
        /// npcType and configIndex are narrowed back to ushort, the types InsertJobConfig took them
        /// as. Any exception is logged and returns null, so ExtractGlobalJobConfigs skips the row.
        /// </summary>
        GlobalJobData? extractGlobalJobConfig() {
            try {
                int colonyGroupID = raw.sqlite3_column_int(extract_jobconfigs, 0);
                ushort npcTypeID = (ushort)raw.sqlite3_column_int(extract_jobconfigs, 1);
                ushort configIndex = (ushort)raw.sqlite3_column_int(extract_jobconfigs, 2);
                JToken setting = SQLiteHelper.ReadJToken(extract_jobconfigs, 3);
                return new GlobalJobData() {
                    colonyGroupID = colonyGroupID,
                    npcTypeID = npcTypeID,
                    configIndex = configIndex,
                    setting = setting,
                };
            } catch (Exception e) {
                Log.WriteException($"Exception loading global jobconfig row:", e);
                return null;
            }
        }

        public struct GlobalJobData {
            public int colonyGroupID;
            public ushort npcTypeID;
            public ushort configIndex;
            public JToken setting;
        }

        ColonyGroupStats? extractColonyGroupStats() {
            try {
                // The blob span points into SQLite's memory for the current row and stays valid
                // only until the statement steps or resets. The ByteBuilder is therefore
                // initialized from it here, before the iterator moves on.
                System.ReadOnlySpan<byte> blob = raw.sqlite3_column_blob(extract_colonygroups_stats, 1);
                var writer = ByteBuilder.Get();
                writer.InitializeFrom(blob);
                return new ColonyGroupStats {
                    GroupID = new ColonyGroupID(raw.sqlite3_column_int(extract_colonygroups_stats, 0)),
                    Stats = writer
                };
            } catch (Exception e) {
                Log.WriteException($"Exception loading colonygroup:", e);
                return null;
            }
        }
        public struct ColonyGroupStats {
            public ColonyGroupID GroupID;
            public ByteBuilder Stats;
        }

        /// <summary>
        /// Json is null when the stored value is missing or not a JSON object, because the as cast
        /// yields null in those cases.
        /// </summary>
        ColonyGroupData? extractColonyGroup() {
            try {
                return new ColonyGroupData {
                    GroupID = new ColonyGroupID(raw.sqlite3_column_int(extract_colonygroups, 0)),
                    Json = SQLiteHelper.ReadJToken(extract_colonygroups, 1) as JObject,
                    Points = raw.sqlite3_column_int64(extract_colonygroups, 2),
                    CreationDateSeconds = raw.sqlite3_column_int64(extract_colonygroups, 3),
                    MainColonyID = new ColonyID(raw.sqlite3_column_int(extract_colonygroups, 4))
                };
            } catch (Exception e) {
                Log.WriteException($"Exception loading colonygroup:", e);
                return null;
            }
        }
        public struct ColonyGroupData {
            public long Points;
            public long CreationDateSeconds;
            public JObject Json;
            public ColonyGroupID GroupID;
            public ColonyID MainColonyID;
        }

        ColonyData? extractColony() {
            try {
                int Index = raw.sqlite3_column_int(extract_colonies, 0);
                // A name that reads as null becomes "Missing Name", and Json falls back to an
                // empty object, so callers never receive null in either field.
                string Name = raw.sqlite3_column_text(extract_colonies, 1).utf8_to_string() ?? "Missing Name";
                JObject Json = SQLiteHelper.ReadJToken(extract_colonies, 2) as JObject ?? new JObject();
                ColonyGroupID id = new ColonyGroupID(raw.sqlite3_column_int(extract_colonies, 3));
                return new ColonyData() { Index = Index, Name = Name, Json = Json, ColonyGroupID = id };
            } catch (Exception e) {
                Log.WriteException($"Exception loading colony:", e);
                return null;
            }
        }

        public struct ColonyData {
            public int Index;
            public ColonyGroupID ColonyGroupID;
            public string Name;
            public JObject Json;
        }

        /// <summary>
        /// Rebuilds an NPCBase from the row in select order. The owning colony is looked up through
        /// ServerManager.ColonyTracker using the stored colony ID at the time the row is
        /// enumerated. Exceptions are logged and return null, so LoadNPCs skips the row.
        /// </summary>
        NPCBase extractNPC() {
            try {
                int id = raw.sqlite3_column_int(extract_npcs, 0);
                int colonyId = raw.sqlite3_column_int(extract_npcs, 1);
                int posX = raw.sqlite3_column_int(extract_npcs, 2);
                int posY = raw.sqlite3_column_int(extract_npcs, 3);
                int posZ = raw.sqlite3_column_int(extract_npcs, 4);
                JToken inventoryJson = SQLiteHelper.ReadJToken(extract_npcs, 5);
                float health = (float)raw.sqlite3_column_double(extract_npcs, 6);
                long ticksNext = raw.sqlite3_column_int64(extract_npcs, 7);
                long ticksLast = raw.sqlite3_column_int64(extract_npcs, 8);
                JToken miscData = SQLiteHelper.ReadJToken(extract_npcs, 9);
                string name = raw.sqlite3_column_text(extract_npcs, 10).utf8_to_string();
                return new NPCBase(ServerManager.ColonyTracker.Get(new ColonyID(colonyId)),
                    new NPCID(id), new Vector3Int(posX, posY, posZ), inventoryJson, health, ticksNext, ticksLast, miscData, name);
            } catch (Exception e) {
                Log.WriteException($"Exception loading npc:", e);
                return null;
            }
        }

        IAreaJob extractAreaJob() {
            try {
                int index = raw.sqlite3_column_int(extract_areajobs, 0);
                int identifierIndex = raw.sqlite3_column_int(extract_areajobs, 1);
                int minX = raw.sqlite3_column_int(extract_areajobs, 2);
                int minY = raw.sqlite3_column_int(extract_areajobs, 3);
                int minZ = raw.sqlite3_column_int(extract_areajobs, 4);
                int maxX = raw.sqlite3_column_int(extract_areajobs, 5);
                int maxY = raw.sqlite3_column_int(extract_areajobs, 6);
                int maxZ = raw.sqlite3_column_int(extract_areajobs, 7);
                int ownerIndex = raw.sqlite3_column_int(extract_areajobs, 8);
                // A NULL npc_id means the job had no NPC and becomes 0, the same ID that
                // SaveAreaJob's NULL stands for.
                int npcId = raw.sqlite3_column_type(extract_areajobs, 9) == raw.SQLITE_NULL ? 0 : raw.sqlite3_column_int(extract_areajobs, 9);
                // customData is null when the stored misc value is not a JSON object.
                JObject customData = SQLiteHelper.ReadJToken(extract_areajobs, 10) as JObject;
                return AreaJobTracker.LoadAreaJob(new AreaJobIndex(index), new AreaJobDefinitionIndex(identifierIndex), new Vector3Int(minX, minY, minZ), new Vector3Int(maxX, maxY, maxZ),
                    new ColonyID(ownerIndex), new NPCID(npcId), customData);
            } catch (Exception e) {
                Log.WriteException($"Exception loading areajob:", e);
                return null;
            }
        }

        /// <summary>
        /// Rebuilds a player from the stored columns. Position and rotation are narrowed from
        /// double to float, and the misc JSON falls back to an empty object.
        /// </summary>
        private Players.Player extractPlayer() {
            try {
                int id = raw.sqlite3_column_int(extract_players, 0);
                // Casting back from long restores the ulong that SavePlayer wrote.
                ulong steamID = (ulong)raw.sqlite3_column_int64(extract_players, 1);
                string name = raw.sqlite3_column_text(extract_players, 2).utf8_to_string();
                float health = (float)raw.sqlite3_column_double(extract_players, 3);
                float posx = (float)raw.sqlite3_column_double(extract_players, 4);
                float posy = (float)raw.sqlite3_column_double(extract_players, 5);
                float posz = (float)raw.sqlite3_column_double(extract_players, 6);
                float rotx = (float)raw.sqlite3_column_double(extract_players, 7);
                float roty = (float)raw.sqlite3_column_double(extract_players, 8);
                JObject data = SQLiteHelper.ReadJToken(extract_players, 9) as JObject ?? new JObject();
                // The rotation is rebuilt with a z angle of 0, since only x and y were saved.
                return new Players.Player(id, steamID, name, health, new Vector3(posx, posy, posz), Quaternion.Euler(rotx, roty, 0), data);
            } catch (Exception e) {
                Log.WriteException($"Exception loading player:", e);
                return null;
            }
        }
        #endregion
    }
}
