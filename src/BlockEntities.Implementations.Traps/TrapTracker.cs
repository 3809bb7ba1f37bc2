/*
 * Turns block types marked with the "trap" behaviour into trap entities and keeps those entities
 * in step with the world. At startup, Callbacks.AfterItemTypesDefined groups the behaviour entries
 * by trap name into one TrapConfig per trap, each with an empty, partial and loaded block variant.
 * It then registers a landmark bound to those types and registers the tracker as an entity
 * manager. After that, OnChangedWithType and OnLoadedWithDataPosition create or drop a TrapEntity
 * at a block position. Both rely on TryGetConfig to map a block type to its config and starting
 * ammo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AI;
using Newtonsoft.Json.Linq;
using Welremex;

namespace BlockEntities.Implementations.Traps
{
	public class TrapTracker : ILoadedWithDataByPositionType, IChangedWithType, IMultiBlockEntityMapping, IEntityManager
	{
		public const string BEHAVIOUR = "trap";

		public readonly List<TrapConfig> Configs = new List<TrapConfig>();

		public LandmarkType TrapLandmark;

		/// <summary>
		/// Yields three types per config (empty, partial, loaded), in the order the configs sit in
		/// Configs.
		/// </summary>
		public IEnumerable<ItemTypes.ItemType> TypesToRegister
		{
			get
			{
				foreach (TrapConfig config in Configs)
				{
					yield return ItemTypes.GetType(config.TrapEmptyType);
					yield return ItemTypes.GetType(config.TrapPartialType);
					yield return ItemTypes.GetType(config.TrapLoadedType);
				}
			}
		}

		/// <summary>
		/// Linear scan where the first config with a matching variant wins. Loaded starts full,
		/// partial starts at half rounded down but never below 1, empty starts at 0. For example,
		/// AmmoMax 5 gives partial 2, and AmmoMax 1 gives 1/2 = 0, raised to 1.
		/// </summary>
		public bool TryGetConfig(ushort type, out TrapConfig config, out int initialAmmo)
		{
			for (int i = 0; i < Configs.Count; i++)
			{
				config = Configs[i];
				if (type == config.TrapLoadedType)
				{
					initialAmmo = config.AmmoMax;
					return true;
				}
				if (type == config.TrapPartialType)
				{
					initialAmmo = Welremex.Math.Max(1, config.AmmoMax / 2);
					return true;
				}
				if (type == config.TrapEmptyType)
				{
					initialAmmo = 0;
					return true;
				}
			}
			config = null;
			initialAmmo = 0;
			return false;
		}

		public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
		{
			bool oldIsTrap = TryGetConfig(typeOld.ItemIndex, out TrapConfig oldConfig, out int _);
			bool newIsTrap = TryGetConfig(typeNew.ItemIndex, out TrapConfig newConfig, out int initialAmmo);
			// Swapping between variants of the same trap, such as loaded to empty, returns here,
			// so the existing entity and its state are left untouched.
			if (newIsTrap && oldIsTrap && oldConfig == newConfig)
			{
				return;
			}
			// Removal is only tried when the chunk already holds an entity collection.
			if (oldIsTrap && chunk.TryGetEntities(out BlockEntityTracker.EntityChunk entities))
			{
				entities.Remove(blockPosition);
			}
			if (newIsTrap)
			{
				// The owner is the requesting colony, or else the requesting player's active
				// colony; with neither, the trap block gets no entity.
				Colony colony = requestOrigin.AsColony ?? requestOrigin.AsPlayer?.ActiveColony;
				if (colony != null)
				{
					chunk.GetOrAllocateEntities().Add(blockPosition, new TrapEntity(colony, newConfig, initialAmmo));
				}
			}
		}

		public void OnLoadedWithDataPosition(Chunk chunk, Vector3Int blockPosition, ushort type, ByteReader reader)
		{
			// Types that belong to no trap config are ignored.
			if (!TryGetConfig(type, out TrapConfig config, out int ammo))
			{
				return;
			}
			Colony colony;
			// A null reader means no saved data: the colony with the nearest banner within 200 is
			// adopted and a warning is logged; if none is in range, no entity is created.
			if (reader == null)
			{
				if (!ServerManager.ColonyTracker.TryGetNearRecovery(blockPosition, 200, out colony, out int _))
				{
					return;
				}
				Log.WriteWarning(string.Format("Loading trap with no colony attached at {0}, recovering colony {1}", blockPosition, colony.Name));
			}
			else
			{
				// Saved layout is colony ID then ammo, both variable-length ints; saved ammo
				// overrides the variant's initial ammo, and an unknown colony ID leaves colony
				// null so nothing is added.
				colony = ServerManager.ColonyTracker.Get(new ColonyID(reader.ReadVariableInt()));
				ammo = reader.ReadVariableInt();
			}
			if (colony != null)
			{
				chunk.GetOrAllocateEntities().Add(blockPosition, new TrapEntity(colony, config, ammo));
			}
		}

		/// <summary>
		/// Landmark settings bound to every trap variant type; the trap block itself is not
		/// accessible, while its neighbours, lower neighbours and top are.
		/// </summary>
		public class TrapLandmarkSettings : ILandmarkSettings
		{
			public TrapTracker Tracker;

			public string Name { get; set; }

			public bool AllowSelfAccess => false;

			public bool AllowNeighbourAccess => true;

			public bool AllowLowNeighbourAccess => true;

			public bool AllowTopAccess => true;

			public IEnumerable<ItemTypes.ItemType> GetItemTypesToBindTo() => Tracker.TypesToRegister;
		}

		public class Callbacks : ModLoaderInterfaces.IAfterItemTypesDefined, ModLoaderInterfaces.IModCallbackConsumer
		{
			/// <summary>
			/// Runs after the server manager trackers exist and before the job registration
			/// callback it provides for, so the landmark manager and entity callbacks are ready.
			/// </summary>
			[ModLoader.ModCallback("trap_register")]
			[ModLoader.ModCallbackDependsOn("create_servermanager_trackers")]
			[ModLoader.ModCallbackProvidesFor("welremex.blocknpcs.registerjobs")]
			public void AfterItemTypesDefined()
			{
				TrapTracker tracker = new TrapTracker();
				Dictionary<string, TrapConfig> configs = new Dictionary<string, TrapConfig>();
				// Iterates a snapshot list of all item types rather than the live dictionary
				// values.
				foreach (ItemTypes.ItemType type in ItemTypes._TypeByUShort.Values.ToList())
				{
					if (!type.HasBehaviour(BEHAVIOUR, out JObject node))
					{
						continue;
					}
					try
					{
						// Every type sharing a trapName fills in the same config, so the three
						// variants may be defined in any order.
						string trapName = node.Value<string>("trapName");
						if (!configs.TryGetValue(trapName, out TrapConfig config))
						{
							configs[trapName] = config = new TrapConfig { TrapName = trapName };
						}
						// Any trapPart other than "loaded" or "partial", including a missing one,
						// marks the empty variant, and only that variant reads the trapConfig
						// settings.
						switch (node.Value<string>("trapPart"))
						{
							case "loaded":
								config.TrapLoadedType = type.ItemIndex;
								break;
							case "partial":
								config.TrapPartialType = type.ItemIndex;
								break;
							default:
								JObject settings = (JObject)node["trapConfig"];
								config.TrapEmptyType = type.ItemIndex;
								// With no ammoType the ammo type stays 0.
								config.AmmoType = settings.TryGetValue("ammoType", out JToken ammo) ? ItemTypes.GetType(ammo.Value<string>()).ItemIndex : (ushort)0;
								config.AmmoMax = settings.GetAsOrDefault("ammoMax", 1);
								config.Damage = settings.GetAsOrDefault("damage", 0f);
								config.ReloadTimeSeconds = settings.GetAsOrDefault("reloadTime", 0f);
								config.HitSpeedMultiplier = settings.GetAsOrDefault("hitSpeedMultiplier", 1f);
								config.Filter = settings.TryGetValue("filter", out JToken filter) ? filter.ValueEnum<Monsters.MonsterTracker.EMonsterFilter>() : Monsters.MonsterTracker.EMonsterFilter.Any;
								config.Range = settings.GetAsOrDefault("range", 1);
								// Style picks the trap's facing as a unit vector; "Floor", a
								// missing style or any unknown style faces up (0, 1, 0).
								config.Direction = settings.GetAsOrDefault("style", "Floor") switch
								{
									"SidewaysXP" => new Vector3Int(1, 0, 0),
									"SidewaysXN" => new Vector3Int(-1, 0, 0),
									"SidewaysZP" => new Vector3Int(0, 0, 1),
									"SidewaysZN" => new Vector3Int(0, 0, -1),
									_ => new Vector3Int(0, 1, 0)
								};
								break;
						}
					}
					catch (Exception e)
					{
						// A bad entry is logged and skipped, but fields already assigned to its
						// config before the failure are kept.
						Log.WriteException("Error parsing trap config for type " + type.Name, e);
					}
				}
				// A trap name with no empty-variant entry still gets a config, but its ammo,
				// damage, range and direction are never read from JSON.
				tracker.Configs.AddRange(configs.Values);
				tracker.TrapLandmark = ServerManager.PathingManager.LandmarkManager.RegisterLandmark(new TrapLandmarkSettings
				{
					Tracker = tracker,
					Name = BEHAVIOUR
				});
				ServerManager.BlockEntityCallbacks.RegisterEntityManager(new TrapTracker[] { tracker });
			}
		}
	}
}
