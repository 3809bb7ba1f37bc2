/*
 * Turns two adjacent single "smart" doors into a double door, and splits the remaining half back
 * into a single door when its partner is removed. The constructor reads the "door_smart" behaviour
 * JSON of every item type. It expands each one into four rotated variants, each with its own Right
 * offset, and merges variants that share a group and Right into one DoorSmartConfig. Shapes are
 * numbered 0 single open, 1 single closed, 2 and 3 double-left open and closed, 4 and 5
 * double-right open and closed. Adding 2 or 4 to a single shape gives the matching left or right
 * half. OnChangedWithType finds the configs that match the old and new types, then calls
 * OnPlacingDoorAt or OnRemovingDoorAt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Welremex;
using Welremex.Collections;

namespace BlockEntities.Implementations
{
    [BlockEntityAutoLoader(100f)]
    public class DoorPlacement : IMultiBlockEntityMapping, IEntityManager, IChangedWithType
    {
        /// <summary>
        /// One rotated variant of a door set, with every type name already resolved to an item
        /// type.
        /// </summary>
        public class DoorSmartConfigJSONParsed
        {
            public string group;
            /// <summary>
            /// Offset from a left door to the place where its right partner sits.
            /// </summary>
            public Vector3Int right;

            public ItemTypes.ItemType typesingleopen;
            public ItemTypes.ItemType typesingleclosed;

            public ItemTypes.ItemType typedoubleleftopen;
            public ItemTypes.ItemType typedoubleleftclosed;
            public ItemTypes.ItemType typedoublerightopen;
            public ItemTypes.ItemType typedoublerightclosed;
        }

        /// <summary>
        /// The raw "door_smart" JSON, whose fields are item type names that ToConfig still has to
        /// resolve.
        /// </summary>
        public class DoorSmartConfigJSON
        {
            public string group;
            public string typesingleopen;
            public string typesingleclosed;
            public string typedoubleleftopen;
            public string typedoubleleftclosed;
            public string typedoublerightopen;
            public string typedoublerightclosed;

            /// <summary>
            /// Yields four variants, one for each rotation. Each name is looked up, then swapped
            /// for its rotated type. Right is paired with the rotation, for example (0,0,1) for
            /// RotatedXPlus and (1,0,0) for RotatedZMinus.
            /// </summary>
            public IEnumerable<DoorSmartConfigJSONParsed> ToConfig()
            {
                yield return new DoorSmartConfigJSONParsed
                {
                    group = group,
                    right = new Vector3Int(0, 0, 1),
                    typesingleopen = ItemTypes.GetType(ItemTypes.GetType(typesingleopen).RotatedXPlus),
                    typesingleclosed = ItemTypes.GetType(ItemTypes.GetType(typesingleclosed).RotatedXPlus),
                    typedoubleleftopen = ItemTypes.GetType(ItemTypes.GetType(typedoubleleftopen).RotatedXPlus),
                    typedoubleleftclosed = ItemTypes.GetType(ItemTypes.GetType(typedoubleleftclosed).RotatedXPlus),
                    typedoublerightopen = ItemTypes.GetType(ItemTypes.GetType(typedoublerightopen).RotatedXPlus),
                    typedoublerightclosed = ItemTypes.GetType(ItemTypes.GetType(typedoublerightclosed).RotatedXPlus)
                };
                yield return new DoorSmartConfigJSONParsed
                {
                    group = group,
                    right = new Vector3Int(0, 0, -1),
                    typesingleopen = ItemTypes.GetType(ItemTypes.GetType(typesingleopen).RotatedXMinus),
                    typesingleclosed = ItemTypes.GetType(ItemTypes.GetType(typesingleclosed).RotatedXMinus),
                    typedoubleleftopen = ItemTypes.GetType(ItemTypes.GetType(typedoubleleftopen).RotatedXMinus),
                    typedoubleleftclosed = ItemTypes.GetType(ItemTypes.GetType(typedoubleleftclosed).RotatedXMinus),
                    typedoublerightopen = ItemTypes.GetType(ItemTypes.GetType(typedoublerightopen).RotatedXMinus),
                    typedoublerightclosed = ItemTypes.GetType(ItemTypes.GetType(typedoublerightclosed).RotatedXMinus)
                };
                yield return new DoorSmartConfigJSONParsed
                {
                    group = group,
                    right = new Vector3Int(-1, 0, 0),
                    typesingleopen = ItemTypes.GetType(ItemTypes.GetType(typesingleopen).RotatedZPlus),
                    typesingleclosed = ItemTypes.GetType(ItemTypes.GetType(typesingleclosed).RotatedZPlus),
                    typedoubleleftopen = ItemTypes.GetType(ItemTypes.GetType(typedoubleleftopen).RotatedZPlus),
                    typedoubleleftclosed = ItemTypes.GetType(ItemTypes.GetType(typedoubleleftclosed).RotatedZPlus),
                    typedoublerightopen = ItemTypes.GetType(ItemTypes.GetType(typedoublerightopen).RotatedZPlus),
                    typedoublerightclosed = ItemTypes.GetType(ItemTypes.GetType(typedoublerightclosed).RotatedZPlus)
                };
                yield return new DoorSmartConfigJSONParsed
                {
                    group = group,
                    right = new Vector3Int(1, 0, 0),
                    typesingleopen = ItemTypes.GetType(ItemTypes.GetType(typesingleopen).RotatedZMinus),
                    typesingleclosed = ItemTypes.GetType(ItemTypes.GetType(typesingleclosed).RotatedZMinus),
                    typedoubleleftopen = ItemTypes.GetType(ItemTypes.GetType(typedoubleleftopen).RotatedZMinus),
                    typedoubleleftclosed = ItemTypes.GetType(ItemTypes.GetType(typedoubleleftclosed).RotatedZMinus),
                    typedoublerightopen = ItemTypes.GetType(ItemTypes.GetType(typedoublerightopen).RotatedZMinus),
                    typedoublerightclosed = ItemTypes.GetType(ItemTypes.GetType(typedoublerightclosed).RotatedZMinus)
                };
            }
        }
        /// <summary>
        /// A merged config for one group and Right. Index i in all six arrays refers to the same
        /// door set, because the constructor and Add always fill all six together.
        /// </summary>
        public class DoorSmartConfig
        {
            public string Group;
            public Vector3Int Right;

            public ItemTypes.ItemType[] typesingleopen;
            public ItemTypes.ItemType[] typesingleclosed;

            public ItemTypes.ItemType[] typedoubleleftopen;
            public ItemTypes.ItemType[] typedoubleleftclosed;
            public ItemTypes.ItemType[] typedoublerightopen;
            public ItemTypes.ItemType[] typedoublerightclosed;

            public DoorSmartConfig(DoorSmartConfigJSONParsed cfg)
            {
                Group = cfg.group;
                Right = cfg.right;

                typesingleopen = new[] { cfg.typesingleopen };
                typesingleclosed = new[] { cfg.typesingleclosed };

                typedoubleleftopen = new[] { cfg.typedoubleleftopen };
                typedoubleleftclosed = new[] { cfg.typedoubleleftclosed };
                typedoublerightopen = new[] { cfg.typedoublerightopen };
                typedoublerightclosed = new[] { cfg.typedoublerightclosed };
            }

            /// <summary>
            /// Used only to collect every type to register.
            /// </summary>
            public IEnumerable<ItemTypes.ItemType> ConcatTypes => 
                typesingleopen.Concat(typesingleclosed).Concat(typedoubleleftopen).Concat(typedoubleleftclosed).Concat(typedoublerightopen).Concat(typedoublerightclosed);

            /// <summary>
            /// The shape picks the array and doorIndex picks the door set within it. For example,
            /// GetDoorType(1 + 2, i) returns the left closed double for set i.
            /// </summary>
            public ItemTypes.ItemType GetDoorType(int doorShape, int doorIndex)
            {
                return doorShape switch
                {
                    0 => typesingleopen[doorIndex],
                    1 => typesingleclosed[doorIndex],
                    2 => typedoubleleftopen[doorIndex],
                    3 => typedoubleleftclosed[doorIndex],
                    4 => typedoublerightopen[doorIndex],
                    5 => typedoublerightclosed[doorIndex],
                    _ => throw new ArgumentOutOfRangeException(nameof(doorShape))
                };
            }

            /// <summary>
            /// Extends all six arrays together so they keep equal lengths and a shared index.
            /// </summary>
            public void Add(DoorSmartConfigJSONParsed cfg)
            {
                typesingleopen = typesingleopen.Append(cfg.typesingleopen);
                typesingleclosed = typesingleclosed.Append(cfg.typesingleclosed);
                typedoubleleftopen = typedoubleleftopen.Append(cfg.typedoubleleftopen);
                typedoubleleftclosed = typedoubleleftclosed.Append(cfg.typedoubleleftclosed);
                typedoublerightopen = typedoublerightopen.Append(cfg.typedoublerightopen);
                typedoublerightclosed = typedoublerightclosed.Append(cfg.typedoublerightclosed);
            }

            /// <summary>
            /// Checks the shapes in order 0 to 5 and returns the first match. doorIndex is the
            /// match's position in that shape's array.
            /// </summary>
            public bool MatchesType(ItemTypes.ItemType type, out int doorShape, out int doorIndex)
            {
                if (typesingleopen.ContainsByReference(type, out doorIndex))
                {
                    doorShape = 0;
                    return true;
                }

                if (typesingleclosed.ContainsByReference(type, out doorIndex))
                {
                    doorShape = 1;
                    return true;
                }

                if (typedoubleleftopen.ContainsByReference(type, out doorIndex))
                {
                    doorShape = 2;
                    return true;
                }

                if (typedoubleleftclosed.ContainsByReference(type, out doorIndex))
                {
                    doorShape = 3;
                    return true;
                }

                if (typedoublerightopen.ContainsByReference(type, out doorIndex))
                {
                    doorShape = 4;
                    return true;
                }

                if (typedoublerightclosed.ContainsByReference(type, out doorIndex))
                {
                    doorShape = 5;
                    return true;
                }

                doorShape = -1;
                return false;
            }
        }

        /// <summary>
        /// One entry per distinct pair of group and Right, filled by MergeAddConfig.
        /// </summary>
        public StructList<DoorSmartConfig> Configs;

        public DoorPlacement()
        {
            Configs = new StructList<DoorSmartConfig>(1);
            foreach (var itemType in ItemTypes._TypeByUShort.Values)
            {
                // Each door_smart type adds its variants, so a group spread over several item
                // types collects every door set in one config for each rotation.
                if (!itemType.HasBehaviour("door_smart", out JObject jo))
                {
                    //not a door_smart ItemType
                    continue;
                }

                foreach(var doorSmartConfig in jo.ToObject<DoorSmartConfigJSON>().ToConfig())
                {
                    MergeAddConfig(doorSmartConfig);
                }
            }
        }

        /// <summary>
        /// A linear search by group and Right. A variant with a new rotation or group starts a new
        /// config, and one that matches an existing config is appended to it.
        /// </summary>
        public void MergeAddConfig(DoorSmartConfigJSONParsed cfg)
        {
            for (int i = 0; i < Configs.Count; i++)
            {
                ref var c = ref Configs.GetAt(i);
                if (c.Group != cfg.group || c.Right != cfg.right)
                {
                    continue;
                }

                c.Add(cfg);
                return;
            }

            Configs.Add(new DoorSmartConfig(cfg));
        }

        /// <summary>
        /// Take(Count) limits the backing array to its filled entries, and Distinct drops types
        /// that appear in more than one config.
        /// </summary>
        public IEnumerable<ItemTypes.ItemType> TypesToRegister =>
            Configs
            .GetArrayUnsafe()
            .Take(Configs.Count)
            .SelectMany(config => config.ConcatTypes)
            .Distinct();

        public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Vector3Int blockPosition,
            ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
        {
            // The variables named Group receive the door-set index that MatchesType reports, not a
            // group.
            int typeOldIndex = -1;
            int typeNewIndex = -1;
            int typeOldShape = -1;
            int typeOldGroup = -1;
            int typeNewShape = -1;
            int typeNewGroup = -1;
            for (int i = 0; i < Configs.Count; i++)
            {
                ref var config = ref Configs.GetAt(i);

                // The index guard short-circuits, so once a config has matched, later configs
                // cannot overwrite the shape and index found.
                if (typeOldIndex < 0 && config.MatchesType(typeOld, out typeOldShape, out typeOldGroup))
                {
                    typeOldIndex = i;
                }

                if (typeNewIndex < 0 && config.MatchesType(typeNew, out typeNewShape, out typeNewGroup))
                {
                    typeNewIndex = i;
                }
            }

            // Placing runs only when a non-door becomes a door, and removing only when a door
            // becomes a non-door. A change from one door type to another, or between two non-door
            // types, does nothing.
            if (typeNewIndex >= 0)
            {
                if (typeOldIndex >= 0)
                {
                    //this could be a change between different "shapes" of the same door
                    return;
                }

                OnPlacingDoorAt(requestOrigin, blockPosition, typeNew, Configs[typeNewIndex], typeNewShape, typeNewGroup);
            }
            else if (typeOldIndex >= 0)
            {
                OnRemovingDoorAt(requestOrigin, blockPosition, typeOld, Configs[typeOldIndex], typeOldShape, typeOldGroup);
            }
        }

        private void OnPlacingDoorAt(BlockChangeRequestOrigin requestOrigin, Vector3Int blockPosition, ItemTypes.ItemType typeNew, DoorSmartConfig doorSmartConfig, int doorShape, int doorIndex)
        {
            // Shapes 2 to 5 are already halves of a double door.
            if (doorShape > 1)
            {
                //only single door shapes are joined into double doors.
                return;
            }
            // The right neighbour is checked first, so it wins when single doors stand on both
            // sides.
            if (World.TryGetTypeAt(blockPosition + doorSmartConfig.Right, out ItemTypes.ItemType r) &&
                doorSmartConfig.MatchesType(r, out int rShape, out int rIndex))
            {
                // For example, placing a closed single (1) next to an open single (0) on the right
                // turns this block into shape 3 and the neighbour into shape 4. Both look up
                // rIndex.
                if (rShape < 2)
                {
                    ServerManager.TryChangeBlock(blockPosition, typeNew, doorSmartConfig.GetDoorType(doorShape + 2, rIndex), requestOrigin,
                        ESetBlockFlags.Default);
                    ServerManager.TryChangeBlock(blockPosition + doorSmartConfig.Right, r,
                        doorSmartConfig.GetDoorType(rShape + 4, rIndex), requestOrigin, ESetBlockFlags.Default);
                    return;
                }
            }

            // With no single door on the right, a single door on the left makes this block the
            // right half (+4) and the neighbour the left half (+2).
            if (World.TryGetTypeAt(blockPosition - doorSmartConfig.Right, out ItemTypes.ItemType l) &&
                doorSmartConfig.MatchesType(l, out int lShape, out int lIndex))
            {
                if (lShape < 2)
                {
                    ServerManager.TryChangeBlock(blockPosition, typeNew, doorSmartConfig.GetDoorType(doorShape + 4, lIndex), requestOrigin,
                        ESetBlockFlags.Default);
                    ServerManager.TryChangeBlock(blockPosition - doorSmartConfig.Right, l,
                        doorSmartConfig.GetDoorType(lShape + 2, lIndex), requestOrigin, ESetBlockFlags.Default);
                    return;
                }
            }
        }
        private void OnRemovingDoorAt(BlockChangeRequestOrigin requestOrigin, Vector3Int blockPosition, ItemTypes.ItemType typeOld, DoorSmartConfig doorSmartConfig, int doorShape, int doorIndex)
        {
            // Removing a single door (shape 0 or 1) changes nothing nearby.
            switch (doorShape)
            {
                // The partner of a left half sits at +Right. Subtracting 4 turns right half 4 or 5
                // back into single 0 or 1, keeping its open state.
                case 2 or 3:
                    //The left door was removed, transpose the right door into a single open or single close door shape.
                    if (World.TryGetTypeAt(blockPosition + doorSmartConfig.Right, out ItemTypes.ItemType r2) &&
                        doorSmartConfig.MatchesType(r2, out int rShape2, out int rIndex2)
                        && (rShape2 == 4 || rShape2 == 5))
                    {
                        ServerManager.TryChangeBlock(blockPosition + doorSmartConfig.Right, r2,
                            doorSmartConfig.GetDoorType(rShape2 - 4, rIndex2), requestOrigin, ESetBlockFlags.Default);
                    }

                    break;
                // The partner of a right half sits at -Right. Subtracting 2 turns left half 2 or 3
                // back into single 0 or 1.
                case 4 or 5:
                    //The right door was removed, transpose the left door into a single open or single close door shape.
                    if (World.TryGetTypeAt(blockPosition - doorSmartConfig.Right, out ItemTypes.ItemType l) &&
                        doorSmartConfig.MatchesType(l, out int lShape, out int lIndex)
                        && (lShape == 2 || lShape == 3))
                    {
                        ServerManager.TryChangeBlock(blockPosition - doorSmartConfig.Right, l,
                            doorSmartConfig.GetDoorType(lShape - 2, lIndex), requestOrigin, ESetBlockFlags.Default);
                    }

                    break;
            }
        }
    }
}
