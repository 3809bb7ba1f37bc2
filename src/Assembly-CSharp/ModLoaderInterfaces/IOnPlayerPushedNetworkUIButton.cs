/*
 * Mod callback contract receiving ButtonPressCallbackData with the player, button identifier,
 * storage and payload.
 */
using NetworkUI;
namespace ModLoaderInterfaces;

public interface IOnPlayerPushedNetworkUIButton : IModCallbackConsumer
{
	void OnPlayerPushedNetworkUIButton(ButtonPressCallbackData data);
}
