/*
 * Loads, saves and exposes the state of one researcher job block, and runs the bookcase search for
 * it. SerializeToBytes writes the base data, then a marker float, the crafting config index, the
 * bookcase power, the recipe key index and progress, and the tool data. SetupLoad reads the same
 * fields back in the same order, choosing the branch from the marker it reads first.
 * BookcaseFinderJob is set up from the instance's NPC and colony group. Its PathingThreadAction
 * then searches for the closest bookcase landmark, and GetResults hands back the path and target
 * only if that search succeeded.
 */
using AI;
using Chatting.Commands;
using Welremex;
using Shared;
using NPC;
using static ModLoader;
using Math = System.Math;
using Managers.WebInterface.DataRequesters;
using NetworkUI.Items;

namespace Jobs.Implementations.Researcher
{
    [WebInterfaceData.Requests(typeof(ItemTypes.ItemType), "itemtypes")]
    [ModManager]
    public class ResearcherInstance : BlockJobInstance, IJobCraftingConfigIndexProvider, IJobInstanceToolsUser
    {
        /// <summary>
        /// Marker floats written ahead of the saved fields. SetupLoad compares the first float it
        /// reads against them to decide which fields follow.
        /// </summary>
        const float MAGIC_1 = -10;

        const float MAGIC_2 = -16;


        public EResearcherTarget TargetState = EResearcherTarget.Default;
        public TargetBookcase Target;
        /// <summary>
        /// Written last by SerializeToBytes, and read back only when the load marker equals
        /// MAGIC_2.
        /// </summary>
        private JobInstanceTools ToolUseData;

        /// <summary>
        /// Returns a reference to the field, so callers read and write this instance's own tool
        /// data.
        /// </summary>
        public virtual ref JobInstanceTools GetJobInstanceTools()
        {
            return ref ToolUseData;
        }

        public Recipes.Recipe SelectedRecipe = null;
        public float SelectedRecipeProgress = 0;

        public int BookcasePower = 0;
        public Chunk ParentChunk;

        public readonly BookcaseFinderJob TargetFinder = new BookcaseFinderJob();

        public ushort CraftingConfigIndex { get; set; }

        public override ENPCJobPathingProblemResult OnNPCJobPathingProblem(ENPCJobPathingProblemDescription problem)
        {
            // Hands the problem to ResearcherSettings when the settings are of that type; any
            // other settings, or none, fall back to ShowPathError.
            return (Settings as ResearcherSettings)?.OnNPCJobPathingProblem(this, problem) ?? ENPCJobPathingProblemResult.ShowPathError;
        }

        public override void SetupLoad(IBlockJobSettings settings, Chunk chunk, Vector3Int position, ItemTypes.ItemType type, ByteReader reader)
        {
            // Assigned before the base setup and the IsValid check, so ParentChunk is set even
            // when loading stops early.
            ParentChunk = chunk;
            base.SetupLoad(settings, chunk, position, type, reader);
            if (!IsValid)
            {
                return;
            }
            if (reader != null)
            {
                // Example: if this float equals MAGIC_2 (-16), the recipe fields and the tool data
                // follow. If it equals MAGIC_1 (-10), only the recipe fields follow.
                float thing = reader.ReadF32();

                if (thing == MAGIC_2)
                { 
                    CraftingConfigIndex = reader.ReadVariableUShort();
                    BookcasePower = reader.ReadVariableInt();
                    // A key index of 0 means no recipe was saved. In that case no progress float
                    // follows, which mirrors what SerializeToBytes writes.
                    uint recipe = reader.ReadVariableUInt();
                    if (recipe > 0)
                    {
                        var progress = reader.ReadF32();
                        SelectedRecipe = new Recipes.RecipeKey(recipe).Recipe;
                        SelectedRecipeProgress = progress;
                    }
                    ToolUseData.Deserialize(reader);
                }
                else if(thing == MAGIC_1)
                {
                    CraftingConfigIndex = reader.ReadVariableUShort();
                    BookcasePower = reader.ReadVariableInt();
                    uint recipe = reader.ReadVariableUInt();
                    if (recipe > 0)
                    {
                        var progress = reader.ReadF32();
                        SelectedRecipe = new Recipes.RecipeKey(recipe).Recipe;
                        SelectedRecipeProgress = progress;
                    }
                } 
                else
                {
                    // Any other marker is followed by three floats that are consumed and ignored,
                    // so the recipe, config index, power and tools keep their defaults.
                    reader.ReadF32();
                    reader.ReadF32();
                    reader.ReadF32();
                }
                
            }
        }

