/*
 * Mod callback contract receiving the string-keyed Dictionary of
 * NotificationManager.NotificationLoader values, which implementers can modify.
 */
using System.Collections.Generic;
using Notifications;
namespace ModLoaderInterfaces;

public interface IRegisterNotificationLoaders : IModCallbackConsumer
{
	void RegisterNotificationLoaders(Dictionary<string, NotificationManager.NotificationLoader> loaders);
}
