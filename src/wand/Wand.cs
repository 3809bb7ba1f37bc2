/*
 * Provides per-player copy and paste of box-shaped block regions, plus chat handling for the
 * /whitelist and /blacklist commands. Wand keeps each player's two corner positions and named
 * snapshots in memory, keyed by player ID. Copy needs both corners set. It orders them into min
 * and max, then Structure.New records every block type in y, x, z order relative to where the
 * player stands. Paste replays a snapshot at the player's current position: it checks chunks,
 * clears the area, then places blocks in that same order. WhiteBlackList parses subcommands,
 * checks a per-action permission, then forwards to BlackAndWhitelisting.
 */
using System;
using System.Collections.Generic;
using Welremex;

namespace Chatting.Commands {

    public static class Wand {
        /// <summary>
        /// Per-player wand state, keyed by the short player ID; entries are created on first use
        /// and this class never removes them.
        /// </summary>
        private static readonly Dictionary<Players.PlayerIDShort, WandData> PlayerDatabase = new Dictionary<Players.PlayerIDShort, WandData>();

        private static WandData GetData(Players.Player player) {
            // Creates an empty WandData on first access, so callers always get a usable object
            // rather than null.
            if (!PlayerDatabase.TryGetValue(player.ID.ID, out WandData data)) 
                PlayerDatabase[player.ID.ID] = data = new WandData();
            return data;
        }

        /// <summary>
        /// Each call overwrites the earlier corner with the player's current voxel position;
        /// SetPosition2 below behaves the same for the other corner.
        /// </summary>
        public static void SetPosition1(Players.Player player) {
            GetData(player).Position1 = player.VoxelPosition;
            Chat.Send(player, $"Position 1 set to {player.VoxelPosition}");
        }

        public static void SetPosition2(Players.Player player) {
            GetData(player).Position2 = player.VoxelPosition;
            Chat.Send(player, $"Position 2 set to {player.VoxelPosition}");
        }

        public static void List(Players.Player player) {
            Dictionary<string, Structure> data = GetData(player).Structures;
            // The printed index is only a running display counter in dictionary enumeration order;
            // Paste looks structures up by name, not by this number.
            if (data.Count > 0) {
                int index = 0;
                foreach ((string key, Structure value) in data) 
                    Chat.Send(player, $"{index++}, {value.BlockCount} blocks: {key}");
            }
            else {
                Chat.Send(player, "No structures at the moment");
            }
        }

        public static void Copy(Players.Player player, string name) {
            WandData data = GetData(player);
            // Both corners must be set before copying; each missing one is reported separately and
            // nothing is stored.
            if (!data.Position1.HasValue) {
                Chat.Send(player, "Missing `/debug wand1`position");
                return;
            }
            if (!data.Position2.HasValue) {
                Chat.Send(player, "Missing `/debug wand2`position");
                return;
            }

            Vector3Int pos1 = data.Position1.Value;
            Vector3Int pos2 = data.Position2.Value;
            // Min and max are taken so the two wand positions can be set in either order;
            // Structure.New loops from minInclusive up to maxInclusive.
            Vector3Int minInclusive = Vector3Int.Min(pos1, pos2);
            Vector3Int maxInclusive = Vector3Int.Max(pos1, pos2);

            // The snapshot is stored relative to the player's position at copy time, which is why
            // that position is passed in.
            switch (Structure.New(player.VoxelPosition, minInclusive, maxInclusive, out Structure result)) {
                case Structure.ECopyResult.NotLoaded:
                    Chat.Send(player, "Some of the area is not loaded");
                    break;
                case Structure.ECopyResult.TooBig:
                    Chat.Send(player, $"Area too big ({minInclusive} to {maxInclusive})");
                    break;
                case Structure.ECopyResult.Success:
                    // An existing structure with the same name is replaced; a TooBig or NotLoaded
                    // result leaves the dictionary unchanged.
                    data.Structures[name] = result;
                    Chat.Send(player, $"Copied {result.BlockCount} blocks under name {name}");
                    break;
            }
        }

        public static void Paste(Players.Player player, string name) {
            WandData data = GetData(player);
            // Names are exact, case-sensitive dictionary keys.
            if (!data.Structures.TryGetValue(name, out Structure structure)) {
                Chat.Send(player, "Can't find " + name);
                return;
            }
            
            structure.Paste(player);
        }
        
