/*
 * Builds a ready-made colony around a point for the server player: it clears a square of land,
 * founds a colony with a banner, digs stacked bed layers, stocks food and tools, finishes all
 * research and spawns laborers. Create runs these steps in order and calls FlattenArea before
 * placing anything, since the later blocks go into the ground it clears. CreateBerryAreas lays out
 * berry farm jobs in stacked layers in the same style, but Create does not call it. Progress
 * messages reach the log only when logging was enabled at construction.
 */
using BlockTypes;
using Welremex;
using Recipes;
using Shared;
using static Recipes.RecipeTimeCost;
using System.Runtime.CompilerServices;
using Jobs;

namespace DebugState
{
    public class ColonyGenerator
    {
        public bool EnableLogging { get; }

        public ColonyGenerator(bool enableLogging = true)
        {
            this.EnableLogging = enableLogging;
        }

        public ColonyGroup Create(Vector3Int position, int colonistCount)
        {
            TryLog($"Making colony at {position} for {colonistCount} colonists");

            // The banner safe radius sets the half-width of the cleared square and bounds the bed
            // rectangle.
            int safeRadius = ServerManager.ServerSettings.Banner.SafeRadiusMinimum;
            Players.Player player = Players.GetPlayer(Players.GetServerID());
            FlattenArea(player, position, safeRadius);
            TryLog("Flattened area");

            Colony colony = ServerManager.ColonyTracker.CreateNew(player, "Auto-gen colony");
            TryLog("Created colony");

            // The banner must come after FlattenArea, which sets the block at position itself to
            // air and would erase it.
            ServerManager.TryChangeBlock(position, BuiltinBlocks.Types.banner, new BlockChangeRequestOrigin(player, colony.ColonyID));
            TryLog("Created banner");

            CreateBedArea(position, colonistCount, safeRadius, colony);
            TryLog("Created beds");

            Stockpile ihas = colony.ColonyGroup.Stockpile;
            // Ten of each item per colonist, so 5 colonists get 50 berry meals and 50 iron tools.
            ihas.Add(BuiltinBlocks.Indices.berrymeal, colonistCount * 10);
            ihas.Add(BuiltinBlocks.Indices.irontools, colonistCount * 10);
            TryLog("Initialized stockpile");

            colony.ColonyGroup.ScienceData.CompleteAllResearch(true);
            TryLog("Completed all science");

            for (int i = 0; i < colonistCount; i++)
            {
                colony.AddLaborer(position);
            }
            TryLog($"Added {colonistCount} npcs");
            
            return colony.ColonyGroup;
        }

        private const float TIME_BED_WALKING = 1;
        private const float FOOD_MULTI = 1.2f;
        /// <summary>
        /// Daylight span minus one for bed walking, times 3600 / GameTimeScale; sunrise 6 and
        /// sunset 20 give 13 times that factor.
        /// </summary>
        private static float SecondsPerDay => (TimeCycle.SunSet - TimeCycle.SunRise - TIME_BED_WALKING) * (3600 / TimeCycle.GameTimeScale);

        /// <summary>
        /// Covers columns from position − safeRadius up to but not including position + safeRadius
        /// on x and z, so radius 3 at x = 10 touches x 7 through 12.
        /// </summary>
        public static void FlattenArea(Players.Player player, Vector3Int position, int safeRadius)
        {
            // Applied bottom-up from one block below position: a dirt floor under three blocks of
            // air in each column.
            ItemTypes.ItemType[] types = new[]
            {
                BuiltinBlocks.Types.dirt,
                BuiltinBlocks.Types.air,
                BuiltinBlocks.Types.air,
                BuiltinBlocks.Types.air
            };

            Vector3Int minimum = position - safeRadius;
            Vector3Int maximum = position + safeRadius;
            for (int x = minimum.x; x < maximum.x; x++)
            {
                for (int z = minimum.z; z < maximum.z; z++)
                {
                    int y = position.y - 1;
                    for (int i = 0; i < types.Length; i++)
                    {
                        ServerManager.TryChangeBlock(new Vector3Int(x, y, z), types[i], player);
                        y += 1;
                    }
                }
            }
        }

