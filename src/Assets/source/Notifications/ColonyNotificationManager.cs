/*
 * Keeps a colony group's ordered list of notification IDs and keeps its owners' clients in sync.
 * The notification objects live in ServerManager.NotificationManager; this list only stores IDs
 * and resolves them on each use. Each Trigger method reuses the newest notification of its type,
 * or creates one and appends its ID, records the event, then calls OnEditedNotification. That call
 * stamps the edit time, moves the ID to the back, marks it dirty and resends the whole list. On
 * load, IDs are appended unordered and PostLoading sorts them by DateEdit.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Welremex;
using Welremex.Collections;
using Welremex.Helpers;

using Shared;
using Shared.Networking;
using Shared.Notifications;

using static Players;

using Science;

using NPC;

namespace Notifications
{
    public class ColonyNotificationManager
    {
        /// <summary>
        /// Supplies the group ID written into packets and the Owners who receive them.
        /// </summary>
        public ColonyGroup Colony;

        /// <summary>
        /// The known notifications of this colony. Must always be a valid NotificationID.
        /// </summary>
        public Deque<NotificationID> Notifications;

        public ColonyNotificationManager(ColonyGroup colony)
        {
            Colony = colony;
            Notifications = new Deque<NotificationID>();
        }

        /// <summary>
        /// Sends a full package to the specified player.
        /// </summary>
        public void SendFullUpdateTo(Player player)
        {
            // Nothing is sent unless the connection is ready and the player is currently viewing
            // this colony group.
            if (player.IsConnectionReady && player.ActiveColonyGroup == Colony)
            {
                using (ByteBuilder b = ByteBuilder.Get())
                {
                    b.Write(ClientMessageType.NotificationUpdate);
                    // Packet layout is the message type, group ID, entry count, then each
                    // notification's complete package in list order. Get indexes a dictionary, so
                    // an unregistered ID throws here.
                    b.WriteVariable(Colony.ColonyGroupID.Value);
                    b.WriteVariable(Notifications.Count);
                    for (int i = 0; i < Notifications.Count; i++)
                    {
                        ServerManager.NotificationManager.Get(Notifications[i]).SerializeToCompletePackage(b);
                    }
                    NetworkWrapper.Send(b, player);
                }
            }
        }

        /// <summary>
        /// Sends a full package to all owners of this colony.
        /// </summary>
        public void SendFullUpdateToAll()
        {
            // Builds the packet once and sends the same buffer to each owner that passes the same
            // filter as SendFullUpdateTo. Nothing is built when Players.ShouldSendAny returns
            // false.
            StructList<Player> owners = Colony.Owners;
            if (Players.ShouldSendAny(owners, Colony))
            {
                using (ByteBuilder b = ByteBuilder.Get())
                {
                    b.Write(ClientMessageType.NotificationUpdate);
                    b.WriteVariable(Colony.ColonyGroupID.Value);
                    b.WriteVariable(Notifications.Count);
                    for (int i = 0; i < Notifications.Count; i++)
                    {
                        ServerManager.NotificationManager.Get(Notifications[i]).SerializeToCompletePackage(b);
                    }
                    for (int p = 0; p < owners.Count; p++)
                    {
                        Player player = owners[p];
                        if (player.IsConnectionReady && player.ActiveColonyGroup == Colony)
                        {
                            NetworkWrapper.Send(b, player);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One siege notification is kept per colony ID: the newest "siege_mode2" entry with a
        /// matching ColonyID is reused. If the found object is not a SiegeModeNotification, nothing
        /// is recorded or sent.
        /// </summary>
        public void TriggerSiegeModeChange(ColonyID id, bool newState)
        {
            if (!TryGetLast("siege_mode2", id, out INotification notification))
            {
                notification = SiegeModeNotification.CreateNotification(Colony.ColonyGroupID, id);
                Notifications.Enqueue(notification.ID);
            }
            if (notification is SiegeModeNotification siegeModeNotification)
            {
                siegeModeNotification.RecordSiegeMode(newState);
                OnEditedNotification(siegeModeNotification);
            }
        }

        /// <summary>
        /// "npc_died2" equals NPCDeathNotification.NOTIFICATION_ID, so deaths for a colony
        /// accumulate in its newest death notification. Once that holds 100 deaths, they only raise
        /// its excess count.
        /// </summary>
        public void TriggerNPCDiedNotification(ColonyID colony, NPCDeath.EReason reason, NPCType type)
        {
            if (!TryGetLast("npc_died2", colony, out INotification notification))
            {
                notification = NPCDeathNotification.CreateNotification(Colony.ColonyGroupID, colony);
                Notifications.Enqueue(notification.ID);
            }
            if (notification is NPCDeathNotification npcDeathNotification)
            {
                npcDeathNotification.RecordDeaths(type, reason);
                OnEditedNotification(npcDeathNotification);
            }
        }

        /// <summary>
        /// No colony filter is used, so every completed research in this group goes into the newest
        /// "science_done" notification.
        /// </summary>
        public void TriggerResearchCompleteNotification(ScienceKey assignedKey)
        {
            if (!TryGetLast("science_done", out INotification notification))
            {
                notification = ResearchCompletedNotification.CreateNotification(Colony.ColonyGroupID);
                Notifications.Enqueue(notification.ID);
            }
            if (notification is ResearchCompletedNotification researchCompletedNotification)
            {
                researchCompletedNotification.CompletedScience(assignedKey);
                OnEditedNotification(researchCompletedNotification);
            }
        }

        /// <summary>
        /// Keeps the list ordered by last edit. For example, IDs [4, 7, 9] with 7 edited become [4,
        /// 9, 7]. An ID that is already last is left in place.
        /// </summary>
        public void OnEditedNotification(INotification notification)
        {
            notification.DateEdit = TimeCycle.TotalTime;
            for (int i = Notifications.Count - 1; i >= 0; i--)
            {
                var id = Notifications[i];
                if (id == notification.ID)
                {
                    if (i != Notifications.Count - 1)
                    {
                        Notifications.RemoveAt(i);
                        Notifications.Enqueue(id);
                    }
                }
            }

            //mark it as dirty
            ServerManager.NotificationManager.SetDirty(notification.ID);
            // Every edit resends the full list to all viewing owners, not just the changed entry.
            SendFullUpdateToAll();
        }

        /// <summary>
        /// Returns the last notification that existed of the given type.
        /// </summary>
        public bool TryGetLast(string notificationType, out INotification lastExistingNotification)
        {
            for (int i = Notifications.Count - 1; i >= 0; i--)
            {
                var id = Notifications[i];
                if (ServerManager.NotificationManager.TryGet(id, out INotification notification))
                {
                    if (notification.Type == notificationType)
                    {
                        lastExistingNotification = notification;
                        return true;
                    }
                }
            }
            lastExistingNotification = null;
            return false;
        }

        /// <summary>
        /// Also requires a ColonyID equal to colonyId. Notifications whose ColonyID has no value
        /// never match.
        /// </summary>
        public bool TryGetLast(string notificationType, ColonyID colonyId, out INotification lastExistingNotification)
        {
            for (int i = Notifications.Count - 1; i >= 0; i--)
            {
                var id = Notifications[i];
                if (ServerManager.NotificationManager.TryGet(id, out INotification notification))
                {
                    if (notification.Type == notificationType)
                    {
                        if (notification.ColonyID.HasValue && notification.ColonyID.Value == colonyId)
                        {
                            lastExistingNotification = notification;
                            return true;
                        }
                    }
                }
            }
            lastExistingNotification = null;
            return false;
        }

        public void LoadNotification(NotificationID iD)
        {
            // Appends without ordering. PostLoading must run after all IDs are loaded.
            this.Notifications.Enqueue(iD);
        }

        public void PostLoading()
        {
            // Fewer than two entries need no sort. Otherwise the first count slots of the backing
            // array are sorted by DateEdit ascending, so the newest edit ends last, as
            // OnEditedNotification expects.
            int count = Notifications.Count;
            if (count >= 2)
            {
                Helper.IntrospectiveSort(Notifications.UnsafeGetArray(), 0, count, Comparer);
            }
        }

        /// <summary>
        /// Called when a player requests a delete
        /// </summary>
        public void OnPlayerRequestDelete(NotificationID notificationID)
        {
            // An ID not in this colony's list is ignored entirely and is not removed from the
            // database.
            for (int i = 0; i < Notifications.Count; i++)
            {
                if (Notifications[i] == notificationID) //found the notification. delete it. and send to clients
                {
                    Notifications.RemoveAt(i);
                    // Removing from the database also marks the ID dirty, so the next save clears
                    // it from storage.
                    ServerManager.NotificationManager.Remove(notificationID);

                    if (Players.ShouldSendAny(Colony.Owners))
                    {
                        using (ByteBuilder b = ByteBuilder.Get())
                        {
                            // Layout is message type, action byte, group ID, notification ID.
                            // NotificationManager.OnAction reads the IDs in this same order.
                            b.Write(ClientMessageType.NotificationAction);
                            b.Write((byte)ENotificationActionType.DeleteNotification);
                            b.WriteVariable(Colony.ColonyGroupID.Value);
                            b.WriteVariable(notificationID.Value);
                            Players.SendToActive(Colony.Owners, Colony, b);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Orders IDs by the raw ticks of their notifications' DateEdit. Both IDs must be
        /// registered, because Get throws otherwise.
        /// </summary>
        private static readonly NotificationComparer Comparer = new NotificationComparer();
        private class NotificationComparer : IComparer<NotificationID>
        {
            public int Compare(NotificationID x, NotificationID y)
            {
                TimeCycle.GameTimeSpan timeX = ServerManager.NotificationManager.Get(x).DateEdit;
                TimeCycle.GameTimeSpan timeY = ServerManager.NotificationManager.Get(y).DateEdit;
                return timeX.Value.CompareTo(timeY.Value);
            }
        }
    }
}
