/*
 * Mod callback contract for the late connection hook, paired with IOnPlayerConnectedEarly.
 */
using static Players;
namespace ModLoaderInterfaces;

public interface IOnPlayerConnectedLate : IModCallbackConsumer
{
	void OnPlayerConnectedLate(Player player);
}
