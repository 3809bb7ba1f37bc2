/*
 * Raises a colony's colonist cap through colony-point upgrade levels taken from the upgrade
 * config. It applies to every colony. ApplyLevel copies the highest unlocked level's capacity into
 * ColonistCap and sends a caps update unless loading. GetLocalizedValues shows current and next
 * capacity, using the server's ColonistCapStart for the current value.
 */
using UnityEngine;

namespace Assets.ColonyPointUpgrades.Implementations
{
    public class ColonistCapacityUpgrade : IUpgradeAutoLoad
    {
        private const string KEY = "welremex.colonistcap";

        public UpgradesManager.Level[] Levels { get; set; }

        public int LevelCount { get => Levels.Length; }

        public string UniqueKey { get => KEY; }

        public ColonistCapacityUpgrade()
        {
            Levels = ServerManager.UpgradeManager.Config.colonistcapacity.levels;
        }

        /// <summary>
        /// Indexes with the count of unlocked levels, so it returns the cost of the level after the
        /// last one unlocked. The value must be below LevelCount.
        /// </summary>
        public long GetUpgradeCost(int lastUnlockedLevel)
        {
            return Levels[lastUnlockedLevel].cost;
        }

        public void ApplyLevel(ColonyGroup colony, int unlockedLevels, bool isLoading)
        {
            // Zero unlocked levels leave the colony's cap untouched.
            if (unlockedLevels <= 0)
            {
                return;
            }

            // The count maps to index count - 1. For example, 1 unlocked uses Levels[0]. The
            // float-to-int cast truncates.
            colony.ColonistCap = (int)Levels[unlockedLevels - 1].capacity;
            if (!isLoading)
            {
                colony.SendCapsUpdate();
            }
        }

        public bool AppliesToColony(ColonyGroup colony)
        {
            return true;
        }

        public void GetLocalizedValues(Players.Player player, ColonyGroup colony, int unlockedLevels, out string upgradeName, out string currentResults, out string nextResults)
        {
            upgradeName = Localization.GetSentence(player.LastKnownLocale, "upgrades.colonistcapacity.main");
            string level = Localization.GetSentence(player.LastKnownLocale, "upgrades.colonistcapacity.level");

            var curCap = UpgradesManager.Level.GetCapacity(Levels, unlockedLevels - 1, ServerManager.ServerSettings.Colony.ColonistCapStart);
            var nextCap = UpgradesManager.Level.GetCapacity(Levels, unlockedLevels, 0); // Zero guarantees Nullable is null on max levels

            currentResults = string.Format(level, curCap);
            nextResults = nextCap == null ? "" : string.Format(level, nextCap);
        }
    }
}
