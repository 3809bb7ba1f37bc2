/*
 * Spreads configured grass block types onto neighbouring target blocks after a delay counted in
 * game hours. Types with a grassspread behaviour become GrassEntry records; placing one, or an
 * adjacent update at one, queues its position in a min-heap keyed by due time, and the locations
 * set keeps a position from being queued twice. Callbacks.OnUpdate pops due positions and, if the
 * block there is still a grass type, tries to convert target blocks beside, one above and one
 * below each of the four horizontal neighbours. The heap is saved to the world database on
 * autosave and read back after item types are defined.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jobs;
using Newtonsoft.Json.Linq;
using Welremex;
using Welremex.Collections;
using BlockEntities;

namespace BlockEntities.Implementations
{
    [BlockEntityAutoLoader]
    public class Grass : IMultiBlockEntityMapping, IEntityManager, IUpdatedAdjacentType, IChangedWithType
    {
        public IEnumerable<ItemTypes.ItemType> TypesToRegister
        {
            get
            {
                for (int i = 0; i < Grasses.Count; i++)
                {
                    yield return Grasses.GetAt(i).SourceType;
                }
            }
        }

        /// <summary>
        /// Static and shared with Callbacks, which holds no instance of Grass; each constructor
        /// call replaces the list.
        /// </summary>
        private static StructList<GrassEntry> Grasses;

        public Grass()
        {
            Grasses = new StructList<GrassEntry>(10);
            // delayGameHours defaults to 10 and all five flags default to true; a type whose
            // config throws while parsing is logged and left out, so it neither registers nor
            // spreads.
            ICollection<ItemTypes.ItemType> allTypes = ItemTypes._TypeByUShort.Values;
            foreach (ItemTypes.ItemType type in allTypes)
            {
                if (type.HasBehaviour("grassspread", out var config))
                {
                    try
                    {
                        GrassEntry entry = default(GrassEntry);
                        entry.DelayGameHours = config.GetAsOrDefault("delayGameHours", 10f);
                        entry.SourceType = type;
                        entry.TargetTypes = (from targetType in config["targetTypes"].AsJEnumerable()
                                             select ItemTypes.GetType(targetType.Value<string>())).ToArray();
                        entry.SpreadUp = config.GetAsOrDefault("spreadUp", defaultValue: true);
                        entry.SpreadDown = config.GetAsOrDefault("spreadDown", defaultValue: true);
                        entry.SpreadStraight = config.GetAsOrDefault("spreadStraight", defaultValue: true);
                        entry.RequireAirAbove = config.GetAsOrDefault("requireAirAbove", defaultValue: true);
                        entry.SpreadInDirtFarm = config.GetAsOrDefault("spreadInDirtFarm", defaultValue: true);
                        Grasses.Add(ref entry);
                    }
                    catch (Exception e)
                    {
                        Log.WriteException("Error parsing grassspread config for " + type.Name, e);
                    }
                }
            }
        }

        /// <summary>
        /// locations mirrors the positions waiting in locationsToCheck so that one position is not
        /// scheduled twice; heap keys are absolute TotalHours values.
        /// </summary>
        private static HashSet<Vector3Int> locations = new HashSet<Vector3Int>(50);
        private static BinaryHeap<double, Vector3Int> locationsToCheck = new BinaryHeap<double, Vector3Int>(10);
        /// <summary>
        /// Matches the updated position's own type against the entries; the first matching entry's
        /// delay is used and the loop stops.
        /// </summary>
        void IUpdatedAdjacentType.OnUpdateAdjacent(AdjacentUpdateData data)
        {
            for (int i = 0; i < Grasses.Count; i++)
            {
                ref GrassEntry entry = ref Grasses.GetAt(i);
                if (entry.SourceType != data.UpdatePositionType)
                {
                    continue;
                }
                // A position already queued keeps its earlier due time. Example: with
                // DelayGameHours 10 at TotalHours 100 the position is due at 110.
                if (locations.Add(data.UpdatePosition))
                {
                    locationsToCheck.Add(TimeCycle.TotalHours + entry.DelayGameHours, data.UpdatePosition);
                }
                break;
            }
        }
        /// <summary>
        /// Same scheduling as OnUpdateAdjacent, keyed on the block's new type.
        /// </summary>
        void IChangedWithType.OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
        {
            for (int i = 0; i < Grasses.Count; i++)
            {
                ref GrassEntry entry = ref Grasses.GetAt(i);
                if (entry.SourceType != typeNew)
                {
                    continue;
                }
                if (locations.Add(blockPosition))
                {
                    locationsToCheck.Add(TimeCycle.TotalHours + entry.DelayGameHours, blockPosition);
                }
                break;
            }
        }

        /// <summary>
        /// Checks the four horizontal neighbours only; vertical reach comes from the up and down
        /// cases inside TestSpread.
        /// </summary>
        public static void SpreadGrass(ref GrassEntry type, Vector3Int position)
        {
            TestSpread(ref type, position, new Vector3Int(0, 0, 1));
            TestSpread(ref type, position, new Vector3Int(0, 0, -1));
            TestSpread(ref type, position, new Vector3Int(-1, 0, 0));
            TestSpread(ref type, position, new Vector3Int(1, 0, 0));
        }
        private static void TestSpread(ref GrassEntry config, Vector3Int position, Vector3Int offset)
        {
            // True when no area job spanning p and the block above it is a simple farm that turns
            // arable land into dirt.
            bool IsNotDirtyFarm(Vector3Int p)
            {
                return !AreaJobTracker.ExistingAreaAt(p, p.Add(0, 1, 0), AreaIsDirtyFarm, out var _);
            }
            // A block counts as open when it paths like air or its LightingTransparency is above
            // 128; a position whose type can't be read counts as not open.
            bool AirCheck(Vector3Int p)
            {
                return World.TryGetTypeAt(p, out ItemTypes.ItemType type) && (type.PathingImpactAsAir || type.LightingTransparency > 128);
            }
            
            Vector3Int sidePos = position + offset;
            // Straight case: the target at the same height, with the block above it checked for
            // air.
            if (config.SpreadStraight && World.TryGetTypeAt(sidePos, out ItemTypes.ItemType sideBlock) && config.TargetTypes.ContainsByReference(sideBlock))
            {
                if (!config.RequireAirAbove || AirCheck(sidePos.Add(0, 1, 0)))
                {
                    if (config.SpreadInDirtFarm || IsNotDirtyFarm(sidePos))
                    {
                        // sideBlock is passed as the expected current type, with the source type
                        // as the replacement.
                        ServerManager.TryChangeBlock(sidePos, sideBlock, config.SourceType);
                    }
                }
            }
            // Up case: the target is one block higher, so the air check looks two above sidePos.
            if (config.SpreadUp && World.TryGetTypeAt(sidePos.Add(0, 1, 0), out sideBlock) && config.TargetTypes.ContainsByReference(sideBlock))
            {
                if (!config.RequireAirAbove || AirCheck(sidePos.Add(0, 2, 0)))
                {
                    if (config.SpreadInDirtFarm || IsNotDirtyFarm(sidePos.Add(0, 1, 0)))
                    {
                        ServerManager.TryChangeBlock(sidePos.Add(0, 1, 0), sideBlock, config.SourceType);
                    }
                }
            }
            // Down case: the target is one block lower, so the block above it is sidePos itself.
            if (config.SpreadDown && World.TryGetTypeAt(sidePos.Add(0, -1, 0), out sideBlock) && config.TargetTypes.ContainsByReference(sideBlock))
            {
                if (!config.RequireAirAbove || AirCheck(sidePos))
                {
                    if (config.SpreadInDirtFarm || IsNotDirtyFarm(sidePos.Add(0, -1, 0)))
                    {
                        ServerManager.TryChangeBlock(sidePos.Add(0, -1, 0), sideBlock, config.SourceType);
                    }
                }
            }
        }
        private static bool AreaIsDirtyFarm(IAreaJob area)
        {
            return area.Definition is AreaJobTracker.AreaJobPatches.SimpleFarmJob simpleFarmJob && simpleFarmJob.ShouldTurnArableIntoDirt;
        }

        public class Callbacks : ModLoaderInterfaces.IOnUpdate, ModLoaderInterfaces.IModCallbackConsumer, ModLoaderInterfaces.IOnAutoSaveWorld, ModLoaderInterfaces.IAfterItemTypesDefined
        {
            public void AfterItemTypesDefined()
            {
                // Reads the layout OnAutoSaveWorld writes: a compressed block holding a count,
                // then a double due time and a variable-length position for each entry.
                if (ServerManager.SaveManager.WorldDataBase.TryGetWorldKeyValue("grassspread", out ByteBuilder bytes))
                {
                    using (ByteReader byteReader = ByteReader.Get(bytes.Array, 0, bytes.Length))
                    {
                        using (ByteReader decompressedReader = byteReader.ReadCompressed())
                        {
                            int count = decompressedReader.ReadS32();
                            for (int i = 0; i < count; i++)
                            {
                                double key = decompressedReader.ReadF64();
                                Vector3Int location = decompressedReader.ReadVariableVector3Int();
                                // Skips positions already queued, so loaded entries never
                                // duplicate ones added before loading.
                                if (locations.Add(location))
                                {
                                    locationsToCheck.Add(key, location);
                                }
                            }
                        }
                    }
                }
            }

            public void OnAutoSaveWorld()
            {
                using (ByteBuilder uncompressed = ByteBuilder.Get())
                {
                    uncompressed.Write(locationsToCheck.Count);
                    // Entries are read by index instead of extracted, so the heap keeps its
                    // contents; the load path adds each one back with its key.
                    for (int i = 0; i < locationsToCheck.Count; i++)
                    {
                        uncompressed.Write(locationsToCheck.PeekKeyAtIndex(i));
                        uncompressed.WriteVariable(locationsToCheck.PeekValueAtIndex(i));
                    }
                    using (ByteBuilder compressed = ByteBuilder.Get())
                    {
                        compressed.WriteCompressed(uncompressed);
                        ServerManager.SaveManager.WorldDataBase.SetWorldKeyValue("grassspread", compressed);
                    }
                }
            }

            /// <summary>
            /// Handles every entry whose due time has passed in a single call, stopping at the
            /// first entry still in the future.
            /// </summary>
            public void OnUpdate()
            {
                double currentTime = TimeCycle.TotalHours;
                while (!locationsToCheck.IsEmpty)
                {
                    double key = locationsToCheck.PeekMinKey();
                    if (key > currentTime)
                    {
                        break;
                    }
                    Vector3Int location = locationsToCheck.ExtractValueMin();
                    // When the type can't be read, the entry is queued again 3 to 7 hours after
                    // its old due time and stays in locations; for example key 110 becomes a value
                    // between 113 and 117.
                    if (!World.TryGetTypeAt(location, out ItemTypes.ItemType result))
                    {
                        locationsToCheck.Add(key + Welremex.Random.NextFloat(3f, 7f), location);
                        continue;
                    }
                    // The position leaves the set before spreading so later events can queue it
                    // again; if the block is no longer a grass type, nothing spreads.
                    locations.Remove(location);
                    for (int i = 0; i < Grasses.Count; i++)
                    {
                        ref GrassEntry entry = ref Grasses.GetAt(i);
                        if (entry.SourceType == result)
                        {
                            SpreadGrass(ref entry, location);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Spread settings for one source type from its grassspread behaviour; TargetTypes are
        /// compared by reference.
        /// </summary>
        public struct GrassEntry
        {
            public ItemTypes.ItemType SourceType;
            public ItemTypes.ItemType[] TargetTypes;
            public float DelayGameHours;
            public bool SpreadUp;
            public bool SpreadDown;
            public bool SpreadStraight;
            public bool RequireAirAbove;
            public bool SpreadInDirtFarm;
        }
    }
}
