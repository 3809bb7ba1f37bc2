/*
 * Handles /save and /backup: after a shared cooldown and permission checks it announces the save,
 * waits about three seconds, runs the world save callbacks, flushes dirty chunks and queues a save
 * job. For /backup that job also zips the world's savegame folder into a new timestamped file,
 * copying SQLite databases through SQLite's backup API instead of reading the live files. The
 * instance field lastTimeSave carries the cooldown between calls.
 */
using System.IO.Compression;
using Welremex;

namespace Chatting.Commands
{
    [ChatCommandAutoLoader]
    public class Save : IChatCommand
    {
        /// <summary>
        /// Negative means no manual save has run yet, so the first request skips the cooldown test.
        /// </summary>
        double lastTimeSave = -1;
        
        public bool TryDoCommand(Players.Player player, string chatItem, System.Collections.Generic.List<string> splits)
        {
            if (splits.Count < 1 || (splits[0] != "/save" && splits[0] != "/backup")) {
                return false;
            }

            var cooldown = ServerManager.ServerSettings.Saving.SecondsBetweenManualSaves;
            var current = Welremex.Time.SecondsSinceStartDoubleThisFrame;
            // Example: with a 60 second cooldown and a save at 100.0, a request at 130.0 is
            // refused and one at 160.0 proceeds.
            if (lastTimeSave >= 0 && current - lastTimeSave < cooldown) {
                Chat.Send(player, "Not saving, waiting on cooldown since last /save or /backup");
                return true;
            }

            string? backupPath = null;
            if (splits[0] == "/backup") {
                // Either RCON authentication or the "server.backup" node lets /backup continue,
                // but the "server.save" check below still applies to both commands.
                if (Networking.RCONHandler.CheckAuthenticatedNoKick(player.ID) || PermissionsManager.CheckAndWarnPermission(player, "server.backup", false)) {
                    backupPath = GetBackupPath(ServerManager.WorldName);
                }
                else {
                    return true;
                }
            }
            if (!PermissionsManager.CheckAndWarnPermission(player, "server.save", false)) {
                return true;
            }

             TriggerManualSave(player, backupPath);
            return true;
        }

        /// <summary>
        /// Builds "gamedata/savegames/{world}-{timestamp}.zip" and, while that file exists, tries
        /// "(1)", "(2)" and so on; with the plain name and "(1)" both taken it returns the "(2)"
        /// path.
        /// </summary>
        public static string GetBackupPath(string worldName)
        {
            string basePath = $"gamedata/savegames/{worldName}-{Welremex.Time.FullTimeStamp()}";
            var index = 0;
            string result = basePath + ".zip";
            while (System.IO.File.Exists(result)) {
                index++;
                result = basePath + $"({index}).zip";
            }
            return result;
        }

        /// <summary>
        /// Passing true for the base directory puts the world folder itself at the top of the
        /// archive.
        /// </summary>
        public static void ZipWorld(string worldName, string resultPath)
        {
            ZipFile.CreateFromDirectory($"gamedata/savegames/{worldName}", resultPath, System.IO.Compression.CompressionLevel.Optimal, true);
        }

