/*
 * Mod callback contract receiving ModLoader.OnTryChangeBlockData through OnTryChangeBlock.
 */
using static ModLoader;
namespace ModLoaderInterfaces;

public interface IOnTryChangeBlock : IModCallbackConsumer
{
	void OnTryChangeBlock(OnTryChangeBlockData data);
}
