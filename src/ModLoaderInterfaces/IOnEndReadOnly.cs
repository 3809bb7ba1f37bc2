/*
 * Callback run when a read-only phase ends.
 */
namespace ModLoaderInterfaces;

public interface IOnEndReadOnly : IModCallbackConsumer
{
	void OnEndReadOnly();
}
