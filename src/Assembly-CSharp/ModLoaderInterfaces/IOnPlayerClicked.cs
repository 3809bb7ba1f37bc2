/*
 * Mod callback contract receiving a player and the PlayerClickedData for the click.
 */
using static Players;
using Shared;
namespace ModLoaderInterfaces;

public interface IOnPlayerClicked : IModCallbackConsumer
{
	void OnPlayerClicked(Player player, PlayerClickedData click);
}
