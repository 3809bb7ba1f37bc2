/*
 * Mod callback contract receiving the ColonyGroup passed to OnRecalculateThreatLevel.
 */
namespace ModLoaderInterfaces;

public interface IOnRecalculateThreatLevel : IModCallbackConsumer
{
	void OnRecalculateThreatLevel(ColonyGroup colony);
}
