/*
 * Mod callback contract taking the JObject node first and then the Player, the reverse of the
 * colony save hooks.
 */
using Newtonsoft.Json.Linq;
using static Players;
namespace ModLoaderInterfaces;

public interface IOnSavingPlayer : IModCallbackConsumer
{
	void OnSavingPlayer(JObject playerNode, Player player);
}
