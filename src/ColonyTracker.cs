using System;
using System.Collections.Generic;
using System.Linq;
using BlockEntities.Implementations;
using Newtonsoft.Json.Linq;
using Welremex;
using Welremex.Collections;

/// <summary>
/// Owns every colony and colony group: ID-keyed maps for lookup, lists for ordered iteration, and
/// counters for new IDs. Load rebuilds everything from the world database in a fixed order: groups,
/// group statistics, colonies attached to their groups, then science and mod load callbacks. Save
/// writes groups, then colonies, back. Callbacks.OnUpdate ticks every group through Update.
/// </summary>
public class ColonyTracker
{
	public class Callbacks : ModLoaderInterfaces.IOnUpdate, ModLoaderInterfaces.IModCallbackConsumer
	{
		[ModLoader.ModCallback("welremex.server.colonytracker.update")]
		public void OnUpdate()
		{
			// Does nothing until ServerManager.ColonyTracker has been set.
			ServerManager.ColonyTracker?.Update();
		}
	}

	public Hashmap<ColonyID, Colony> ColoniesByID { get; } = new Hashmap<ColonyID, Colony>(16);

	public Hashmap<ColonyGroupID, ColonyGroup> ColonyGroupsByID { get; } = new Hashmap<ColonyGroupID, ColonyGroup>(16);

	/// <summary>
	/// Registration-ordered lists used for name lookup, recovery search, updates, saving and load
	/// counts.
	/// </summary>
	private readonly List<Colony> colonies = new List<Colony>();
	private readonly List<ColonyGroup> colonyGroups = new List<ColonyGroup>();
	/// <summary>
	/// Next IDs start at 1; Register raises them past any registered ID, so after loading colony 7
	/// the next new colony gets 8.
	/// </summary>
	private int nextColonyID = 1;
	private int nextColonyGroupID = 1;

	public Colony Get(ColonyID id)
	{
		return ColoniesByID.TryGetValue(id, out Colony colony) ? colony : null;
	}

	public ColonyGroup Get(ColonyGroupID id)
	{
		return ColonyGroupsByID.TryGetValue(id, out ColonyGroup group) ? group : null;
	}

	public bool TryGet(ColonyID id, out Colony colony)
	{
		return ColoniesByID.TryGetValue(id, out colony);
	}

	public bool TryGet(ColonyGroupID id, out ColonyGroup group)
	{
		return ColonyGroupsByID.TryGetValue(id, out group);
	}

	/// <summary>
	/// Case-insensitive linear search; the first match in registration order wins.
	/// </summary>
	public bool TryGet(string name, out Colony colony)
	{
		for (int i = 0; i < colonies.Count; i++)
		{
			if (string.Equals(colonies[i].Name, name, StringComparison.OrdinalIgnoreCase))
			{
				colony = colonies[i];
				return true;
			}
		}
		colony = null;
		return false;
	}

	/// <summary>
	/// Finds the colony whose closest banner is nearest, within maxDistance. For distances 150, 90
	/// and 250 with max 200, the colony at 90 wins. Ties keep the earlier colony because of the
	/// strict less-than. With no match, colony is null and distance stays int.MaxValue.
	/// </summary>
	public bool TryGetNearRecovery(Vector3Int position, int maxDistance, out Colony colony, out int distance)
	{
		colony = null;
		distance = int.MaxValue;
		for (int i = 0; i < colonies.Count; i++)
		{
			int next = colonies[i].Banners.GetClosestDistance(position);
			if (next <= maxDistance && next < distance)
			{
				distance = next;
				colony = colonies[i];
			}
		}
		return colony != null;
	}

	public Colony CreateNew(Players.Player owner, string name)
	{
		return CreateNew(owner, name, StarterPacks.Manager.PrimaryStockpileStart);
	}

	public Colony CreateNew(Players.Player owner, string name, StarterPacks.StarterPack pack)
	{
		// Both counters post-increment, so this colony and its new group take the current next
		// IDs.
		Colony colony = Colony.NewMain(new ColonyGroupID(nextColonyGroupID++), new ColonyID(nextColonyID++), name, pack, owner);
		colony.CreationDate = TimeCycle.TotalTime;
		ColonyGroup group = colony.ColonyGroup;
		// Group and colony are registered before the creation callbacks fire, so handlers can
		// already find them through Get.
		Register(group);
		Register(colony);
		owner.InternalAddColony(group);
		ModLoader.Callbacks.OnCreatedColonyGroup.Invoke(group);
		ModLoader.Callbacks.OnCreatedColony.Invoke(colony);
		owner.SendColonies();
		owner.RecalculateActiveColony();
		owner.SendHealthPacket();
		return colony;
	}