        public void TriggerManualSave(Players.Player receiver, string? backupPath)
        {
            // The cooldown restarts as soon as the save is requested, so repeats are also blocked
            // during the three second wait; it is set again when the job is queued and when it
            // runs.
            lastTimeSave = Welremex.Time.SecondsSinceStartDoubleThisFrame;
            // Pushes the next automatic save to three seconds plus the usual misc autosave
            // interval from now, so it doesn't fire right after this manual one.
            ServerManager.SaveManager.NextAutoSaveTime = 3 + Welremex.Time.SecondsSinceStartDouble + ServerManager.ServerSettings.Saving.SecondsBetweenMiscAutoSaving;
            Application.WaitForQuitsNoLogging();
            Chat.SendToConnected(backupPath is null ? "Saving in 3 seconds" : "Backing up in 3 seconds");
            // The trailing argument 3 delays this delegate, matching the three seconds announced
            // above; the "Starting" message is queued from inside it rather than sent directly.
            ThreadManager.InvokeOnMainThread(delegate {
                ThreadManager.InvokeOnMainThread(delegate {
                    Chat.SendToConnected("Starting save/backup");
                });
                ModLoader.Callbacks.OnAutoSaveWorld.Invoke();
                ServerManager.SaveManager.FlushAllDirtyChunks();
                // The job's chat messages are posted back through InvokeOnMainThread; the ChunksDB
                // argument is not used.
                ServerManager.SaveManager.EnqueueJob(global::Saving.SaveManager.SaveJob.NewAction(delegate (global::Saving.ChunksDB storage) {
                    Application.WaitForQuitsNoLogging();
                    lastTimeSave = Welremex.Time.SecondsSinceStartDouble;
                    if (backupPath is null) {
                        ThreadManager.InvokeOnMainThread(delegate {
                            Chat.SendToConnected("Save complete");
                        });
                    }
                    else {
                        // Zip into backupPath
                        using (ZipArchive archive = System.IO.Compression.ZipFile.Open(backupPath, ZipArchiveMode.Create)) {
                            string worldBase = $"gamedata/savegames/{ServerManager.WorldName}/";
                            foreach (var path in System.IO.Directory.EnumerateFiles(worldBase, "*", System.IO.SearchOption.AllDirectories)) {
                                string relativePath = System.IO.Path.GetRelativePath(worldBase, path);
                                // Paths without ".sqlite3" are copied unchanged and paths ending
                                // in ".sqlite3" get a snapshot; a name like "world.sqlite3-wal",
                                // which contains but doesn't end with it, matches neither branch
                                // and is left out.
                                if (!relativePath.Contains(".sqlite3")) { // Copy file as is if no .sqlite3
                                    Log.Write("Adding file " + relativePath + " to backup");
                                    archive.CreateEntryFromFile(path, relativePath);
                                }
                                else if (relativePath.EndsWith(".sqlite3")) { // .sqlite3 file, need to make a backup to avoid potentially writing while reading
                                    Log.Write("Adding file " + relativePath + " to backup");
                                    // One fixed temporary file is reused for each database and
                                    // deleted after its entry is added.
                                    var tempPath = "gamedata/cache/temp.sqlite3";
                                    int ret;
                                    SQLitePCL.sqlite3 src, dest;
                                    
                                    ret = SQLitePCL.raw.sqlite3_open(path, out src);
                                    CheckSQLResult(ret);
                                    ret = SQLitePCL.raw.sqlite3_open(tempPath, out dest);
                                    CheckSQLResult(ret);
                                    using (var pBackup = SQLitePCL.raw.sqlite3_backup_init(dest, "main", src, "main")) {
                                        int resultCode;
                                        do {
                                            // A page count of -1 copies all remaining pages in one
                                            // step; the loop repeats only on SQLITE_OK, and any
                                            // end result other than SQLITE_DONE, such as a busy
                                            // code, is logged.
                                            resultCode = SQLitePCL.raw.sqlite3_backup_step(pBackup, -1);
                                        } while (resultCode == SQLitePCL.raw.SQLITE_OK);
                                        if (resultCode != SQLitePCL.raw.SQLITE_DONE) {
                                            Log.Write($"Unexpected SQLite result on copying {relativePath}: {resultCode}");
                                        }
                                        CheckSQLResult(SQLitePCL.raw.sqlite3_backup_finish(pBackup));
                                        CheckSQLResult(SQLitePCL.raw.sqlite3_close(dest));
                                        CheckSQLResult(SQLitePCL.raw.sqlite3_close(src));
                                        archive.CreateEntryFromFile(tempPath, relativePath);
                                        System.IO.File.Delete(tempPath);
                                    }
                                }
                            }
                            ThreadManager.InvokeOnMainThread(delegate {
                                Chat.SendToConnected("Backup complete");
                            });
                        }
                    }
                }));
                lastTimeSave = Welremex.Time.SecondsSinceStartDouble;
            }, 3);
        }

        /// <summary>
        /// OK, ROW and DONE pass; any other code is only logged, so the backup carries on past a
        /// failed open, finish or close.
        /// </summary>
        private static void CheckSQLResult(int val)
        {
            if (val == SQLitePCL.raw.SQLITE_OK
             || val == SQLitePCL.raw.SQLITE_ROW
             || val == SQLitePCL.raw.SQLITE_DONE) {
                return;
            }
            Log.WriteError($"Backup got unexpected result type copying sqlite db: {val}");
        }
    }
}
