/*
 * Mod callback contract with a parameterless OnUpdateStart hook, paired with IOnUpdateEnd.
 */
namespace ModLoaderInterfaces;

public interface IOnUpdateStart : IModCallbackConsumer
{
	void OnUpdateStart();
}
