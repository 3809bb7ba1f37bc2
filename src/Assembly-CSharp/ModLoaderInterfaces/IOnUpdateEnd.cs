/*
 * Mod callback contract with a parameterless OnUpdateEnd hook, paired with IOnUpdateStart.
 */
namespace ModLoaderInterfaces;

public interface IOnUpdateEnd : IModCallbackConsumer
{
	void OnUpdateEnd();
}