	/// <summary>
	/// Adds a colony to an existing group; only the colony ID counter advances.
	/// </summary>
	public Colony CreateNew(string name, ColonyGroup group)
	{
		Colony colony = Colony.NewMain(group, new ColonyID(nextColonyID++), name);
		colony.CreationDate = TimeCycle.TotalTime;
		Register(colony);
		ModLoader.Callbacks.OnCreatedColony.Invoke(colony);
		group.ResendFullDataToOwners();
		return colony;
	}

	private void Register(Colony colony)
	{
		ColoniesByID[colony.ColonyID] = colony;
		colonies.Add(colony);
		// Keeps the counter above every registered ID, including IDs read from disk.
		nextColonyID = System.Math.Max(nextColonyID, colony.ColonyID.Value + 1);
	}

	private void Register(ColonyGroup group)
	{
		ColonyGroupsByID[group.ColonyGroupID] = group;
		colonyGroups.Add(group);
		nextColonyGroupID = System.Math.Max(nextColonyGroupID, group.ColonyGroupID.Value + 1);
	}

	public void Update()
	{
		for (int i = 0; i < colonyGroups.Count; i++)
		{
			colonyGroups[i].Update();
		}
	}

	/// <summary>
	/// Groups must be registered before colonies, because each colony is attached through
	/// ColonyGroupsByID and dropped if its group is absent.
	/// </summary>
	public void Load()
	{
		Saving.WorldDB db = ServerManager.SaveManager.WorldDataBase;
		List<(ColonyGroup group, JObject json)> loadedGroups = new List<(ColonyGroup group, JObject json)>();
		foreach (Saving.WorldDB.ColonyGroupData data in db.ExtractColonyGroups().ToList())
		{
			ColonyGroup group = ColonyGroup.New(data.GroupID);
			group.MainColonyID = data.MainColonyID;
			group.ColonyPoints = data.Points;
			group.CreationDate = TimeCycle.GameTimeSpan.FromGameSeconds(data.CreationDateSeconds);
			// A group saved without JSON gets an empty object, so ReadGroupJSON and the load
			// callbacks always receive one.
			JObject json = data.Json ?? new JObject();
			ReadGroupJSON(group, json);
			Register(group);
			loadedGroups.Add((group, json));
		}
		foreach (Saving.WorldDB.ColonyGroupStats data in db.ExtractColonyGroupsStats().ToList())
		{
			using (ByteBuilder stats = data.Stats)
			{
				// Empty stats and stats for unknown groups are skipped; the using block disposes
				// the builder either way.
				if (stats.Length > 0 && ColonyGroupsByID.TryGetValue(data.GroupID, out ColonyGroup group))
				{
					using (ByteReader reader = ByteReader.Get(stats.Array, 0, stats.Length))
					{
						group.Statistics.DeserializeDisk(reader);
					}
				}
			}
		}
		List<(Colony colony, JObject json)> loadedColonies = new List<(Colony colony, JObject json)>();
		foreach (Saving.WorldDB.ColonyData data in db.ExtractColonies().ToList())
		{
			if (!ColonyGroupsByID.TryGetValue(data.ColonyGroupID, out ColonyGroup group))
			{
				Log.WriteWarning(string.Format("Colony {0} ({1}) belongs to missing colony group {2}; not loading it", data.Name, data.Index, data.ColonyGroupID.Value));
				continue;
			}
			Colony colony = Colony.Load(new ColonyID(data.Index), data.Name);
			colony.ColonyGroup = group;
			group.Colonies.Add(colony);
			// Creation date is read as game ticks, falling back to the group's creation date when
			// absent.
			long? creationTicks = data.Json.Value<long?>("creationdate");
			colony.CreationDate = creationTicks.HasValue ? TimeCycle.GameTimeSpan.FromGameTicks(creationTicks.Value) : group.CreationDate;
			colony.MonsterSpawnData = Monsters.ColonyMonsterData.CreateFromColonyJSON(data.Json);
			Register(colony);
			loadedColonies.Add((colony, data.Json));
		}
		// Science data and group callbacks run only after all colonies are attached, so handlers
		// see each group's full colony list.
		for (int i = 0; i < loadedGroups.Count; i++)
		{
			loadedGroups[i].group.ScienceData.LoadJSON(loadedGroups[i].json["science"] as JObject);
			ModLoader.Callbacks.OnLoadingColonyGroup.Invoke(loadedGroups[i].group, loadedGroups[i].json);
		}
		for (int i = 0; i < loadedColonies.Count; i++)
		{
			ModLoader.Callbacks.OnLoadingColony.Invoke(loadedColonies[i].colony, loadedColonies[i].json);
		}
		Log.Write(string.Format("Loaded {0} colonies in {1} colony groups", colonies.Count, colonyGroups.Count));
	}