        public override void SetupCreate(IBlockJobSettings settings, Chunk chunk, Vector3Int position, ItemTypes.ItemType type, Colony colony)
        {
            ParentChunk = chunk;
            base.SetupCreate(settings, chunk, position, type, colony);
        }

        public override BlockEntities.ESerializeEntityResult SerializeToBytes(Chunk chunk, Vector3Byte blockPosition, ByteBuilder builder)
        {
            // The fields after the base data must stay in this order, because SetupLoad's MAGIC_2
            // branch reads them back one by one.
            var result = base.SerializeToBytes(chunk, blockPosition, builder);
            builder.Write(MAGIC_2);
            builder.WriteVariable(CraftingConfigIndex);
            builder.WriteVariable(BookcasePower);
            // Example: with progress 0.5 and recipe key index 7, this writes 7 and then 0.5. With
            // progress 0 it writes only a 0 index, and the loader then reads no progress.
            if (SelectedRecipeProgress > 0) 
            {
                builder.WriteVariable(SelectedRecipe.Key.Index);
                builder.Write(SelectedRecipeProgress);
            } else
            {
                builder.WriteVariable((uint)0);
            }
            ToolUseData.Serialize(builder);

            return result;
        }

        public ToolSet GetClientShownToolSet()
        {
            // The tool set comes from settings that implement IBlockJobSettingToolSets; otherwise
            // a warning is logged and a default ToolSet is returned.
            if (Settings is IBlockJobSettingToolSets settings)
            {
                return (settings.GetClientShownToolSet(this));

            }
            else
            {
                Log.WriteWarning("ResearcherInstance requires settings that implement IBlockJobSettingToolSets");
            }
            return default(ToolSet);
        }

        public class BookcaseFinderJob : PathingManager.IPathingThreadAction
        {
            private Vector3Int startPosition;
            private ColonyGroup owner;
            private ResearcherSettings settings;
            private Path foundPath;
            private TargetBookcase? foundTarget;

            /// <summary>
            /// Captures the NPC's current position, the owner's colony group and the settings, and
            /// clears any earlier result so that a stale target is never returned.
            /// </summary>
            public void Setup(ResearcherInstance instance, ResearcherSettings settings)
            {
                owner = instance.Owner.ColonyGroup;
                startPosition = instance.NPC.Position;
                this.settings = settings;
                foundTarget = null;
                foundPath = null;
            }

            public void PathingThreadAction(PathingManager.PathingContext context)
            {
                // Only the Success result stores a target. Every other result leaves foundTarget
                // null, so GetResults reports nothing.
                switch (context.Pathing.TryFindClosestLandmark(ref context, startPosition, settings.BookcaseLandmark, settings.BookcaseFilter, owner, ResearcherSettings.RoughMaxRange, out var blockPosition, out var standPosition, out foundPath, true, 3500))
                {
                    case PathFinder.ELandmarkPathFindingResult.Success:
                        foundTarget = new TargetBookcase { BlockPosition = blockPosition, StandPosition = standPosition };
                        break;
                }
            }

            /// <summary>
            /// Returns the path together with the bookcase only when a target was found; otherwise
            /// it returns null.
            /// </summary>
            public System.ValueTuple<Path, TargetBookcase>? GetResults()
            {
                if (foundTarget.HasValue)
                {
                    return System.ValueTuple.Create(foundPath, foundTarget.Value);
                }
                return null;
            }
        }
    }
}