        private class WandData {
            /// <summary>
            /// Nullable so Copy can tell an unset corner from one set at the origin.
            /// </summary>
            public Vector3Int? Position1;
            public Vector3Int? Position2;
            public readonly Dictionary<string, Structure> Structures = new Dictionary<string, Structure>();
        }

        private class Structure {
            /// <summary>
            /// Upper bound on voxel count, compared against the region volume before the array is
            /// allocated.
            /// </summary>
            public static readonly int MAX_SIZE = 10000000;
            
            public enum ECopyResult {
                Success,
                TooBig,
                NotLoaded
            }
            
            public enum EPasteResult {
                Success,
                NotLoaded
            }

            /// <summary>
            /// Skip records the voxel's index so nothing is placed there on paste; AsType stores
            /// the mapped value in place of the original type.
            /// </summary>
            public enum EMappedType {
                Skip,
                AsType
            }

            /// <summary>
            /// Min and Max are offsets from the copying player's position, not world coordinates.
            /// </summary>
            private Vector3Int Min;
            private Vector3Int Max;
            /// <summary>
            /// One entry per voxel, laid out with y outermost, then x, then z innermost; skipped
            /// voxels keep the array's default 0.
            /// </summary>
            private ushort[] Blocks;
            private HashSet<int> SkipIndices;

            /// <summary>
            /// Shared by all structures and filled once by SetupMapping.
            /// </summary>
            public static Dictionary<ushort, (EMappedType type, ushort value)> ItemMapping;

            /// <summary>
            /// Counts the whole box volume, including skipped and air entries.
            /// </summary>
            public int BlockCount => Blocks.Length;

            public static void SetupMapping() {
                // The null check makes setup run only once; later calls return at once.
                if (ItemMapping != null) return;

                ItemMapping = new Dictionary<ushort, (EMappedType type, ushort value)>();
                ushort air = BlockTypes.BuiltinBlocks.Indices.air;
                // Banners are stored as air, and the four bed-end types are marked Skip.
                ItemMapping[BlockTypes.BuiltinBlocks.Indices.outpostbanner] = (EMappedType.AsType, air);
                ItemMapping[BlockTypes.BuiltinBlocks.Indices.banner] = (EMappedType.AsType, air);
                ItemMapping[BlockTypes.BuiltinBlocks.Indices.bedendxn] = (EMappedType.Skip, 0);
                ItemMapping[BlockTypes.BuiltinBlocks.Indices.bedendxp] = (EMappedType.Skip, 0);
                ItemMapping[BlockTypes.BuiltinBlocks.Indices.bedendzn] = (EMappedType.Skip, 0);
                ItemMapping[BlockTypes.BuiltinBlocks.Indices.bedendzp] = (EMappedType.Skip, 0);
            }

            public static ECopyResult New(Vector3Int voxelPosition, Vector3Int minInclusive, Vector3Int maxInclusive, out Structure result) {
                SetupMapping();

                // One is added because both bounds are inclusive: min 0 and max 2 on an axis gives
                // a size of 3.
                Vector3Int size = maxInclusive - minInclusive + Vector3Int.one;
                // Multiplying as long avoids int overflow; for example, 1000 by 1000 by 11 gives
                // 11,000,000, which exceeds MAX_SIZE and returns TooBig.
                long count = (long)size.x * size.y * size.z;

                result = null;
                
                if (count > MAX_SIZE)
                    return ECopyResult.TooBig;

                int index = 0;
                ushort[] types = new ushort[count];
                HashSet<int> skipIndices = new HashSet<int>();

                // This y, x, z loop order must match Paste's placement loop, since both walk
                // Blocks by a running index.
                for (int y = minInclusive.y; y <= maxInclusive.y; y++) 
                    for (int x = minInclusive.x; x <= maxInclusive.x; x++) 
                        for (int z = minInclusive.z; z <= maxInclusive.z; z++) {
                            Vector3Int pos = new Vector3Int(x, y, z);
                            // Any single unloaded voxel aborts the whole copy, leaving result
                            // null.
                            if (!World.TryGetTypeAt(pos, out ushort type)) return ECopyResult.NotLoaded;

                            if (!ItemMapping.TryGetValue(type, out var mapped))
                                types[index++] = type;
                            else
                                switch (mapped.type) {
                                    case EMappedType.Skip:
                                        skipIndices.Add(index++);
                                        break;
                                    case EMappedType.AsType:
                                        types[index++] = mapped.value;
                                        break;
                                }
                        }
                
                // Building result only after the loops means a failed copy never hands back a
                // partial structure.
                result = new Structure();
                result.SkipIndices = skipIndices;
                result.Blocks = types;
                result.Min = minInclusive - voxelPosition;
                result.Max = maxInclusive - voxelPosition;

                return ECopyResult.Success;
            }

