/*
 * Callback run after a world has been selected.
 */
namespace ModLoaderInterfaces;

public interface IAfterSelectedWorld : IModCallbackConsumer
{
	void AfterSelectedWorld();
}
