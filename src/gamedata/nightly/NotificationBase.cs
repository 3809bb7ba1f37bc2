/*
 * Keeps two kinds of notification for a colony group, each a list of timestamped entries: science
 * keys that finished, and siege mode switches for one colony. Each kind is made by a static
 * factory that stamps the creation and edit times with the current game time, then registers the
 * notification with the notification manager to get its ID. Later calls append entries. Entries
 * leave in two shapes, a JSON object for saving and a binary package written into a ByteBuilder. A
 * nested Callbacks class maps each type string to its LoadNotification, which reads back the JSON
 * keys that CreateSaveJSON writes.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Notifications;
using Welremex;
using Welremex.Collections;
using Science;
using Shared.Notifications;

namespace Notifications
{
	public class ResearchCompletedNotification : INotification
	{
		public struct Entry
		{
			public ScienceKey Key;
			public TimeCycle.GameTimeSpan Date;
		}

		public ColonyGroupID ColonyGroupID { get; private set; }

		public TimeCycle.GameTimeSpan DateCreation { get; private set; }
		public TimeCycle.GameTimeSpan DateEdit { get; set; }
		public NotificationID ID { get; private set; }
		/// <summary>
		/// Stays unallocated until CompletedScience or LoadNotification creates it, and holds at
		/// most one entry per science index, in completion order.
		/// </summary>
		public StructList<Entry> Entries;

		public TimeCycle.GameTimeSpan Timeout { get; private set; }
		public string Type { get { return "science_done"; } }

		/// <summary>
		/// Returns null through the interface, so the notification belongs to the whole group and
		/// not to one colony.
		/// </summary>
		System.Nullable<ColonyID> INotification.ColonyID { get { return null; } }

		private class Callbacks : ModLoaderInterfaces.IRegisterNotificationLoaders, ModLoaderInterfaces.IModCallbackConsumer
		{
			public void RegisterNotificationLoaders(System.Collections.Generic.Dictionary<string, NotificationManager.NotificationLoader> loaders)
			{
				loaders["science_done"] = ResearchCompletedNotification.LoadNotification;
			}
		}

		public static ResearchCompletedNotification CreateNotification(ColonyGroupID colonyID)
		{
			ResearchCompletedNotification notif = new ResearchCompletedNotification();
			notif.ColonyGroupID = colonyID;
			notif.DateEdit = notif.DateCreation = TimeCycle.TotalTime;
			notif.Timeout = new TimeCycle.GameTimeSpan();
			// Registration comes last, after every field is set, and supplies the ID.
			notif.ID = ServerManager.NotificationManager.RegisterNotification(notif);
			return notif;
		}

		public void CompletedScience(ScienceKey key)
		{
			if (!Entries.IsAllocated)
				Entries = new StructList<Entry>(4);

			// A linear check by Key.Index ignores a science key that is already recorded, so the
			// first completion date is the one kept.
			for (int i = 0; i < Entries.Count; i++)
				if (Entries.GetAt(i).Key.Index == key.Index)
					return;

			Entries.Add(new Entry { Key = key, Date = TimeCycle.TotalTime });
		}

		public JToken CreateSaveJSON()
		{
			// A notification with no entries saves as null, not as an empty object.
			if (Entries.Count == 0)
				return null;

			JObject root = new JObject();

			JArray entryRoot = new JArray();
			root["keys"] = entryRoot;

			for (int i = 0; i < Entries.Count; i++)
			{
				// Each entry becomes its index and raw date ticks, for example {"idx": 12, "date":
				// 5000}, the two names LoadNotification reads.
				entryRoot.Add(new JObject
				{
					{ "idx", Entries.GetAt(i).Key.Index },
					{ "date", Entries.GetAt(i).Date.Value.Ticks }
				});
			}

			return root;
		}

		public void SerializeToCompletePackage(ByteBuilder b)
		{
			b.Write(this.Type);

			// Field order is ID, creation, edit, timeout, then the count and an index/ticks pair
			// per entry; a reader must consume them in exactly this order.
			b.WriteVariable(this.ID.Value);
			b.WriteVariable(this.DateCreation.Value.Ticks);
			b.WriteVariable(this.DateEdit.Value.Ticks);
			b.WriteVariable(this.Timeout.Value.Ticks);

			b.WriteVariable(Entries.Count);
			for (int i = 0; i < Entries.Count; i++)
			{
				b.WriteVariable(Entries.GetAt(i).Key.Index);
				b.WriteVariable(Entries.GetAt(i).Date.Value.Ticks);
			}
		}

		public static INotification LoadNotification(NotificationID id, ColonyGroupID colonyID, TimeCycle.GameTimeSpan dateCreation, TimeCycle.GameTimeSpan dateEdit, TimeCycle.GameTimeSpan timeout, Newtonsoft.Json.Linq.JToken json)
		{
			ResearchCompletedNotification notif = new ResearchCompletedNotification();
			notif.ColonyGroupID = colonyID;
			notif.DateEdit = dateEdit;
			notif.DateCreation = dateCreation;
			notif.Timeout = timeout;
			notif.ID = id;

			JToken inner;
			// If the keys array is missing or not an array, Entries stays unallocated. Elements
			// that are not objects are skipped, so Entries can end up shorter than the array.
			if (json is JObject root && root.TryGetValue("keys", out inner) && inner is JArray innerArray)
			{
				if (innerArray.Count >= 1)
				{
					notif.Entries = new StructList<Entry>(innerArray.Count);
					for (int i = 0; i < innerArray.Count; i++)
						if (innerArray[i] is JObject entry)
							notif.Entries.Add(new Entry { Date = TimeCycle.GameTimeSpan.FromGameTicks(entry.Value<long>("date")), Key = new ScienceKey(entry.Value<uint>("idx")) });
				}
			}

			return notif;
		}
	}

	public class SiegeModeNotification : INotification
	{
		/// <summary>
		/// Caps the recorded switches; once the list is full, the oldest switch is dropped before
		/// each new one is added.
		/// </summary>
		private const int MAX_ENTRIES = 100;

		public struct SiegeMode
		{
			public bool NewStateEnabled;
			public TimeCycle.GameTimeSpan Time;
		}

		public ColonyGroupID ColonyGroupID { get; private set; }

		public ColonyID ColonyID { get; private set; }
		public TimeCycle.GameTimeSpan DateCreation { get; private set; }
		public TimeCycle.GameTimeSpan DateEdit { get; set; }
		public NotificationID ID { get; private set; }
		public StructList<SiegeMode> SiegeModes;
		public TimeCycle.GameTimeSpan Timeout { get; private set; }
		public string Type => NOTIFICATION_ID;
		public const string NOTIFICATION_ID = "siege_mode2";

		/// <summary>
		/// Unlike research, this notification names a single colony inside the group.
		/// </summary>
		System.Nullable<ColonyID> INotification.ColonyID { get { return this.ColonyID; } }

		private class Callbacks : ModLoaderInterfaces.IRegisterNotificationLoaders, ModLoaderInterfaces.IModCallbackConsumer
		{
			public void RegisterNotificationLoaders(Dictionary<string, NotificationManager.NotificationLoader> loaders)
			{
				loaders[NOTIFICATION_ID] = SiegeModeNotification.LoadNotification;
			}
		}

		public static SiegeModeNotification CreateNotification(ColonyGroupID colonyGroupID, ColonyID colonyID)
		{
			SiegeModeNotification notif = new SiegeModeNotification();
			notif.ColonyGroupID = colonyGroupID;
			notif.ColonyID = colonyID;
			notif.DateEdit = notif.DateCreation = TimeCycle.TotalTime;
			notif.Timeout = new TimeCycle.GameTimeSpan();
			notif.ID = ServerManager.NotificationManager.RegisterNotification(notif);
			return notif;
		}

		public void RecordSiegeMode(bool newState)
		{
			SiegeMode newStateInst = new SiegeMode { NewStateEnabled = newState, Time = TimeCycle.TotalTime };
			// The first record allocates room for 2. At 100 entries, RemoveAt(0) drops the oldest
			// and the Add brings the count back to 100.
			if (!SiegeModes.IsAllocated)
				SiegeModes = new StructList<SiegeMode>(2);
			else if (SiegeModes.Count >= MAX_ENTRIES)
				SiegeModes.RemoveAt(0);

			SiegeModes.Add(newStateInst);
		}

		public JToken CreateSaveJSON()
		{
			if (SiegeModes.Count == 0)
				return null;

			JObject root = new JObject();

			JArray entryRoot = new JArray();
			root["states"] = entryRoot;
			// cid is saved next to the states because LoadNotification rebuilds ColonyID from it.
			root["cid"] = ColonyID.Value;

			for (int i = 0; i < SiegeModes.Count; i++)
			{
				ref SiegeMode cState = ref SiegeModes.GetAt(i);
				entryRoot.Add(new JObject
				{
					{ "time", cState.Time.Value.Ticks },
					{ "state", cState.NewStateEnabled }
				});
			}

			return root;
		}

		public void SerializeToCompletePackage(ByteBuilder b)
		{
			b.Write(Type);

			b.WriteVariable(ID.Value);
			b.WriteVariable(DateCreation.Value.Ticks);
			b.WriteVariable(DateEdit.Value.Ticks);
			b.WriteVariable(Timeout.Value.Ticks);

			// ColonyID comes after the shared header. Each state writes its flag before its ticks,
			// the reverse of the JSON order.
			b.WriteVariable(ColonyID.Value);
			b.WriteVariable(SiegeModes.Count);
			for (int i = 0; i < SiegeModes.Count; i++)
			{
				ref SiegeMode cState = ref SiegeModes.GetAt(i);
				b.Write(cState.NewStateEnabled);
				b.WriteVariable(cState.Time.Value.Ticks);
			}
		}

		public static INotification LoadNotification(NotificationID id, ColonyGroupID colonyID, TimeCycle.GameTimeSpan dateCreation, TimeCycle.GameTimeSpan dateEdit, TimeCycle.GameTimeSpan timeout, JToken json)
		{
			SiegeModeNotification notif = new SiegeModeNotification();
			notif.ColonyGroupID = colonyID;
			notif.DateEdit = dateEdit;
			notif.DateCreation = dateCreation;
			notif.Timeout = timeout;
			notif.ID = id;
			// cid is read from the JSON before the states array is checked, so it is needed even
			// when no states were saved.
			notif.ColonyID = new ColonyID(json.Value<int>("cid"));

			JToken inner;
			if (json is JObject root && root.TryGetValue("states", out inner) && inner is JArray innerArray)
			{
				if (innerArray.Count >= 1)
				{
					notif.SiegeModes = new StructList<SiegeMode>(innerArray.Count);
					for (int i = 0; i < innerArray.Count; i++)
						if (innerArray[i] is JObject entry)
							notif.SiegeModes.Add(new SiegeMode { NewStateEnabled = entry.Value<bool>("state"), Time = TimeCycle.GameTimeSpan.FromGameTicks(entry.Value<long>("time")) });
				}
			}

			return notif;
		}
	}
}
