/*
 * Callback run when an assembly at a path is loaded.
 */
namespace ModLoaderInterfaces;

public interface IOnAssemblyLoaded : IModCallbackConsumer
{
	void OnAssemblyLoaded(string path);
}
