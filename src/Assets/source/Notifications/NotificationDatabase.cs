/*
 * Maps notification IDs to notification objects, hands out increasing IDs, and tracks which IDs
 * changed since the last save. Serialize then writes existing notifications and clears removed
 * ones in the world database. It is a struct, so it must be used in place through a field, as
 * NotificationManager.Notifications does. Calling these methods on a copy would lose NextID and
 * dirty-set changes. Initialize must run before any other member, since the collections start
 * null.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json.Linq;

using Shared.Notifications;

using Saving;
using Welremex;

namespace Notifications
{
    /// <summary>
    /// Contains all the current notifications known to this server.
    /// </summary>
    public struct NotificationDatabase
    {
        //note: this is not the authorative list of notifications, because loads.
        public Dictionary<NotificationID, INotification> Notifications;
        /// <summary>
        /// IDs that were added, edited or removed since the last Serialize. Removed IDs stay here
        /// so their stored copies get cleared.
        /// </summary>
        public HashSet<NotificationID> DirtyIDs;
        /// <summary>
        /// Starts at 1 and only grows.
        /// </summary>
        public NotificationID NextID;

        public void Initialize()
        {
            Notifications = new Dictionary<NotificationID, INotification>();
            NextID = new NotificationID(1);
            DirtyIDs = new HashSet<NotificationID>();
        }

        public bool TryGet(NotificationID id, out INotification notification)
        {
            return Notifications.TryGetValue(id, out notification);
        }

        /// <summary>
        /// For example, with NextID 5 this returns 5, leaves NextID at 6, and marks 5 dirty so it
        /// is saved.
        /// </summary>
        public NotificationID RegisterNotification(INotification notification)
        {
            NotificationID unusedID = NextID;
            NextID.Value++;

            Notifications[unusedID] = notification;
            SetDirty(unusedID);

            return unusedID;
        }

        public void SetDirty(NotificationID id)
        {
            DirtyIDs.Add(id);
        }

        public void RegisterNotificationFromLoad(INotification message)
        {
            Notifications[message.ID] = message;
            // Keeps new IDs above every loaded one. For example, NextID 1 and a loaded ID 12 give
            // 13. Loaded entries are not marked dirty.
            NextID.Value = Welremex.Math.Max(NextID.Value, message.ID.Value + 1);
        }

        /// <summary>
        /// A dirty ID still in the dictionary is saved; one no longer present is cleared from
        /// storage. The set is emptied afterwards.
        /// </summary>
        public void Serialize(WorldDB worldDB)
        {
            if (DirtyIDs.Count == 0)
                return;
            foreach (NotificationID dirtyID in DirtyIDs)
            {
                if (Notifications.TryGetValue(dirtyID, out INotification existingNotification))
                {
                    worldDB.SaveNotification(existingNotification);
                }
                else
                {
                    worldDB.ClearNotification(dirtyID);
                }
            }
            DirtyIDs.Clear();
        }

        public INotification GetNotification(NotificationID id)
        {
            // Unlike TryGet, the indexer throws KeyNotFoundException for an unknown ID.
            return Notifications[id];
        }

        public bool Remove(NotificationID id)
        {
            // Only an actual removal marks the ID dirty.
            if (Notifications.Remove(id))
            {
                SetDirty(id);
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
