/*
 * Collects growable-block patches from JSON files and from code, turns them into growable block
 * definitions once item types exist, and registers those definitions with the block entity
 * manager. When the assembly loads, a handler for "addOrOverrideGrowableTypes" entries queues each
 * listed file as an asynchronous patch. That patch parses the file's array into
 * SimpleGrowablePatch or SaplingPatch objects. After item types are defined, every queued patch
 * writes its definition into one dictionary keyed by identifier, so a patch consumed later
 * replaces an earlier one with the same identifier. The loader is then set to null, so every
 * QueuePatch call must happen before that callback. A sapling definition places a fixed set of
 * blocks around the growable when it advances from stage 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BlockEntities;
using static ModLoader;
using Newtonsoft.Json.Linq;
using Welremex;
using Welremex.Helpers;
using static GrowableBlocks.BaseGrowableBlockDefinition;

namespace GrowableBlocks
{
    [ModLoader.ModManager]
    public static class GrowablePatchHandler
    {
        /// <summary>
        /// Shared queue that every QueuePatch overload adds to. It is null once
        /// CreateGrowableDefinitions has run, so any QueuePatch call after that point fails on the
        /// null reference.
        /// </summary>
        public static AsyncPatchLoader<IGrowablePatch> Patches = new AsyncPatchLoader<IGrowablePatch>();

        [ModCallback(EModCallbackType.OnAssemblyLoaded, "registergrowablesimporter")]
        private static void RegisterJSONHandler(string modDir)
        {
            // Only the file path and its index are passed on. The node argument is ignored, and
            // the file is read again inside the async patch.
            ModLoader.RegisterJSONFileHandler("addOrOverrideGrowableTypes", 
                (path, index, node) => QueuePatch(path, index));
        }

        [ModCallback(EModCallbackType.AfterItemTypesDefined, "creategrowabledefinitions")]
        [ModCallbackDependsOn("create_servermanager_trackers")]
        [ModDocumentation("Registers growable block json types")]
        private static void CreateGrowableDefinitions()
        {
            // Keyed by identifier. Consume assigns through the indexer, so a duplicate identifier
            // overwrites the earlier entry instead of throwing.
            var defs = new Dictionary<string, BaseGrowableBlockDefinition>();
            Patches.Consume(delegate (IGrowablePatch patch)
            {
                patch.Consume(defs);
            });
            // Drops the loader after its single consume. From here on the queue can't accept
            // patches.
            Patches = null;
            // One definition is registered per distinct identifier, in the dictionary's
            // enumeration order.
            ServerManager.BlockEntityCallbacks.RegisterEntityManager(defs.Values.ToArray());
        }
        
        public static void QueuePatch(string jsonFilePath, int index)
        {
            Patches.AddPatchAsync(delegate
            {
                // The as cast turns any root that is not an array into null. A missing, empty or
                // non-array file therefore takes the warning path and yields no patches.
                var pipe = Welremex.JSONHelper.DeserializeToToken(jsonFilePath) as JArray;
                if (pipe == null)
                {
                    Log.WriteWarning($"File {jsonFilePath} was not found / null / empty / not an array");
                    return null;
                }

                // Each array element becomes at most one patch. Non-object elements and unknown
                // patchType values map to null and are removed by the Where below, so one such
                // entry does not drop the rest of the file.
                return pipe.Children().Select(tok =>
                {
                    if (tok is JObject node)
                    {
                        // A missing patchType field reads as null and falls to the default branch,
                        // which logs an error.
                        switch (node.Value<string>("patchType"))
                        {
                            case "simpleStages":
                                return new SimpleGrowablePatch(index, node);
                            case "saplingType":
                                return new SaplingPatch(index, node);
                            default:
                                Log.WriteError("Unexpected growable patch type: " + node.Value<string>("patchType"));
                                return (IGrowablePatch) null;
                        }
                    }
                    return (IGrowablePatch)null;
                }).Where(item => item != null).ToArray();
            });
        }
        
        public static void QueuePatch(IGrowablePatch patch)
        {
            Patches.AddPatch(patch);
        }
        
        public static void QueuePatch(IEnumerable<IGrowablePatch> patches)
        {
            Patches.AddPatch(patches);
        }
        
        
        /// <summary>
        /// A patch takes effect only through Consume, which writes or replaces entries in the
        /// shared definition dictionary.
        /// </summary>
        public interface IGrowablePatch : IPatch
        {
            void Consume(Dictionary<string, BaseGrowableBlockDefinition> defs);
        }
        
        
        /// <summary>
        /// The index-only constructor leaves Identifier, GrowthType and Stages unset, so the caller
        /// must fill them before Consume runs.
        /// </summary>
        public class SimpleGrowablePatch : IGrowablePatch
        {
            public int Index { get; }
            public string Identifier;
            public BaseGrowableBlockDefinition.EGrowthType GrowthType;
            public IEnumerable<BaseGrowableBlockDefinition.GrowableStage> Stages;


            public SimpleGrowablePatch(int index)
            {
                Index = index;
            }
            
            public SimpleGrowablePatch(int index, JObject node)
            {
                Index = index;
                Identifier = node.Value<string>("identifier");
                GrowthType = node.ValueEnum<BaseGrowableBlockDefinition.EGrowthType>("growthType");
                // Stages is a deferred query over the JSON node and is enumerated only when the
                // definition calls SetStages. Non-object entries are skipped, and a missing
                // growthTime becomes 10. A missing or non-array "stages" field throws here,
                // because Children is called on null.
                Stages = (node["stages"] as JArray).Children()
                    .Select(sub => sub as JObject)
                    .Where(sub => sub != null)
                    .Select(sub => new BaseGrowableBlockDefinition.GrowableStage(
                        sub.Value<string>("type"), 
                        sub.GetAsOrDefault<float>("growthTime", 10f)));
            }

            public void Consume(Dictionary<string, BaseGrowableBlockDefinition> defs)
            {
                // A null Identifier makes the dictionary indexer throw ArgumentNullException.
                defs[Identifier] = new GrowablePatchSimpleDefinition(Identifier, GrowthType, Stages);
            }
        }

        public class SaplingPatch : IGrowablePatch
        {
            public int Index { get; }
            public string Identifier;
            public float RandomGrowthStartMax;
            public BaseGrowableBlockDefinition.EGrowthType GrowthType;
            /// <summary>
            /// Stored as a factory, so the stage is only built when Consume runs.
            /// </summary>
            public Func<BaseGrowableBlockDefinition.GrowableStage> SaplingStage;
            public IEnumerable<(string, IEnumerable<Vector3Byte>)> OnLastStageEdits;

            public SaplingPatch(int index)
            {
                Index = index;
            }

            public SaplingPatch(int index, JObject node)
            {
                Index = index;

                RandomGrowthStartMax = node.Value<float>("randomGrowthStartMax");
                Identifier = node.Value<string>("identifier");
                GrowthType = node.ValueEnum<BaseGrowableBlockDefinition.EGrowthType>("growthType");

                // The "saplingStage" node is read only when this factory runs in Consume, so a
                // missing node throws there rather than in the constructor.
                SaplingStage = () => new BaseGrowableBlockDefinition.GrowableStage(
                    node["saplingStage"].Value<string>("type"), 
                    ((JObject)node["saplingStage"]).GetAsOrDefault<float>("growthTime", 10f));
                
                // Each entry of "blocks" pairs a block type name with its own "blocks" array of x,
                // y, z offsets. Both levels are deferred and are read when the definition resolves
                // them. Non-object entries become a default tuple with null coords and are
                // filtered out.
                OnLastStageEdits = ((JArray)node["blocks"]).Children()
                    .Select(tupleNode =>
                    {
                        if (tupleNode is JObject block)
                        {
                            string type = block.Value<string>("type");
                            IEnumerable<Vector3Byte> coords = ((JArray) tupleNode["blocks"]).Children()
                                .Select(vectorNode => new Vector3Byte(
                                    vectorNode.Value<int>("x"), 
                                    vectorNode.Value<int>("y"), 
                                    vectorNode.Value<int>("z") ));
                            return (type, coords);
                        }
                        return default((string type, IEnumerable<Vector3Byte> coords));
                    }).Where((pair) => pair.coords != null);
            }
            
            
            
            public void Consume(Dictionary<string, BaseGrowableBlockDefinition> defs)
            {
                defs[Identifier] = new GrowablePatchSaplingDefinition(Identifier,
                    GrowthType, RandomGrowthStartMax, SaplingStage(), OnLastStageEdits);
            }
        }


        public class GrowablePatchSimpleDefinition : BaseGrowableBlockDefinition
        {
            public string Identifier { get; protected set; }

            public GrowablePatchSimpleDefinition(string identifier, EGrowthType growthType, IEnumerable<GrowableStage> stages)
            {
                Identifier = identifier;
                GrowthType = growthType;

                SetStages(stages);
            }
        }

        public class GrowablePatchSaplingDefinition : BaseGrowableBlockDefinition
        {
            public string Identifier { get; protected set; }
            public (ushort, Vector3Byte)[] OnLastStageEdits { get; set; }

            public GrowablePatchSaplingDefinition(string identifier, EGrowthType growthType, 
                float randomStartGrowthMax,GrowableStage saplingStage, 
                IEnumerable<(string, IEnumerable<Vector3Byte>)> OnLastStageEdits)
            {
                RandomStartGrowthMax = randomStartGrowthMax;
                Identifier = identifier;
                GrowthType = growthType;

                // Two stages: the sapling stage from JSON and a default second stage.
                // TryAdvanceStage places blocks only while leaving stage 0.
                SetStages(new GrowableStage[] {saplingStage, new GrowableStage()});

                // Flattens the named edits into (item index, offset) pairs. A type name that
                // ItemTypes can't resolve logs an error and contributes no edits, while the other
                // types still apply.
                this.OnLastStageEdits = OnLastStageEdits.Select(data =>
                    {
                        if (!ItemTypes.TryGetType(data.Item1, out ItemTypes.ItemType itemType))
                        {
                            Log.WriteError("Could not find stage type " + data.Item1 + " for growable stage from " + identifier);
                            return new (ushort, Vector3Byte)[0];
                        }
                        ushort idx = itemType.ItemIndex;
                        return data.Item2.Select(pos => (idx, pos)).ToArray();
                    }).SelectMany(arr => arr).ToArray();

                // Moves the first zero offset, the root, to the end so it is set after every other
                // block. Example: [(A,0,0,0),(B,0,1,0),(C,0,2,0)] becomes
                // [(C,0,2,0),(B,0,1,0),(A,0,0,0)]. The bound stops at Length-1 because a zero
                // already in the last slot needs no move, and only the first zero found is moved.
                for (int i = 0; i < this.OnLastStageEdits.Length - 1; i++)
                {
                    ref var item = ref this.OnLastStageEdits[i];
                    if (item.Item2 != Vector3Byte.zero) continue;
                    
                    // swap the zero with the last item, so it's at the end
                    Helper.Swap(ref this.OnLastStageEdits[this.OnLastStageEdits.Length - 1], ref item);
                    break;
                }
            }

            public override EUpdatableBlockEntityResult TryAdvanceStage(GrowableBlock block, Chunk chunk, Vector3Int blockPosition)
            {
                // stage == 0 -> stage 1 is sapling, becomes the full tree
                if (block.StageIndex == 0)
                {
                    // The root edit passes no expected old type and triggers neighbour callbacks
                    // and AI change checks. All other edits use default flags and expect air as
                    // the current type at their position.
                    ESetBlockFlags rootFlags = ESetBlockFlags.TriggerNeighbourCallbacks | ESetBlockFlags.CheckAIChanges;
                    ESetBlockFlags blockFlags = ESetBlockFlags.Default;
                    
                    foreach (var edit in OnLastStageEdits)
                    {
                        var idx = edit.Item1;
                        var pos = edit.Item2;
                        ESetBlockFlags flags;
                        ItemTypes.ItemType fromType;
                        
                        // is root
                        if (pos == Vector3Byte.zero)
                        {
                            flags = rootFlags;
                            fromType = null;
                        }
                        else
                        {
                            flags = blockFlags;
                            fromType = BlockTypes.BuiltinBlocks.Types.air;
                        }
                        // Offsets are converted to world coordinates relative to blockPosition.
                        Vector3Int worldPos = pos.ToWorld(blockPosition);

                        var from = fromType;
                        var to = ItemTypes.GetType(idx);
                        var setBlockFlags = flags;
                        EServerChangeBlockResult result = ServerManager.TryChangeBlock(worldPos, from, to, 
                            default(BlockChangeRequestOrigin), setBlockFlags);
                        // A chunk that isn't ready ends the loop and keeps the entity tracked, so
                        // the whole edit list is tried again on a later update. Any other result,
                        // including a failed change, is ignored and the loop moves on.
                        if (result == EServerChangeBlockResult.ChunkNotReady)
                        {
                            return EUpdatableBlockEntityResult.KeepUpdating;
                        }
                    }
                }

                // Reached once all edits have been attempted, or straight away for any stage other
                // than 0.
                return EUpdatableBlockEntityResult.StopTracking;
            }
        }
    }
}
