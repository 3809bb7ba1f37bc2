/*
 * Tracks, per world save, which mods were seen, with their last known version, Workshop ID and
 * enabled state, stored as worldconfig.json in the world folder. Deserialize loads the file and
 * copies each entry's Enabled flag into the staged EnabledNew flag. Callers then use GetEntry to
 * find or create the entry for a loaded mod and to compare versions. Serialize prunes entries,
 * copies EnabledNew back into Enabled and writes the file. WorldType records whether the save is
 * singleplayer, multiplayer or either.
 */
using Welremex;
using Welremex.Helpers;
using static ModLoader;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Shared
{    
    /// <summary>
    /// File in the savegame folder. Contains info about recovering mods per world (Slightly different from the mods folder mods.json)
    /// </summary>
    public class WorldConfigFile
    {
        /// <summary>
        /// One remembered mod; entries are matched by ModName, and WorkshopID is refreshed from the
        /// loaded mod file on each successful lookup.
        /// </summary>
        public class Entry
        {
            public string ModName;
            public string ModVersionLastKnown;
            public UInt64 WorkshopID;
            public bool Enabled;
            /// <summary>
            /// Staged enable state for the current session; it is not written to JSON, so
            /// Deserialize copies Enabled into it and Serialize copies it back into Enabled before
            /// saving.
            /// </summary>
            [JsonIgnore]
            public bool EnabledNew;
        }

        /// <summary>
        /// Outcome of a lookup; Found chooses among Success, VersionChange, NewInstall, Missing and
        /// Error by comparing the stored and installed version strings.
        /// </summary>
        public enum EGetEntryResult
        {
            Unknown = 0,
            Error,
            Success,
            VersionChange,
            NewInstall,
            Missing
        }

        public const int WorldTypeEither = 0;
        public const int WorldTypeSingleplayer = 1;
        public const int WorldTypeMultiplayer = 2;

        public int WorldType;

        public List<Entry> ModConfigEntries;

        /// <summary>
        /// Works in two passes. When the file carries a valid Workshop ID, an entry that matches
        /// both that ID and the mod name wins; otherwise the first entry with the same name is
        /// taken and given the file's ID. With no match and addIfMissing false, entry is null and
        /// the result is Missing. With addIfMissing true, a disabled entry is appended and
        /// NewInstall is returned.
        /// </summary>
        public EGetEntryResult GetEntry(ModLoadingState.ModInfoFile file, ModInfoJSONContent.ModDescription mod, bool addIfMissing, out Entry entry)
        {
            if (this.ModConfigEntries != null)
            {
                if (file.ModID != Steamworks.PublishedFileId_t.Invalid)
                {
                    for (int i = 0; i < this.ModConfigEntries.Count; i++)
                    {
                        if (this.ModConfigEntries[i].WorkshopID == file.ModID.m_PublishedFileId && string.Equals(this.ModConfigEntries[i].ModName, mod.name))
                        {
                            entry = this.ModConfigEntries[i];
                            entry.WorkshopID = file.ModID.m_PublishedFileId;
                            return Found(entry.ModVersionLastKnown, mod.version);
                        }
                    }
                }
                for (int i = 0; i < this.ModConfigEntries.Count; i++)
                {
                    if (string.Equals(this.ModConfigEntries[i].ModName, mod.name))
                    {
                        entry = this.ModConfigEntries[i];
                        entry.WorkshopID = file.ModID.m_PublishedFileId;
                        return Found(entry.ModVersionLastKnown, mod.version);
                    }
                }
            }
            else
            {
                // A null list is replaced with an empty one even when nothing is added, so later
                // calls and Serialize see a non-null list.
                this.ModConfigEntries = new List<Entry>();
            }
            if (!addIfMissing)
            {
                entry = null;
                return EGetEntryResult.Missing;
            }
            // The "---" version marks an entry whose mod version was never recorded; Found turns
            // it into NewInstall on a later lookup.
            entry = new Entry()
            {
                ModName = mod.name,
                Enabled = false,
                EnabledNew = false,
                ModVersionLastKnown = "---",
                WorkshopID = file.ModID.m_PublishedFileId
            };
            this.ModConfigEntries.Add(entry);
            return EGetEntryResult.NewInstall;
        }

        /// <summary>
        /// Compares the stored version with the installed one. When the stored string does not
        /// parse and equals "---", the result is NewInstall; when the installed string does not
        /// parse and equals "---", it is Missing. Any other unparseable string logs a warning and
        /// returns Error. If both parse, stored 1.2 against installed 1.3 gives VersionChange and
        /// equal versions give Success.
        /// </summary>
        static EGetEntryResult Found(string lastKnownVersion, string installedVersion)
        {
            VersionTracker.Version knownVersion;
            if (!VersionTracker.Version.TryParse(lastKnownVersion, out knownVersion))
            {
                if (lastKnownVersion == "---")
                {
                    return EGetEntryResult.NewInstall;
                }
                Welremex.Log.WriteWarning("Could not parse version " + lastKnownVersion + " correctly.");
                return EGetEntryResult.Error;
            }
            VersionTracker.Version installed;
            if (!VersionTracker.Version.TryParse(installedVersion, out installed))
            {
                if (installedVersion == "---")
                {
                    return EGetEntryResult.Missing;
                }
                Welremex.Log.WriteWarning("Could not parse version " + installedVersion + " correctly.");
                return EGetEntryResult.Error;
            }
            if (installed != knownVersion)
            {
                return EGetEntryResult.VersionChange;
            }
            return EGetEntryResult.Success;
        }

        public void RemoveEntry(Entry entry)
        {
            if (this.ModConfigEntries != null)
            {
                this.ModConfigEntries.Remove(entry);
            }
        }

		public static WorldConfigFile Deserialize(string worldFolder)
		{
			// Returns null when the world has no worldconfig.json, so callers must handle a
			// missing file.
			string fullPath = worldFolder + "/worldconfig.json";
			if (!System.IO.File.Exists(fullPath))
			{
				return null;
			}
			WorldConfigFile file = JSONHelper.Deserialize<WorldConfigFile>(fullPath);
			if (file.ModConfigEntries != null)
			{
				foreach (var entry in file.ModConfigEntries)
				{
					entry.EnabledNew = entry.Enabled;
				}
			}
			return file;
		}

        public void Serialize(ModLoadingState state, string worldPath, bool updateLastKnownVersions)
        {
            string fullPath = worldPath + "/worldconfig.json";
            
            IOHelper.CreateDirectoryFromFile(fullPath);

            foreach (var kvp in state.ModDescriptions)
            {
                var file = kvp.Item1;
                var mod = kvp.Item2;

                // This lookup never adds an entry. A non-null entry with result Missing can only
                // come from Found, which means the installed version string is the "---"
                // placeholder.
                WorldConfigFile.EGetEntryResult result = GetEntry(file, mod, false, out WorldConfigFile.Entry entry);
                if (entry != null)
                { 
                    // Such an entry is dropped only if it is not staged as enabled. Otherwise,
                    // when updateLastKnownVersions is set, the installed version is recorded,
                    // which for an enabled entry in this state is "---". Entries for mods absent
                    // from state.ModDescriptions are left untouched.
                    if (!entry.EnabledNew && result == EGetEntryResult.Missing)
                    {
                        RemoveEntry(entry); //the mod was missing and it isn't enabled; so, remove it from the library
                    }
                    else if (updateLastKnownVersions)
                    {
                        entry.ModVersionLastKnown = mod.version;
                    }
                }
            }

            // Commits the staged flags for every entry, including those not matched to a loaded
            // mod, just before the file is written.
            if (this.ModConfigEntries != null)
            {
                foreach (WorldConfigFile.Entry entry in this.ModConfigEntries)
                {
                    entry.Enabled = entry.EnabledNew;
                }
            }
            JSONHelper.Serialize(fullPath, this);
        }
    }
}
