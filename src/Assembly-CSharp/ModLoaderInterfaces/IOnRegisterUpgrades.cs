/*
 * Mod callback contract receiving the UpgradesManager through OnRegisterUpgrades.
 */
using Assets.ColonyPointUpgrades;
namespace ModLoaderInterfaces;

public interface IOnRegisterUpgrades : IModCallbackConsumer
{
	void OnRegisterUpgrades(UpgradesManager upgrades);
}
