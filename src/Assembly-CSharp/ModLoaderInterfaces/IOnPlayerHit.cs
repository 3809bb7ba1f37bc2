using Players;
using ModLoader;
namespace ModLoaderInterfaces;

public interface IOnPlayerHit : IModCallbackConsumer
{
	void OnPlayerHit(Player player, OnHitData hit);
}
