/*
 * Callback run after item types have been defined.
 */
namespace ModLoaderInterfaces;

public interface IAfterItemTypesDefined : IModCallbackConsumer
{
	void AfterItemTypesDefined();
}
