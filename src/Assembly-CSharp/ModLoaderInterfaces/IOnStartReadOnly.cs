/*
 * Mod callback contract with a parameterless OnStartReadOnly hook that returns nothing.
 */
namespace ModLoaderInterfaces;

public interface IOnStartReadOnly : IModCallbackConsumer
{
	void OnStartReadOnly();
}
