/*
 * Replaces a newly placed sapling with a variant chosen by the terrain type at its position. After
 * item types are defined, it scans the notable item types for an autosapling behaviour. For each
 * sapling type found, it builds two maps from terrain item type to replacement type: one for
 * player placements and one for every other origin. When a block changes from air to one of those
 * sapling types, the terrain type at that position is looked up in the matching map. If a mapping
 * is found, it becomes the block type that gets placed.
 */
using System;
using System.Collections.Generic;
using static ModLoader;
using ModLoaderInterfaces;
using Newtonsoft.Json.Linq;
using Welremex;
using Welremex.Collections;

namespace GrowableBlocks
{
    public class SaplingHandler : IOnTryChangeBlock, IModCallbackConsumer, IAfterItemTypesDefined
    {
        /// <summary>
        /// One autosapling entry: the sapling type and its two lookup maps. Pairs whose names could
        /// not be resolved are left out of the maps.
        /// </summary>
        public readonly struct SaplingData
        {
            public readonly ItemTypes.ItemType SaplingType;
            public readonly Dictionary<ItemTypes.ItemType, ItemTypes.ItemType> LeavesToSaplingMappingNPC;
            public readonly Dictionary<ItemTypes.ItemType, ItemTypes.ItemType> LeavesToSaplingMappingPlayer;
            
            public SaplingData(ItemTypes.ItemType saplingType, Dictionary<ItemTypes.ItemType, ItemTypes.ItemType> leavesToSaplingMappingNPC, Dictionary<ItemTypes.ItemType, ItemTypes.ItemType> leavesToSaplingMappingPlayer)
            {
                SaplingType = saplingType;
                LeavesToSaplingMappingNPC = leavesToSaplingMappingNPC;
                LeavesToSaplingMappingPlayer = leavesToSaplingMappingPlayer;
            }
        }
        /// <summary>
        /// Filled only in AfterItemTypesDefined, with one entry per item type whose autosapling
        /// behaviour parsed without an exception.
        /// </summary>
        public StructList<SaplingData> SaplingTypes;
        


        public void AfterItemTypesDefined()
        {
            SaplingTypes = new StructList<SaplingData>(2);
            foreach (var item in ItemTypes.NotableTypes)
            {
                if (item.HasBehaviour("autosapling", out JObject autoSapling)){
                    try
                    {
                        Dictionary<ItemTypes.ItemType, ItemTypes.ItemType> mappingNpc = new Dictionary<ItemTypes.ItemType, ItemTypes.ItemType>();
                        // Both mapping sections are optional. A missing section yields an empty
                        // map, so no replacement ever happens for that origin.
                        if (autoSapling.ContainsKey("mappingnpc"))
                        {
                            foreach (var pair in autoSapling["mappingnpc"].Children<JProperty>())
                            {
                                // Keys and values are item type names. An unknown name on either
                                // side skips only that pair, with a warning.
                                var leavesType = ItemTypes.GetType(pair.Name);
                                var saplingType = ItemTypes.GetType(pair.Value.Value<string>());
                                if (leavesType == null || saplingType == null)
                                {
                                    Log.WriteWarning($"Failed to find either the key or value in {JSONHelper.SerializeTokenToString(pair)}, to map npc autosapling types");
                                    continue;
                                }

                                // Indexer assignment means that when a key repeats, the last value
                                // wins.
                                mappingNpc[leavesType] = saplingType;
                            }
                        }

                        Dictionary<ItemTypes.ItemType, ItemTypes.ItemType> mappingPlayer = new Dictionary<ItemTypes.ItemType, ItemTypes.ItemType>();
                        if (autoSapling.ContainsKey("mappingplayer"))
                        {
                            foreach (var pair in autoSapling["mappingplayer"].Children<JProperty>())
                            {
                                // Same resolution and skip rule as the NPC map above.
                                var leavesType = ItemTypes.GetType(pair.Name);
                                var saplingType = ItemTypes.GetType(pair.Value.Value<string>());
                                if (leavesType == null || saplingType == null)
                                {
                                    Log.WriteWarning($"Failed to find either the key or value in {JSONHelper.SerializeTokenToString(pair)}, to map player autosapling types");
                                    continue;
                                }

                                mappingPlayer[leavesType] = saplingType;
                            }
                        }
                        
                        SaplingTypes.Add(new SaplingData(item, mappingNpc, mappingPlayer));
                    }
                    catch (Exception ex)
                    {
                        // An exception anywhere in this item's parsing drops the whole entry, so
                        // that sapling gets neither map, and the scan continues with the next
                        // item.
                        Log.WriteException($"exception parsing autosapling for type {item.Name}:", ex);
                    }
                }
            }
        }

        public void OnTryChangeBlock(OnTryChangeBlockData data)
        {
            // Only the Default callback state is handled; all other states leave the change
            // untouched.
            if (data.CallbackState != ModLoader.OnTryChangeBlockData.ECallbackState.Default)
            {
                return;
            }

            if (data.TypeOld.ItemIndex != 0)
            {
                // If previous block wasn't air, then the block has already been placed
                return;
            }

            // Only the first entry whose sapling type equals the new type is used, since both
            // branches below return.
            for (int i = 0; i < SaplingTypes.Count; i++)
            {
                ref SaplingData dataSaplingTypeIdx = ref SaplingTypes.GetAt(i);
                
                if (dataSaplingTypeIdx.SaplingType != data.TypeNew)
                {
                    continue;
                }
                
                float groundHeight;
                ushort terrainType;
                // Both branches exist only to supply terrainType for the map lookup below.
                if (ServerManager.TerrainGenerator is TerrainGeneration2.ITerrainGenerator2 terrainInfo2)
                {
                    terrainInfo2.GetLocationData(data.Position, out _, out _, out _, out terrainType, out _, out _);
                }
                else // If the terrain generator doesn't have the v2 interface. Note that this should never run unless someone has a very outdated mod set
                {
                    ServerManager.TerrainGenerator.GetLocationData(data.Position, out groundHeight, out _, out _, out terrainType, out _);

                }
                // Player placements use the player map; every other origin uses the NPC map.
                if(data.RequestOrigin.Type == BlockChangeRequestOrigin.EType.Player)
                {
                    if (!dataSaplingTypeIdx.LeavesToSaplingMappingPlayer.TryGetValue(ItemTypes.GetType(terrainType),
                            out var newBlockType))
                    {
                        // was placed on something else, cancel
                        return;
                    }
                    // Rewriting TypeNew on the callback data changes which block gets placed. For
                    // example, with a player map entry T to S2, a sapling placed on terrain T is
                    // placed as S2.
                    data.TypeNew = newBlockType;
                    return;
                }

                if (!dataSaplingTypeIdx.LeavesToSaplingMappingNPC.TryGetValue(ItemTypes.GetType(terrainType),
                        out var npcBlockType))
                {
                    // was placed on something else, cancel
                    return;
                }

                // Same substitution for non-player origins, using the NPC map.
                data.TypeNew = npcBlockType;
                return;
            }
        }
    }
}
