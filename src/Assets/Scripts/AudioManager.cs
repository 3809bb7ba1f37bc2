using Welremex;
using Welremex.Helpers;
using BlockTypes;
using System.Linq;
using Welremex.Collections;
using Shared;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.Contracts;
using System.IO;
using System.Runtime.InteropServices;
using static ModLoader;

using UnityEngine;
using Shared.Networking;
using static Shared.Packets;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

/// <summary>
/// Static broadcaster for named sound clips. Patches are queued while mods load, then consumed once
/// in LoadAudioFiles; after that, the name table and the client packet are fixed.
/// </summary>
[ModManager]
public static class AudioManager
{

    /// <summary>
    /// AudioManager is a basic Sound broadcaster.
    /// There are two ways to broadcast sounds, one is a static Vector3 position from which the sound will be played.
    /// The other is to broadcast the sound from the player in question.
    /// 
    /// Format for Audio.json
    // [
    // {
    // "clipCollectionName": "Boss.autominer",
    // "range": 32,
    // "files": [
    //          {
    //              "path": "boss/autoMiner_on_move_start.wav",
    //              "type": "WAV"
    //          },
    //          {
    //              "path": "boss/autoMiner_on_move_complete.wav",
    //              "type": "WAV"
    //          }]
    // }
    // ]
    // 
    // * Format for Ambient.Audio.json
    // [
    // {
    //   "area": "start",
    //   "pos": [ 0, 0, 0 ],
    //   "size": [ 10000, 1000, 10000 ],
    //   "falloff": [ 200, 200, 200 ],
    //   "volume": 2.0,
    //   "loop": "ambient.wind"
    // },
    // {
    //   "area": "chisel",
    //   "pos": [ 0, -3, 0 ],
    //   "size": [ 10000, 4, 10000 ],
    //   "falloff": [ 10, -30, 10 ],
    //   "volume": 0.8,
    //   "loop": "ambient.river"
    // }
    // ]
    /// </summary>

    public const float RANGE_PADDING = 10f;

    /// <summary>
    /// Retrieves sound information about a given index.
    /// You ONLY need to use this function invokes that do it for you!
    /// </summary>
    public static AudioMapping.ClipCollection GetAudioClipCollection(AudioClipIndex index)
    {
        // Throws KeyNotFoundException for an index that was never registered, including 0, because
        // registered indices start at 1.
        return AudioClips[index];
    }

    /// <summary>
    /// Queues an AudioPatch.
    /// </summary>
    /// <param name="patch"></param>
    public static void QueueAudioPatch(AudioPatch patch)
    {
        AudioPatches.AddPatch(patch);
    }

    /// <summary>
    /// Queues multiple AudioPatches.
    /// </summary>
    /// <param name="patches"></param>
    public static void QueueAudioPatch(IEnumerable<AudioPatch> patches)
    {
        AudioPatches.AddPatch(patches);
    }

    /// <summary>
    /// Queue an audio file to be loaded.
    /// You want to use this inside ModLoader.IModEntryJSONFileEvents.RegisterJSONFileHandlers
    /// </summary>
    /// <param name="fileRoot">path to file</param>
    public static void QueueAudioPatchFile(string fileRoot, int index)
    {
        // Deserialization is deferred to the loader. Each patch records its source file so
        // relative paths can later resolve against that file's directory.
        AudioPatches.AddPatchAsync(() =>
        {
            var patches = JSONHelper.Deserialize<List<AudioPatch>>(fileRoot);
            foreach (var patch in patches)
            {
                patch.PathOriginFile = fileRoot;
                patch.Index = index;
            }
            return patches;
        });
    }

    /// <summary>
    /// Queues an AudioAmbientPatch.
    /// </summary>
    /// <param name="patch"></param>
    public static void QueueAudioBiomePatch(AudioAmbientPatch patch)
    {
        AudioAmbientPatches.AddPatch(patch);
    }

    /// <summary>
    /// Queues multiple AudioAmbientPatches.
    /// </summary>
    /// <param name="patches"></param>
    public static void QueueAudioBiomePatch(IEnumerable<AudioAmbientPatch> patches)
    {
        AudioAmbientPatches.AddPatch(patches);
    }

    /// <summary>
    /// Queue an audio file to be loaded.
    /// You want to use this inside ModLoader.IModEntryJSONFileEvents.RegisterJSONFileHandlers
    /// </summary>
    /// <param name="fileRoot">path to file</param>
    public static void QueueAudioBiomePatchFile(string fileRoot, int index)
    {
        // Each ambient entry becomes its own patch carrying the mod index and source path.
        AudioAmbientPatches.AddPatchAsync(() => JSONHelper.Deserialize<List<AudioMapping.AmbientEntry>>(fileRoot).Select((entry) => new AudioAmbientPatch(entry, index, fileRoot)));
    }

