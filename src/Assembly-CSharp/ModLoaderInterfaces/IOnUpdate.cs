/*
 * Mod callback contract with a parameterless OnUpdate hook; see IOnUpdateStart and IOnUpdateEnd.
 */
namespace ModLoaderInterfaces;

public interface IOnUpdate : IModCallbackConsumer
{
	void OnUpdate();
}
