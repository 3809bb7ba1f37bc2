/*
 * Callback run when the world is auto-saved.
 */
namespace ModLoaderInterfaces;

public interface IOnAutoSaveWorld : IModCallbackConsumer
{
	void OnAutoSaveWorld();
}
