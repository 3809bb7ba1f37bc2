/*
 * Mod callback contract receiving a player and the vehicle's MeshedVehicleDescription.
 */
using MeshedObjects;
using static Players;
namespace ModLoaderInterfaces;

public interface IOnPlayerAttachedToVehicle : IModCallbackConsumer
{
	void OnPlayerAttachedToVehicle(Player player, MeshedVehicleDescription vehicle);
}
