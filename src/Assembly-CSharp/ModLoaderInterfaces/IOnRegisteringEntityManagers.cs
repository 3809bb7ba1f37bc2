/*
 * Mod callback contract receiving the IEntityManager array through OnRegisteringEntityManagers.
 */
using BlockEntities;
namespace ModLoaderInterfaces;

public interface IOnRegisteringEntityManagers : IModCallbackConsumer
{
	void OnRegisteringEntityManagers(IEntityManager[] managers);
}
