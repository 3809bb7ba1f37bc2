/*
 * Lets players recolour placed blocks with paint items, driven by mod JSON files. When the
 * assembly loads, a handler is registered that queues an asynchronous parse of each
 * "setPaintables" file into a PaintablesPatch. Once item types are defined, the queued patches are
 * consumed on the main thread and flattened into PaintableMappingByColor, a per-colour table from
 * source block index to painted block index. A click on a block with a paint item then looks up
 * that table, swaps the block and spends one paint. The table starts empty, so no click can paint
 * anything until AfterItemTypesDefined has run.
 */
using Newtonsoft.Json.Linq;
using Welremex;
using ModLoaderInterfaces;
using System;
using System.Collections.Generic;
using static Players;

namespace BlockEntities.Implementations.Paint
{
    public class Paintables : IOnAssemblyLoaded, IModCallbackConsumer, IAfterItemTypesDefined, IOnPlayerClicked
    {
        public ModLoader.AsyncPatchLoader<PaintablesPatch> PaintablePatches = new ModLoader.AsyncPatchLoader<PaintablesPatch>();
        /// <summary>
        /// Keyed by colour name; the inner dictionary maps the item index of a paintable block to
        /// the item index it becomes in that colour. Patches naming the same colour share one inner
        /// dictionary, and a later entry for the same source overwrites the earlier one.
        /// </summary>
        public Dictionary<string, Dictionary<ushort, ushort>> PaintableMappingByColor = new Dictionary<string, Dictionary<ushort, ushort>>();

        // multithreaded - handler for the paintables JSON block, which is done in a somewhat multithreaded manner
        [ModLoader.ModCallback("register_paintable_behaviour")]
        public void OnAssemblyLoaded(string path)
        {
            /// the JSON object for paintables from mods can register their own legal types
            ModLoader.RegisterJSONFileHandler("setPaintables",
                (string filePath, int index, JObject node) =>
                {
                    // The handler ignores the parsed node and only queues the file path and index;
                    // ParsePaintablesFile reads the file again by path.
                    QueueSetPaintables(filePath, index);
                });
        }

        // main thread - handles #1 converting the patches applied to a usable cache and #2 other patches registering a paintable type
        [ModLoader.ModCallback("process_paintables")]
        public void AfterItemTypesDefined()
        {
            // This must run after item types exist, because ProcessPatch resolves item names
            // through ItemTypes.TryGetType and ItemTypes.GetType.
            PaintablePatches.Consume(ProcessPatch);
        }

        // main thread - when someone clicks, checks to see if doing paint action
        [ModLoader.ModCallback("use_paint")]
        public void OnPlayerClicked(Player player, Shared.PlayerClickedData click)
        {
            // Only clicks whose consumed type is Reserved and that hit a block are treated as
            // painting; every other click falls through untouched.
            if (click.ConsumedType == Shared.PlayerClickedData.EConsumedType.Reserved
                && click.HitType == Shared.PlayerClickedData.EHitType.Block)
            {
                // step 1 - is the type selected in the player's inventory a valid source/paint kind?
                if (click.TypeSelected == 0)
                {
                    return;
                }
                ItemTypes.ItemType typeSelected = ItemTypes.GetType(click.TypeSelected);
                // The paintitem behaviour's JSON supplies the colour name used as the key into
                // PaintableMappingByColor.
                if (!typeSelected.HasBehaviour("paintitem", out JObject jobj))
                {
                    // the paint behaviour defines what the paint should map to, we need it
                    return;
                }
                string colorName = jobj.Value<string>("color");
                Dictionary<ushort, ushort> mapping;
                if (PaintableMappingByColor.TryGetValue(colorName, out mapping))
                {
                    // we have a valid mapping for the color in question
                    // the type hit was the type the player clicked on
                    Shared.PlayerClickedData.VoxelHit hit = click.GetVoxelHit();
                    ushort resultType = 0;
                    // The hit block's type is looked up as a source for this colour; a block with
                    // no entry is left alone and no paint is spent.
                    if (mapping.TryGetValue(hit.TypeHit, out resultType))
                    {
                        // the source block is valid, and we have a target block registered. lets set it
                        if (ServerManager.TryChangeBlock(
                            hit.BlockHit,
                            ItemTypes.GetType(hit.TypeHit),
                            ItemTypes.GetType(resultType),
                            player,
                            ESetBlockFlags.Default
                            ) == EServerChangeBlockResult.Success)
                        {
                            // success - consume color.
                            player.Inventory.TryRemove(typeSelected.ItemIndex, 1, -1, true);
                        }
                    }
                }
            }
        }