            public EPasteResult Paste(Players.Player player) {
                BlockChangeRequestOrigin origin;

                // Changes are attributed to the player's active colony when there is one,
                // otherwise to the player.
                origin = player.ActiveColony != null ? player.ActiveColony : player;
                
                Vector3Int voxelPosition = player.VoxelPosition;
                Vector3Int minInclusive = voxelPosition + Min;
                Vector3Int maxInclusive = voxelPosition + Max;

                Vector3Int minChunk = minInclusive.ToChunk();
                Vector3Int maxChunk = maxInclusive.ToChunk();
                // Chunk positions from minChunk to maxChunk are visited in steps of 16 on each
                // axis. If any is not loaded, NotLoaded is returned before any block changes.
                for (int chunkX = minChunk.x; chunkX <= maxChunk.x; chunkX += 16)
                    for (int chunkY = minChunk.y; chunkY <= maxChunk.y; chunkY += 16)
                        for (int chunkZ = minChunk.z; chunkZ <= maxChunk.z; chunkZ += 16) {
                            if (!World.TryGetChunk(new Vector3Int(chunkX, chunkY, chunkZ), out Chunk c))
                                return EPasteResult.NotLoaded;
                        }
                
                // Holds banner positions and the cell directly beneath each; neither is cleared in
                // the next loop nor overwritten when placing.
                HashSet<Vector3Int> toSkip = new HashSet<Vector3Int>();
                
                // Remove everything
                for (int y = maxInclusive.y; y >= minInclusive.y; y--) // Iterate in reverse order for banners
                    for (int x = minInclusive.x; x <= maxInclusive.x; x++)
                        for (int z = minInclusive.z; z <= maxInclusive.z; z++) {
                            Vector3Int pos = new Vector3Int(x, y, z);
                            if (!toSkip.Contains(pos)) {
                                // The result is not checked; oldBlock is passed to TryChangeBlock
                                // as the expected current type.
                                World.TryGetTypeAt(pos, out ushort oldBlock);
                                // Going from top to bottom makes a banner mark its support before
                                // that cell is reached. A banner at y=5 adds (x,5,z) and (x,4,z),
                                // so at y=4 the Contains check skips the support.
                                if (oldBlock == BlockTypes.BuiltinBlocks.Indices.banner || oldBlock == BlockTypes.BuiltinBlocks.Indices.outpostbanner) {
                                    toSkip.Add(new Vector3Int(x, y, z));
                                    toSkip.Add(new Vector3Int(x, y - 1, z));
                                }
                                else
                                    ServerManager.TryChangeBlock(pos, oldBlock, BlockTypes.BuiltinBlocks.Indices.air, origin);
                            }
                        }
                // Place blocks
                int index = -1;
                // Index starts at -1 and is incremented before use, so the first voxel reads
                // Blocks[0], matching New's order.
                for (int y = minInclusive.y; y <= maxInclusive.y; y++)
                    for (int x = minInclusive.x; x <= maxInclusive.x; x++)
                        for (int z = minInclusive.z; z <= maxInclusive.z; z++) {
                            index++;
                            // For skipped indices nothing is placed, so the cell stays as the
                            // clearing loop left it.
                            if (!SkipIndices.Contains(index)) {
                                ushort newBlock = Blocks[index];
                                Vector3Int pos = new Vector3Int(x, y, z);
                                if (!toSkip.Contains(pos))
                                    ServerManager.TryChangeBlock(pos, ItemTypes.GetType(newBlock), origin);
                            }
                        }
                // Success is returned whatever the individual TryChangeBlock calls did; their
                // results are not checked.
                return EPasteResult.Success;
            }
        }
    }

