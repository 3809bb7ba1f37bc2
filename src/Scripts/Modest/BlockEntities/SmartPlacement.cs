/*
 * Builds, once item types are defined, a table from item type index to a Placement parsed from
 * that type's "smart_placement" behaviour, and uses it to swap blocks to the variant their
 * surroundings call for. AfterItemTypesDefined scans every type, skips those without the behaviour
 * or without "apply_server" set true, and maps the source type and each option's result type to
 * the same Placement. PlacementManager, auto-registered for every mapped type, runs that
 * Placement's CheckState whenever a block becomes a mapped type or a neighbour update reaches one.
 * CheckState tries the options in order and changes the block to the first passing option's result
 * type. The table is reached through the static Instance, so the scan must run before any manager
 * callback.
 */
using Assets.colonyshared;
using BlockEntities.AbstractTrackers;
using Newtonsoft.Json.Linq;
using Welremex;
using System;
using System.Collections.Generic;
using System.Linq;
using static ModLoader;
using ModLoaderInterfaces;

namespace BlockEntities
{
    /// <summary>
    /// Describes one neighbour of a changed block; UpdatePosition is the change position plus the
    /// offset, e.g. a change at (10,5,3) with offset (0,1,0) targets (10,6,3).
    /// </summary>
    public struct AdjacentUpdateData
    {
        public BlockChangeRequestOrigin RequestOrigin;
        public ItemTypes.ItemType OldType;
        public ItemTypes.ItemType NewType;

        public Vector3Int ChangePosition;
        public Vector3Int UpdatePositionOffset;

        public ItemTypes.ItemType UpdatePositionType;

        public Vector3Int UpdatePosition => ChangePosition + UpdatePositionOffset;
    }

    public class SmartPlacement : IAfterItemTypesDefined, IModCallbackConsumer
    {
        /// <summary>
        /// Set by the constructor; the nested manager reads the placement table through it.
        /// </summary>
        public static SmartPlacement Instance;

        public SmartPlacement()
        {
            Instance = this;
        }

        public Dictionary<ushort, Placement> PlacementSettings;

        [ModCallback("register_smart_placement")]
        [ModCallbackProvidesFor("blockentitycallback.autoloaders")]
        public void AfterItemTypesDefined()
        {
            // A new dictionary on each call, so mappings from any earlier call are dropped.
            PlacementSettings = new Dictionary<ushort, Placement>();

            foreach (var type in ItemTypes._TypeByUShort.Values)
            {
                try
                {
                    if (!type.HasBehaviour("smart_placement", out var behaviourJObject))
                    {
                        continue;
                    }

                    if (!behaviourJObject.Value<bool>("apply_server"))
                    {
                        continue;
                    }

                    var placement = Placement.New(behaviourJObject);
                    // Mapping the source type and every result type to one Placement lets a block
                    // that was already swapped to a variant still find its rules.
                    PlacementSettings[type.ItemIndex] = placement;

                    for (int i = 0; i < placement.Options.Length; i++)
                    {
                        // If two types list the same result type, whichever is scanned later
                        // overwrites that entry.
                        Instance.PlacementSettings[placement.Options[i].ResultType.ItemIndex] = placement;
                    }
                }
                catch (Exception ex)
                {
                    // An exception on one type is logged and the scan goes on with the next type;
                    // entries written before the throw remain.
                    Log.WriteException("Exception parsing smart_placement on type " + type.Name, ex);
                }
            }
        }

        [BlockEntityAutoLoader]
        public class PlacementManager : IUpdatedAdjacentType, IMultiBlockEntityMapping, IEntityManager, IChangedWithType
        {
            /// <summary>
            /// Each key is turned back into its ItemType when the sequence is enumerated, so it
            /// reflects the table at that moment.
            /// </summary>
            public IEnumerable<ItemTypes.ItemType> TypesToRegister => Instance.PlacementSettings.Keys.Select(key => ItemTypes.GetType(key));

            public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
            {
                // Only the new type is looked up; changing a mapped block into an unmapped type
                // does nothing here.
                if (Instance.PlacementSettings.TryGetValue(typeNew.ItemIndex, out var placement))
                {
                    placement.CheckState(blockPosition, typeNew, requestOrigin);
                }
            }

            public void OnUpdateAdjacent(AdjacentUpdateData data)
            {
                // The neighbour's own type picks the Placement, which is then checked at the
                // neighbour's position.
                if (Instance.PlacementSettings.TryGetValue(data.UpdatePositionType.ItemIndex, out var placement))
                {
                    placement.CheckState(ref data);
                }
            }
        }

        public class Placement
        {
            public Assets.colonyshared.SmartPlacement.Option[] Options;

            public static Placement New(JObject rootNode)
            {
                var placement = new Placement();

                // A missing or non-array "options" value gives an empty option list, so CheckState
                // never changes anything for it.
                if (!(rootNode["options"] is JArray options))
                {
                    placement.Options = Array.Empty<Assets.colonyshared.SmartPlacement.Option>();
                    return placement;
                }

                // Only object children are counted and parsed, so the array size matches the
                // number of options filled by the loop below.
                placement.Options = new Assets.colonyshared.SmartPlacement.Option[options.Children<JObject>().Count()];
                int j = 0;
                foreach (var childObject in options.Children<JObject>())
                {
                    placement.Options[j++] = Assets.colonyshared.SmartPlacement.Option.New(childObject);
                }

                return placement;
            }

            /// <summary>
            /// Options are tried in order and the first one whose conditions pass decides; if none
            /// pass, the block stays as it is.
            /// </summary>
            public void CheckState(ref AdjacentUpdateData data)
            {
                // The context carries only the position being checked.
                var context = new Assets.colonyshared.SmartPlacement.SmartPlacementContext()
                {
                    MainPosition = data.UpdatePosition,
                };

                for (int j = 0; j < Options.Length; j++)
                {
                    if (Options[j].TryPassConditions(ref context))
                    {
                        var resultType = Options[j].ResultType;

                        // The block already has the chosen type, so no change is requested.
                        if (resultType == data.UpdatePositionType)
                        {
                            return;
                        }
                        var d = data;

                        // The neighbour's recorded type is passed as the expected old type, and
                        // the change reuses the origin of the first change.
                        ServerManager.TryChangeBlock(d.UpdatePosition, d.UpdatePositionType, resultType, d.RequestOrigin, ESetBlockFlags.Default);
                        return;
                    }
                }
            }

            /// <summary>
            /// Same first-match rule as the neighbour overload, applied to the block that just
            /// changed.
            /// </summary>
            public void CheckState(Vector3Int position, ItemTypes.ItemType type, BlockChangeRequestOrigin requestOrigin)
            {
                var context = new Assets.colonyshared.SmartPlacement.SmartPlacementContext()
                {
                    MainPosition = position,
                };

                for (int j = 0; j < Options.Length; j++)
                {
                    if (Options[j].TryPassConditions(ref context))
                    {
                        var resultType = Options[j].ResultType;

                        if (resultType == type)
                        {
                            return;
                        }

                        ServerManager.TryChangeBlock(position, type, resultType, requestOrigin, ESetBlockFlags.Default);
                        return;
                    }
                }
            }
        }
    }
}
