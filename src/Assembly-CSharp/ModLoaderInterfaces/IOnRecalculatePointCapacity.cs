/*
 * Mod callback contract receiving ColonyGroup.PointCapacityData through
 * OnRecalculatePointCapacity.
 */
namespace ModLoaderInterfaces;

public interface IOnRecalculatePointCapacity : IModCallbackConsumer
{
	void OnRecalculatePointCapacity(ColonyGroup.PointCapacityData capacityData);
}
