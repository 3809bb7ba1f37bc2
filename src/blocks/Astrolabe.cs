/*
 * Shows biome markers to a player while an astrolabe item is selected and removes them when the
 * selection moves away. Item types with an "astrolabe" behaviour are collected as they are
 * registered. A selection change first removes the markers sent for the old item, then sends new
 * ones for the new item. The marker indices for each player are kept in ActiveAstrolabeMarkers so
 * they can be removed later, and disconnecting drops that player's entry.
 */
using Welremex;
using System.Collections.Generic;
using colonyserver.Assets.UIGeneration;
using TerrainGeneration2;
using static Inventory;
using System.Linq;

namespace BlockEntities.Implementations
{
    public class Astrolabe
    {
        public class Callbacks : ModLoaderInterfaces.IOnInventorySelectionChanged, ModLoaderInterfaces.IModCallbackConsumer, ModLoaderInterfaces.IOnItemTypeRegistered, ModLoaderInterfaces.IOnPlayerDisconnected
        {
            /// <summary>
            /// Shared buffer for GetMetaBiomeLocations results. It is cleared at the start of each
            /// SendBiomePositions call, so its contents hold only until the next call.
            /// </summary>
            private static List<BiomeLocation> BiomeCache = new List<BiomeLocation>();
            private List<ItemTypes.ItemType> AstrolabeItems = new List<ItemTypes.ItemType>();
            private Dictionary<Players.Player, List<UIManager.WorldMarkerIndex>> ActiveAstrolabeMarkers = new Dictionary<Players.Player, List<UIManager.WorldMarkerIndex>>();

            public void OnInventorySelectionChanged(InventorySelectionContext context)
            {
                if (AstrolabeItems.Contains(context.OldType))
                {
                    // The entry and its markers are removed together, so the dictionary never
                    // keeps indices of markers already removed.
                    if (ActiveAstrolabeMarkers.Remove(context.Player, out var previouslySentMarkers))
                    {
                        for (int i = 0; i < previouslySentMarkers.Count; i++)
                        {
                            UIManager.RemoveWorldMarker(previouslySentMarkers[i], context.Player);
                        }
                    }
                }
                if (AstrolabeItems.Contains(context.NewType))
                {
                    var sentMarkers = SendBiomePositions(context.Player);
                    // If an entry still exists, the new indices are appended to it, so a later
                    // deselect removes all of them.
                    if (!ActiveAstrolabeMarkers.TryAdd(context.Player, sentMarkers))
                    {
                        ActiveAstrolabeMarkers[context.Player].AddRange(sentMarkers);
                    }
                }
            }

            public static List<UIManager.WorldMarkerIndex> SendBiomePositions(Players.Player player)
            {
                BiomeCache.Clear();
                ServerManager.TerrainGenerator.GetMetaBiomeLocations(player.VoxelPosition, BiomeCache);
                var result = new List<UIManager.WorldMarkerIndex>();
                for (int i = 0; i < BiomeCache.Count; i++)
                {
                    var cachedBiome = BiomeCache[i];

                    // Midpoint of the biome's 2D bounds. For example, Minimum (100, 200) and
                    // Maximum (300, 260) give (200, 230), so the marker sits at x 200, z 230, at
                    // the biome's rough height.
                    var center = 0.5f * (cachedBiome.Maximum - cachedBiome.Minimum) + cachedBiome.Minimum;
                    var halfPoint = new Vector3Int(center.x, cachedBiome.RoughHeight, center.y);
                    FileTable.FileID icon;
                    string text;
                    
                    if (cachedBiome.Type == EBiomeType.Marsh)
                    {
                        icon = BlockTypes.BuiltinBlocks.Types.hemp.Icon;
                        text = Localization.GetSentence(player.LastKnownLocale, "astrolabe.marsh");
                    }
                    else if (cachedBiome.Type == EBiomeType.Heath)
                    {
                        icon = BlockTypes.BuiltinBlocks.Types.silicasand.Icon;
                        text = Localization.GetSentence(player.LastKnownLocale, "astrolabe.heath");
                    }
                    else if (cachedBiome.Type == EBiomeType.Mountain)
                    {
                        icon = BlockTypes.BuiltinBlocks.Types.goldore.Icon;
                        text = Localization.GetSentence(player.LastKnownLocale, "astrolabe.mountain");
                    }
                    else if (cachedBiome.Type == EBiomeType.BigTree)
                    {
                        icon = BlockTypes.BuiltinBlocks.Types.sapling.Icon;
                        text = Localization.GetSentence(player.LastKnownLocale, "astrolabe.bigtree");
                    } else
                    {
                        // Biome types without an icon and text here get no marker.
                        continue;
                    }
                    // The returned index list is what OnInventorySelectionChanged stores for later
                    // removal.
                    result.Add(UIManager.SendWorldMarker(halfPoint, icon, player, text));
                }
                return result;
            }

            public void OnItemTypeRegistered(ItemTypes.ItemType type)
            {
                if (type.HasBehaviour("astrolabe"))
                {
                    AstrolabeItems.Add(type);
                }
            }

            public void OnPlayerDisconnected(Players.Player player)
            {
                // Only forgets the stored indices; no marker removal is sent.
                ActiveAstrolabeMarkers.Remove(player);
            }
        }
    }
}
