/*
 * Contract for a colony point upgrade: a stable key, level count, cost of the next level, level
 * application, colony eligibility and localized menu text.
 */
namespace Assets.ColonyPointUpgrades
{
	public interface IUpgradeAutoLoad
	{
		string UniqueKey { get; }

		int LevelCount { get; }

		long GetUpgradeCost(int lastUnlockedLevel);

		void ApplyLevel(ColonyGroup colony, int unlockedLevels, bool isLoading);

		bool AppliesToColony(ColonyGroup colony);

		void GetLocalizedValues(Players.Player player, ColonyGroup colony, int unlockedLevels, out string upgradeName, out string currentResults, out string nextResults);
	}
}
