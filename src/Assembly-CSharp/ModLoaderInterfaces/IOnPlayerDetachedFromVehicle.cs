using MeshedObjects;
using Players;
namespace ModLoaderInterfaces;

public interface IOnPlayerDetachedFromVehicle : IModCallbackConsumer
{
	void OnPlayerDetachedFromVehicle(Player player, MeshedVehicleDescription vehicle);
}
