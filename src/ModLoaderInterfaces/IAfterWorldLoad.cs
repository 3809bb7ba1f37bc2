/*
 * Callback run after the world has finished loading.
 */
namespace ModLoaderInterfaces;

public interface IAfterWorldLoad : IModCallbackConsumer
{
	void AfterWorldLoad();
}
