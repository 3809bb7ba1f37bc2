/*
 * Acts as the server-wide entry point for notifications. It owns the NotificationDatabase and a
 * table of loaders keyed by notification type string, filled at construction through the
 * RegisterNotificationLoaders mod callback. Registration, lookup, removal, dirty marking and
 * saving are forwarded to the database. It also answers a player's colony switch with that
 * colony's notification list, and dispatches client notification actions to the owning colony's
 * ColonyNotificationManager. LoadNotification turns stored data back into objects by type.
 */
using System;
using System.Collections.Generic;

using Welremex;
using static Players;

using Shared;
using Shared.Networking;
using Shared.Notifications;

using Newtonsoft.Json.Linq;

using Recipes;
using NPC;
using Science;
using Random = System.Random;

using static Shared.Notifications.NPCDeath;
using static TimeCycle;

namespace Notifications
{
    public class NotificationManager
    {
        /// <summary>
        /// A struct field whose methods are called on the field itself, so NextID and the dirty set
        /// persist.
        /// </summary>
        public NotificationDatabase Notifications;
        public Dictionary<string, NotificationLoader> Loaders;

        public NotificationManager()
        {
            this.Notifications.Initialize();
            Loaders = new Dictionary<string, NotificationLoader>();
            // Every IRegisterNotificationLoaders implementer, such as
            // NPCDeathNotification.Callbacks, adds its loader here during construction.
            ModLoader.Callbacks.RegisterNotificationLoaders.Invoke(Loaders);
        }

        public NotificationID RegisterNotification(INotification notification)
        {
            return Notifications.RegisterNotification(notification);
        }

        public void RegisterNotificationFromLoad(INotification notification)
        {
            this.Notifications.RegisterNotificationFromLoad(notification);
        }

        public bool TryGet(NotificationID id, out INotification notification)
        {
            return Notifications.TryGet(id, out notification);
        }

        public INotification Get(NotificationID id)
        {
            return Notifications.GetNotification(id);
        }

        public bool Remove(NotificationID id)
        {
            return Notifications.Remove(id);
        }

        public void SetDirty(NotificationID id)
        {
            Notifications.SetDirty(id);
        }

        public void Serialize(Saving.WorldDB worldDB)
        {
            Notifications.Serialize(worldDB);
        }

        public void SendOnColonyChange(Player player, ColonyGroup next)
        {
            if (player.IsConnectionReady)
            {
                // With no next colony, it sends a NotificationUpdate whose only payload is a
                // single variable-length 0, instead of a group ID and list.
                if (next == null)
                {
                    using (ByteBuilder builder = ByteBuilder.Get())
                    {
                        builder.Write(ClientMessageType.NotificationUpdate);
                        builder.WriteVariable(0);
                        NetworkWrapper.Send(builder, player);
                    }
                }
                else
                {
                    next.NotificationManager.SendFullUpdateTo(player);
                }
            }
        }

        public void OnAction(Player sender, ByteReader data)
        {
            // The first byte selects the action. Delete then expects the group ID and notification
            // ID as variable-length ints.
            ENotificationActionType action = (ENotificationActionType)data.ReadU8();
            switch (action)
            {
                case ENotificationActionType.DeleteNotification:
                    OnPlayerRequestDelete(
                        sender,
                        new ColonyGroupID(data.ReadVariableInt()),
                        new NotificationID(data.ReadVariableInt())
                    );
                    break;
                default:
                    // Unknown actions are logged and their remaining bytes are not read.
                    Log.WriteError($"Unexpected {nameof(ENotificationActionType)}: {action}");
                    break;
            }
        }

        public void OnPlayerRequestDelete(Player player, ColonyGroupID colonyID, NotificationID notificationID)
        {
            // Requests for a colony group the player does not own are dropped without a reply.
            if (player.OwnsColony(colonyID, out ColonyGroup colony))
            {
                colony.NotificationManager.OnPlayerRequestDelete(notificationID);
            }
        }

        public INotification LoadNotification(string type, NotificationID id, ColonyGroupID colonyID, GameTimeSpan dateCreation, GameTimeSpan dateEdit, GameTimeSpan timeout, JToken json)
        {
            // Unknown types produce a warning and null rather than an exception.
            if (Loaders.TryGetValue(type, out NotificationLoader loader))
            {
                return loader(id, colonyID, dateCreation, dateEdit, timeout, json);
            }
            Log.WriteWarning("Unexpected notification type " + type + ", discarding it");
            return null;
        }

        /// <summary>
        /// Signature every registered loader must match; NPCDeathNotification.LoadNotification is
        /// one.
        /// </summary>
        public delegate INotification NotificationLoader(NotificationID id, ColonyGroupID colonyID, GameTimeSpan dateCreation, GameTimeSpan dateEdit, GameTimeSpan timeout, JToken json);
    }
}