    /// <summary>
    /// Sends the cached packet built by LoadAudioFiles. Before that runs, AudioFilesPackage is
    /// still null.
    /// </summary>
    public static void SendTable(Players.Player player)
    {
        NetworkWrapper.Send(AudioFilesPackage, player);
    }

    [ModCallback(EModCallbackType.OnAssemblyLoaded, "audio.registerjsonfilehandlers")]
    static void RegisterJSONFileHandlers(string file)
    {
        ModLoader.RegisterJSONFileHandler("addOrReplaceAudio", (path, index, node) => QueueAudioPatchFile(path, index));
        ModLoader.RegisterJSONFileHandler("addOrReplaceAudioAmbient", (path, index, node) => QueueAudioBiomePatchFile(path, index));
    }

    /// <summary>
    /// Both patch loaders are set to null in here, so any Queue* call made after this throws a
    /// NullReferenceException.
    /// </summary>
    [ModCallback(EModCallbackType.AfterSelectedWorld, "welremex.server.loadaudiofiles", -100f)]
    static void LoadAudioFiles()
    {
        AudioMapping packet = new(){
            Entries = new Dictionary<string, AudioMapping.ClipCollection>(),
            AmbientEntries = new List<AudioMapping.AmbientEntry>()
        };

        AudioPatches.Consume(patch =>
        {
            var dir = Path.GetDirectoryName(patch.PathOriginFile);
            for (var i = 0; i < patch.fileList.Count; i++)
            {
                var entry = patch.fileList[i];
                // Rewrites each path against the directory of the JSON file that declared it.
                entry.path = IOHelper.SimplifyRelativeDirectory(entry.path, dir);
                patch.fileList[i] = entry;
            }
            // Keyed by collection name, so a later patch with the same name replaces the earlier
            // one completely.
            packet.Entries[patch.clipCollectionName] = new AudioMapping.ClipCollection()
            {
                Files = patch.fileList,
                Range = patch.range
            };
        });
        AudioPatches = null;

        foreach (var pair in packet.Entries)
        {
            var clip = pair.Value;

            for (int i = 0; i < clip.Files.Count; i++)
            {
                var entry = clip.Files[i];
                // Starts loading the file and keeps the returned id. The entry is then written
                // back into the list.
                entry.fileID = ServerManager.FileTable.StartLoading(entry.path, entry.fileType).value;
                clip.Files[i] = entry;
            }
            // Indices are handed out from 1 upward in the order of the entries, so 0 stays the
            // invalid index.
            var newIdx = new AudioClipIndex(NextAudioIndex++);
            AudioLookupTable[pair.Key] = newIdx;
            AudioClips[newIdx] = clip;
        }

        // Gives clients the name to numeric index mapping, so audio messages only need to carry
        // the number.
        packet.AudioNameMapping = AudioLookupTable.ToDictionary(
            pair => pair.Key,
            pair => pair.Value.Index
        );

        AudioAmbientPatches.Consume(patch =>
        {
            packet.AmbientEntries.Add(patch.entry);
        });
        AudioAmbientPatches = null;

        // Packet layout is the AudioFiles message type followed by the compressed JSON of the
        // whole mapping.
        using (var writer = ByteBuilder.Get())
        {
            writer.Write(ClientMessageType.AudioFiles);
            using (var intermediate = ByteBuilder.Get())
            {
                JSONHelper.SerializeToMemory(intermediate, packet);
                writer.WriteCompressed(intermediate);
            }

            // Built once and reused for every SendTable call.
            AudioFilesPackage = writer.ToArray();
        }
    }

    static AsyncPatchLoader<AudioPatch> AudioPatches = new();
    static AsyncPatchLoader<AudioAmbientPatch> AudioAmbientPatches = new();

    public class AudioPatch : IPatch
    {
        public string clipCollectionName;
        public List<AudioMapping.FileEntry> fileList;
        [DefaultValue(24f)]
        public float range;

        /// <summary>
        /// Not read from JSON; QueueAudioPatchFile fills it in after deserializing.
        /// </summary>
        [JsonIgnore]
        public string PathOriginFile;

        [JsonIgnore]
        public int Index { get; set; }

        public AudioPatch() {}
        public AudioPatch(string collectionName, List<AudioMapping.FileEntry> files, int index, string pathRoot, float range)
        {
            clipCollectionName = collectionName;
            fileList = files;
            Index = index;
            PathOriginFile = pathRoot;
            this.range = range;
        }
    }

    public class AudioAmbientPatch : IPatch
    {
        public AudioMapping.AmbientEntry entry;

        public string PathOriginFile;

        public int Index { get; set; }

        public AudioAmbientPatch() {}

