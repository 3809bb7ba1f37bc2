/*
 * Mod callback contract for the early connection hook, paired with IOnPlayerConnectedLate.
 */
using static Players;
namespace ModLoaderInterfaces;

public interface IOnPlayerConnectedEarly : IModCallbackConsumer
{
	void OnPlayerConnectedEarly(Player player);
}