        /// <summary>
        /// Beds go two z apart in the rectangle from position + 2 to below position + safeRadius −
        /// 4; for radius 10 that is x offsets 2 to 5 and z offsets 2 and 4, eight beds per layer.
        /// When a layer fills, a staircase is built and a new layer is cleared four blocks higher;
        /// a colonistCount of zero or less places nothing.
        /// </summary>
        public static void CreateBedArea(Vector3Int position, int colonistCount, int safeRadius, Colony colony)
        {
            Vector3Int minimum = position + 2;
            Vector3Int maximum = position + safeRadius - 4;
            int i = 0;
            ItemTypes.ItemType zpBed = BuiltinBlocks.Types.bedzp;
            ItemTypes.ItemType dirt = BuiltinBlocks.Types.dirt;
            ItemTypes.ItemType air = BuiltinBlocks.Types.air;
            int y = position.y;
            Vector3Int stair = new Vector3Int(position.x + 1, position.y, position.z + 1);
            while (i < colonistCount)
            {
                for (int x = minimum.x; x < maximum.x; x++)
                {
                    for (int z = minimum.z; z < maximum.z - 1; z += 2)
                    {
                        ServerManager.TryChangeBlock(new Vector3Int(x, y, z), zpBed, colony);
                        i++;
                        // Returning right after the last bed means no staircase or empty layer is
                        // built above the final one.
                        if (i >= colonistCount)
                        {
                            return;
                        }
                    }
                }
                // The stair position carries over between layers, so each flight of four diagonal
                // steps continues from where the previous one ended.
                for (int j = 0; j < 4; j++)
                {
                    ServerManager.TryChangeBlock(stair, dirt, colony);
                    stair.x += 1;
                    stair.y += 1;
                }
                y += 4;
                // Clears the next layer with the same profile as FlattenArea: dirt at y − 1 and
                // air for three blocks above.
                for (int x = minimum.x; x < maximum.x; x++)
                {
                    for (int z = minimum.z; z < maximum.z; z++)
                    {
                        ServerManager.TryChangeBlock(new Vector3Int(x, y - 1, z), dirt, colony);
                        ServerManager.TryChangeBlock(new Vector3Int(x, y, z), air, colony);
                        ServerManager.TryChangeBlock(new Vector3Int(x, y + 1, z), air, colony);
                        ServerManager.TryChangeBlock(new Vector3Int(x, y + 2, z), air, colony);
                    }
                }
            }
        }

        /// <summary>
        /// Places 5×5 berry farm jobs on a 5-block grid from position − safeRadius + 4 to position
        /// − 4, on the negative side of the banner, away from the beds. For radius 20 at the
        /// origin, x and z take −16, −11 and −6, so each layer holds nine farms.
        /// </summary>
        public static void CreateBerryAreas(Colony colony, Vector3Int position, int safeRadius, int desiredBerryFarmers)
        {
            Vector3Int minimum = (position - safeRadius) + 4;
            Vector3Int maximum = position - 1;
            Vector3Int forklift = maximum - 3;
            int i = 0;
            ItemTypes.ItemType dirt = BuiltinBlocks.Types.dirt;
            ItemTypes.ItemType air = BuiltinBlocks.Types.air;
            ItemTypes.ItemType torch = BuiltinBlocks.Types.torchyp;
            ItemTypes.ItemType crate = BuiltinBlocks.Types.crate;
            int y = position.y;
            Vector3Int frontHugger = new Vector3Int(position.x - 1, position.y, position.z - 1);
            while (i < desiredBerryFarmers)
            {
                for (int x = minimum.x; x < forklift.x; x += 5)
                {
                    for (int z = minimum.z; z < forklift.z - 1; z += 5)
                    {
                        AreaJobTracker.CreateNewAreaJob("welremex.berryfarm", colony, new Vector3Int(x, y, z), new Vector3Int(x + 4, y, z + 4));
                        i++;
                        if (i >= desiredBerryFarmers)
                        {
                            // Job changes reach clients through SendData on both exits, including
                            // when no farm was requested.
                            AreaJobTracker.SendData(colony);
                            return;
                        }
                    }
                }
                // Between layers a ramp climbs one block per step towards −x: crate, dirt with a
                // torch above it, dirt, then crate. The four moves leave it four blocks higher for
                // the next layer.
                ServerManager.TryChangeBlock(frontHugger, crate, colony);
                frontHugger = frontHugger.Add(-1, 1, 0);
                ServerManager.TryChangeBlock(frontHugger, dirt, colony);
                ServerManager.TryChangeBlock(frontHugger.Add(0, 1, 0), torch, colony);
                frontHugger = frontHugger.Add(-1, 1, 0);
                ServerManager.TryChangeBlock(frontHugger, dirt, colony);
                frontHugger = frontHugger.Add(-1, 1, 0);
                ServerManager.TryChangeBlock(frontHugger, crate, colony);
                frontHugger = frontHugger.Add(-1, 1, 0);
                y += 4;
                // The cleared layer reaches to position − 1, past where the farm grid stops at
                // position − 4.
                for (int x = minimum.x; x < maximum.x; x++)
                {
                    for (int z = minimum.z; z < maximum.z; z++)
                    {
                        ServerManager.TryChangeBlock(new Vector3Int(x, y - 1, z), dirt, colony);
                        ServerManager.TryChangeBlock(new Vector3Int(x, y, z), air, colony);
                        ServerManager.TryChangeBlock(new Vector3Int(x, y + 1, z), air, colony);
                        ServerManager.TryChangeBlock(new Vector3Int(x, y + 2, z), air, colony);
                    }
                }
            }

            AreaJobTracker.SendData(colony);
        }

        private void TryLog(string str)
        {
            if (this.EnableLogging)
            {
                Log.Write(str);
            }
        }

        /// <summary>
        /// The success flag is discarded, so callers get whatever the out parameter holds when the
        /// name is not found.
        /// </summary>
        private static Recipe GetRecipe(string name)
        {
            ServerManager.RecipeStorage.TryGetRecipe(new RecipeKey(name), out Recipe recipe);
            return recipe;
        }
    }
}
