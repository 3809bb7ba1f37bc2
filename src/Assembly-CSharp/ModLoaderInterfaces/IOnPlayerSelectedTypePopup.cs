/*
 * Mod callback contract receiving the player, the selected ushort type and a JToken payload.
 */
using Newtonsoft.Json.Linq;
using static Players;
namespace ModLoaderInterfaces;

public interface IOnPlayerSelectedTypePopup : IModCallbackConsumer
{
	void OnPlayerSelectedTypePopup(Player player, ushort typeSelected, JToken payload);
}
