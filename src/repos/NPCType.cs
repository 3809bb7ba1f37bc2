/*
 * Identifies NPC kinds by a 16-bit number, with 0 meaning none, and holds the settings registered
 * for each. NPCTypeID maps key names to numbers, reading the world's stored mapping after world
 * selection and creating and persisting new numbers on demand. Mod JSON files and code queue
 * patches into an async loader; once item types are defined, LoadNPCTypes turns each into settings
 * through AddSettings, and LoadNPCMeshes starts loading their .glb meshes. The full type list is
 * serialized once into a cached packet that each connecting player receives, and AddSettings
 * clears that cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BlockTypes;
using static ServerManager;
using Shared;
using Shared.Notifications;
using Welremex;
using Welremex.Threading;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using BeginWarpQueue = System.Collections.Generic.HashSet<Welremex.Vector3Int>;
using BlockToChangeMap = System.Collections.Generic.Dictionary<ushort, System.Collections.Generic.List<Welremex.Vector3Int>>;
using FileID = FileTable.FileID;

namespace NPC
{
    [ModLoader.ModManager]
    public struct NPCType : IEquatable<NPCType>, IComparable<NPCType>
    {
        /// <summary>
        /// 0 means no type; NPCTypeID hands out numbers starting at 1.
        /// </summary>
        private ushort type;
        /// <summary>
        /// Both dictionaries are filled only by AddSettings.
        /// </summary>
        public static Dictionary<string, NPCType> NPCTypesByKeyName = new Dictionary<string, NPCType>();
        public static Dictionary<NPCType, INPCTypeSettings> NPCTypes = new Dictionary<NPCType, INPCTypeSettings>();
        /// <summary>
        /// Holds queued patches until LoadNPCTypes consumes them and sets this to null, after which
        /// any queueing call would dereference null, so every patch must be queued before that
        /// callback.
        /// </summary>
        private static ModLoader.AsyncPatchLoader<NPCPatch> NPCPatches = new ModLoader.AsyncPatchLoader<NPCPatch>();
        public ushort Type { get => type; set => type = value; }
        public bool IsValid => type != 0;

        public NPCType(ushort type)
        {
            this.type = type;
        }

        public bool IsLaborer => type == LaborerType.type;

        public bool TryGetSettings<T>(out T settings) where T : class, INPCTypeSettings
        {
            if (NPCTypes.TryGetValue(this, out INPCTypeSettings settingsInterface))
            {
                // False both when the type has no settings and when its settings are not a T.
                settings = settingsInterface as T;
                return settings != null;
            }
            settings = default(T);
            return false;
        }

        public bool Equals(NPCType other)
        {
            return type == other.type;
        }

        /// <summary>
        /// If a locale entry for "npcs.{1}" exists, its value is returned. Otherwise the keyName is returned.
        /// If no settings are found, the type is returned
        /// </summary>
        public string GetLocalizedName(string locale)
        {
            if(NPCTypes.TryGetValue(this, out INPCTypeSettings settings))
            {
                if(Localization.TryGetSentence(locale, "npcs." + settings.KeyName, out string printName))
                {
                    return printName;
                }
                return settings.KeyName;
            }
            return Type.ToString();
        }

        private static ushort laborerID_cached;

        /// <summary>
        /// Returns the item, this method will also attempt to resolve the ID, should it be missing.
        /// </summary>
        public static NPCType LaborerType
        {
            get
            {
                // The lookup goes through GetID, which never returns a default: if
                // "welremex.laborer" has no mapping yet, a new ID is created and saved to the
                // world database.
                if (laborerID_cached == 0)
                    laborerID_cached = GetByKeyNameOrDefault("welremex.laborer").type;
                return new NPCType(laborerID_cached);
            }
        }
        private static byte[] serverMessage;
        public static byte[] GetServerPacket()
        {
            // Built once and cached; AddSettings clears the cache, so a type added later is
            // included on the next call.
            if (serverMessage == null)
            {
                using (var outerBuilder = ByteBuilder.Get())
                {
                    outerBuilder.Write(Shared.Networking.ClientMessageType.ReceiveNPCTypes);
                    using (var innerBuilder = ByteBuilder.Get())
                    {
                        // Layout inside the compressed block: the three shared texture IDs, the
                        // type count, then each type's WriteTo output; readers must follow this
                        // order.
                        innerBuilder.WriteVariable(NPCTypeStandardSettings.AlbedoTextureID.value);
                        innerBuilder.WriteVariable(NPCTypeStandardSettings.NormalTextureID.value);
                        innerBuilder.WriteVariable(NPCTypeStandardSettings.SpecialTextureID.value);
                        innerBuilder.Write(NPCTypes.Count);
                        foreach (var kvp in NPCTypes)
                        {
                            kvp.Value.WriteTo(innerBuilder);
                        }
                        outerBuilder.WriteCompressed(innerBuilder);
                    }
                    serverMessage = outerBuilder.ToArray();
                }
            }
            return serverMessage;
        }

        public static void AddSettings(INPCTypeSettings settings)
        {
            // A KeyName that is already mapped keeps its ID, so a later settings object for that
            // name replaces the earlier one in both dictionaries.
            settings.Type = NPCTypeID.GetID(settings.KeyName);
            NPCTypesByKeyName[settings.KeyName] = settings.Type;
            NPCTypes[settings.Type] = settings;
            serverMessage = null;
        }

        public static NPCType GetByKeyNameOrDefault(string keyName)
        {
            // Unknown names are not answered with a default; they get a new ID that is also stored
            // in the world database.
            return NPCTypeID.GetID(keyName);
        }

        public static void QueuePatch(string filePath, int index)
        {
            NPCPatches.AddPatchAsync(() =>
            {
                // The file is read only when the async loader runs this delegate; a missing file
                // or a non-array root logs a warning and yields null.
                if (!(JSONHelper.DeserializeToToken(filePath) is JArray jsonArray))
                {
                    Log.WriteWarning("File " + filePath + " not found / not proper json");
                    return null;
                }
                // Every element is cast to JObject, so a non-object element throws; the file's
                // folder becomes the root for resolving relative mesh paths.
                return jsonArray.Children().Cast<JObject>().Select(node => new NPCPatch(index, node, System.IO.Path.GetDirectoryName(filePath))).ToArray();
            });
        }

        public static void QueuePatchBunch(JArray fileRoot, int index)
        {
            QueuePatchBunch(fileRoot, index, null);
        }

        public static void QueuePatchBunch(JArray fileRoot, int index, string rootFolder)
        {
            NPCPatches.AddPatch(fileRoot.Children().Cast<JObject>().Select(node => new NPCPatch(index, node, rootFolder)));
        }

        public static void QueuePatch(JObject patch, int index)
        {
            QueuePatch(patch, index, null);
        }

        public static void QueuePatch(JObject patch, int index, string rootFolder)
        {
            QueuePatch(new NPCPatch(index, patch, rootFolder));
        }

        public static void QueuePatch(IEnumerable<NPCPatch> patch)
        {
            NPCPatches.AddPatch(patch);
        }

        public static void QueuePatch(NPCPatch patch)
        {
            NPCPatches.AddPatch(patch);
        }

        [ModLoader.ModCallback(ModLoader.EModCallbackType.OnAssemblyLoaded, "npctypes.registerjsonfilehandlers")]
        private static void RegisterJSONFileHandlers(string assemblyPath)
        {
            // The handler ignores the parsed node and reads the file again from its path.
            ModLoader.RegisterJSONFileHandler("addOrReplaceNPCTypes", (path, index, node) => QueuePatch(path, index));
        }


        [ModLoader.ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "welremex.server.loadnpctypes")]
        private static void LoadNPCTypes()
        {
            // Each patch's settings pass through AddSettings, which assigns their IDs.
            NPCPatches.Consume(patch => AddSettings(patch.Settings));
            NPCPatches = null; //This is no longer needed
        }

        [ModLoader.ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "welremex.server.loadnpcmeshes")]
        private static void LoadNPCMeshes()
        {
            foreach (INPCTypeSettings item in NPCTypes.Values)
            {
                if (item is Monsters.NPCTypeMonsterSettings monsterSettings)
                {
                    // Monster meshes are required: a missing or non-.glb one warns and leaves
                    // meshResolved unset, whereas worker meshes are optional and skipped without a
                    // warning.
                    if (monsterSettings.mesh == null || !monsterSettings.mesh.EndsWith(".glb"))
                    {
                        Log.WriteWarning("Monster mesh " + monsterSettings.mesh + " for type " + monsterSettings.keyName + " not valid; must be .glb format (to preserve object hierarchy)");
                        continue;
                    }
                    // Only starts the load and keeps the FileID it returns.
                    monsterSettings.meshResolved = ServerManager.FileTable.StartLoading(monsterSettings.mesh, ECachedFileType.MeshGLB);
                }
                else if (item is NPCTypeStandardSettings npcSettings)
                {
                    if (npcSettings.mesh != null && npcSettings.mesh.EndsWith(".glb"))
                        npcSettings.meshResolved = ServerManager.FileTable.StartLoading(npcSettings.mesh, ECachedFileType.MeshGLB);
                }
            }
        }


        [ModLoader.ModCallback(ModLoader.EModCallbackType.OnPlayerConnectedLate, "welremex.server.sendnpctypes")]
        [ModLoader.ModDocumentation("Sends the registered NPCType settings to the player")]
        private static void SendNPCTypes(Players.Player player)
        {
            NetworkWrapper.Send(GetServerPacket(), player);
        }

        public override int GetHashCode()
        {
            // Depends only on type, so equal values hash equally as Equals requires.
            return 34944597 + type.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // Any object that is not an NPCType, null included, is unequal.
            if (obj is NPCType npcType)
                return npcType.Equals(this);
            return false;
        }

        public int CompareTo(NPCType other)
        {
            return type.CompareTo(other.type);
        }

        public static bool operator ==(NPCType left, NPCType right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(NPCType left, NPCType right)
        {
            return !(left == right);
        }

        public struct NPCPatch : ModLoader.IPatch
        {
            public int Index { get; }
            public INPCTypeSettings Settings { get; }

            public NPCPatch(int index, JObject data) : this(index, data, null)
            {
            }

            public NPCPatch(int index, JObject data, string rootFolder)
            {
                Index = index;
                // "worker" builds standard settings and "monster" builds monster settings; any
                // other value throws.
                switch (data.Value<string>("npcType"))
                {
                    case "worker":
                        Settings = new NPCTypeStandardSettings(data, rootFolder);
                        break;
                    case "monster":
                        Settings = new Monsters.NPCTypeMonsterSettings(data, rootFolder);
                        break;
                    default:
                        throw new FormatException("Expected other npcType");
                };
            }

            public NPCPatch(int index, INPCTypeSettings settings)
            {
                Index = index;
                Settings = settings;
            }
        }
    }

    public static class NPCTypeID
    {
        public class Callbacks : ModLoaderInterfaces.IAfterSelectedWorld, ModLoaderInterfaces.IModCallbackConsumer
        {
            [ModLoader.ModCallback("load_npc_mapping")]
            public void AfterSelectedWorld()
            {
                // Rebuilt for each selected world; the other members of this class read it and
                // need this to have run first.
                SettingsMapping = new Dictionary<string, ushort>();

                foreach (var npcMapping in SaveManager.WorldDataBase.ExtractNPCMapping())
                {
                    SettingsMapping[npcMapping.Key] = (ushort)npcMapping.Value;
                    // NextUnusedID ends one past the highest stored ID unless it is already
                    // higher: stored IDs 1 and 4 give 5.
                    NextUnusedID = Welremex.Math.Max((ushort)(npcMapping.Value + 1), NextUnusedID);
                }
            }
        }
        public static Dictionary<string, ushort> SettingsMapping;

        public static bool TryGetID(string npcType, out NPCType id)
        {
            if(SettingsMapping.TryGetValue(npcType, out ushort innerid))
            {
                id = new NPCType(innerid);
                return true;
            }
            id = default(NPCType);
            return false;
        }

        public static bool HasID(string npcType)
        {
            return SettingsMapping.ContainsKey(npcType);
        }

        public static NPCType GetID(string npcType)
        {
            if(SettingsMapping.TryGetValue(npcType, out ushort id))
            {
                return new NPCType(id);
            }
            // The post-increment hands out the current value: with NextUnusedID at 5 the new type
            // gets 5, the counter becomes 6, and the pair is written to the world database so it
            // survives reloads.
            id = NextUnusedID++;
            SettingsMapping[npcType] = id;
            SaveManager.WorldDataBase.InsertNPCMapping(npcType, id);
            return new NPCType(id);
        }

        /// <summary>
        /// Starts at 1 so no type receives the invalid ID 0.
        /// </summary>
        public static ushort NextUnusedID = 1;
    }

    public class NPCTypeStandardSettings : INPCTypeSettings
    {
        public NPCType Type { get; set; }
        public string keyName;
        public string KeyName { get => keyName; }
        public float movementSpeed = 2.3f;
        public Color32 maskColor0;
        public Color32 maskColor1;
        public string mesh;
        public FileID? meshResolved;
        /// <summary>
        /// Always looks up the en-US locale, warning and falling back to the key name when the
        /// entry is missing.
        /// </summary>
        public string PrintName
        {
            get
            {
                string name = "npcs." + keyName;
                if (!Localization.TryGetSentence("en-US", name, out string toReturn))
                {
                    Log.WriteWarning("Missing locale entry for " + name);
                    return KeyName;
                }
                return toReturn;
            }
        }

        public float rootOffsetY;

        public static string AlbedoTexture;

        public static string NormalTexture;

        public static string SpecialTexture;

        public static FileID AlbedoTextureID;

        public static FileID NormalTextureID;

        public static FileID SpecialTextureID;

        public NPCTypeStandardSettings()
        {

        }

        /// <summary>
        /// Missing fields fall back to defaults: keyName "MISSNG_NAME", speed 2.3, offset 0.4, and
        /// a default Color32 when a mask color fails to parse. mesh stays null unless given and is
        /// resolved against rootFolder.
        /// </summary>
        public NPCTypeStandardSettings(JObject node, string rootFolder)
        {
            keyName = node.GetAsOrDefault("keyName", "MISSNG_NAME");
            movementSpeed = node.GetAsOrDefault("movementSpeed", 2.3f);
            if (!Welremex.Math.TryParseColor(node.GetAsOrDefault("maskColor0", "#000000"), out maskColor0))
                maskColor0 = default(Color32);
            if (!Welremex.Math.TryParseColor(node.GetAsOrDefault("maskColor1", "#000000"), out maskColor1))
                maskColor1 = default(Color32);
            if (node.ContainsKey("mesh"))
                mesh = Welremex.Helpers.IOHelper.SimplifyRelativeDirectory(node["mesh"].Value<string>(), rootFolder);
            rootOffsetY = node.GetAsOrDefault("rootOffsetY", 0.4f);
        }

        public void WriteTo(ByteBuilder b)
        {
            b.Write(Type.Type);
            b.Write(keyName);
            b.Write((byte)0); //flags (none atm)
            b.Write(movementSpeed);
            b.Write(maskColor0);
            b.Write(maskColor1);
            // A mesh that was never started is sent with every bit set as its file ID.
            b.WriteVariable(meshResolved.HasValue ? meshResolved.Value.value : unchecked((uint)-1));
            b.Write(rootOffsetY);
        }
    }
}