	/// <summary>
	/// Skips saving when there is no save manager or world database.
	/// </summary>
	public void Save()
	{
		Saving.WorldDB db = ServerManager.SaveManager?.WorldDataBase;
		if (db == null)
		{
			return;
		}
		for (int i = 0; i < colonyGroups.Count; i++)
		{
			ColonyGroup group = colonyGroups[i];
			JObject json = WriteGroupJSON(group);
			// Mods may add fields to the group JSON before it is written.
			ModLoader.Callbacks.OnSavingColonyGroup.Invoke(group, json);
			using (ByteBuilder stats = ByteBuilder.Get())
			{
				group.Statistics.SerializeDisk(stats);
				db.SaveColonyGroup(group.ColonyGroupID, json, group.ColonyPoints, group.CreationDate.SecondsFloored, group.MainColonyID, stats);
			}
		}
		for (int i = 0; i < colonies.Count; i++)
		{
			Colony colony = colonies[i];
			// Creation date is stored as ticks, the form Load reads back through FromGameTicks.
			JObject json = new JObject
			{
				{ "creationdate", colony.CreationDate.Value.Ticks }
			};
			colony.MonsterSpawnData.SerializeToColonyJSON(json);
			ModLoader.Callbacks.OnSavingColony.Invoke(colony, json);
			db.SaveColony(colony.ColonyID.Value, colony.Name, json, colony.ColonyGroup.ColonyGroupID);
		}
	}

	/// <summary>
	/// Builds group JSON: owners as int player IDs, stockpile as [type, amount] pairs, the numeric
	/// limits, difficulty, and science only when SaveJSON reports data.
	/// </summary>
	private static JObject WriteGroupJSON(ColonyGroup group)
	{
		JArray owners = new JArray();
		for (int i = 0; i < group.Owners.Count; i++)
		{
			owners.Add(group.Owners.GetAt(i).ID.ID.ID);
		}
		JArray stockpile = new JArray();
		for (int i = 0; i < group.Stockpile.Items.Count; i++)
		{
			stockpile.Add(new JArray((int)group.Stockpile.Items.GetKeyAtIndex(i), group.Stockpile.Items.GetValueAtIndex(i)));
		}
		JObject json = new JObject
		{
			{ "owners", owners },
			{ "stockpile", stockpile },
			{ "sanctifiedpoints", group.SanctifiedPoints },
			{ "colonistcap", group.ColonistCap },
			{ "buildersizelimit", group.BuilderSizeLimit },
			{ "diggersizelimit", group.DiggerSizeLimit },
			{ "npchealthmax", group.NPCHealthMax },
			{ "healthmax", group.HealthMax },
			{ "healthregenmax", group.HealthRegenMax },
			{ "healthregenspeed", group.HealthRegenSpeed },
			{ "bannersaferadius", group.BannerSafeRadius }
		};
		group.DifficultySetting.SerializeToColonyJSON(json);
		if (group.ScienceData.SaveJSON(out JObject science))
		{
			json["science"] = science;
		}
		return json;
	}

	private static void ReadGroupJSON(ColonyGroup group, JObject json)
	{
		if (json["owners"] is JArray owners)
		{
			for (int i = 0; i < owners.Count; i++)
			{
				// Owners not found in the player database are silently dropped.
				if (Players.PlayerDatabase.TryGetValue(new Players.PlayerIDShort(owners[i].Value<int>()), out Players.Player player))
				{
					group.Owners.Add(player);
					player.InternalAddColony(group);
				}
			}
		}
		if (json["stockpile"] is JArray stockpile)
		{
			for (int i = 0; i < stockpile.Count; i++)
			{
				group.Stockpile.Add(stockpile[i][0].Value<ushort>(), stockpile[i][1].Value<int>());
			}
		}
		// Missing keys keep the group's current values.
		group.SanctifiedPoints = json.Value<int?>("sanctifiedpoints") ?? group.SanctifiedPoints;
		group.ColonistCap = json.Value<int?>("colonistcap") ?? group.ColonistCap;
		group.BuilderSizeLimit = json.Value<int?>("buildersizelimit") ?? group.BuilderSizeLimit;
		group.DiggerSizeLimit = json.Value<int?>("diggersizelimit") ?? group.DiggerSizeLimit;
		group.NPCHealthMax = json.Value<float?>("npchealthmax") ?? group.NPCHealthMax;
		group.HealthMax = json.Value<float?>("healthmax") ?? group.HealthMax;
		group.HealthRegenMax = json.Value<float?>("healthregenmax") ?? group.HealthRegenMax;
		group.HealthRegenSpeed = json.Value<float?>("healthregenspeed") ?? group.HealthRegenSpeed;
		// Unlike the keys above, a missing bannersaferadius resets to 0.
		group.BannerSafeRadius = json.Value<int?>("bannersaferadius") ?? 0;
		group.DifficultySetting = new Difficulty.ColonyGroupDifficulty(json, ServerManager.ServerSettings.DifficultyOptions);
	}
}
