/*
 * Handles the /debug chat command for testing and inspecting a running server. TryDoCommand reads
 * the second word as a subcommand and checks that subcommand's permission. It then calls a static
 * helper that edits blocks around the player's voxel position, changes colony ownership, research,
 * points or followers, reports block and chunk-queue state to chat, or writes CSV, JSON and log
 * output. Drain splits its work into one queued closure per chunk and runs them in budgeted
 * batches, scheduling later batches on the main thread. Several block-building helpers only work
 * where chunks are already loaded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BlockTypes;
using Jobs;
using Newtonsoft.Json;
using NPC;
using Welremex;
using Welremex.Helpers;
using Shared.Networking;
using Shared.Notifications;
using Monsters;
using static TimeCycle;

namespace Chatting.Commands {
	/// <summary>
	/// Registered through ChatCommandAutoLoader and offered every chat line; TryDoCommand returns
	/// false only to pass a line on to other commands.
	/// </summary>
	[ChatCommandAutoLoader]
	public class Debug : IChatCommand {
		public bool TryDoCommand(Players.Player player, string chatItem, List<string> splits) {
			// Binds the permission check to this player; the bool is forwarded as
			// needsAchievementsDisabled, so subcommands passing true are checked with that flag
			// set.
			bool CheckPermission(string permission, bool needsAchievementsDisabled) => PermissionsManager.CheckAndWarnPermission(player, permission, needsAchievementsDisabled);
			// Lines other than "/debug" followed by a subcommand are declined; every later path
			// reports the line as handled, including a failed permission check.
			if (splits.Count <= 1 || splits[0] != "/debug")
				return false;
			switch (splits[1]) {
				case "wand1":
					if (!CheckPermission("debug.wand", false))
						return true;
					Wand.SetPosition1(player);
					break;
				case "wand2":
					if (!CheckPermission("debug.wand", false))
						return true;
					Wand.SetPosition2(player);
					break;
				case "copy":
					if (!CheckPermission("debug.wand", false))
						return true;
					Wand.Copy(player, splits[2]);
					break;
				case "paste":
					if (!CheckPermission("debug.wand", true))
						return true;
					Wand.Paste(player, splits[2]);
					break;
				case "colonypoints":
					if (!CheckPermission("debug.points", true))
						return true;
					ColonyPoints(player, splits[2]);
					break;
				case "sanctifiedpoints":
					if (!CheckPermission("debug.points", true))
						return true;
					SanctifiedPoints(player, splits[2]);
					break;
				case "ownall":
					if (!CheckPermission("debug.ownall", false))
						return true;
					OwnAll(player);
					break;
				case "lagspike":
					if (!CheckPermission("debug.lagspike", false))
						return true;
					// Parses the third word as an integer and passes it straight to
					// ThreadManager.Sleep, stalling the thread that runs this command.
					ThreadManager.Sleep(int.Parse(splits[2]));
					break;
				case "setsimspeed":
					if (!CheckPermission("debug.simspeed", true))
						return true;
					// Only the override is set here; getsimspeed reports GoalSimSpeed and needs no
					// permission, and resetsimspeed sets the override back to null.
					ServerTime.GoalSimSpeedOverride = float.Parse(splits[2]);
					break;
				case "getsimspeed":
					Chat.Send(player, $"Simspeed: {ServerTime.GoalSimSpeed}");
					break;
				case "resetsimspeed":
					if (!CheckPermission("debug.simspeed", true))
						return true;
					ServerTime.GoalSimSpeedOverride = null;
					break;
				case "printspreadsheet":
					if (!CheckPermission("debug.logging", false))
						return true;
					// Writes both threat.csv and threat2d.csv, the same files that printthreat and
					// printthreat2d write one at a time.
					PrintThreat();
					PrintThreat2D();
					break;
				case "researchall":
					if (!CheckPermission("debug.researchall", true))
						return true;
					player?.ActiveColonyGroup.ScienceData.CompleteAllResearch(true);
					break;
				case "clearcube":
					if (!CheckPermission("debug.debugstructures", true))
						return true;
					ClearCube(player, int.Parse(splits[2], CultureInfo.InvariantCulture));
					break;
				case "complexblocks":
					if (!CheckPermission("debug.debugstructures", true))
						return true;
					SpawnComplexBlocks(player, int.Parse(splits[2], CultureInfo.InvariantCulture));
					break;
				case "lightcheck":
					if (!CheckPermission("debug.debugstructures", true))
						return true;
					SpawnLightCheck(player, player.VoxelPosition);
					break;
				case "texturecheck":
					if (!CheckPermission("debug.debugstructures", true))
						return true;
					SpawnTextureCheck(player, player.VoxelPosition);
					break;
				case "logcategories":
					if (!CheckPermission("debug.logging", false))
						return true;
					LogCategories();
					break;
				case "removeblockhere":
					if (!CheckPermission("debug.blockedit", true))
						return true;
					RemoveBlockHere(player);
					break;
				case "placeblockhere":
					if (!CheckPermission("debug.blockedit", true))
						return true;
					PlaceBlockHere(player);
					break;
				case "printblockhere":
					// Has no permission check, like getsimspeed and void.
					PrintBlockHere(player, player.VoxelPosition);
					break;
				case "killnpcs":
					if (!CheckPermission("debug.killnpcs", true))
						return true;
					KillNPCs(player);
					break;
				case "killnpcsexcept":
					if (!CheckPermission("debug.killexceptnpcs", true))
						return true;
					KillNPCsExcept(player, splits[2]);
					break;
				case "killnpcsall":
					if (!CheckPermission("debug.killallnpcs", true))
						return true;
					// Unlike killnpcs, which only touches the player's active colony, this kills
					// through NPCTracker as a whole.
					NPCTracker.KillAll();
					break;
				case "spawnbanner":
					if (!CheckPermission("debug.spawnbanner", true))
						return true;
					SpawnBanner(player, splits[2]);
					break;
				case "clearinventory":
					if (!CheckPermission("debug.clearinventory", false))
						return true;
					player.Inventory.Clear(true);
					break;
				case "clearstockpile":
					if (!CheckPermission("debug.clearstockpile", false))
						return true;
					player.ActiveColonyGroup?.Stockpile.Clear();
					break;
				case "drain":
					if (!CheckPermission("debug.drain", true))
						return true;
					// The third word is a radius in chunks, which Drain clamps to 0..10.
					Drain(player.VoxelPosition, int.Parse(splits[2]));
					break;
				case "void":
					DebugVoid(player);
					break;
				case "resetresearch":
					if (!CheckPermission("debug.resetresearch", false))
						return true;
					ResetResearch(player.ActiveColonyGroup);
					break;
				case "printtypes":
					if (!CheckPermission("debug.logging", false))
						return true;
					PrintTypes();
					break;
				case "simplewave":
					if (!CheckPermission("debug.simplewave", true))
						return true;
					SpawnWave(player.ActiveColony, int.Parse(splits[2]));
					break;
				case "resetnetworkstats":
					if (!CheckPermission("debug.resetstats", false))
						return true;
					ResetNetworkStats();
					break;
				case "printthreat":
					if (!CheckPermission("debug.logging", false))
						return true;
					PrintThreat();
					break;
				case "printthreat2d":
					if (!CheckPermission("debug.logging", false))
						return true;
					PrintThreat2D();
					break;
				case "generatecolony":
					if (!CheckPermission("debug.debugstructures", true))
						return true;
					GenerateColony(player, int.Parse(splits[2]));
					break;
				case "resetspawn":
					if (!CheckPermission("debug.resetspawn", false))
						return true;
					ResetSpawn();
					break;
				case "checkfiles":
					if (!CheckPermission("debug.logging", false))
						return true;
					CheckFiles();
					break;
			}
			// Unknown subcommands also reach this point, so they are consumed silently.
			return true;
		}

		/// <summary>
		/// Logs a warning for each asset file on disk that the server file table has no ID for, and
		/// for each texture mapping key that no item type uses as a side texture.
		/// </summary>
		public static void CheckFiles() {
			// Meshes are taken from the top folder only, with any extension; audio is taken from
			// the top folder as .ogg; textures are taken as .png and .jpg from all subfolders.
			foreach (var file in Directory.EnumerateFiles("gamedata/meshes/")
				.Concat(Directory.EnumerateFiles("gamedata/audio/", "*.ogg"))
				.Concat(Directory.EnumerateFiles("gamedata/textures/", "*.png", SearchOption.AllDirectories))
				.Concat(Directory.EnumerateFiles("gamedata/textures/", "*.jpg", SearchOption.AllDirectories))) {
				if (!ServerManager.FileTable.TryGetFileID(file, out _))
					Log.WriteWarning("File: " + file);
			}

			// Gathers the seven side texture names of every item type and drops nulls, giving the
			// set that the mapping keys are checked against.
			var hashSet = ItemTypes._TypeByUShort
				.Values
				.SelectMany(
					type => new[] {
						type.SideAll, 
						type.SideXMinus,
						type.SideXPlus,
						type.SideYMinus, 
						type.SideYPlus,
						type.SideZMinus,
						type.SideZPlus
					})
				.Where(type => type != null)
				.Distinct()
				.ToHashSet();

			foreach (var type in ItemTypesServer.TextureMappings.Keys) {
				if (!hashSet.Contains(type))
					Log.WriteWarning("Unused texture mapping: " + type);
			}
		}

		public static void GenerateColony(Players.Player player, int colonistCount) {
			// Builds a colony at the player's position with the requested number of colonists,
			// then adds the player as its owner.
			var generator = new DebugState.ColonyGenerator(true);
			var colony = generator.Create(player.VoxelPosition, colonistCount);
			colony.AddOwner(player);
		}

		public static void ResetSpawn() {
			ServerManager.WorldSettings.SpawnPosition =
				ServerManager.TerrainGenerator.GetDefaultSpawnLocation();
		}

		public static void PrintThreat2D() {
			// The folder is created first because File.Open with FileMode.Create fails when the
			// directory is missing; FileShare.Read lets other readers open the file while it is
			// written.
			IOHelper.CreateDirectoryFromFile("debug/spreadsheets/threat2d.csv");
			using (StreamWriter sw = new StreamWriter(File.Open("debug/spreadsheets/threat2d.csv", FileMode.Create, FileAccess.ReadWrite, FileShare.Read))) {
				// The grid has 50 levels at a step of 5, so local and global threat each run from
				// 0 to 245.
				int levels = 50;
				int interval = 5;

				// Column 0 holds the row label, so there is one more column than there are levels.
				var table = new DebugState.CSVTable(levels + 1);
				table.SetHeader(0, "local threat level");
				for (int i = 0; i < levels; i++) {
					table.SetHeader(i + 1, $"global: {i * interval}");
					table.GetRow(i)[0] = $"local: {i * interval}";
				}

				for (int localI = 0; localI < levels; localI++) {
					for (int globalI = 0; globalI < levels; globalI++) {
						// Only cells where local threat is at most global threat are computed; the
						// others keep whatever CSVTable holds by default. For example, localI 2
						// and globalI 3 simulate local 10 and global 15 and write to row 2, column
						// 4.
						if (localI <= globalI) {
							ColonyMonsterData data = new ColonyMonsterData();
							data.InternalAddWaves(default(GameTimeSpan), localI * interval, globalI * interval, 0, 1);
							data.InternalSumHPOfCurrentWave();

							string[] row = table.GetRow(localI);
							float totalHP = 0;
							for (int spawnI = 0; spawnI < data.Spawns.Count; spawnI++) {
								var spawn = data.Spawns[spawnI];
								// Spawns whose type has no monster settings add nothing; each
								// other spawn adds initial health times spawn count.
								if (spawn.MonsterType.TryGetSettings(out NPCTypeMonsterSettings typeSettings)) {
									totalHP += typeSettings.initialHealth * spawn.Spawns;
								}
							}

							row[globalI + 1] = $"{totalHP}";
						}
					}
				}

				table.Print(sw);
			}
		}

		public static void PrintThreat() {
			IOHelper.CreateDirectoryFromFile("debug/spreadsheets/threat.csv");
			using (StreamWriter sw = new StreamWriter(File.Open("debug/spreadsheets/threat.csv", FileMode.Create, FileAccess.ReadWrite, FileShare.Read))) {
				// Only types whose settings are NPCTypeMonsterSettings are kept, and their order
				// here fixes the order of the per-type columns.
				INPCTypeSettings[] monsterSettings = NPCType.NPCTypes.Values
					.Where(type => type is NPCTypeMonsterSettings)
					.ToArray();

				// Three fixed columns come first, then two per monster type. With 4 types there
				// are 11 columns, and type i uses column 3+2i for its count and 4+2i for its HP.
				var table = new DebugState.CSVTable(3 + monsterSettings.Length * 2);
				table.SetHeader(0, "threat level");
				table.SetHeader(1, "total monsters");
				table.SetHeader(2, "total HP");
				for (int i = 0; i < monsterSettings.Length; i++) {
					table.SetHeader(3 + i * 2, monsterSettings[i].KeyName + " count");
					table.SetHeader(3 + i * 2 + 1, monsterSettings[i].KeyName + " totalhp");
				}

				// Rows cover threat levels 0 to 999, with local and global threat both set to the
				// level.
				int levels = 1000;
				for (int levelI = 0; levelI < levels; levelI++) {
					ColonyMonsterData data = new ColonyMonsterData();
					data.InternalAddWaves(default(GameTimeSpan), levelI, levelI, 0, 1);
					data.InternalSumHPOfCurrentWave();

					string[] row = table.GetRow(levelI);
					row[0] = levelI.ToString();
					int totalMonsters = 0;
					float totalHP = 0;
					for (int spawnI = 0; spawnI < data.Spawns.Count; spawnI++) {
						var spawn = data.Spawns[spawnI];
						if (spawn.MonsterType.TryGetSettings(out NPCTypeMonsterSettings typeSettings)) {
							totalHP += typeSettings.initialHealth * spawn.Spawns;
							totalMonsters += spawn.Spawns;
							// Per-type cells are assigned rather than added, so a type that
							// appears in several spawns shows the figures of its last spawn, while
							// the totals in columns 1 and 2 include every spawn.
							if (monsterSettings.ContainsByReference<INPCTypeSettings>(typeSettings, out int index)) {
								row[3 + index * 2] = spawn.Spawns.ToString();
								row[3 + index * 2 + 1] = (spawn.Spawns * typeSettings.initialHealth).ToString();
							}
						}
					}

					row[1] = totalMonsters.ToString();
					row[2] = totalHP.ToString();
				}

				table.Print(sw);
			}
		}

		public static void ResetNetworkStats() {
			NetworkStatistics.Reset();
		}

		public static void SpawnWave(Colony colony, int zombies) {
			// Replaces the colony's current spawn data with a simple wave of
			// MonsterSpawner.Monster25 of the given size.
			colony.MonsterSpawnData = ColonyMonsterData.CreateSimpleWave(MonsterSpawner.Monster25, zombies, 1f);
		}

		public static void PrintTypes() {
			// Dumps the whole ushort-keyed item type table to debug/types.json.
			JSONHelper.Serialize("debug/types.json", ItemTypes._TypeByUShort);
		}

		public static void ResetResearch(ColonyGroup activeColony) {
			// A player without an active colony group is ignored; after the clear, SendUpdate
			// pushes the emptied research state out.
			if (activeColony == null)
				return;
			activeColony.ScienceData.Clear();
			activeColony.ScienceData.SendUpdate();
		}

		public static void ColonyPoints(Players.Player player, string v) {
			// A missing value or one that does not parse changes nothing. Colony points parse as
			// long and go through the setter that bypasses checks, while sanctified points below
			// parse as int.
			if (player.ActiveColonyGroup == null || v == null)
				return;
			if (long.TryParse(v, out long points))
				player.ActiveColonyGroup.SetColonyPointsBypassCheck(points);
		}

		public static void SanctifiedPoints(Players.Player player, string v) {
			if (player.ActiveColonyGroup == null || v == null)
				return;
			if (int.TryParse(v, out int points))
				player.ActiveColonyGroup.SetSanctifiedPoints(points);
		}

		public static void OwnAll(Players.Player player) {
			// The HasOwner check keeps the player from being added twice. The colony list is sent
			// once, after every group has been updated.
			var enumerator = ServerManager.ColonyTracker.ColonyGroupsByID.GetValueEnumerator();
			while (enumerator.MoveNext()) {
				var group = enumerator.Current;
				if (!group.HasOwner(player))
					group.AddOwner(player);
			}
			player.SendColonies();
		}

		public static void PrintBlockHere(Players.Player player, Vector3Int position) {
			// Nothing is sent if the type lookup fails; the second message appears only when the
			// block entity there is a BlockJobInstance, and it shows "<null>" or -1 when the owner
			// or NPC is missing.
			if (World.TryGetTypeAt(position, out ItemTypes.ItemType type)) {
				Chat.Send(player, $"Standing at {position} type {type.Name}");
				if (World.TryGetEntity(position, out BlockJobInstance blockEntity)) {
					Chat.Send(player, $"Job owned by {blockEntity.Owner?.DebugName ?? "<null>"}, npcID: {blockEntity.NPC?.ID.id ?? -1}");
				}
			}
		}

		public static void DebugVoid(Players.Player player) {
			var chunkQueue = ServerManager.ChunkQueue;
			// Without a chunk queue the command returns and sends no reply.
			if (chunkQueue == null)
				return;
			int priorityQueue = chunkQueue.CalculatePriorityQueueSize();
			int miscQueueSize = chunkQueue.CalculateMiscQueueSize();
			int maxQueue = ServerManager.ServerSettings.ChunkQueue.MaxQueueSize;
			var initialFinished = chunkQueue.CompletedInitialLoad;

			Chat.Send(player, $"queueInitialDone:{initialFinished}, maxQueue:{maxQueue}, chunkPrioQueue:{priorityQueue}, chunkMiscQueue:{miscQueueSize}");
		}

		//Speeds up task of cleaning out water.
		public static void Drain(Vector3Int start, int chunkrange) {
			// The radius is clamped to 0..10 chunks, and each step is 16 blocks. A radius of 2
			// covers 5×5×5 = 125 chunks, and 0 covers only the player's chunk.
			chunkrange = Welremex.Math.Clamp(chunkrange, 0, 10);
			var chunkPosition = start.ToChunk();
			var minChunk = chunkPosition - new Vector3Int(16, 16, 16) * chunkrange;
			var maxChunk = chunkPosition + new Vector3Int(16, 16, 16) * chunkrange;
			var actions = new Queue<Func<int>>();
			for (int x = minChunk.x; x <= maxChunk.x; x += 16) {
				for (int y = minChunk.y; y <= maxChunk.y; y += 16) {
					for (int z = minChunk.z; z <= maxChunk.z; z += 16) {
						// The loop variables are copied because C# for-loop variables are shared
						// across iterations; closures capturing x, y, z directly would all see
						// their final values.
						int cX = x;
						int cY = y;
						int cZ = z;

						// Each closure returns how many water blocks it replaced, which
						// DealWithDrainAction uses as that chunk's cost; a chunk that GetChunk
						// returns as null costs 0.
						actions.Enqueue(() => {
							int count = 0;
							Chunk chunk = World.GetChunk(new Vector3Int(cX, cY, cZ));
							if (chunk != null) {
								var replacements = new List<Vector3Int>();
								chunk.ForeachDataReplace<List<Vector3Int>>(DrainChunkReplacer, ref replacements);
								if (replacements.Count > 0) {
									// After the in-place replacement the chunk is marked dirty,
									// and each changed position is sent to clients as air one by
									// one.
									chunk.SetDirty();
									count += replacements.Count;
									for (int i = 0; i < replacements.Count; i++) {
										ServerManager.SendBlockChange(replacements[i], BuiltinBlocks.Indices.air);
									}
								}
							}

							return count;
						});
					}
				}
			}

			DealWithDrainAction(actions);
		}

		private static void DealWithDrainAction(Queue<Func<int>> actions) {
			// The budget counts replaced blocks, not chunks, so many chunks without water can run
			// in one call. For example, chunks holding 3000 then 2000 water blocks bring the
			// budget to 1096 and then -904, and the rest wait for the rescheduled call.
			int chunkLookupsPerUpdate = 4096;
			while (actions.Count > 0) {
				int lookupsPerformed = actions.Dequeue().Invoke();
				chunkLookupsPerUpdate -= lookupsPerformed;
				if (chunkLookupsPerUpdate <= 0) {
					// The leftover queue is handed to a later main-thread call with a 0.2 delay
					// argument; the completion message is sent only once the queue is empty.
					if (actions.Count > 0)
						ThreadManager.InvokeOnMainThread(() => {
							DealWithDrainAction(actions);
						}, 0.2f);
					else
						Chat.SendToConnected("Completed a /debug drain action");
					return;
				}
			}

			if (actions.Count == 0)
				Chat.SendToConnected("Completed a /debug drain action");
		}

		/// <summary>
		/// Called once per run of same-typed data in the chunk. A water run records every world
		/// position in the run and is replaced as a whole by air, while any other run keeps its
		/// type.
		/// </summary>
		private static ushort DrainChunkReplacer(ref Chunk.DataIteration iteration, ref List<Vector3Int> replacements) {
			if (iteration.DataType == BuiltinBlocks.Indices.water) {
				for (int i = 0; i < iteration.DataCount; i++) {
					replacements.Add(iteration.OffsetToWorldPosition(iteration.DataOffset + i));
				}

				return BuiltinBlocks.Indices.air;
			}

			return iteration.DataType;
		}

		// needs chunks loaded
		public static void SpawnLightCheck(Players.Player player, Vector3Int position) {
			// Covers only item types that have a mesh; one test cell is built for each of them.
			List<ItemTypes.ItemType> types = ItemTypes._TypeByUShort.Values.Where(type => type.Mesh != null).ToList();
			ItemTypes.ItemType floorType = BuiltinBlocks.Types.dirt;
			ItemTypes.ItemType airType = BuiltinBlocks.Types.air;

			int index = 0;
			// The first cell sits at x -80 and 80 blocks back in z; each cell takes 6 blocks along
			// x.
			int x = -80;
			position.z -= 80;

			while (true) {
				// SetFloor fills a 4×4 dirt slab around the cell; SetWalls fills the same slab and
				// then clears its inner 2×2, leaving a ring of dirt as wall.
				void SetFloor(int y) {
					for (int xOffset = x - 1; xOffset <= x + 2; xOffset++) {
						for (int zOffset = -1; zOffset <= 2; zOffset++) {
							ServerManager.TryChangeBlock(position.Add(xOffset, y, zOffset),
								floorType, player);
						}
					}
				}

				void SetWalls(int y) {
					SetFloor(y);
					for (int xOffset = x; xOffset <= x + 1; xOffset++) {
						for (int zOffset = 0; zOffset <= 1; zOffset++) {
							ServerManager.TryChangeBlock(position.Add(xOffset, y, zOffset),
								airType, player);
						}
					}
				}

				SetFloor(0);
				SetFloor(4);

				SetWalls(1);
				SetWalls(2);
				SetWalls(3);

				// The torch replaces one wall block at z -1, with dirt behind it at z -2, so it
				// lights the cell from a fixed side.
				ServerManager.TryChangeBlock(position.Add(x, 1, -1),
					BuiltinBlocks.Types.torchyp, player);

				ServerManager.TryChangeBlock(position.Add(x, 1, -2),
					floorType, player);
				// Only a successful placement moves on to the next type; ChunkNotReady keeps the
				// same type and shifts the layout before trying again.
				if (ServerManager.TryChangeBlock(position.Add(x, 1, 0),
					types[index], player)
				    == EServerChangeBlockResult.ChunkNotReady) {
					// x can only equal -50 here after the first pass, at the sixth cell from -80.
					// Any other failure moves the row 7 blocks along z and sets x back so that the
					// next cell is at -44.
					if (x == -50) {
						// new row
						position.y += 7;
						position.z -= 80;
					}
					else {
						position.z += 7;
						x = -50;
					}
				}
				else {
					index++;
					if (index >= types.Count)
						break;
				}

				x += 6;
			}
		}

		// needs chunks loaded
		public static void SpawnTextureCheck(Players.Player player, Vector3Int position) {
			// Covers only types without a mesh that name at least one side texture.
			List<ItemTypes.ItemType> types = ItemTypes._TypeByUShort.Values
				.Where(type =>
					type.Mesh == null
					&& (type.SideAll != null
					    || type.SideXPlus != null
					    || type.SideXMinus != null
					    || type.SideYPlus != null
					    || type.SideYMinus != null
					    || type.SideZPlus != null
					    || type.SideZMinus != null))
				.ToList();

			ItemTypes.ItemType structureType = BuiltinBlocks.Types.dirt;
			ItemTypes.ItemType empty = BuiltinBlocks.Types.air;

			int index = 0;
			// Eight stacked layers, 5 blocks apart. Each layer has a 40×40 dirt floor, a one-block
			// dirt wall on its rim, and a two-high air space inside.
			for (int yOffset = 0; yOffset < 40; yOffset += 5) {
				for (int x = 0; x < 40; x++) {
					for (int z = 0; z < 40; z++) {
						Vector3Int p = position.Add(x, yOffset, z);
						ServerManager.TryChangeBlock(p, structureType, player);

						// outer wall
						if (x == 0 || z == 0 || x == 39 || z == 39) {
							ServerManager.TryChangeBlock(p.Add(0, 1, 0), structureType, player);
						}
						else {
							ServerManager.TryChangeBlock(p.Add(0, 1, 0), empty, player);
							ServerManager.TryChangeBlock(p.Add(0, 2, 0), empty, player);
						}
					}
				}

				for (int x = 1; x < 39; x++) {
					for (int z = 1; z < 39; z++) {
						// index/4 places each type in four consecutive interior cells, for example
						// index 0–3 for type 0 and 4–7 for type 1. Building stops when the types
						// run out, so at most 8 × 1444 / 4 = 2888 types fit.
						if (index / 4 >= types.Count)
							return;

						ServerManager.TryChangeBlock(position.Add(x, yOffset + 1, z), types[index / 4], player);
						index++;
					}
				}
			}
		}

		public static void SpawnBanner(Players.Player player, string colonyToParse) {
			// A colony that cannot be matched from the argument leaves the world unchanged;
			// otherwise the banner's origin carries both the player and that colony's ID.
			if (CommandManager.TryMatchColony(player, colonyToParse, true, out Colony colony)) {
				ServerManager.TryChangeBlock(player.VoxelPosition, BuiltinBlocks.Types.air, BuiltinBlocks.Types.banner,
					new BlockChangeRequestOrigin(player, colony.ColonyID), ESetBlockFlags.DefaultAudio);
			}
		}

		public static void KillNPCs(Players.Player player) {
			var group = player.ActiveColony;
			if (group == null)
				return;
			// Runs from the end, so that if OnDeath removes the follower from the list, the
			// indexes still to be visited do not shift.
			for (int i = group.FollowerCount - 1; i >= 0; i--) {
				group.Followers[i].OnDeath(NPCDeath.EReason.Killed);
			}
		}

		// /debug killnpcsexcept npcid
		public static void KillNPCsExcept(Players.Player player, string npcID) {
			// The ID is parsed before the colony check, so a non-numeric argument throws even for
			// a player without a colony.
			var keepID = new NPCID(int.Parse(npcID));

			var group = player.ActiveColony;
			if (group == null)
				return;
			for (int i = group.FollowerCount - 1; i >= 0; i--) {
				if(group.Followers[i].ID == keepID)
					continue;
				group.Followers[i].OnDeath(NPCDeath.EReason.Killed);
			}
		}

		public static void PlaceBlockHere(Players.Player player) {
			Vector3Int pos = player.VoxelPosition;
			// Uses a default origin instead of the player, and reports the raw change result in
			// chat.
			var result = ServerManager.TryChangeBlock(pos, ItemTypes.GetType("dirt"), default(BlockChangeRequestOrigin), ESetBlockFlags.Default);
			Chat.Send(player, $"Placed dirt at {pos} -> {result}");
		}

		public static void RemoveBlockHere(Players.Player player) {
			Vector3Int pos = player.VoxelPosition;
			// Writes type index 0 through the same call and origin that PlaceBlockHere uses.
			var result = ServerManager.TryChangeBlock(pos, 0, default(BlockChangeRequestOrigin), ESetBlockFlags.Default);
			Chat.Send(player, $"Remove block at {pos} -> {result}");
		}

		// needs chunks loaded
		public static void ClearCube(Players.Player player, int size) {
			var start = player.VoxelPosition;
			// Each axis runs from -size to size-1, so the cube holds (2·size)³ positions. Size 3
			// gives 216, one block further on the negative side.
			for (int x = -size; x < size; x++) {
				for (int y = -size; y < size; y++) {
					for (int z = -size; z < size; z++) {
						ServerManager.TryChangeBlock(start.Add(x, y, z), 0, player);
					}
				}
			}
		}

		// needs chunks loaded
		public static void SpawnComplexBlocks(Players.Player player, int size) {
			Vector3Int position = player.VoxelPosition;
			bool block = true;
			// Builds a 3D checkerboard. Each row has an even number of cells, so the inner flips
			// cancel out and the extra flips after each row and plane start the next one on the
			// opposite parity. As a result, no two dirt blocks share a face; size 1 gives 4 dirt
			// blocks among 8 cells.
			for (int x = -size; x < size; x++) {
				for (int y = -size; y < size; y++) {
					for (int z = -size; z < size; z++) {
						if (block)
							ServerManager.TryChangeBlock(position.Add(x, y, z), BuiltinBlocks.Types.dirt, player);
						block = !block;
					}

					block = !block;
				}

				block = !block;
			}
		}

		public static void LogCategories() {
			// Collecting into a HashSet removes duplicates across types, so the logged order is
			// not defined.
			var allCategories = new HashSet<string>();
			foreach (var type in ItemTypes.NotableTypes) {
				foreach (var category in type.Categories) {
					allCategories.Add(category);
				}
			}

			var sb = new StringBuilder();
			foreach (var category in allCategories) {
				sb.AppendLine(category);
			}

			Log.Write("Categories:");
			Log.Write(sb.ToString());
		}
	}
}