        // patches collection -> user dictionary
        public void ProcessPatch(PaintablesPatch patch)
        {
            /// PLAN: we need to know a few things

            /// what are our colors?
            for (int cIndex = 0; cIndex < patch.Colors.Length; cIndex++)
            {
                // Each colour column cIndex is run against every row: the row's cell in that
                // column is the target, and every other non-blank cell becomes a source that
                // paints into it. Example: colors [red, blue] with row [brickred, brickblue] gives
                // red: brickblue -> brickred and blue: brickred -> brickblue.
                string colorName = patch.Colors[cIndex];

                Dictionary<ushort, ushort> mapping;
                if (!PaintableMappingByColor.TryGetValue(colorName, out mapping))
                {
                    PaintableMappingByColor[colorName] = mapping = new Dictionary<ushort, ushort>();
                }
                /// what are the legal mapping sets?
                for (int setIndex = 0; setIndex < patch.ItemSets.Length; setIndex++)
                {
                    string[] set = patch.ItemSets[setIndex];
                    /// on set 'setIndex', 'colorName' maps to whatever lives at 'setIndex'
                    void RegisterTarget(ItemTypes.ItemType targetType, VoxelSide side)
                    {
                        for (int typeParse = 0; typeParse < set.Length; typeParse++)
                        {
                            // Skipping the target's own column keeps a block from mapping to
                            // itself, and blank cells let a row leave out a colour.
                            if (cIndex == typeParse || String.IsNullOrWhiteSpace(set[typeParse]))
                            {
                                continue;
                            }
                            ItemTypes.ItemType type;
                            if (!ItemTypes.TryGetType(set[typeParse], out type))
                            {
                                Log.WriteError($"Tried to register type {set[typeParse]} as source color to transform to {set[cIndex]} using color {colorName} - but can't find this type");
                                continue;
                            }
                            // For a rotated target, the source is swapped for its variant rotated
                            // to the same side, so an x-plus source paints into the x-plus target
                            // and keeps its orientation.
                            if (side != VoxelSide.None)
                            {
                                if (!type.IsRotatable)
                                {
                                    // This only warns; the mapping is still made from the rotation
                                    // fields of the non-rotatable type.
                                    Log.WriteWarning($"Trying to map non-rotatable type to rotatable type for painting ({type.Name} -> {targetType.Name}");
                                }
                                switch (side)
                                {
                                    case VoxelSide.xPlus:
                                        type = ItemTypes.GetType(type.RotatedXPlus);
                                        break;
                                    case VoxelSide.xMin:
                                        type = ItemTypes.GetType(type.RotatedXMinus);
                                        break;
                                    case VoxelSide.zPlus:
                                        type = ItemTypes.GetType(type.RotatedZPlus);
                                        break;
                                    case VoxelSide.zMin:
                                        type = ItemTypes.GetType(type.RotatedZMinus);
                                        break;
                                }
                            }
                            // Indexer assignment overwrites any earlier mapping for this source
                            // under this colour, so later rows and later patches win.
                            mapping[type.ItemIndex] = targetType.ItemIndex;
                        }
                    }
                    if (!String.IsNullOrWhiteSpace(set[cIndex]))
                    {
                        ItemTypes.ItemType type;
                        if (!ItemTypes.TryGetType(set[cIndex], out type))
                        {
                            Log.WriteError($"Tried to register type {set[cIndex]} as resulting color {colorName}, but can't find the type");
                            // An unknown target skips this row for this colour only; the same row
                            // is still processed for the other colours.
                            continue;
                        }
                        // A rotatable target is registered four times, once per horizontal
                        // rotation, and its base type is not registered as a target.
                        if (type.IsRotatable)
                        {
                            RegisterTarget(ItemTypes.GetType(type.RotatedXPlus), VoxelSide.xPlus);
                            RegisterTarget(ItemTypes.GetType(type.RotatedXMinus), VoxelSide.xMin);
                            RegisterTarget(ItemTypes.GetType(type.RotatedZPlus), VoxelSide.zPlus);
                            RegisterTarget(ItemTypes.GetType(type.RotatedZMinus), VoxelSide.zMin);
                        } else
                        {
                            RegisterTarget(type, VoxelSide.None);
                        }
                        
                    }
                }
            }
        }

        /// <summary>
        /// Shape of a deserialised file: colors names the columns, and each mapping row lists one
        /// item name per colour.
        /// </summary>
        public struct PaintablesJSON
        {
            public string[] colors;
            public string[][] mapping;

            /// <summary>
            /// Logs and returns false at the first problem found. It requires at least two colours,
            /// at least one row, and every row non-null and as long as colors, so ProcessPatch can
            /// read set[cIndex] for each colour index.
            /// </summary>
            public bool Verify(string debugContext)
            {
                if (colors == null)
                {
                    Log.WriteError("Missing 'colors' field in paintables json file. Context: " + debugContext);
                    return false;
                }
                if (mapping == null)
                {
                    Log.WriteError("Missing 'mapping' field in paintables json file. Context: " + debugContext);
                    return false;
                }
                if (colors.Length < 2)
                {
                    Log.WriteError("paintables 'colors' field expects at least 2 entries to map. Context: " + debugContext);
                    return false;
                }
                if (mapping.Length < 1)
                {
                    Log.WriteError("paintables 'mapping' entry was an empty array?. context: " + debugContext);
                    return false;
                }
                for (int index = 0; index < mapping.Length; index++)
                {
                    // mapping is legal if...
                    if (mapping[index] == null || mapping[index].Length != colors.Length)
                    {
                        Log.WriteError($"paintables 'mapping' entry #{index} was not an array of same length are 'colors'. Context: {debugContext}");
                        return false;
                    }
                }
                return true;
            }
        }

        public class PaintablesPatch : ModLoader.IPatch
        {
            /// <summary>
            /// Index is the handler's file index, passed through unchanged from OnAssemblyLoaded.
            /// </summary>
            public int Index { get; }
            public string[] Colors;
            public string[][] ItemSets;

            public PaintablesPatch(string[] colors, string[][] itemSets, int index)
            {
                Index = index;
                Colors = colors;
                ItemSets = itemSets;
            }
        }
        
        public void QueueSetPaintables(string filePath, int index)
        {
            // Parsing is handed to AddPatchAsync; the mapping dictionary is only written later,
            // when Consume calls ProcessPatch in AfterItemTypesDefined.
            PaintablePatches.AddPatchAsync(() => ParsePaintablesFile(filePath, index));
        }

        public static PaintablesPatch ParsePaintablesFile(string filePath, int index)
        {
            PaintablesJSON parsed = JSONHelper.Deserialize<PaintablesJSON>(filePath);
            if (!parsed.Verify(filePath))
            {
                // A file that fails Verify yields null instead of a patch.
                return null;
            }
            return new PaintablesPatch(parsed.colors, parsed.mapping, index);
        }
    }
}
