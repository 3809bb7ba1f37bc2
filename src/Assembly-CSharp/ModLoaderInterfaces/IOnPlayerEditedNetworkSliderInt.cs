/*
 * Mod callback contract receiving SliderIntEditCallbackData with the player, slider identifier,
 * value and payload.
 */
using NetworkUI;
namespace ModLoaderInterfaces;

public interface IOnPlayerEditedNetworkSliderInt : IModCallbackConsumer
{
	void OnPlayerEditedNetworkSliderInt(SliderIntEditCallbackData data);
}
