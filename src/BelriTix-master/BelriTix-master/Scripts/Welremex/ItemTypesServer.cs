/*
 * Builds the server's item type table from JSON and prepares the data clients need to show it. Mod
 * JSON files are routed by key into queued patches: texture mappings, item type additions and
 * overrides, and NPC texture overrides. Each queue is consumed by a mod callback and then set to
 * null. ReadTypesServer drives registration: callbacks fill rawByName with ItemTypeRaw entries,
 * whose properties resolve values up parentType chains, and each entry is converted with ToType
 * and registered. Once types are defined, four binary packages (index mapping, type data,
 * per-client settings, texture mappings) are stored in the file table, and WriteTo sends their
 * file IDs to a player.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Welremex;
using Welremex.Collections;
using Welremex.Helpers;
using UnityEngine;
using Shared;

[ModLoader.ModManager]
public static partial class ItemTypesServer
{
  /// <summary>
  /// Texture mapping name to its four texture paths or file IDs. SetTextureMapping and
  /// MergeTextureMapping add or overwrite entries, RegisterTextures stores back copies whose file
  /// IDs are set, and side names on item types are checked against these keys.
  /// </summary>
  public static Dictionary<string, ItemTypesServer.TextureMapping> TextureMappings = new Dictionary<string, ItemTypesServer.TextureMapping>();
  /// <summary>
  /// Tool settings keyed by item index, filled from the "tool" behaviour when a type is registered;
  /// IsTool is true exactly when a type has an entry here.
  /// </summary>
  public static Dictionary<ushort, ItemTypesServer.ItemToolConfigFull> ItemToolConfigs = new Dictionary<ushort, ItemTypesServer.ItemToolConfigFull>();
  /// <summary>
  /// File-table IDs of the four client packages, assigned in Callbacks.AfterItemTypesDefined;
  /// WriteTo sends them, so they only hold package IDs once that callback has run.
  /// </summary>
  private static FileTable.FileID ItemTypesPackage;
  private static FileTable.FileID ItemTypesMappingPackage;
  private static FileTable.FileID PerClientSettingsPackage;
  private static FileTable.FileID TextureMappingPackage;
  /// <summary>
  /// Queue of texture mapping files, consumed by ApplyTextureMappingPatches and then set to null,
  /// so QueueTextureMappingFile has to be called before that callback.
  /// </summary>
  private static ModLoader.AsyncPatchLoader<ItemTypesServer.TextureMappingPatch> TextureMappingPatches = new ModLoader.AsyncPatchLoader<ItemTypesServer.TextureMappingPatch>();
  /// <summary>
  /// The ordering delegate sorts item type patches by item name, then patch type, then file index.
  /// AddNewTypes has the enum value 0 and OverrideTypeProperties 1, so for one name an addition
  /// sorts ahead of its overrides, which ApplyPatches needs in order to find the type it overrides.
  /// </summary>
  private static ModLoader.AsyncPatchLoader<ItemTypesServer.ItemTypePatch> ItemTypePatches = new ModLoader.AsyncPatchLoader<ItemTypesServer.ItemTypePatch>(patches => patches.OrderBy<ItemTypesServer.ItemTypePatch, string>(patch => patch.ItemName).ThenBy<ItemTypesServer.ItemTypePatch, ItemTypesServer.EItemTypePatchType>(patch => patch.Type).ThenBy<ItemTypesServer.ItemTypePatch, int>(patch => patch.Index));
  /// <summary>
  /// NPC texture overrides, applied in RegisterNPCTextures.
  /// </summary>
  private static ModLoader.AsyncPatchLoader<ItemTypesServer.NPCTexturePatch> NPCTexturePatches = new ModLoader.AsyncPatchLoader<ItemTypesServer.NPCTexturePatch>();
  /// <summary>
  /// Raw type descriptions by name, filled through the AddItemTypes and AfterAddingBaseTypes
  /// callbacks. ItemTypeRaw parent lookups (TryGetParent, SideAll, OnRemoveItems) read this
  /// dictionary, and ReadTypesServer sets it to null at the end, so those members only work while
  /// types are being loaded.
  /// </summary>
  private static Dictionary<string, ItemTypesServer.ItemTypeRaw> rawByName = new Dictionary<string, ItemTypesServer.ItemTypeRaw>();

  public static bool IsTool(ushort type) => ItemTypesServer.ItemToolConfigs.ContainsKey(type);

  public static bool IsTool(ItemTypes.ItemType type)
  {
    return ItemTypesServer.ItemToolConfigs.ContainsKey(type.ItemIndex);
  }

  /// <summary>
  /// With no tool entry this returns a default config whose CoreData.ItemTypeIndex is 0, so
  /// CoreData.IsValid reports false; callers that must tell tools apart should use
  /// TryGetToolConfig.
  /// </summary>
  public static ItemTypesServer.ItemToolConfigFull GetToolConfig(ItemTypes.ItemType configuredTool)
  {
    ItemTypesServer.ItemToolConfigFull toolConfig;
    return ItemTypesServer.ItemToolConfigs.TryGetValue(configuredTool.ItemIndex, out toolConfig) ? toolConfig : new ItemTypesServer.ItemToolConfigFull();
  }

  public static ItemTypesServer.ItemToolConfigFull GetToolConfig(ushort configuredTool)
  {
    ItemTypesServer.ItemToolConfigFull toolConfig;
    return ItemTypesServer.ItemToolConfigs.TryGetValue(configuredTool, out toolConfig) ? toolConfig : new ItemTypesServer.ItemToolConfigFull();
  }

  public static bool TryGetToolConfig(
    ItemTypes.ItemType configuredTool,
    out ItemTypesServer.ItemToolConfigFull config)
  {
    return ItemTypesServer.ItemToolConfigs.TryGetValue(configuredTool.ItemIndex, out config);
  }

  public static bool TryGetToolConfig(
    ushort configuredTool,
    out ItemTypesServer.ItemToolConfigFull config)
  {
    return ItemTypesServer.ItemToolConfigs.TryGetValue(configuredTool, out config);
  }

  /// <summary>
  /// Overwrites any mapping with the same key.
  /// </summary>
  public static void SetTextureMapping(
    string key,
    ItemTypesServer.TextureMapping mapping)
  {
    ItemTypesServer.TextureMappings[key] = mapping;
  }

  /// <summary>
  /// Reading and parsing the file is deferred to the patch loader; the index travels with the
  /// result so the patch keeps its file's position.
  /// </summary>
  public static void QueueTextureMappingFile(string filePath, int index)
  {
    ItemTypesServer.TextureMappingPatches.AddPatchAsync(() => new ItemTypesServer.TextureMappingPatch(ItemTypesServer.TextureMappingLoadHelper(filePath), index));
  }

  public static void QueueTextureMappingFile(ItemTypesServer.TextureMappingPatch patch)
  {
    ItemTypesServer.TextureMappingPatches.AddPatch(patch);
  }

  /// <summary>
  /// Entries are written in dictionary order, so a later patch overwrites an earlier one with the
  /// same key; the order Consume hands patches in decides which file wins.
  /// </summary>
  public static void MergeTextureMapping(ItemTypesServer.TextureMappingPatch dict)
  {
    foreach (KeyValuePair<string, ItemTypesServer.TextureMapping> patch in dict.Patches)
      ItemTypesServer.TextureMappings[patch.Key] = patch.Value;
  }

  public static Dictionary<string, ItemTypesServer.TextureMapping> TextureMappingLoadHelper(
    string jsonPath)
  {
    // A file whose root is not a JSON object gives a null node, which the overload below reports
    // as a warning and answers with null.
    return ItemTypesServer.TextureMappingLoadHelper(jsonPath, JSONHelper.DeserializeToToken(jsonPath) as JObject);
  }

  public static Dictionary<string, ItemTypesServer.TextureMapping> TextureMappingLoadHelper(
    string basePath,
    JObject node)
  {
    if (node == null)
    {
      Welremex.Log.WriteWarning("Root node was null/non-object for " + basePath);
      return null;
    }
    // The optional "_settings" object sets folders, default files and file extension for every
    // entry in this file; when it is missing an empty object is used, so all built-in defaults
    // apply.
    ItemTypesServer.TextureMappingParserSettings settings = new ItemTypesServer.TextureMappingParserSettings(basePath, node["_settings"] as JObject ?? new JObject());
    // The capacity leaves out the "_settings" entry but stays at least 1: a file with five
    // properties, one of them "_settings", reserves 4, and an empty file reserves 1.
    Dictionary<string, ItemTypesServer.TextureMapping> mappings = new Dictionary<string, ItemTypesServer.TextureMapping>(Welremex.Math.Max(1, node.Count - 1));
    // Every property other than "_settings" becomes one mapping named after the property, resolved
    // with this file's settings.
    foreach (JProperty mappingProperty in node.Properties().Where<JProperty>(prop => prop.Name != "_settings"))
      mappings[mappingProperty.Name] = new ItemTypesServer.TextureMapping(mappingProperty.Value as JObject, settings);
    return mappings;
  }

  [ModLoader.ModCallback(ModLoader.EModCallbackType.OnAssemblyLoaded, "itemtypesserver.registerjsonfilehandlers")]
  private static void RegisterJSONFileHandlers(string file)
  {
    ModLoader.RegisterJSONFileHandler("addOrOverrideTextureMappingEntries", (path, index, node) => ItemTypesServer.QueueTextureMappingFile(path, index));
    ModLoader.RegisterJSONFileHandler("overrideTypeProperties", (path, index, node) => ItemTypesServer.QueueItemTypePatches(path, ItemTypesServer.EItemTypePatchType.OverrideTypeProperties, index));
    ModLoader.RegisterJSONFileHandler("addNewTypes", (path, index, node) => ItemTypesServer.QueueItemTypePatches(path, ItemTypesServer.EItemTypePatchType.AddNewTypes, index));
    ModLoader.RegisterJSONFileHandler("setColonistTextures", (path, index, node) => ItemTypesServer.QueueNPCTexturePatch(new ItemTypesServer.NPCTexturePatch(index, path, node.GetAsOrDefault<string>("albedo", null), node.GetAsOrDefault<string>("normal", null), node.GetAsOrDefault<string>("special", null))));
  }

  [ModLoader.ModCallback(ModLoader.EModCallbackType.AfterSelectedWorld, "welremex.server.applytexturemappingpatches")]
  [ModLoader.ModDocumentation("Waits for texture mapping patches to load, then merges them.")]
  private static void ApplyTextureMappingPatches()
  {
    // Merges every queued texture mapping file into TextureMappings and then drops the queue.
    ItemTypesServer.TextureMappingPatches.Consume(new Action<ItemTypesServer.TextureMappingPatch>(ItemTypesServer.MergeTextureMapping));
    ItemTypesServer.TextureMappingPatches = null;
  }

  [ModLoader.ModCallback(ModLoader.EModCallbackType.AfterSelectedWorld, "welremex.server.registertexturemappingtextures", -100f)]
  [ModLoader.ModCallbackDependsOn("welremex.server.applytexturemappingpatches")]
  [ModLoader.ModDocumentation("Registers the texture mapping files to load (from the registered texturemappings)")]
  private static void RegisterTextures()
  {
    // The keys are copied to a list first because the loop writes each mapping back into the
    // dictionary. TextureMapping is a struct, so Register changes only the local copy until it is
    // stored again under its key.
    foreach (string key in ItemTypesServer.TextureMappings.Keys.ToList<string>())
    {
      ItemTypesServer.TextureMapping textureMapping = ItemTypesServer.TextureMappings[key];
      try
      {
        textureMapping.Register();
        ItemTypesServer.TextureMappings[key] = textureMapping;
      }
      catch (Exception ex)
      {
        // A mapping that throws is logged and keeps its stored value, without file IDs; the
        // remaining mappings still register.
        Welremex.Log.WriteException<string>("Exception registering texture mapping for {0}", ex, key);
      }
    }
  }

  private static byte[] MakeTextureMappingPackage()
  {
    // content collects the raw bytes and package holds their compressed form, which is what
    // becomes the file-table entry.
    using (ByteBuilder package = ByteBuilder.Get())
    {
      using (ByteBuilder content = ByteBuilder.Get())
      {
        // Layout: entry count, then per entry the key followed by the albedo, emissive, height and
        // normal file IDs in that order. The file IDs are set by Register, so this reads
        // meaningful values only after RegisterTextures.
        content.Write(ItemTypesServer.TextureMappings.Count);
        foreach (KeyValuePair<string, ItemTypesServer.TextureMapping> textureMapping in ItemTypesServer.TextureMappings)
        {
          content.Write(textureMapping.Key);
          content.WriteVariable(textureMapping.Value.AlbedoFile.value);
          content.WriteVariable(textureMapping.Value.EmissiveFile.value);
          content.WriteVariable(textureMapping.Value.HeightFile.value);
          content.WriteVariable(textureMapping.Value.NormalFile.value);
        }
        package.WriteCompressed(content);
      }
      return package.ToArray();
    }
  }

  /// <summary>
  /// Runs during AddItemTypes after the starter-pack patches and generated blocks are in types, so
  /// overrides can target those types as well.
  /// </summary>
  [ModLoader.ModCallback(ModLoader.EModCallbackType.AddItemTypes, "welremex.server.applymoditempatches")]
  [ModLoader.ModCallbackDependsOn("parse_starterpack_patches_additemtypes")]
  [ModLoader.ModCallbackDependsOn("blockgenerator.generateblocks")]
  [ModLoader.ModDocumentation("Waits for itemtype patches to load, then merges/registers them to the dict")]
  private static void ApplyPatches(Dictionary<string, ItemTypesServer.ItemTypeRaw> types)
  {
    ItemTypesServer.ItemTypePatches.Consume(patch =>
    {
      switch (patch.Type)
      {
        case ItemTypesServer.EItemTypePatchType.OverrideTypeProperties:
          ItemTypesServer.ItemTypeRaw patchedType;
          // An override for a name that is not in types is logged and dropped; nothing is created
          // for it.
          if (!types.TryGetValue(patch.ItemName, out patchedType))
          {
            Welremex.Log.WriteError("Type " + patch.ItemName + " had patches but is not registered yet");
            break;
          }
          // Each top-level property of the patch replaces the same property of the existing
          // description, as a deep clone so later edits to one side do not reach the other;
          // properties the patch does not name are kept.
          foreach (JProperty child in patch.Data.Properties())
            patchedType.description[child.Name] = child.Value.DeepClone();
          break;
        case ItemTypesServer.EItemTypePatchType.AddNewTypes:
          // Dictionary.Add throws ArgumentException when the name is already in types.
          types.Add(patch.ItemName, new ItemTypesServer.ItemTypeRaw(patch.ItemName, patch.Data));
          break;
      }
    });
    // A later queue call would hit this null, so every item type patch must be queued before this
    // callback runs.
    ItemTypesServer.ItemTypePatches = null;
  }

  public static void QueueItemTypePatches(
    string filePath,
    ItemTypesServer.EItemTypePatchType type,
    int index)
  {
    // The lambda returns one patch per top-level type name in the file, or null for a file that is
    // missing, not a JSON object, or empty.
    ItemTypesServer.ItemTypePatches.AddPatchAsync(() =>
    {
      if (!(JSONHelper.DeserializeToToken(filePath) is JObject rootNode) || rootNode.Count == 0)
      {
        Welremex.Log.WriteWarning("Patch " + filePath + " not found, wrong json format, or empty");
        return null;
      }
      // icon and mesh paths are rewritten relative to the patch file's folder before the patches
      // are built, since ItemTypePatch does not keep the file path.
      ItemTypesServer.ResolveRelativePathsOnTypesJSONFullFile(filePath, rootNode);
      return rootNode.Properties().Select<JProperty, ItemTypesServer.ItemTypePatch>(pair => new ItemTypesServer.ItemTypePatch(pair.Name, type, pair.Value as JObject, index)).ToArray<ItemTypesServer.ItemTypePatch>();
    });
  }

  public static void QueueItemTypePatch(
    string itemName,
    ItemTypesServer.EItemTypePatchType patchType,
    JObject patchNode,
    int index)
  {
    // Synchronous variant for callers that build the patch node themselves; paths inside patchNode
    // are not rewritten here.
    ItemTypesServer.ItemTypePatches.AddPatch(new ItemTypesServer.ItemTypePatch(itemName, patchType, patchNode, index));
  }

  public static void ResolveRelativePathsOnTypesJSONFullFile(
    string filePath,
    JObject rootNode)
  {
    // Every top-level property is one type description, resolved against the folder that holds the
    // file.
    string fileFolder = Path.GetDirectoryName(filePath);
    foreach (JProperty typeProperty in rootNode.Properties())
      ItemTypesServer.ResolveRelativePathsOnTypesJSONOneType(fileFolder, typeProperty.Value as JObject);
  }

  public static void ResolveRelativePathsOnTypesJSONOneType(
    string fileFolder,
    JObject typeNode)
  {
    // Only icon and mesh hold paths that get resolved against the folder; all other properties are
    // left as they are.
    foreach (JProperty property in typeNode.Properties())
    {
      switch (property.Name)
      {
        case "icon":
        case "mesh":
          property.Value = IOHelper.SimplifyRelativeDirectory(property.Value as JValue, fileFolder);
          break;
      }
    }
  }

  public static void QueueNPCTexturePatch(ItemTypesServer.NPCTexturePatch patch)
  {
    ItemTypesServer.NPCTexturePatches.AddPatch(patch);
  }

  /// <summary>
  /// Runs after the world is selected; it sets the three NPC texture paths from the patches and
  /// then starts loading them.
  /// </summary>
  [ModLoader.ModCallback(ModLoader.EModCallbackType.AfterSelectedWorld, "registernpctextures", -100f)]
  private static void RegisterNPCTextures()
  {
    // Patches are applied in the order Consume gives them. Each non-null field replaces the
    // current setting, so a later patch wins per texture and a null field keeps the earlier value.
    ItemTypesServer.NPCTexturePatches.Consume(patch =>
    {
      if (patch.Albedo != null)
        NPC.NPCTypeStandardSettings.AlbedoTexture = patch.Albedo;
      if (patch.Normal != null)
        NPC.NPCTypeStandardSettings.NormalTexture = patch.Normal;
      if (patch.Special == null)
        return;
      NPC.NPCTypeStandardSettings.SpecialTexture = patch.Special;
    });
    // Loading starts even when no patch ran, using whatever paths the settings already hold;
    // albedo and special load as gamma textures, normal as linear.
    NPC.NPCTypeStandardSettings.AlbedoTextureID = ServerManager.FileTable.StartLoading(NPC.NPCTypeStandardSettings.AlbedoTexture, Shared.ECachedFileType.NPCTextureGamma);
    NPC.NPCTypeStandardSettings.NormalTextureID = ServerManager.FileTable.StartLoading(NPC.NPCTypeStandardSettings.NormalTexture, Shared.ECachedFileType.NPCTextureLinear);
    NPC.NPCTypeStandardSettings.SpecialTextureID = ServerManager.FileTable.StartLoading(NPC.NPCTypeStandardSettings.SpecialTexture, Shared.ECachedFileType.NPCTextureGamma);
  }

  /// <summary>
  /// Loads all item types for a world. existingTypeMapping is the saved name-to-index map; without
  /// it every index is generated fresh.
  /// </summary>
  public static void ReadTypesServer(
    string worldName,
    Dictionary<string, int> existingTypeMapping = null)
  {
    // Converts and registers one raw type. A failure is logged together with the type's JSON and
    // skipped, so one bad type does not stop the others.
    void TryRegister(ItemTypesServer.ItemTypeRaw raw)
    {
      try
      {
        ItemTypes.RegisterType(raw.ToType);
      }
      catch (Exception ex)
      {
        Welremex.Log.WriteException("Exception parsing json from type " + raw.name + ":", ex);
        Welremex.Log.WriteError("Type json: " + raw.description?.ToString(Formatting.None));
      }
    }
    // Index assignments start empty and are then reseeded from the saved map, so names known
    // before get their saved indices back.
    ItemTypes.IndexLookup.Reset();
    if (existingTypeMapping != null)
    {
      foreach (KeyValuePair<string, int> nameToIndex in existingTypeMapping)
        ItemTypes.IndexLookup.Register(nameToIndex.Key, (ushort) nameToIndex.Value, true);
    }
    // Mods add raw types through these two callbacks; AfterAddingBaseTypes runs second, so it sees
    // everything AddItemTypes added.
    ModLoader.Callbacks.AddItemTypes.Invoke(ItemTypesServer.rawByName);
    Welremex.Log.Write("Mod: AddItemTypes");
    ModLoader.Callbacks.AfterAddingBaseTypes.Invoke(ItemTypesServer.rawByName);
    Welremex.Log.Write("Mod: AfterAddingBaseTypes");
    // Every saved index from 1 up to the highest registered gets a raw type; index 0 is skipped. A
    // name with no raw description becomes a child of "missingerror", and an index with no name
    // gets a placeholder child. Both need a "missingerror" entry in rawByName, or the lookup
    // throws.
    for (ushort index = 0; index <= ItemTypes.IndexLookup.MaxRegistered; ++index)
    {
      if (index != 0)
      {
        string typeName;
        if (ItemTypes.IndexLookup.TryGetName(index, out typeName))
        {
          if (!ItemTypesServer.rawByName.ContainsKey(typeName))
            ItemTypesServer.rawByName[typeName] = new ItemTypesServer.ItemTypeRaw(typeName, new JObject()
            {
              {
                "parentType",
                ItemTypesServer.rawByName["missingerror"].name
              }
            });
        }
        else
        {
          Welremex.Log.WriteWarning<string>("Missing item type table number {0}", index.ToString());
          // Example: index 42 with no registered name logs a warning and adds a placeholder whose
          // name starts with "_MISSING:42:".
          string itemName = string.Format("_MISSING:{0}:{1}", index, typeName);
          ItemTypesServer.rawByName[itemName] = new ItemTypesServer.ItemTypeRaw(itemName, new JObject()
          {
            {
              "parentType",
              ItemTypesServer.rawByName["missingerror"].name
            }
          });
        }
      }
    }
    // Priority names get their indices generated before bulk registration, but only when a raw
    // type of that name exists; the list is cleared afterwards.
    foreach (string priorityBlockIndex in ServerManager.ServerSettings?.PriorityBlockIndices)
    {
      if (ItemTypesServer.rawByName.ContainsKey(priorityBlockIndex))
        ItemTypes.IndexLookup.GetOrGenerate(priorityBlockIndex);
    }
    ServerManager.ServerSettings.PriorityBlockIndices = null;
    // ToType reads ItemIndex, which generates an index for a new name, so registering placeable
    // solid types first gives them their new indices before all others. The second filter is the
    // exact complement, so each raw type is registered once.
    foreach (ItemTypesServer.ItemTypeRaw raw in ItemTypesServer.rawByName.Values.Where<ItemTypesServer.ItemTypeRaw>(type => type.IsPlaceable && type.IsSolid))
      TryRegister(raw);
    foreach (ItemTypesServer.ItemTypeRaw raw in ItemTypesServer.rawByName.Values.Where<ItemTypesServer.ItemTypeRaw>(type => !type.IsPlaceable || !type.IsSolid))
      TryRegister(raw);
    // Raw descriptions are released here; from now on ItemTypeRaw members that look up parents
    // cannot be used.
    ItemTypesServer.rawByName = null;
    BlockTypes.BuiltinBlocks.ReadTypes();
  }

  private static byte[] MakePerClientSettingsPackage()
  {
    using (ByteBuilder package = ByteBuilder.Get())
    {
      using (ByteBuilder content = ByteBuilder.Get())
      {
        // The per-client settings file is read when the package is built and sent as serialized
        // JSON.
        JSONHelper.SerializeTokenToMemory(content, JSONHelper.DeserializeToToken("gamedata/settings/serverperclient.json"));
        package.WriteCompressed(content);
      }
      return package.ToArray();
    }
  }

  private static byte[] MakeItemTypesMappingPackage()
  {
    using (ByteBuilder package = ByteBuilder.Get())
    {
      using (ByteBuilder content = ByteBuilder.Get())
      {
        // Layout: count, then a variable-length index and the name for each entry.
        content.WriteVariable(ItemTypes.IndexLookup.IndexLookupTable.Count);
        foreach (KeyValuePair<ushort, string> indexToName in ItemTypes.IndexLookup.IndexLookupTable)
        {
          content.WriteVariable(indexToName.Key);
          content.Write(indexToName.Value);
        }
        package.WriteCompressed(content);
      }
      return package.ToArray();
    }
  }

  private static byte[] MakeItemTypesPackage()
  {
    void WriteTypes(ByteBuilder b)
    {
      // Types are snapshotted once so every column below walks the same array in the same order.
      ItemTypes.ItemType[] types = ItemTypes._TypeByUShort.Values.ToArray<ItemTypes.ItemType>();
      b.WriteVariable((uint) types.Length);
      // Data is written column by column: all indices, then all names, and so on, each pass
      // covering every type. A reader must take the columns in exactly this order.
      ForEachType(type => b.WriteVariable(type.ItemIndex));
      ForEachType(type => b.Write(type.Name));
      ForEachType(type => b.WriteVariable(type.MaxStackSize));
      ForEachType(type => b.Write(type.LightingTransparency));
      ForEachType(type => b.Write((byte) type.PathingImpact));
      ForEachType(type => b.WriteVariable(type.DestructionTime));
      // Flags and fertility values go through a byte cast, so only their low eight bits reach the
      // stream.
      ForEachType(type => b.WriteVariable((ushort) (byte) type.TypeFlags));
      ForEachType(type => b.WriteVariable((ushort) (byte) type.BlockFertility));
      ForEachType(type => b.WriteVariable((ushort) (byte) type.RequiredFertilityBelow));
      ForEachType(type => b.WriteVariable(type.ColonyPointsMeal));
      ForEachType(type => b.WriteVariable(type.SanctifiedPointsMeal));
      ForEachType(type =>
      {
        // A bool tells whether a serialized custom data node follows.
        b.Write(type.CustomDataNode != null);
        if (type.CustomDataNode == null)
          return;
        JSONHelper.SerializeTokenToMemory(b, type.CustomDataNode);
      });
      ForEachType(type =>
      {
        // A bool tells whether a behaviour list follows; each behaviour is tagged 0 and serialized
        // in full when it has JSON, or tagged 1 and sent as its identifier only.
        b.Write(type.AttachedBehaviours != null);
        if (type.AttachedBehaviours == null)
          return;
        b.WriteVariable(type.AttachedBehaviours.Length);
        for (int index = 0; index < type.AttachedBehaviours.Length; ++index)
        {
          if (type.AttachedBehaviours[index].JSON != null)
          {
            b.WriteVariable(0);
            JSONHelper.SerializeTokenToMemory(b, type.AttachedBehaviours[index].JSON);
          }
          else
          {
            b.WriteVariable(1);
            b.Write(type.AttachedBehaviours[index].Identifier);
          }
        }
      });
      // The mesh matrix table and per-type mesh data are written here, between the behaviour and
      // icon columns.
      WriteMeshes();
      ForEachType(type => b.WriteVariable(type.Icon.value));
      ForEachType(type => b.WriteOptionalString(type.OnRemoveAudio));
      ForEachType(type => b.WriteOptionalString(type.OnPlaceAudio));
      // References to other types go out as indices, -1 for none; see WriteTypeIndexRef.
      ForEachType(type => WriteTypeIndexRef(type.ParentType));
      ForEachType(type =>
      {
        // The four rotation targets are sent together behind one flag, which is true when any of
        // them is set.
        if (type.RotatedXPlus != null || type.RotatedXMinus != null || type.RotatedZPlus != null || type.RotatedZMinus != null)
        {
          b.Write(true);
          WriteTypeIndexRef(type.RotatedXPlus);
          WriteTypeIndexRef(type.RotatedXMinus);
          WriteTypeIndexRef(type.RotatedZPlus);
          WriteTypeIndexRef(type.RotatedZMinus);
        }
        else
          b.Write(false);
      });
      ForEachType(type =>
      {
        // The seven side texture names are likewise sent together behind one flag, each as an
        // optional string.
        if (type.SideAll != null || type.SideXPlus != null || type.SideXMinus != null || type.SideYPlus != null || type.SideYMinus != null || type.SideZPlus != null || type.SideZMinus != null)
        {
          b.Write(true);
          b.WriteOptionalString(type.SideAll);
          b.WriteOptionalString(type.SideXPlus);
          b.WriteOptionalString(type.SideXMinus);
          b.WriteOptionalString(type.SideYPlus);
          b.WriteOptionalString(type.SideYMinus);
          b.WriteOptionalString(type.SideZPlus);
          b.WriteOptionalString(type.SideZMinus);
        }
        else
          b.Write(false);
      });
      ForEachType(type =>
      {
        if (type.Categories != null)
        {
          b.Write(true);
          b.WriteVariable(type.Categories.Count);
          for (int index = 0; index < type.Categories.Count; ++index)
            b.Write(type.Categories[index]);
        }
        else
          b.Write(false);
      });
      ForEachType(type =>
      {
        // Colour is sent only when its red, green or blue channel differs from 255; then all four
        // channels, alpha included, follow the true flag.
        if (type.Color.r != byte.MaxValue || type.Color.g != byte.MaxValue || type.Color.b != byte.MaxValue)
        {
          b.Write(true);
          b.Write(type.Color.r);
          b.Write(type.Color.g);
          b.Write(type.Color.b);
          b.Write(type.Color.a);
        }
        else
          b.Write(false);
      });
      ForEachType(type =>
      {
        // Drops use a compact tag: 0 for none; 2 for one guaranteed drop of a single item of the
        // type itself; 3 for one guaranteed single drop of another type, followed by its index; 1
        // for the full list. Example: a block whose only drop is itself, amount 1, chance 1,
        // writes just the byte 2.
        if (type.OnRemoveItems == null || type.OnRemoveItems.Count <= 0)
        {
          b.Write((byte) 0);
        }
        else
        {
          if (type.OnRemoveItems.Count == 1 && type.OnRemoveItems[0].chance == 1f)
          {
            if (type.OnRemoveItems[0].Amount == 1)
            {
              if (type.OnRemoveItems[0].Type == type.ItemIndex)
              {
                b.Write((byte) 2);
                return;
              }
              b.Write((byte) 3);
              b.WriteVariable(type.OnRemoveItems[0].Type);
              return;
            }
          }
          // Several drops, an amount other than 1 or a chance below 1 fall through to the full
          // list.
          b.Write((byte) 1);
          b.WriteVariable(type.OnRemoveItems.Count);
          for (int index = 0; index < type.OnRemoveItems.Count; ++index)
            type.OnRemoveItems[index].ToBytes(b);
        }
      });
      // Collider and attachment data come last in the stream.
      WriteColliders();

      void ForEachType(Action<ItemTypes.ItemType> action)
      {
        for (int index = 0; index < types.Length; ++index)
          action(types[index]);
      }

      // GetIndex gives a ushort, which is widened to int so -1 can stand for a missing reference.
      void WriteTypeIndexRef(string typeName)
      {
        if (typeName == null)
          b.WriteVariable(-1);
        else
          b.WriteVariable((int) ItemTypes.IndexLookup.GetIndex(typeName));
      }

      // Box corners are shared: each distinct Vector3 used as a min or max by any collider,
      // attachment provider or requirement gets one slot in a table written once, and every box
      // then refers to its corners by slot. Example: two colliders with the same min use a single
      // slot.
      void WriteColliders()
      {
        Dictionary<Vector3, int> boxIDs = new Dictionary<Vector3, int>();
        List<Vector3> boxCorners = new List<Vector3>();
        ForEachType(type =>
        {
          if (type.Colliders != null && type.Colliders.Count > 0)
          {
            for (int index = 0; index < type.Colliders.Count; ++index)
            {
              ItemTypes.ItemType.Collider collider = type.Colliders[index];
              if (!boxIDs.ContainsKey(collider.Box.Min))
              {
                boxIDs[collider.Box.Min] = boxCorners.Count;
                boxCorners.Add(collider.Box.Min);
              }
              if (!boxIDs.ContainsKey(collider.Box.Max))
              {
                boxIDs[collider.Box.Max] = boxCorners.Count;
                boxCorners.Add(collider.Box.Max);
              }
            }
          }
          if (type.AttachmentProviders.Count > 0)
          {
            for (int index = 0; index < type.AttachmentProviders.Count; ++index)
            {
              ItemTypes.ItemType.AttachmentProviderCollider attachmentProvider = type.AttachmentProviders[index];
              if (!boxIDs.ContainsKey(attachmentProvider.Box.Min))
              {
                boxIDs[attachmentProvider.Box.Min] = boxCorners.Count;
                boxCorners.Add(attachmentProvider.Box.Min);
              }
              if (!boxIDs.ContainsKey(attachmentProvider.Box.Max))
              {
                boxIDs[attachmentProvider.Box.Max] = boxCorners.Count;
                boxCorners.Add(attachmentProvider.Box.Max);
              }
            }
          }
          if (type.AttachmentRequirements.Count <= 0)
            return;
          for (int index = 0; index < type.AttachmentRequirements.Count; ++index)
          {
            ItemTypes.ItemType.AttachmentRequirementCollider attachmentRequirement = type.AttachmentRequirements[index];
            if (!boxIDs.ContainsKey(attachmentRequirement.Box.Min))
            {
              boxIDs[attachmentRequirement.Box.Min] = boxCorners.Count;
              boxCorners.Add(attachmentRequirement.Box.Min);
            }
            if (!boxIDs.ContainsKey(attachmentRequirement.Box.Max))
            {
              boxIDs[attachmentRequirement.Box.Max] = boxCorners.Count;
              boxCorners.Add(attachmentRequirement.Box.Max);
            }
          }
        });
        // The corner table is written before the three per-type columns that index into it, so a
        // reader can resolve slots as it goes.
        b.WriteVariable(boxCorners.Count);
        for (int index = 0; index < boxCorners.Count; ++index)
          b.Write(boxCorners[index]);
        ForEachType(type =>
        {
          if (type.Colliders != null && type.Colliders.Count > 0)
          {
            b.Write(true);
            b.WriteVariable(type.Colliders.Count);
            for (int index = 0; index < type.Colliders.Count; ++index)
            {
              ItemTypes.ItemType.Collider collider = type.Colliders[index];
              b.WriteVariable(boxIDs[collider.Box.Min]);
              b.WriteVariable(boxIDs[collider.Box.Max]);
              b.Write(collider.ImpactsPhysics);
              b.Write(collider.ImpactsPlayerSelection);
            }
          }
          else
            b.Write(false);
        });
        ForEachType(type =>
        {
          if (type.AttachmentProviders.Count > 0)
          {
            b.Write(true);
            b.WriteVariable(type.AttachmentProviders.Count);
            for (int index = 0; index < type.AttachmentProviders.Count; ++index)
            {
              ItemTypes.ItemType.AttachmentProviderCollider attachmentProvider = type.AttachmentProviders[index];
              b.WriteVariable(boxIDs[attachmentProvider.Box.Min]);
              b.WriteVariable(boxIDs[attachmentProvider.Box.Max]);
            }
          }
          else
            b.Write(false);
        });
        ForEachType(type =>
        {
          if (type.AttachmentRequirements.Count > 0)
          {
            b.Write(true);
            b.WriteVariable(type.AttachmentRequirements.Count);
            for (int index = 0; index < type.AttachmentRequirements.Count; ++index)
            {
              ItemTypes.ItemType.AttachmentRequirementCollider attachmentRequirement = type.AttachmentRequirements[index];
              b.WriteVariable(boxIDs[attachmentRequirement.Box.Min]);
              b.WriteVariable(boxIDs[attachmentRequirement.Box.Max]);
              // After its two corner slots, each requirement sends its offset as three components.
              b.Write(attachmentRequirement.Offset.x);
              b.Write(attachmentRequirement.Offset.y);
              b.Write(attachmentRequirement.Offset.z);
            }
          }
          else
            b.Write(false);
        });
      }

      void WriteMeshes()
      {
        // Mesh matrices are deduplicated the same way: first the distinct matrices, then per type
        // a flag and, for meshed types, file ID, matrix slot and flip flag.
        Dictionary<Matrix4x4, int> matriceLUT = new Dictionary<Matrix4x4, int>();
        List<Matrix4x4> matrices = new List<Matrix4x4>();
        ForEachType(type =>
        {
          if (type.Mesh == null || matriceLUT.ContainsKey(type.Mesh.MeshRotation))
            return;
          matriceLUT[type.Mesh.MeshRotation] = matrices.Count;
          matrices.Add(type.Mesh.MeshRotation);
        });
        b.WriteVariable(matrices.Count);
        for (int index = 0; index < matrices.Count; ++index)
          b.Write(matrices[index]);
        ForEachType(type =>
        {
          if (type.Mesh != null)
          {
            b.Write(true);
            b.WriteVariable(type.Mesh.MeshFileID);
            b.WriteVariable(matriceLUT[type.Mesh.MeshRotation]);
            b.Write(type.Mesh.FlipXHandedness);
          }
          else
            b.Write(false);
        });
      }
    }
    using (ByteBuilder package = ByteBuilder.Get())
    {
      using (ByteBuilder content = ByteBuilder.Get())
      {
        WriteTypes(content);
        package.WriteCompressed(content);
      }
      return package.ToArray();
    }
  }

  public static void WriteTo(Players.Player player)
  {
    using (ByteBuilder message = ByteBuilder.Get())
    {
      // The message holds the packet type followed by the file IDs of the mapping, type,
      // per-client settings and texture mapping packages, not the package bytes.
      message.Write(Shared.Networking.ClientMessageType.ReceiveItemTypes);
      message.WriteVariable(ItemTypesServer.ItemTypesMappingPackage.value);
      message.WriteVariable(ItemTypesServer.ItemTypesPackage.value);
      message.WriteVariable(ItemTypesServer.PerClientSettingsPackage.value);
      message.WriteVariable(ItemTypesServer.TextureMappingPackage.value);
      NetworkWrapper.Send(message, player);
    }
  }

  [ModLoader.ModCallback(ModLoader.EModCallbackType.OnItemTypeRegistered, "welremex.server.itemtypesserver")]
  [ModLoader.ModDocumentation("Registers parents, icons and meshes")]
  private static void OnRegisteredItemType(ItemTypes.ItemType type)
  {
    // Makes sure the parent type has an index, even when the parent itself is registered later.
    if (type.ParentType != null)
      ItemTypes.IndexLookup.GetOrGenerate(type.ParentType);
    if (type.IconPath != null)
    {
      // The icon path is normalised and handed to the file table; the path is cleared once the
      // file ID is stored, so IconPath is null after registration.
      type.IconPath = IOHelper.SimplifyRelativeDirectory(type.IconPath, "");
      type.Icon = ServerManager.FileTable.StartLoading(type.IconPath, Shared.ECachedFileType.Icon);
      type.IconPath = null;
    }
    if (type.Mesh != null)
    {
      type.Mesh.MeshPath = IOHelper.SimplifyRelativeDirectory(type.Mesh.MeshPath, "");
      // Paths ending in ".ply" load as PLY meshes; any other ending loads as OBJ.
      Shared.ECachedFileType storageType = type.Mesh.MeshPath.EndsWith(".ply") ? Shared.ECachedFileType.MeshPly : Shared.ECachedFileType.MeshObj;
      type.Mesh.MeshFileID = ServerManager.FileTable.StartLoading(type.Mesh.MeshPath, storageType).value;
    }
    // Each side texture name is checked against TextureMappings; a missing mapping is only logged.
    ItemTypesServer.CheckTypeSideMapping(type.Name, type.SideAll);
    ItemTypesServer.CheckTypeSideMapping(type.Name, type.SideXMinus);
    ItemTypesServer.CheckTypeSideMapping(type.Name, type.SideXPlus);
    ItemTypesServer.CheckTypeSideMapping(type.Name, type.SideYMinus);
    ItemTypesServer.CheckTypeSideMapping(type.Name, type.SideYPlus);
    ItemTypesServer.CheckTypeSideMapping(type.Name, type.SideZMinus);
    ItemTypesServer.CheckTypeSideMapping(type.Name, type.SideZPlus);
  }

  private static void CheckTypeSideMapping(string name, string side)
  {
    if (side == null || ItemTypesServer.TextureMappings.ContainsKey(side))
      return;
    Welremex.Log.WriteWarning<string, string>("Type {0} has sidemapping {1} but that mapping isn't registered", name, side);
  }

  /// <summary>
  /// Tool values read from a type's "tool" behaviour node.
  /// </summary>
  public struct ItemToolConfigCore
  {
    public int DurabilityMS;
    public float CraftingSpeed;
    public ushort ItemTypeIndex;
    public bool RequiresStockpileItem;

    /// <summary>
    /// A default-constructed value has index 0 and reads as invalid.
    /// </summary>
    public bool IsValid => this.ItemTypeIndex > 0;

    public ItemTypes.ItemType ItemType => ItemTypes.GetType(this.ItemTypeIndex);

    public ItemToolConfigCore(ushort itemTypeIndex, JObject node)
    {
      this.ItemTypeIndex = itemTypeIndex;
      // Durability is given in seconds in the JSON and kept in milliseconds: the default 100
      // becomes 100000.
      this.DurabilityMS = node.GetAsOrDefault<int>("durability", 100) * 1000;
      this.CraftingSpeed = node.GetAsOrDefault<float>("craftingspeed", 1f);
      this.RequiresStockpileItem = node.GetAsOrDefault<bool>("requiresItem", true);
    }

    public string ToDebugString()
    {
      return string.Format("[Tool: {0}; {1} ms of {2}x speed]", this.ItemType.Name, this.DurabilityMS, this.CraftingSpeed);
    }
  }

  public struct ItemToolConfigFull
  {
    public ItemTypesServer.ItemToolConfigCore CoreData;
    public string UnlockHintScienceKey;

    /// <summary>
    /// Returns false with a default key when no hint is set, and false with a warning when the
    /// named science key is not valid.
    /// </summary>
    public bool TryGetUnlockHintScienceKey(out Science.ScienceKey key)
    {
      if (this.UnlockHintScienceKey == null)
      {
        key = new Science.ScienceKey();
        return false;
      }
      key = new Science.ScienceKey(this.UnlockHintScienceKey);
      if (!key.IsValid)
      {
        Welremex.Log.WriteWarning("Tried to get sciencehint " + this.UnlockHintScienceKey + " for tool " + this.CoreData.ItemType.Name + " but couldn't find the science");
        return false;
      }
      return true;
    }

    /// <summary>
    /// Without a "scienceHint" value the hint stays null; the other values come from
    /// ItemToolConfigCore.
    /// </summary>
    public ItemToolConfigFull(ushort itemTypeIndex, JObject node)
    {
      this.CoreData = new ItemTypesServer.ItemToolConfigCore(itemTypeIndex, node);
      JValue scienceHint;
      if (node.TryGetValue<JValue>("scienceHint", out scienceHint))
        this.UnlockHintScienceKey = scienceHint.Value<string>();
      else
        this.UnlockHintScienceKey = null;
    }
  }

  /// <summary>
  /// Hooks this class into type registration and network packet preparation.
  /// </summary>
  public class Callbacks : ModLoaderInterfaces.IOnItemTypeRegistered, ModLoaderInterfaces.IModCallbackConsumer, ModLoaderInterfaces.IAfterItemTypesDefined
  {
    /// <summary>
    /// Builds and registers the four packages once item types are defined. The texture package
    /// reads the mappings' file IDs, which RegisterTextures sets.
    /// </summary>
    [ModLoader.ModCallback("prepare_network_packets", 10000f)]
    public void AfterItemTypesDefined()
    {
      ItemTypesServer.TextureMappingPackage = ServerManager.FileTable.RegisterBinary(ItemTypesServer.MakeTextureMappingPackage());
      ItemTypesServer.PerClientSettingsPackage = ServerManager.FileTable.RegisterBinary(ItemTypesServer.MakePerClientSettingsPackage());
      ItemTypesServer.ItemTypesMappingPackage = ServerManager.FileTable.RegisterBinary(ItemTypesServer.MakeItemTypesMappingPackage());
      ItemTypesServer.ItemTypesPackage = ServerManager.FileTable.RegisterBinary(ItemTypesServer.MakeItemTypesPackage());
    }

    [ModLoader.ModCallback("register_tools")]
    public void OnItemTypeRegistered(ItemTypes.ItemType type)
    {
      JObject node;
      // Only types with a "tool" behaviour get a config; registering the same index again replaces
      // its entry.
      if (!type.HasBehaviour("tool", out node))
        return;
      ItemTypesServer.ItemToolConfigs[type.ItemIndex] = new ItemTypesServer.ItemToolConfigFull(type.ItemIndex, node);
    }
  }

  /// <summary>
  /// Four texture paths resolved from JSON, which Register turns into file IDs before clearing the
  /// paths.
  /// </summary>
  public struct TextureMapping
  {
    public string AlbedoPath;
    public string NormalPath;
    public string EmissivePath;
    public string HeightPath;
    public FileTable.FileID AlbedoFile;
    public FileTable.FileID NormalFile;
    public FileTable.FileID EmissiveFile;
    public FileTable.FileID HeightFile;

    /// <summary>
    /// Compares only path endings with the built-in default file names. Register sets the paths to
    /// null, so this only works before it.
    /// </summary>
    public bool IsDefault()
    {
      return this.AlbedoPath.EndsWith("error.png") && this.NormalPath.EndsWith("neutral.png") && this.EmissivePath.EndsWith("neutral.png") && this.HeightPath.EndsWith("neutral.png");
    }

    public TextureMapping(JObject node)
      : this(node, ItemTypesServer.TextureMappingParserSettings.DefaultSettings)
    {
    }

    public TextureMapping(JObject node, ItemTypesServer.TextureMappingParserSettings settings)
    {
      // Zeroing the struct first lets its fields be passed by ref to ResolveKey; a struct
      // constructor cannot use this that way until every field is assigned.
      this = new ItemTypesServer.TextureMapping();
      ItemTypesServer.TextureMapping.ResolveKey(settings, node, "albedo", ref this.AlbedoPath, settings.FolderAlbedo, settings.DefaultAlbedo);
      ItemTypesServer.TextureMapping.ResolveKey(settings, node, "emissive", ref this.EmissivePath, settings.FolderEmissive, settings.DefaultEmissive);
      ItemTypesServer.TextureMapping.ResolveKey(settings, node, "height", ref this.HeightPath, settings.FolderHeight, settings.DefaultHeight);
      ItemTypesServer.TextureMapping.ResolveKey(settings, node, "normal", ref this.NormalPath, settings.FolderNormal, settings.DefaultNormal);
    }

    public void Register()
    {
      // Paths starting with "." were already made relative by ResolveKey and are kept; others are
      // simplified first.
      if (!this.AlbedoPath.StartsWith("."))
        this.AlbedoPath = IOHelper.SimplifyRelativeDirectory(this.AlbedoPath, "");
      if (!this.EmissivePath.StartsWith("."))
        this.EmissivePath = IOHelper.SimplifyRelativeDirectory(this.EmissivePath, "");
      if (!this.HeightPath.StartsWith("."))
        this.HeightPath = IOHelper.SimplifyRelativeDirectory(this.HeightPath, "");
      if (!this.NormalPath.StartsWith("."))
        this.NormalPath = IOHelper.SimplifyRelativeDirectory(this.NormalPath, "");
      this.AlbedoFile = ServerManager.FileTable.StartLoading(this.AlbedoPath, Shared.ECachedFileType.BlockTextureAlbedo);
      this.EmissiveFile = ServerManager.FileTable.StartLoading(this.EmissivePath, Shared.ECachedFileType.BlockTextureSpecial2);
      this.HeightFile = ServerManager.FileTable.StartLoading(this.HeightPath, Shared.ECachedFileType.BlockTextureSpecial1);
      this.NormalFile = ServerManager.FileTable.StartLoading(this.NormalPath, Shared.ECachedFileType.BlockTextureNormal);
      this.AlbedoPath = null;
      this.EmissivePath = null;
      this.HeightPath = null;
      this.NormalPath = null;
    }

    private static void ResolveKey(
      ItemTypesServer.TextureMappingParserSettings settings,
      JObject node,
      string key,
      ref string pathResult,
      string folder,
      string defaultFile)
    {
      JToken pathToken;
      // A missing key takes the settings' default file. A value ending in .png, .jpg or .jpeg is a
      // path relative to the JSON file's folder. Any other value is a bare name built into folder
      // + name + FileExtension, made absolute and then shortened by replacing the working
      // directory with ".". Example: "stone" with a relative albedo folder and ".png" becomes "."
      // followed by that folder and "stone.png".
      if (node.TryGetValue(key, out pathToken))
      {
        string directory = pathToken.Value<string>();
        if (!directory.EndsWith(".png") && !directory.EndsWith(".jpg") && !directory.EndsWith(".jpeg"))
          directory = Path.GetFullPath(string.Format("{0}{1}{2}", folder, directory, settings.FileExtension)).Replace(Environment.CurrentDirectory, ".");
        else
          directory = IOHelper.SimplifyRelativeDirectory(directory, settings.JSONFolder);
        pathResult = directory;
      }
      else
        pathResult = defaultFile;
    }
  }

  public class TextureMappingParserSettings
  {
    public string DefaultAlbedo;
    public string FolderAlbedo;
    public string DefaultEmissive;
    public string FolderEmissive;
    public string FileExtension;
    public string DefaultHeight;
    public string FolderHeight;
    public string DefaultNormal;
    public string FolderNormal;
    public string JSONFolder;
    /// <summary>
    /// Cached default settings, used by the one-argument TextureMapping constructor.
    /// </summary>
    private static ItemTypesServer.TextureMappingParserSettings defaultSettings;

    public static ItemTypesServer.TextureMappingParserSettings DefaultSettings
    {
      get
      {
        // Built on first use with an empty JSON path, so JSONFolder is empty and the listed paths
        // are resolved without a base folder.
        if (ItemTypesServer.TextureMappingParserSettings.defaultSettings == null)
          ItemTypesServer.TextureMappingParserSettings.defaultSettings = new ItemTypesServer.TextureMappingParserSettings("", new JObject()
          {
            {
              "defaultAlbedo",
              "gamedata/textures/materials/blocks/albedo/error.png"
            },
            {
              "defaultEmissive",
              "gamedata/textures/materials/blocks/emissiveMaskAlpha/neutral.png"
            },
            {
              "defaultHeight",
              "gamedata/textures/materials/blocks/heightSmoothnessSpecularity/neutral.png"
            },
            {
              "defaultNormal",
              "gamedata/textures/materials/blocks/normal/neutral.png"
            },
            {
              "folderAlbedo",
              "gamedata/textures/materials/blocks/albedo/"
            },
            {
              "folderEmissive",
              "gamedata/textures/materials/blocks/emissiveMaskAlpha/"
            },
            {
              "folderHeight",
              "gamedata/textures/materials/blocks/heightSmoothnessSpecularity/"
            },
            {
              "folderNormal",
              "gamedata/textures/materials/blocks/normal/"
            },
            {
              "fileExtension",
              ".png"
            }
          });
        return ItemTypesServer.TextureMappingParserSettings.defaultSettings;
      }
    }

    public TextureMappingParserSettings()
    {
    }

    public TextureMappingParserSettings(string jsonPath, JObject settings)
    {
      // Each value falls back to a built-in default; folders default to "./". Every folder and
      // default path is resolved against the JSON file's folder, so a mod's mapping file can use
      // paths relative to itself.
      this.FileExtension = settings.GetAsOrDefault<string>("fileExtension", ".png");
      // An empty or null path gives an empty base folder.
      if (!string.IsNullOrEmpty(jsonPath))
        this.JSONFolder = Path.GetDirectoryName(jsonPath);
      else
        this.JSONFolder = "";
      this.FolderAlbedo = IOHelper.SimplifyRelativeDirectory(settings.GetAsOrDefault<string>("folderAlbedo", "./"), this.JSONFolder);
      this.FolderEmissive = IOHelper.SimplifyRelativeDirectory(settings.GetAsOrDefault<string>("folderEmissive", "./"), this.JSONFolder);
      this.FolderHeight = IOHelper.SimplifyRelativeDirectory(settings.GetAsOrDefault<string>("folderHeight", "./"), this.JSONFolder);
      this.FolderNormal = IOHelper.SimplifyRelativeDirectory(settings.GetAsOrDefault<string>("folderNormal", "./"), this.JSONFolder);
      this.DefaultAlbedo = IOHelper.SimplifyRelativeDirectory(settings.GetAsOrDefault<string>("defaultAlbedo", "gamedata/textures/materials/blocks/albedo/error.png"), this.JSONFolder);
      this.DefaultEmissive = IOHelper.SimplifyRelativeDirectory(settings.GetAsOrDefault<string>("defaultEmissive", "gamedata/textures/materials/blocks/emissiveMaskAlpha/neutral.png"), this.JSONFolder);
      this.DefaultHeight = IOHelper.SimplifyRelativeDirectory(settings.GetAsOrDefault<string>("defaultHeight", "gamedata/textures/materials/blocks/heightSmoothnessSpecularity/neutral.png"), this.JSONFolder);
      this.DefaultNormal = IOHelper.SimplifyRelativeDirectory(settings.GetAsOrDefault<string>("defaultNormal", "gamedata/textures/materials/blocks/normal/neutral.png"), this.JSONFolder);
    }
  }

  /// <summary>
  /// A type's name and JSON description. Most properties look a key up on this description and
  /// then, through parentType, on each ancestor in rawByName; calls passing false read only this
  /// description.
  /// </summary>
  public class ItemTypeRaw
  {
    public string name;
    public JObject description;

    public bool IsDestructible => this.PropertyOrDefault<bool>("isDestructible", true);

    /// <summary>
    /// Rotatability is not inherited: only this type's own "isRotatable" counts.
    /// </summary>
    public bool IsRotatable => this.PropertyOrDefault<bool>("isRotatable", false, false);

    public ItemTypes.ItemType.ItemMeshSettings Mesh
    {
      get
      {
        // A missing or blank mesh path means the type has no mesh.
        string path = this.PropertyOrDefault<string>("mesh", null);
        if (string.IsNullOrWhiteSpace(path))
          return null;
        ItemTypes.ItemType.ItemMeshSettings itemMeshSettings = new ItemTypes.ItemType.ItemMeshSettings()
        {
          MeshPath = path
        };
        Vector3 offset = Vector3.zero;
        Vector3 scale = Vector3.one;
        Quaternion rotation = Quaternion.identity;
        JObject property;
        // Rotation, offset and scale are read from this type only and combined as translate,
        // rotate, scale. Example: meshRotationEuler with y 90 and no offset or scale gives a pure
        // 90° turn about Y.
        if (this.TryGetProperty<JObject>("meshRotationEuler", out property, false))
        {
          Vector3 euler = Vector3.zero;
          euler.x = property.GetAsOrDefault<float>("x", 0.0f);
          euler.y = property.GetAsOrDefault<float>("y", 0.0f);
          euler.z = property.GetAsOrDefault<float>("z", 0.0f);
          rotation = Quaternion.Euler(euler);
        }
        if (this.TryGetProperty<JObject>("meshOffset", out property, false))
        {
          offset.x = property.GetAsOrDefault<float>("x", 0.0f);
          offset.y = property.GetAsOrDefault<float>("y", 0.0f);
          offset.z = property.GetAsOrDefault<float>("z", 0.0f);
        }
        if (this.TryGetProperty<JObject>("meshScale", out property, false))
        {
          scale.x = property.GetAsOrDefault<float>("x", 1f);
          scale.y = property.GetAsOrDefault<float>("y", 1f);
          scale.z = property.GetAsOrDefault<float>("z", 1f);
        }
        itemMeshSettings.MeshRotation = Matrix4x4.TRS(offset, rotation, scale);
        // The handedness flip defaults to true and, unlike the transform keys, is inherited.
        itemMeshSettings.FlipXHandedness = this.PropertyOrDefault<bool>("meshFlipX", true);
        return itemMeshSettings;
      }
    }

    public string Icon => this.PropertyOrDefault<string>("icon", null);

    public bool IsSolid => this.PropertyOrDefault<bool>("isSolid", true);

    public ItemTypes.EFertileState BlockFertility => (ItemTypes.EFertileState) (byte) this.PropertyOrDefault<int>("blockFertility", 0);

    public ItemTypes.EFertileState RequiredFertilityBelow => (ItemTypes.EFertileState) (byte) this.PropertyOrDefault<int>("requiredFertilityBelow", 0);

    public bool IsPlaceable => this.PropertyOrDefault<bool>("isPlaceable", true);

    public bool NeedsBase => this.PropertyOrDefault<bool>("needsBase", false);

    /// <summary>
    /// Without an explicit "canBuildUpon", only solid types without a mesh can be built upon.
    /// </summary>
    public bool GetCanBuildUpon(bool isSolid, bool hasMesh)
    {
      JValue property;
      return !this.TryGetProperty<JValue>("canBuildUpon", out property) ? isSolid && !hasMesh : property.Value<bool>();
    }

    public ushort MaxStackSize
    {
      get
      {
        // Values above 65535 are clamped with a warning: 70000 becomes 65535.
        int stackSize = this.PropertyOrDefault<int>("maxStackSize", 50);
        if (stackSize > ushort.MaxValue)
        {
          Welremex.Log.WriteWarning(string.Format("Lowered stack size for type {0} to {1}, {2} is not supported", this.name, ushort.MaxValue, stackSize));
          stackSize = ushort.MaxValue;
        }
        return (ushort) stackSize;
      }
    }

    public byte LightingTransparency
    {
      get
      {
        JToken property;
        // Without "lightingTransparency" the value is 0 for solid types and 255 for others.
        return this.TryGetProperty<JToken>("lightingTransparency", out property) ? property.Value<byte>() : (this.IsSolid ? (byte) 0 : byte.MaxValue);
      }
    }

    /// <summary>
    /// Read without recursion, so this is the direct parent's name or null.
    /// </summary>
    public string ParentType => this.PropertyOrDefault<string>("parentType", null, false);

    public string OnRemoveAudio => this.PropertyOrDefault<string>("onRemoveAudio", null);

    public string OnPlaceAudio => this.PropertyOrDefault<string>("onPlaceAudio", null);

    public int DestructionTime => this.PropertyOrDefault<int>("destructionTime", 400);

    public ItemTypes.EPathingImpact PathingImpact
    {
      get
      {
        JValue pathingImpact;
        // Precedence: an explicit "pathingImpact" value, then a "blocksPathing" bool, then solid
        // or air from IsSolid.
        if (this.TryGetProperty<JValue>("pathingImpact", out pathingImpact))
          return pathingImpact.ToObject<ItemTypes.EPathingImpact>();
        JValue blocksPathing;
        return this.TryGetProperty<JValue>("blocksPathing", out blocksPathing) ? (blocksPathing.Value<bool>() ? ItemTypes.EPathingImpact.AsSolid : ItemTypes.EPathingImpact.AsAir) : (!this.IsSolid ? ItemTypes.EPathingImpact.AsAir : ItemTypes.EPathingImpact.AsSolid);
      }
    }

    /// <summary>
    /// Meal points are read from this type only and default to 0.
    /// </summary>
    public ushort ColonyPointsMeal => this.PropertyOrDefault<ushort>("colonyPointsMeal", 0, false);

    public ushort SanctifiedPointsMeal => this.PropertyOrDefault<ushort>("sanctifiedPointsMeal", 0, false);

    public List<string> Categories
    {
      get
      {
        JArray property;
        // Categories are not inherited; a missing array gives null rather than an empty list.
        if (this.TryGetProperty<JArray>("categories", out property, false))
        {
          List<string> categories = new List<string>();
          for (int index = 0; index < property.Count; ++index)
            categories.Add(property[index].Value<string>());
          return categories;
        }
        return null;
      }
    }

    /// <summary>
    /// Gives an empty list rather than null when the key is missing, is not an array, or fails to
    /// parse; array items that are not objects are skipped.
    /// </summary>
    public StructList<ItemTypes.ItemType.AttachmentProviderCollider> AttachmentProviders
    {
      get
      {
        JToken providersToken;
        if (this.TryGetProperty<JToken>("attachmentProviders", out providersToken))
        {
          try
          {
            if (providersToken is JArray providerArray)
            {
              StructList<ItemTypes.ItemType.AttachmentProviderCollider> attachmentProviders = new StructList<ItemTypes.ItemType.AttachmentProviderCollider>(providerArray.Count);
              for (int index = 0; index < providerArray.Count; ++index)
              {
                if (providerArray[index] is JObject providerJson)
                  attachmentProviders.Add(new ItemTypes.ItemType.AttachmentProviderCollider(providerJson));
              }
              return attachmentProviders;
            }
          }
          catch (Exception ex)
          {
            Welremex.Log.WriteException<string>("Exception reading attachmentProviders of type {0}", ex, this.name);
          }
        }
        return new StructList<ItemTypes.ItemType.AttachmentProviderCollider>();
      }
    }

    /// <summary>
    /// Follows the same rules as AttachmentProviders.
    /// </summary>
    public StructList<ItemTypes.ItemType.AttachmentRequirementCollider> AttachmentRequirements
    {
      get
      {
        JToken requirementsToken;
        if (this.TryGetProperty<JToken>("attachmentRequirements", out requirementsToken))
        {
          try
          {
            if (requirementsToken is JArray requirementArray)
            {
              StructList<ItemTypes.ItemType.AttachmentRequirementCollider> attachmentRequirements = new StructList<ItemTypes.ItemType.AttachmentRequirementCollider>(requirementArray.Count);
              for (int index = 0; index < requirementArray.Count; ++index)
              {
                if (requirementArray[index] is JObject requirementJson)
                  attachmentRequirements.Add(new ItemTypes.ItemType.AttachmentRequirementCollider(requirementJson));
              }
              return attachmentRequirements;
            }
          }
          catch (Exception ex)
          {
            Welremex.Log.WriteException<string>("Exception reading attachmentRequirements of type {0}", ex, this.name);
          }
        }
        return new StructList<ItemTypes.ItemType.AttachmentRequirementCollider>();
      }
    }

    /// <summary>
    /// Accepts a plain array of box objects, or an object with a "boxes" array plus shared
    /// "collidePlayer" and "collideSelection" flags (both default true) applied to every box. Any
    /// other shape, a missing key or a parse failure gives null, unlike the attachment lists.
    /// </summary>
    public List<ItemTypes.ItemType.Collider> Colliders
    {
      get
      {
        JToken collidersToken;
        if (this.TryGetProperty<JToken>("colliders", out collidersToken))
        {
          try
          {
            if (collidersToken is JArray colliderArray)
            {
              List<ItemTypes.ItemType.Collider> colliders = new List<ItemTypes.ItemType.Collider>(colliderArray.Count);
              for (int index = 0; index < colliderArray.Count; ++index)
              {
                if (colliderArray[index] is JObject colliderJson)
                  colliders.Add(new ItemTypes.ItemType.Collider(colliderJson));
              }
              return colliders;
            }
            if (collidersToken is JObject colliderSettings)
            {
              JArray boxes = colliderSettings["boxes"] as JArray;
              bool collidePlayer = colliderSettings.GetAsOrDefault<bool>("collidePlayer", true);
              bool collideSelection = colliderSettings.GetAsOrDefault<bool>("collideSelection", true);
              List<ItemTypes.ItemType.Collider> colliders = new List<ItemTypes.ItemType.Collider>(boxes.Count);
              for (int index = 0; index < boxes.Count; ++index)
              {
                if (boxes[index] is JObject boxJson)
                {
                  ItemTypes.ItemType.Collider collider = new ItemTypes.ItemType.Collider(boxJson);
                  collider.ImpactsPhysics = collidePlayer;
                  collider.ImpactsPlayerSelection = collideSelection;
                  colliders.Add(collider);
                }
              }
              return colliders;
            }
          }
          catch (Exception ex)
          {
            Welremex.Log.WriteException<string>("Exception reading boxColliders of type {0}", ex, this.name);
          }
        }
        return null;
      }
    }

    public Color32 Color
    {
      get
      {
        Color32 result;
        // A parsed colour is converted to linear space; a string that does not parse gives white.
        return Welremex.Math.TryParseColor(this.PropertyOrDefault<string>("color", "#FFFFFF"), out result) ? (Color32) ((UnityEngine.Color) result).linear : (Color32) UnityEngine.Color.white;
      }
    }

    /// <summary>
    /// The name "air" is pinned to index 0; any other name gets or generates its index, so reading
    /// this property can assign a new index.
    /// </summary>
    public ushort ItemIndex => !(this.name == "air") ? ItemTypes.IndexLookup.GetOrGenerate(this.name) : (ushort) 0;

    /// <summary>
    /// Walks up from this type and returns the nearest "customData"; a value there that is not an
    /// object gives null instead of searching further up.
    /// </summary>
    public JObject CustomDataNode
    {
      get
      {
        ItemTypesServer.ItemTypeRaw current;
        ItemTypesServer.ItemTypeRaw nextType = this;
        do
        {
          current = nextType;
          if (current.description.ContainsKey("customData"))
            return current.description["customData"] as JObject;
        }
        while (current.TryGetParent(out nextType));
        return null;
      }
    }

    /// <summary>
    /// Same walk as CustomDataNode for the nearest "attachBehaviour" array.
    /// </summary>
    public JArray Behaviours
    {
      get
      {
        ItemTypesServer.ItemTypeRaw current;
        ItemTypesServer.ItemTypeRaw nextType = this;
        do
        {
          current = nextType;
          if (current.description.ContainsKey("attachBehaviour"))
            return current.description["attachBehaviour"] as JArray;
        }
        while (current.TryGetParent(out nextType));
        return null;
      }
    }

    /// <summary>
    /// Rotation targets are read from this type only; the setters write straight into the
    /// description.
    /// </summary>
    public string RotatedXPlus
    {
      get => this.PropertyOrDefault<string>("rotatablex+", null, false);
      set => this.description["rotatablex+"] = value;
    }

    public string RotatedXMinus
    {
      get => this.PropertyOrDefault<string>("rotatablex-", null, false);
      set => this.description["rotatablex-"] = value;
    }

    public string RotatedZPlus
    {
      get => this.PropertyOrDefault<string>("rotatablez+", null, false);
      set => this.description["rotatablez+"] = value;
    }

    public string RotatedZMinus
    {
      get => this.PropertyOrDefault<string>("rotatablez-", null, false);
      set => this.description["rotatablez-"] = value;
    }

    public string SideAll
    {
      get
      {
        // Finds how many parent steps up "sideall" is defined, moves to that ancestor and reads it
        // there, so "SELF" resolves to that ancestor's name. Example: child C with parent P whose
        // sideall is "SELF" returns "P".
        int depth;
        if (!this.TryGetPropertyDepth("sideall", out depth))
          return null;
        ItemTypesServer.ItemTypeRaw current = this;
        for (; depth > 0; --depth)
          current = ItemTypesServer.rawByName[current.description.Value<string>("parentType")];
        string sideAll = current.description.Value<string>("sideall");
        if (sideAll == "SELF")
          sideAll = current.name;
        return sideAll;
      }
    }

    public List<ItemTypes.ItemTypeDrops> OnRemoveItems
    {
      get
      {
        // depth becomes the nearest ancestor level that defines any of the four drop keys.
        int depth = int.MaxValue;
        int propertyDepth;
        if (this.TryGetPropertyDepth("onRemoveType", out propertyDepth))
          depth = Welremex.Math.Min(depth, propertyDepth);
        if (this.TryGetPropertyDepth("onRemoveAmount", out propertyDepth))
          depth = Welremex.Math.Min(depth, propertyDepth);
        if (this.TryGetPropertyDepth("onRemoveChance", out propertyDepth))
          depth = Welremex.Math.Min(depth, propertyDepth);
        if (this.TryGetPropertyDepth("onRemove", out propertyDepth))
          depth = Welremex.Math.Min(depth, propertyDepth);
        ItemTypesServer.ItemTypeRaw parent = this;
        // No drop keys anywhere: the type drops one item of its root ancestor at chance 1.
        // Example: C with parent P and no drop settings drops one P.
        if (depth == int.MaxValue)
        {
          ItemTypesServer.ItemTypeRaw nextType;
          while (parent.TryGetParent(out nextType))
            parent = nextType;
          return new List<ItemTypes.ItemTypeDrops>()
          {
            new ItemTypes.ItemTypeDrops(parent.ItemIndex, 1, 1f)
          };
        }
        // Moves to the ancestor with the nearest drop keys; all drop values below are read from
        // that ancestor only.
        while (depth > 0)
        {
          parent = ItemTypesServer.rawByName[parent.description.Value<string>("parentType")];
          --depth;
        }
        JArray dropArray;
        // An "onRemove" array takes precedence and lists drops by type name, amount (default 1)
        // and chance (default 1); entries that are not objects are skipped.
        if (parent.description.TryGetValue<JArray>("onRemove", out dropArray))
        {
          List<ItemTypes.ItemTypeDrops> onRemoveItems = new List<ItemTypes.ItemTypeDrops>(dropArray.Count);
          foreach (JToken child in dropArray.Children())
          {
            if (child is JObject dropJson)
              onRemoveItems.Add(new ItemTypes.ItemTypeDrops(ItemTypes.IndexLookup.GetOrGenerate(dropJson.Value<string>("type")), dropJson.GetAsOrDefault<int>("amount", 1), dropJson.GetAsOrDefault<float>("chance", 1f)));
          }
          return onRemoveItems;
        }
        // Otherwise a single drop: "onRemoveType" (default the ancestor's own name), amount
        // default 1, chance default 1. An amount of 0 or less gives no drops, and an unknown type
        // name is logged and also gives none.
        string itemName = parent.PropertyOrDefault<string>("onRemoveType", parent.name, false);
        try
        {
          ItemTypes.ItemTypeDrops itemTypeDrops = new ItemTypes.ItemTypeDrops(ItemTypesServer.rawByName[itemName].ItemIndex, parent.PropertyOrDefault<int>("onRemoveAmount", 1, false), parent.PropertyOrDefault<float>("onRemoveChance", 1f, false));
          if (itemTypeDrops.Amount > 0)
            return new List<ItemTypes.ItemTypeDrops>()
            {
              itemTypeDrops
            };
        }
        catch (Exception ex)
        {
          Log.WriteException("Can't get parent type " + itemName + " for type " + this.name, ex);
        }
        return new List<ItemTypes.ItemTypeDrops>();
      }
    }

    /// <summary>
    /// A side key counts only when it is defined at the same depth as "sideall" or closer, so a
    /// nearer sideall hides an inherited side. Example: sidex+ on the parent with sideall on the
    /// type itself gives null.
    /// </summary>
    public string GetUVSide(string key)
    {
      int sideAllDepth;
      if (!this.TryGetPropertyDepth("sideall", out sideAllDepth))
        sideAllDepth = int.MaxValue;
      return this.TryGetPropertyDepth(key, out int keyDepth) && keyDepth <= sideAllDepth ? this.PropertyOrDefault<string>(key, null) : null;
    }

    /// <summary>
    /// With recursion the parent chain is searched; without it only this description is read.
    /// </summary>
    private T PropertyOrDefault<T>(string name, T defaultProperty, bool recursion = true)
    {
      JToken property;
      return this.TryGetProperty<JToken>(name, out property, recursion) ? property.Value<T>() : defaultProperty;
    }

    /// <summary>
    /// Counts parent steps to the first description holding the key; false when the chain ends or a
    /// parent is missing.
    /// </summary>
    private bool TryGetPropertyDepth(string name, out int depth)
    {
      ItemTypesServer.ItemTypeRaw current = this;
      depth = 0;
      while (!current.description.ContainsKey(name))
      {
        if (!current.TryGetParent(out current))
          return false;
        ++depth;
      }
      return true;
    }

    private bool TryGetProperty<T>(string name, out T property, bool recursion = true) where T : JToken
    {
      ItemTypesServer.ItemTypeRaw current = this;
      while (!current.description.TryGetValue<T>(name, out property))
      {
        if (!recursion || !current.TryGetParent(out current))
        {
          property = default (T);
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// A named parent that is not in rawByName logs a warning and is treated as no parent.
    /// </summary>
    public bool TryGetParent(out ItemTypesServer.ItemTypeRaw parent)
    {
      string parentName = this.description.Value<string>("parentType");
      if (parentName != null)
      {
        if (ItemTypesServer.rawByName.TryGetValue(parentName, out parent))
          return true;
        Welremex.Log.WriteWarning("Could not find parent " + parentName + " for type " + this.name);
        parent = null;
        return false;
      }
      parent = null;
      return false;
    }

    public ItemTypeRaw(string itemName, JObject description)
    {
      this.name = itemName;
      this.description = description;
    }

    /// <summary>
    /// Creates a child whose description holds only parentType, so every property is inherited.
    /// </summary>
    public ItemTypeRaw(string itemName, ItemTypesServer.ItemTypeRaw parent)
    {
      this.name = itemName;
      this.description = new JObject()
      {
        {
          "parentType",
          parent.name
        }
      };
    }

    public ItemTypes.ItemType ToType
    {
      get
      {
        // Builds a new ItemType from the resolved properties; each getter walks the parent chain
        // again, so the result reflects all ancestors as they are when it is read.
        ItemTypes.ItemType type = new ItemTypes.ItemType();
        type.ItemIndex = this.ItemIndex;
        type.Name = this.name;
        type.LightingTransparency = this.LightingTransparency;
        type.TypeFlags = ItemTypes.ItemTypeFlags.None;
        type.TypeFlags |= this.IsDestructible ? ItemTypes.ItemTypeFlags.isDestructible : ItemTypes.ItemTypeFlags.None;
        type.TypeFlags |= this.IsRotatable ? ItemTypes.ItemTypeFlags.isRotatable : ItemTypes.ItemTypeFlags.None;
        type.TypeFlags |= this.IsSolid ? ItemTypes.ItemTypeFlags.isSolid : ItemTypes.ItemTypeFlags.None;
        type.TypeFlags |= this.IsPlaceable ? ItemTypes.ItemTypeFlags.isPlaceable : ItemTypes.ItemTypeFlags.None;
        type.TypeFlags |= this.NeedsBase ? ItemTypes.ItemTypeFlags.needsBase : ItemTypes.ItemTypeFlags.None;
        type.BlockFertility = this.BlockFertility;
        type.RequiredFertilityBelow = this.RequiredFertilityBelow;
        type.PathingImpact = this.PathingImpact;
        type.ColonyPointsMeal = this.ColonyPointsMeal;
        type.SanctifiedPointsMeal = this.SanctifiedPointsMeal;
        type.MaxStackSize = this.MaxStackSize;
        type.Mesh = this.Mesh;
        type.IconPath = this.Icon;
        type.OnRemoveAudio = this.OnRemoveAudio;
        type.OnPlaceAudio = this.OnPlaceAudio;
        type.DestructionTime = this.DestructionTime;
        type.SetCustomDataNode(this.CustomDataNode);
        type.SetBehaviours(this.Behaviours);
        type.ParentType = this.ParentType;
        type.RotatedXPlus = this.RotatedXPlus;
        type.RotatedXMinus = this.RotatedXMinus;
        type.RotatedZPlus = this.RotatedZPlus;
        type.RotatedZMinus = this.RotatedZMinus;
        type.SideAll = this.SideAll;
        type.SideXPlus = this.GetUVSide("sidex+");
        type.SideXMinus = this.GetUVSide("sidex-");
        type.SideYPlus = this.GetUVSide("sidey+");
        type.SideYMinus = this.GetUVSide("sidey-");
        type.SideZPlus = this.GetUVSide("sidez+");
        type.SideZMinus = this.GetUVSide("sidez-");
        type.Color = this.Color;
        type.OnRemoveItems = this.OnRemoveItems;
        type.Colliders = this.Colliders;
        type.Categories = this.Categories;
        // canBuildUpon is added last because its default depends on the solid flag and mesh
        // already set on type.
        type.TypeFlags |= this.GetCanBuildUpon(type.IsSolid, type.Mesh != null) ? ItemTypes.ItemTypeFlags.canBuildUpon : ItemTypes.ItemTypeFlags.None;
        type.AttachmentProviders = this.AttachmentProviders;
        type.AttachmentRequirements = this.AttachmentRequirements;
        return type;
      }
    }
  }

  /// <summary>
  /// One queued change to a named type; Index orders patches that share a name and type.
  /// </summary>
  public struct ItemTypePatch : ModLoader.IPatch
  {
    public ItemTypesServer.EItemTypePatchType Type;
    public JObject Data;
    public string ItemName;

    public int Index { get; }

    public ItemTypePatch(
      string itemName,
      ItemTypesServer.EItemTypePatchType type,
      JObject data,
      int index)
    {
      this.ItemName = itemName;
      this.Type = type;
      this.Data = data;
      this.Index = index;
    }
  }

  /// <summary>
  /// Declaration order gives AddNewTypes 0 and OverrideTypeProperties 1, which the patch sort uses
  /// to put additions first.
  /// </summary>
  public enum EItemTypePatchType
  {
    AddNewTypes,
    OverrideTypeProperties,
  }

  public struct NPCTexturePatch : ModLoader.IPatch
  {
    public string Albedo;
    public string Normal;
    public string Special;

    public int Index { get; }

    /// <summary>
    /// Each given texture name is combined with folder; a null name stays null, so the patch leaves
    /// that texture unchanged.
    /// </summary>
    public NPCTexturePatch(int index, string folder, string albedo, string normal, string special)
    {
      this.Albedo = albedo;
      if (this.Albedo != null)
        this.Albedo = Path.Combine(folder, albedo);
      this.Normal = normal;
      if (this.Normal != null)
        this.Normal = Path.Combine(folder, normal);
      this.Special = special;
      if (this.Special != null)
        this.Special = Path.Combine(folder, special);
      this.Index = index;
    }
  }

  /// <summary>
  /// One parsed texture mapping file together with its index.
  /// </summary>
  public struct TextureMappingPatch : ModLoader.IPatch
  {
    private readonly int _ind;
    public Dictionary<string, ItemTypesServer.TextureMapping> Patches;

    public readonly int Index => this._ind;

    public TextureMappingPatch(
      Dictionary<string, ItemTypesServer.TextureMapping> patches,
      int index)
    {
      this._ind = index;
      this.Patches = patches;
    }
  }
}
