/*
 * Mod callback contract with a parameterless OnStartMainthread hook that returns nothing.
 */
namespace ModLoaderInterfaces;

public interface IOnStartMainthread : IModCallbackConsumer
{
	void OnStartMainthread();
}
