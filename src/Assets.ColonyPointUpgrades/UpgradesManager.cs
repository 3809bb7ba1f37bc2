/*
 * Keeps the registry of colony point upgrades and each colony's unlocked levels. At startup
 * CreateUpgradesManager loads the config, then instantiates and registers each concrete
 * IUpgradeAutoLoad type found in loaded mod assemblies. RegisterUpgrade gives each key an index
 * that is read from and written to the world database, so stored level arrays keep their meaning
 * across restarts whatever the registration order. Colonies hold levels by that index in
 * ColonyUpgradeState but are saved and loaded as JSON keyed by upgrade key through the nested
 * Callbacks class. Loading reapplies every unlocked level.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Assets.ColonyPointUpgrades.Implementations;
using ModLoaderInterfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Welremex;

namespace Assets.ColonyPointUpgrades
{
	[ModLoader.ModManager]
	public class UpgradesManager
	{
		public const string CONFIG_PATH = "gamedata/settings/upgrades.json";

		public ConfigData Config;

		public readonly List<IUpgradeAutoLoad> Upgrades = new List<IUpgradeAutoLoad>();

		public readonly Dictionary<string, int> UpgradeIndices = new Dictionary<string, int>();

		private Dictionary<string, int> mapping;

		/// <summary>
		/// With an empty stored mapping, the first index handed out is 1.
		/// </summary>
		private int nextIndex = 1;

		public UpgradesManager(ConfigData config)
		{
			Config = config;
		}

		public void RegisterUpgrade(IUpgradeAutoLoad upgrade)
		{
			if (mapping == null)
			{
				// Read on the first registration; new indices continue after the highest stored
				// one, e.g. stored 1, 2 and 5 give next 6.
				mapping = ServerManager.SaveManager.WorldDataBase.ExtractUpgradeMapping();
				if (mapping.Count > 0)
				{
					nextIndex = mapping.Values.Max() + 1;
				}
			}
			if (!mapping.TryGetValue(upgrade.UniqueKey, out int index))
			{
				index = nextIndex++;
				mapping[upgrade.UniqueKey] = index;
				ServerManager.SaveManager.WorldDataBase.InsertUpgradeMapping(upgrade.UniqueKey, index);
			}
			// A key registered twice replaces the earlier instance in place and keeps its index.
			for (int i = 0; i < Upgrades.Count; i++)
			{
				if (Upgrades[i].UniqueKey == upgrade.UniqueKey)
				{
					Upgrades[i] = upgrade;
					return;
				}
			}
			UpgradeIndices[upgrade.UniqueKey] = index;
			Upgrades.Add(upgrade);
		}

		public bool TryGetUpgrade(string key, out IUpgradeAutoLoad upgrade, out int index)
		{
			for (int i = 0; i < Upgrades.Count; i++)
			{
				if (Upgrades[i].UniqueKey == key)
				{
					upgrade = Upgrades[i];
					index = UpgradeIndices[key];
					return true;
				}
			}
			upgrade = null;
			index = 0;
			return false;
		}

		public int GetUnlockedLevels(ColonyGroup colony, IUpgradeAutoLoad upgrade)
		{
			// Throws if the upgrade's key was never registered, since the index lookup is a plain
			// dictionary read.
			return colony.UpgradeState.GetUnlockedLevels(UpgradeIndices[upgrade.UniqueKey]);
		}

		public bool TryUnlockNextLevel(ColonyGroup colony, string key)
		{
			// Fails without spending points for an unknown or inapplicable upgrade, or at the top
			// level.
			if (!TryGetUpgrade(key, out IUpgradeAutoLoad upgrade, out int index) || !upgrade.AppliesToColony(colony))
			{
				return false;
			}
			int unlocked = colony.UpgradeState.GetUnlockedLevels(index);
			if (unlocked >= upgrade.LevelCount)
			{
				return false;
			}
			// Points are taken before the level is stored and applied, so a failed payment changes
			// nothing. Example: at 2 of 3 unlocked it pays GetUpgradeCost(2), stores 3 and applies
			// level 3.
			if (!colony.TryTakePoints(upgrade.GetUpgradeCost(unlocked)))
			{
				return false;
			}
			colony.UpgradeState.SetUnlockedLevels(index, unlocked + 1);
			upgrade.ApplyLevel(colony, unlocked + 1, false);
			return true;
		}

		public void ApplyAll(ColonyGroup colony, bool isLoading)
		{
			for (int i = 0; i < Upgrades.Count; i++)
			{
				IUpgradeAutoLoad upgrade = Upgrades[i];
				int unlocked = colony.UpgradeState.GetUnlockedLevels(UpgradeIndices[upgrade.UniqueKey]);
				// Upgrades with no unlocked levels are skipped, so level 0 is never applied.
				if (unlocked > 0)
				{
					upgrade.ApplyLevel(colony, unlocked, isLoading);
				}
			}
		}

		public JObject Save(ColonyGroup colony)
		{
			// Stays null when nothing is unlocked, and the save callback then writes no "upgrades"
			// key.
			JObject result = null;
			for (int i = 0; i < Upgrades.Count; i++)
			{
				string key = Upgrades[i].UniqueKey;
				int unlocked = colony.UpgradeState.GetUnlockedLevels(UpgradeIndices[key]);
				if (unlocked > 0)
				{
					result ??= new JObject();
					result[key] = unlocked;
				}
			}
			return result;
		}

		public void Load(ColonyGroup colony, JObject upgrades)
		{
			foreach (KeyValuePair<string, JToken> pair in upgrades)
			{
				if (TryGetUpgrade(pair.Key, out IUpgradeAutoLoad upgrade, out int index))
				{
					// Saved levels are clamped to 0..LevelCount, so 7 for a 5-level upgrade
					// becomes 5.
					int unlocked = Welremex.Math.Clamp(pair.Value.Value<int>(), 0, upgrade.LevelCount);
					colony.UpgradeState.SetUnlockedLevels(index, unlocked);
				}
				else
				{
					Log.WriteWarning("Colony " + colony.ColonyGroupID + " has unknown upgrade " + pair.Key + ", discarding it");
				}
			}
			ApplyAll(colony, true);
		}

		public static ConfigData LoadConfig(string path)
		{
			if (!File.Exists(path))
			{
				Log.WriteWarning("Upgrades config " + path + " not found; colony point upgrades have no levels");
				return new ConfigData();
			}
			// Content that deserializes to null also falls back to an empty config.
			return JsonConvert.DeserializeObject<ConfigData>(File.ReadAllText(path)) ?? new ConfigData();
		}

		/// <summary>
		/// Runs after item types exist and is ordered ahead of colony loading, so indices are in
		/// place when saved levels are read.
		/// </summary>
		[ModLoader.ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "welremex.server.registerupgrades")]
		[ModLoader.ModCallbackDependsOn("create_servermanager_trackers")]
		[ModLoader.ModCallbackProvidesFor("welremex.server.endloadcolonies")]
		private static void CreateUpgradesManager()
		{
			UpgradesManager manager = new UpgradesManager(LoadConfig(CONFIG_PATH));
			ServerManager.UpgradeManager = manager;
			foreach (Type type in ModLoader.LoadedMods
				.Where(mod => mod.HasAssembly)
				.SelectMany(mod => mod.LoadedAssemblyTypes)
				.Where(type => type != null && !type.IsAbstract && !type.IsInterface && typeof(IUpgradeAutoLoad).IsAssignableFrom(type)))
			{
				try
				{
					manager.RegisterUpgrade((IUpgradeAutoLoad)Activator.CreateInstance(type));
				}
				catch (Exception e)
				{
					Log.WriteException("Exception creating upgrade " + type, e);
				}
			}
			ModLoader.Callbacks.OnRegisterUpgrades.Invoke(manager);
		}

		public class Callbacks : IOnLoadingColonyGroup, IOnSavingColonyGroup, IModCallbackConsumer
		{
			[ModLoader.ModCallback("load_upgrades")]
			public void OnLoadingColonyGroup(ColonyGroup colony, JObject json)
			{
				if (json != null && json.TryGetValue("upgrades", out JToken token) && token is JObject upgrades)
				{
					ServerManager.UpgradeManager.Load(colony, upgrades);
				}
			}

			[ModLoader.ModCallback("save_upgrades")]
			public void OnSavingColonyGroup(ColonyGroup colony, JObject json)
			{
				JObject upgrades = ServerManager.UpgradeManager.Save(colony);
				if (upgrades != null)
				{
					json["upgrades"] = upgrades;
				}
			}
		}

		public struct Level
		{
			public long cost;
			public long capacity;

			/// <summary>
			/// An in-range index returns that level's capacity. A negative index or a nonzero
			/// default returns the default, and anything else returns null. E.g. index 5 with 3
			/// levels and default 0 gives null.
			/// </summary>
			public static long? GetCapacity(Level[] levels, int index, long defaultCapacity)
			{
				if (levels != null && index >= 0 && index < levels.Length)
				{
					return levels[index].capacity;
				}
				if (index < 0 || defaultCapacity != 0)
				{
					return defaultCapacity;
				}
				return null;
			}
		}

		public class LevelsConfig
		{
			public Level[] levels = new Level[0];
		}

		public class HealthLevelsConfig
		{
			public HealthUpgrade.Level[] levels = new HealthUpgrade.Level[0];
		}

		public class ConfigData
		{
			public LevelsConfig buildersize = new LevelsConfig();
			public LevelsConfig colonistcapacity = new LevelsConfig();
			public LevelsConfig diggersize = new LevelsConfig();
			public LevelsConfig safezones = new LevelsConfig();
			public HealthLevelsConfig health = new HealthLevelsConfig();
		}
	}
}
