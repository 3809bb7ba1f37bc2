/*
 * Gathers NPC deaths for one colony inside a colony group, keeping type, reason and time for up to
 * 100 deaths; later deaths only increment ExcessDeaths. CreateNotification builds an instance and
 * registers it with the server-wide notification manager, which assigns the ID and marks it dirty.
 * RecordDeaths appends entries. CreateSaveJSON and LoadNotification round-trip the data as JSON
 * with "cid", "excess" and "deaths" keys, and SerializeToCompletePackage writes the network form.
 * The nested Callbacks class registers LoadNotification under "npc_died2" so saved notifications
 * of this type are rebuilt on load.
 */
using System;
using System.Collections.Generic;
using Shared.Notifications;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using static TimeCycle;

using static Shared.Notifications.NPCDeath;
using static ModLoader;
using ModLoaderInterfaces;

using NPC;

using Welremex;
using Welremex.Collections;

namespace Notifications
{
    public class NPCDeathNotification : INotification
    {
        public NotificationID ID { get; private set; }
        public ColonyGroupID ColonyGroupID { get; private set; }
        public ColonyID ColonyID { get; private set; }
        public GameTimeSpan DateCreation { get; private set; }
        public GameTimeSpan DateEdit { get; set; }
        public GameTimeSpan Timeout { get; private set; }
        public string Type => NOTIFICATION_ID;
        /// <summary>
        /// Exposes the colony ID through the interface as a nullable. Here it always has a value,
        /// so ColonyNotificationManager's per-colony TryGetLast can match it.
        /// </summary>
        ColonyID? INotification.ColonyID => this.ColonyID;

        /// <summary>
        /// Starts unallocated. It is allocated with capacity 2 on the first recorded death, or
        /// sized to the saved array on load.
        /// </summary>
        public StructList<NPCDeath> Deaths;
        /// <summary>
        /// Deaths that arrived after Deaths reached MAX_ENTRIES. They are counted but not detailed.
        /// </summary>
        public int ExcessDeaths;

        public const int MAX_ENTRIES = 100;
        /// <summary>
        /// Must equal the loader key in Callbacks and the type string passed to TryGetLast.
        /// </summary>
        public const string NOTIFICATION_ID = "npc_died2";

        public static NPCDeathNotification CreateNotification(ColonyGroupID colonyGroupID, ColonyID colonyID)
        {
            NPCDeathNotification notification = new NPCDeathNotification();
            notification.ColonyGroupID = colonyGroupID;
            notification.ColonyID = colonyID;
            // Creation and edit times start equal. Timeout is a default GameTimeSpan.
            notification.DateCreation = notification.DateEdit = TimeCycle.TotalTime;
            notification.Timeout = new GameTimeSpan();

            // Registration assigns the ID, so it must happen before the caller enqueues
            // notification.ID.
            notification.ID = ServerManager.NotificationManager.RegisterNotification(notification);

            return notification;
        }
        public void RecordDeaths(NPCType type, EReason reason)
        {
            // For example, with 100 entries stored, the next death only raises ExcessDeaths from 0
            // to 1.
            if (Deaths.Count >= MAX_ENTRIES)
            {
                ExcessDeaths++;
                return;
            }

            NPCDeath death = new NPCDeath()
            {
                TimeOfDeath = TimeCycle.TotalTime,
                NPCType = type,
                Reason = reason
            };

            if (!Deaths.IsAllocated)
            {
                Deaths = new StructList<NPCDeath>(2);
            }
            Deaths.Add(death);
        }

        public JToken CreateSaveJSON()
        {
            // With no deaths recorded this returns null, even if ExcessDeaths is nonzero.
            if (Deaths.Count == 0)
                return null;
            JObject json = new JObject();

            var deaths = new JArray();
            json["deaths"] = deaths;
            json["cid"] = ColonyID.Value;
            json["excess"] = ExcessDeaths;

            for (int i = 0; i < Deaths.Count; i++)
            {
                ref NPCDeath death = ref Deaths.GetAt(i);
                // Reason is stored as a byte and the death time as game ticks under "firstDeath".
                deaths.Add(new JObject()
                {
                    {"npcType", death.NPCType.Type},
                    {"reason", (byte)death.Reason },
                    {"firstDeath", death.TimeOfDeath.Value.Ticks }
                });
            }

            return json;
        }
        public void SerializeToCompletePackage(ByteBuilder b)
        {
            // The header is type, ID, then creation, edit and timeout ticks. The body follows as
            // excess count, colony ID, death count, and per death the reason byte, NPC type and
            // time ticks. This order differs from the JSON.
            b.Write(Type);
            b.WriteVariable(ID.Value);
            b.WriteVariable(DateCreation.Value.Ticks);
            b.WriteVariable(DateEdit.Value.Ticks);
            b.WriteVariable(Timeout.Value.Ticks);

            b.WriteVariable(ExcessDeaths);
            b.WriteVariable(ColonyID.Value);
            b.WriteVariable(Deaths.Count);
            for (int i = 0; i < Deaths.Count; i++)
            {
                ref NPCDeath death = ref Deaths.GetAt(i);
                b.Write((byte)death.Reason);
                b.WriteVariable(death.NPCType.Type);
                b.WriteVariable(death.TimeOfDeath.Value.Ticks);
            }
        }

        /// <summary>
        /// Matches NotificationManager.NotificationLoader. "cid" and "excess" are read before any
        /// check that json is a JObject.
        /// </summary>
        public static INotification LoadNotification(NotificationID id, ColonyGroupID colonyID, GameTimeSpan dateCreation, GameTimeSpan dateEdit, GameTimeSpan timeout, JToken json)
        {
            NPCDeathNotification notification = new NPCDeathNotification();
            notification.ColonyGroupID = colonyID;
            notification.DateEdit = dateEdit;
            notification.DateCreation = dateCreation;
            notification.Timeout = timeout;
            notification.ID = id;
            notification.ColonyID = new ColonyID(json.Value<int>("cid"));
            notification.ExcessDeaths = json.Value<int>("excess");

            if (json is JObject root)
            {
                // The deaths list stays unallocated when "deaths" is missing, not an array, or
                // empty.
                if (root.TryGetValue("deaths", out JToken deaths) && deaths is JArray arr && arr.Count >= 1)
                {
                    notification.Deaths = new StructList<NPCDeath>(arr.Count);
                    for (int i = 0; i < arr.Count; i++)
                    {
                        // Entries that are not objects are skipped, so the loaded count can be
                        // lower than the array length.
                        if (arr[i] is JObject infoTokens)
                        {
                            NPCDeath death = new NPCDeath()
                            {
                                TimeOfDeath = GameTimeSpan.FromGameTicks(infoTokens.Value<long>("firstDeath")),
                                NPCType = new NPCType(infoTokens.Value<ushort>("npcType")),
                                Reason = (EReason)(byte)infoTokens.Value<int>("reason"),
                            };
                            notification.Deaths.Add(death);
                        }
                    }
                }
            }

            return notification;
        }

        /// <summary>
        /// Implements IRegisterNotificationLoaders. NotificationManager's constructor invokes that
        /// hook with its Loaders dictionary.
        /// </summary>
        class Callbacks : IRegisterNotificationLoaders
        {
            public void RegisterNotificationLoaders(Dictionary<string, NotificationManager.NotificationLoader> loaders)
            {
                loaders[NOTIFICATION_ID] = NPCDeathNotification.LoadNotification;
            }
        }
    }
}
