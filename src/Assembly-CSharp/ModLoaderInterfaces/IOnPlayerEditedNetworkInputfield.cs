/*
 * Mod callback contract receiving InputfieldEditCallbackData with the player, field identifier and
 * storage.
 */
using NetworkUI;
namespace ModLoaderInterfaces;

public interface IOnPlayerEditedNetworkInputfield : IModCallbackConsumer
{
	void OnPlayerEditedNetworkInputfield(InputfieldEditCallbackData data);
}
