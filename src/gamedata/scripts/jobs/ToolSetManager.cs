/*
 * Collects tool set definitions from JSON files registered under "setToolsets", deserializing each
 * file as an async patch. Once item types are defined, the patches are merged into a
 * key-to-ToolSet map and the loader is dropped, which IsReady reports. Get runs that merge itself
 * if it has not happened yet, and it falls back to the "default" set for unknown keys.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using static ModLoader;
using ModLoaderInterfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Welremex;

namespace Jobs
{
	public class ToolSetManager : IAfterItemTypesDefined, IModCallbackConsumer, IOnAssemblyLoaded
	{
		public struct ToolsetFilePatch : IPatch
		{
			private readonly int index;

			public FileEntry[] Data;

			public string FilePath;

			public readonly int Index => index;

			public ToolsetFilePatch(string path, int index, FileEntry[] data)
			{
				FilePath = path;
				this.index = index;
				Data = data;
			}
		}

		public struct FileEntry
		{
			[JsonRequired]
			public string key;

			[JsonRequired]
			public string[] shown;

			[JsonRequired]
			public string[] usable;

			[DefaultValue(1f)]
			public float useMultiplier;
		}

		public static readonly string Default = "default";

		private ToolSet DefaultSet;

		public bool IsReady => ToolsetPatches == null;

		public readonly Dictionary<string, ToolSet> ToolSets = new Dictionary<string, ToolSet>();

		public AsyncPatchLoader<ToolsetFilePatch> ToolsetPatches = new AsyncPatchLoader<ToolsetFilePatch>();

		public ToolSetManager()
		{
			// Registers this instance as the server-wide tool set manager.
			ServerManager.ToolSetManager = this;
		}

		public void AfterItemTypesDefined()
		{
			ConsumePatches();
		}

		public void ConsumePatches()
		{
			if (ToolsetPatches == null)
			{
				return;
			}
			// Entries write through the dictionary indexer, so a later entry with the same key
			// replaces an earlier one.
			ToolsetPatches.Consume(delegate(ToolsetFilePatch patch)
			{
				if (patch.Data == null || patch.Data.Length == 0)
				{
					Log.WriteWarning("Empty patch at " + patch.FilePath + " ?");
				}
				else
				{
					for (int i = 0; i < patch.Data.Length; i++)
					{
						FileEntry fileEntry = patch.Data[i];
						ToolSets[fileEntry.key] = new ToolSet(fileEntry);
					}
				}
			});
			// The fallback is looked up only after all patches are applied; if no "default" set
			// exists, DefaultSet stays a default struct.
			if (ToolSets.TryGetValue(Default, out ToolSet value))
			{
				DefaultSet = value;
			}
			// A null loader marks the merge as done, so later calls return at once.
			ToolsetPatches = null;
		}

		public ToolSet Get(string key)
		{
			ConsumePatches();
			// An unknown key logs a warning and returns the default set.
			if (!ToolSets.TryGetValue(key, out ToolSet value))
			{
				Log.WriteWarning("Couldn't find toolset " + key);
				return DefaultSet;
			}
			return value;
		}

		private void LoadToolsetFile(string path, int index, JObject node)
		{
			// Deserialization is deferred into the async patch, and the path and index travel with
			// it.
			ToolsetPatches.AddPatchAsync(() => new ToolsetFilePatch(path, index, JSONHelper.Deserialize<FileEntry[]>(path)));
		}

		public void OnAssemblyLoaded(string path)
		{
			RegisterJSONFileHandler("setToolsets", LoadToolsetFile);
		}
	}
}