    [ChatCommandAutoLoader]
    public class WhiteBlackList : IChatCommand {
        /// <summary>
        /// Returns true whenever the first token is /whitelist or /blacklist, even when only help
        /// was sent, and false otherwise.
        /// </summary>
        public bool TryDoCommand(Players.Player player, string chatItem, List<string> splits) {
            void SendBlackListHelp() {
                Chat.Send(player, "Unexpected command, expected [/blacklist add {steamid64}] or [/blacklist remove {steamid64}]");
                Chat.Send(player, "Clear the list with [/blacklist clear]");
            }

            void SendWhiteListHelp() {
                Chat.Send(player, "Unexpected command, expected [/whitelist add {steamid64}] or [/whitelist remove {steamid64}]");
                Chat.Send(player, "Clear the list with [/whitelist clear]");
            }

            // An empty token list is not handled here.
            if (splits.Count <= 0) return false;
            
            if (splits[0] == "/whitelist") {
                // The order of checks lets "clear" work with two tokens, while add and remove need
                // a third; "/whitelist add" alone has 2 tokens and gets the help text.
                if (splits.Count <= 1)
                    SendWhiteListHelp();
                else if (splits[1] == "clear") ProcessWhiteListClear(player);
                else if (splits.Count <= 2) SendWhiteListHelp();
                else if (splits[1] == "add") ProcessWhiteListAdd(player, splits);
                else if (splits[1] == "remove") ProcessWhiteListRemove(player, splits);
                else SendWhiteListHelp();
                return true;
            }
            
            if (splits[0] == "/blacklist") {
                if (splits.Count <= 1)
                    SendBlackListHelp();
                else if (splits[1] == "clear") ProcessBlackListClear(player);
                else if (splits.Count <= 2) SendBlackListHelp();
                else if (splits[1] == "add") ProcessBlackListAdd(player, splits);
                else if (splits[1] == "remove") ProcessBlackListRemove(player, splits);
                else SendBlackListHelp();
                return true;
            }
            return false;
        }

        static void ProcessWhiteListClear(Players.Player player) {
            // CheckAndWarnPermission is given the player, so on failure this method just returns.
            if (!PermissionsManager.CheckAndWarnPermission(player, "whitelist.clear")) return;
            // Clearing writes to the server log, while add and remove reply in chat.
            Log.Write("Cleared whitelist");
            BlackAndWhitelisting.ClearWhiteList();
        }

        static void ProcessWhiteListAdd(Players.Player player, List<string> splits) {
            if (!PermissionsManager.CheckAndWarnPermission(player, "whitelist.add"))
                return;
            // The caller's count check guarantees splits[2] exists. If no Steam ID is matched,
            // this method returns without further output.
            if (!CommandManager.TryMatchPossibleSteamPlayer(player, splits[2], true, out ulong steamid64)) return;
            Chat.Send(player, $"Whitelisting player steamID {steamid64}");
            BlackAndWhitelisting.AddWhiteList(steamid64);
        }


        static void ProcessWhiteListRemove(Players.Player player, List<string> splits) {
            if (!PermissionsManager.CheckAndWarnPermission(player, "whitelist.remove"))
                return;
            // Same resolution as in the add path; removal reaches BlackAndWhitelisting only after
            // a match.
            if (!CommandManager.TryMatchPossibleSteamPlayer(player, splits[2], true, out ulong steamid64)) return;
            Chat.Send(player, $"Removing player steamID {steamid64} from the whitelist");
            BlackAndWhitelisting.RemoveWhiteList(steamid64);
        }

        static void ProcessBlackListClear(Players.Player player) {
            // Mirrors the whitelist clear, with the blacklist.clear permission.
            if (!PermissionsManager.CheckAndWarnPermission(player, "blacklist.clear")) return;
            Log.Write("Cleared blacklist");
            BlackAndWhitelisting.ClearBlackList();
        }

        static void ProcessBlackListAdd(Players.Player player, List<string> splits) {
            if (!PermissionsManager.CheckAndWarnPermission(player, "blacklist.add"))
                return;
            // Resolves the third token to a Steam ID the same way as the whitelist commands.
            if (!CommandManager.TryMatchPossibleSteamPlayer(player, splits[2], true, out ulong steamid64)) return;
            Chat.Send(player, $"Blacklisting player steamID {steamid64}");
            BlackAndWhitelisting.AddBlackList(steamid64);
        }


        static void ProcessBlackListRemove(Players.Player player, List<string> splits) {
            if (!PermissionsManager.CheckAndWarnPermission(player, "blacklist.remove"))
                return;
            // Needs the blacklist.remove permission and a matched ID before removing.
            if (!CommandManager.TryMatchPossibleSteamPlayer(player, splits[2], true, out ulong steamid64)) return;
            Chat.Send(player, $"Removing player steamID {steamid64} from the blacklist");
            BlackAndWhitelisting.RemoveBlackList(steamid64);
        }
    }
}
