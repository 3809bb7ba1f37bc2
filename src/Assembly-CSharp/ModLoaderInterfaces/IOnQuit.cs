/*
 * Mod callback contract with a parameterless OnQuit hook that returns nothing.
 */
namespace ModLoaderInterfaces;

public interface IOnQuit : IModCallbackConsumer
{
	void OnQuit();
}
