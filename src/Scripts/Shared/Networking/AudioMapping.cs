/*
 * Describes the shape of audio configuration data: named clip collections, each holding a list of
 * file entries and a range, a mapping from audio names to numeric IDs, and day and night ambient
 * pairs. Each file entry carries its group, 3D flag, volume, cached file type, path and file ID.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace Shared
{
    public static class Packets
    {
        public class AudioMapping
        {
            public enum EGroupType : byte
            {
                None = 0,
                Master,
                Ingame,
                Effects,
                Menu,
                AmbientLoop,
                BlockEditing,
                Combat,
                BlockLoop,
                WaterEffects
            }
            
            public struct FileEntry
            {
                /// <summary>
                /// The DefaultValue attributes record the value each field is meant to hold when
                /// unspecified, for serializers that read them.
                /// </summary>
                [DefaultValue(EGroupType.Master)]
                public EGroupType audioGroup;
                /// <summary>
                /// By the ShouldSerialize naming convention that Json.NET follows, returning false
                /// keeps path out of serialized output.
                /// </summary>
                public bool ShouldSerializepath()
                {
                    return false;
                }
                
                [DefaultValue(true)]
                public bool isThreeD;
                [DefaultValue(1f)]
                public float volume;
                [DefaultValue(ECachedFileType.OggRaw)]
                public ECachedFileType fileType;

                public string path;
                public int fileID;
            }

            public struct AmbientEntry
            {
                public string dayAudioType;
                public string nightAudioType;
            }
            public struct ClipCollection
            {
                public List<FileEntry> Files;
                public float Range;
            }
            public AudioMapping()
            {
            }
            public Dictionary<string, ClipCollection> Entries;
            public Dictionary<string, uint> AudioNameMapping;
            public List<AmbientEntry> AmbientEntries;
        }
    }
}
