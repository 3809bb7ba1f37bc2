/*
 * Mod callback contract receiving the player and a JToken payload, like
 * IOnPlayerSelectedTypePopup.
 */
using Newtonsoft.Json.Linq;
using static Players;
namespace ModLoaderInterfaces;

public interface IOnPlayerSelectedTypePopupCancel : IModCallbackConsumer
{
	void OnPlayerSelectedTypePopupCancel(Player player, JToken payload);
}
