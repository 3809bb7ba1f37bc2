/*
 * Callback run at the end of the main thread.
 */
namespace ModLoaderInterfaces;

public interface IOnEndMainthread : IModCallbackConsumer
{
	void OnEndMainthread();
}