        public AudioAmbientPatch(AudioMapping.AmbientEntry entry, int index, string pathRoot)
        {
            this.entry = entry;
            Index = index;
            PathOriginFile = pathRoot;
        }
    }

    /// <summary>
    /// Starts at 1 because an index of 0 counts as invalid.
    /// </summary>
    static uint NextAudioIndex = 1;

    static Dictionary<string, AudioClipIndex> AudioLookupTable = new();
    static Dictionary<AudioClipIndex, AudioMapping.ClipCollection> AudioClips = new();
    static byte[] AudioFilesPackage = null;

    [StructLayout(LayoutKind.Sequential)]
    public struct AudioClipIndex : IEquatable<AudioClipIndex>
    {
        public uint Index;

        public AudioClipIndex(uint index)
        {
            Index = index;
        }

        /// <summary>
        /// 0 is reserved, and LoadAudioFiles never assigns it.
        /// </summary>
        public bool IsValid => Index != 0;

        public override bool Equals(object? obj)
        {
            return obj is AudioClipIndex other && Equals(other);
        }

        public bool Equals(AudioClipIndex other)
        {
            return Index == other.Index;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Index);
        }

        public override string ToString()
        {
            return Index.ToString();
        }
        
        public static bool operator ==(AudioClipIndex left, AudioClipIndex right) => left.Equals(right);

        public static bool operator !=(AudioClipIndex left, AudioClipIndex right) => !(left == right);

        public static implicit operator AudioClipIndex(uint id) => new (id);
    }

    /// <summary>
    /// Send audio without regard if the player clicked or not.
    /// </summary>
    public static void SendAudio(Vector3 position, string type)
    {
        if (TryGetIndex(type, out var idx))
        {
            SendAudio(position, idx);
            return;
        }
        Log.WriteWarning("Missing audio type " + type);
    }

    /// <summary>
    /// Send audio without regard if the player clicked or not.
    /// </summary>
    public static void SendAudio(Vector3 position, AudioClipIndex type)
    {
        // Throws if the index is not registered.
        var entry = GetAudioClipCollection(type);

        var range = entry.Range;
        using (ByteBuilder builder = ByteBuilder.Get())
        {
            builder.Write(ClientMessageType.Audio);
            builder.Write(position);
            builder.WriteVariable(type.Index);
            // Reach is the clip range plus padding, truncated to int. A range of 24 gives 34
            // blocks.
            Players.SendToNearby(new Welremex.Vector3Int(position), builder, (int)(range + RANGE_PADDING));
        }
    }

    /// <summary>
    /// Send audio to a single player.
    /// </summary>
    public static void SendAudio(Players.Player goal, string type)
    {
        if (TryGetIndex(type, out var idx))
        {
            SendAudio(goal, idx);
            return;
        }
        Log.WriteWarning("Missing audio type " + type);
    }

    /// <summary>
    /// Send audio to a single player.
    /// </summary>
    public static void SendAudio(Players.Player goal, AudioClipIndex type)
    {
        // If the connection is not ready, the sound is dropped without a warning.
        if (goal.IsConnectionReady)
        {
            using (ByteBuilder builder = ByteBuilder.Get())
            {
                builder.Write(ClientMessageType.Audio);
                // A zero position tells the client to play the sound at the player.
                builder.Write(Vector3.zero);   //are not position based.  Will always play its sound at the player position!
                builder.WriteVariable(type.Index);
                NetworkWrapper.Send(builder, goal);
            }
        }
        
    }

    /// <summary>
    /// Send audio without regard if the player clicked or not, except to certain player.
    /// </summary>
    public static void SendAudioToNearbyExcept(Vector3 position, string type, Players.Player player)
    {
        if (TryGetIndex(type, out var idx))
        {
            SendAudioToNearbyExcept(position, idx, player);
            return;
        }
        Log.WriteWarning("Missing audio type " + type);
    }

    /// <summary>
    /// Send audio without regard if the player clicked or not, except to certain player.
    /// </summary>
    public static void SendAudioToNearbyExcept(Vector3 position, AudioClipIndex type, Players.Player player)
    {
        var entry = GetAudioClipCollection(type);
        var range = entry.Range;
        using (ByteBuilder builder = ByteBuilder.Get())
        {
            builder.Write(ClientMessageType.Audio);
            builder.Write(position);
            builder.WriteVariable(type.Index);
            Players.SendToNearbyBut(new Welremex.Vector3Int(position), builder, player, (int)(range + RANGE_PADDING));
        }
    }

    /// <summary>
    /// Returns false for any name before LoadAudioFiles has run.
    /// </summary>
    public static bool TryGetIndex(string audioType, out AudioClipIndex idx)
    {
        return AudioLookupTable.TryGetValue(audioType, out idx);
    }
}
