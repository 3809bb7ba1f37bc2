/*
 * Keeps per-colony-group job settings: recipe output limits and priorities keyed by group, NPC
 * type and config index. LoadGlobal fills the in-memory map from the world database. ProcessAction
 * applies a client edit, saves it and broadcasts it. GroupEntry values are replaced, not mutated:
 * each edit builds a new entry with a copied dictionary, then swaps it into the map. That way the
 * shared Default entry and any entry a reader already holds stay unchanged.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using NPC;
using Recipes;
using Shared.Networking;
using Welremex;

public class JobConfigManager
{
	private readonly ConcurrentDictionary<JobConfigKey, GroupEntry> groups = new ConcurrentDictionary<JobConfigKey, GroupEntry>();

	public GroupEntry GetGroup(JobConfigKey key)
	{
		// Keys with no stored settings share GroupEntry.Default, which holds empty limit and
		// priority maps.
		return groups.TryGetValue(key, out GroupEntry entry) ? entry : GroupEntry.Default;
	}

	public void LoadGlobal()
	{
		// The map is cleared before reloading, so entries that exist only in memory are dropped.
		groups.Clear();
		foreach (Saving.WorldDB.GlobalJobData data in ServerManager.SaveManager.WorldDataBase.ExtractGlobalJobConfigs())
		{
			JobConfigKey key = new JobConfigKey(new ColonyGroupID(data.colonyGroupID), new NPCType(data.npcTypeID), data.configIndex);
			groups[key] = GroupEntry.FromJSON(data.setting as JObject);
		}
	}

	public void ProcessAction(Players.Player sender, ColonyGroup group, ByteReader data)
	{
		// Edits from a player who does not own the group are dropped before anything is read past
		// the group.
		if (group == null || !sender.OwnsColony(group))
		{
			return;
		}
		ELimitsActionType action = (ELimitsActionType)data.ReadU8();
		NPCType npcType = new NPCType(data.ReadVariableUShort());
		ushort configIndex = data.ReadVariableUShort();
		JobConfigKey key = new JobConfigKey(group.ColonyGroupID, npcType, configIndex);
		GroupEntry entry = GetGroup(key);
		switch (action)
		{
			case ELimitsActionType.SetLimit:
				// C# evaluates arguments left to right, so the wire order here is the recipe key
				// first, then the value. The same holds for SetPriority.
				entry = entry.WithLimit(new RecipeKey(data.ReadVariableUInt()), data.ReadVariableInt());
				break;
			case ELimitsActionType.SetPriority:
				entry = entry.WithPriority(new RecipeKey(data.ReadVariableUInt()), data.ReadVariableInt());
				break;
			case ELimitsActionType.SetJobGroup:
				entry = GroupEntry.Read(data);
				break;
			case ELimitsActionType.DeleteGroup:
				// Deleting removes the entry from memory and the database, and only the sender is
				// told, with the default entry.
				groups.TryRemove(key, out _);
				ServerManager.SaveManager.WorldDataBase.RemoveJobConfig(group.ColonyGroupID.Value, npcType.Type, configIndex);
				SendGroup(sender, key, GroupEntry.Default);
				return;
			case ELimitsActionType.RequestJobGroup:
				SendGroup(sender, key, entry);
				return;
			default:
				Log.WriteWarning(string.Format("Unexpected limits action {0} from {1}", action, sender.Name));
				return;
		}
		// Every change reaching here is stored, written to the database as JSON, and then sent to
		// each owner of the group.
		groups[key] = entry;
		ServerManager.SaveManager.WorldDataBase.InsertJobConfig(group.ColonyGroupID.Value, npcType.Type, configIndex, entry.ToJSON());
		for (int i = 0; i < group.Owners.Count; i++)
		{
			SendGroup(group.Owners.GetAt(i), key, entry);
		}
	}

	private static void SendGroup(Players.Player player, JobConfigKey key, GroupEntry entry)
	{
		// Players whose connection is not ready get nothing. Their view is updated only on a later
		// send, such as a RequestJobGroup.
		if (!player.IsConnectionReady)
		{
			return;
		}
		using (ByteBuilder builder = ByteBuilder.Get())
		{
			builder.Write(ClientMessageType.ReceiveRequestedRecipeGroup);
			builder.WriteVariable(key.NPCType.Type);
			builder.WriteVariable(key.ConfigIndex);
			entry.Write(builder);
			NetworkWrapper.Send(builder, player);
		}
	}

	public class GroupEntry
	{
		/// <summary>
		/// Shared fallback for keys without settings. Its dictionaries are never written, because
		/// WithLimit and WithPriority copy before changing.
		/// </summary>
		public static readonly GroupEntry Default = new GroupEntry(new Dictionary<RecipeKey, int>(), new Dictionary<RecipeKey, int>());

		private readonly Dictionary<RecipeKey, int> limits;
		private readonly Dictionary<RecipeKey, int> priorities;

		private GroupEntry(Dictionary<RecipeKey, int> limits, Dictionary<RecipeKey, int> priorities)
		{
			this.limits = limits;
			this.priorities = priorities;
		}

		public int GetResultLimit(RecipeKey key, int defaultLimit)
		{
			return limits.TryGetValue(key, out int limit) ? limit : defaultLimit;
		}

		public int GetPriority(RecipeKey key, int defaultPriority)
		{
			return priorities.TryGetValue(key, out int priority) ? priority : defaultPriority;
		}

		public GroupEntry WithLimit(RecipeKey key, int limit)
		{
			// Only the changed dictionary is copied, and the other is shared. With limits {A:5},
			// WithLimit(B, 10) returns an entry with limits {A:5, B:10}, and this entry still has
			// {A:5}.
			GroupEntry copy = new GroupEntry(new Dictionary<RecipeKey, int>(limits), priorities);
			copy.limits[key] = limit;
			return copy;
		}

		public GroupEntry WithPriority(RecipeKey key, int priority)
		{
			GroupEntry copy = new GroupEntry(limits, new Dictionary<RecipeKey, int>(priorities));
			copy.priorities[key] = priority;
			return copy;
		}

		public static GroupEntry Read(ByteReader data)
		{
			// Argument order makes limits read before priorities, matching the order in Write.
			return new GroupEntry(ReadValues(data), ReadValues(data));
		}

		public void Write(ByteBuilder builder)
		{
			WriteValues(builder, limits);
			WriteValues(builder, priorities);
		}

		public JObject ToJSON()
		{
			return new JObject
			{
				{ "limits", ValuesToJSON(limits) },
				{ "priorities", ValuesToJSON(priorities) }
			};
		}

		public static GroupEntry FromJSON(JObject json)
		{
			// A null JSON object or a missing section gives an empty dictionary, so bad saved data
			// loads as having no settings.
			return new GroupEntry(ValuesFromJSON(json?["limits"] as JObject), ValuesFromJSON(json?["priorities"] as JObject));
		}

		private static Dictionary<RecipeKey, int> ReadValues(ByteReader data)
		{
			int count = data.ReadVariableInt();
			Dictionary<RecipeKey, int> values = new Dictionary<RecipeKey, int>();
			for (int i = 0; i < count; i++)
			{
				RecipeKey key = new RecipeKey(data.ReadVariableUInt());
				values[key] = data.ReadVariableInt();
			}
			return values;
		}

		private static void WriteValues(ByteBuilder builder, Dictionary<RecipeKey, int> values)
		{
			// Wire format per dictionary: the count, then each pair as the recipe index and the
			// value, both variable-length.
			builder.WriteVariable(values.Count);
			foreach (KeyValuePair<RecipeKey, int> pair in values)
			{
				builder.WriteVariable(pair.Key.Index);
				builder.WriteVariable(pair.Value);
			}
		}

		private static JObject ValuesToJSON(Dictionary<RecipeKey, int> values)
		{
			JObject json = new JObject();
			foreach (KeyValuePair<RecipeKey, int> pair in values)
			{
				Recipe recipe = pair.Key.Recipe;
				// Recipes whose key no longer resolves to a recipe are left out of the saved JSON,
				// which is keyed by recipe name.
				if (recipe != null)
				{
					json[recipe.Name] = pair.Value;
				}
			}
			return json;
		}

		private static Dictionary<RecipeKey, int> ValuesFromJSON(JObject json)
		{
			Dictionary<RecipeKey, int> values = new Dictionary<RecipeKey, int>();
			if (json == null)
			{
				return values;
			}
			foreach (KeyValuePair<string, JToken> pair in json)
			{
				// Names that no longer match a recipe are logged and skipped, not kept.
				if (RecipeKey.TryGetKey(pair.Key, out RecipeKey key))
				{
					values[key] = pair.Value.Value<int>();
				}
				else
				{
					Log.WriteWarning("Ignoring job setting for unknown recipe " + pair.Key);
				}
			}
			return values;
		}
	}
}
