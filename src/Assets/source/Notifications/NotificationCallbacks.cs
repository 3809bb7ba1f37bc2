/*
 * Mod callbacks that restore saved notifications after colonies have loaded and write changed ones
 * on each autosave. Loading first attaches each stored notification's ID to its colony group's
 * list and registers the object globally, which also raises the next free ID. It then has every
 * colony group sort its list by edit time.
 */
using Welremex;

using ModLoaderInterfaces;

using static ModLoader;

namespace Notifications
{
    public class NotificationCallbacks : IAfterItemTypesDefined, IModCallbackConsumer, IOnAutoSaveWorld
    {
        /// <summary>
        /// Loads the notifications and ensures that everything is properly linked after.
        /// </summary>
        [ModCallback("load_notifications")]
        [ModCallbackDependsOn("welremex.server.endloadcolonies")]
        [ModCallbackProvidesFor("welremex.server.completeloadmiscworld")]
        public void AfterItemTypesDefined()
        {
            NotificationManager notManager = ServerManager.NotificationManager;

            ColonyTracker colonyTracker = ServerManager.ColonyTracker;
            // Colony groups must already exist, which the dependency on
            // "welremex.server.endloadcolonies" orders.
            foreach (var part in ServerManager.SaveManager.WorldDataBase.ExtractNotifications())
            {
                colonyTracker.Get(part.ColonyGroupID).NotificationManager.LoadNotification(part.ID);
                notManager.RegisterNotificationFromLoad(part);
            }
            // Sorting waits until every part is loaded, since a group's IDs can arrive in any
            // order.
            var enumerator = colonyTracker.ColonyGroupsByID.GetValueEnumerator();
            while (enumerator.MoveNext())
            {
                enumerator.Current.NotificationManager.PostLoading();
            }
        }

        [ModCallback("save_dirty_notifications")]
        public void OnAutoSaveWorld()
        {
            // Writes only notifications marked dirty since the last save, and clears the removed
            // ones.
            ServerManager.NotificationManager.Serialize(ServerManager.SaveManager.WorldDataBase);
        }
    }
}
