/*
 * Mod callback contract receiving ColonyGroup.SanctifiedPointCapacityData, alongside
 * IOnRecalculatePointCapacity.
 */
namespace ModLoaderInterfaces;

public interface IOnRecalculateSanctifiedPointCapacity : IModCallbackConsumer
{
	void OnRecalculateSanctifiedPointCapacity(ColonyGroup.SanctifiedPointCapacityData capacityData);
}
