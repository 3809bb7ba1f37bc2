/*
 * Mod callback contract receiving a player and a MeshedVehicleDescription, mirroring
 * IOnPlayerAttachedToVehicle.
 */
using MeshedObjects;
using static Players;
namespace ModLoaderInterfaces;

public interface IOnPlayerDetachedFromVehicle : IModCallbackConsumer
{
	void OnPlayerDetachedFromVehicle(Player player, MeshedVehicleDescription vehicle);
}
