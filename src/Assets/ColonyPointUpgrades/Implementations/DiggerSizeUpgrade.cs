/*
 * Raises a colony's digger size limit through colony-point upgrade levels from the upgrade config.
 * It is available only after the colony completes the science mapped from
 * "welremex.constructiondigger", and never if that mapping is absent. ApplyLevel stores the
 * highest unlocked level's capacity in DiggerSizeLimit and sends a caps update unless loading.
 * GetLocalizedValues formats current and next capacity, with the server's DiggerLimitStart passed
 * for the current value.
 */
using UnityEngine;

namespace Assets.ColonyPointUpgrades.Implementations
{
    public class DiggerSizeUpgrade : IUpgradeAutoLoad
    {
        private const string KEY = "welremex.diggersize";

        public UpgradesManager.Level[] Levels { get; set; }

        public int LevelCount { get => Levels.Length; }

        public string UniqueKey { get => KEY; }

        /// <summary>
        /// Resolved once in the constructor. Null means the digger science string was not in the
        /// mapping.
        /// </summary>
        public Science.ScienceKey? DiggerScience { get; set; }

        public DiggerSizeUpgrade()
        {
            Levels = ServerManager.UpgradeManager.Config.diggersize.levels;
            if (ServerManager.ScienceManager.ScienceStringToKeyMapping.TryGetValue("welremex.constructiondigger", out var result))
            {
                DiggerScience = result;
            }
        }

        /// <summary>
        /// Returns Levels[lastUnlockedLevel], the cost of the next level. It must not be called
        /// once every level is unlocked.
        /// </summary>
        public long GetUpgradeCost(int lastUnlockedLevel)
        {
            return Levels[lastUnlockedLevel].cost;
        }

        public void ApplyLevel(ColonyGroup colony, int unlockedLevels, bool isLoading)
        {
            if (unlockedLevels <= 0)
            {
                return;
            }

            // With 2 unlocked levels this reads Levels[1].capacity, truncated to int.
            colony.DiggerSizeLimit = (int)Levels[unlockedLevels - 1].capacity;
            if (!isLoading)
                colony.SendCapsUpdate();
        }
        public bool AppliesToColony(ColonyGroup colony)
        {
            // The nullable key is only unwrapped when present. Otherwise the upgrade is hidden
            // from all colonies.
            if (DiggerScience != null)
                return colony.ScienceData.CompletedScience.Contains((Science.ScienceKey)DiggerScience);

            return false;
        }

        public void GetLocalizedValues(Players.Player player, ColonyGroup colony, int unlockedLevels, out string upgradeName, out string currentResults, out string nextResults)
        {
            upgradeName = Localization.GetSentence(player.LastKnownLocale, "upgrades.digger.main");
            string level = Localization.GetSentence(player.LastKnownLocale, "upgrades.digger.level");

            var curCap = UpgradesManager.Level.GetCapacity(Levels, unlockedLevels - 1, ServerManager.ServerSettings.Colony.DiggerLimitStart);
            var nextCap = UpgradesManager.Level.GetCapacity(Levels, unlockedLevels, 0); // Zero guarantees Nullable is null on max levels

            currentResults = string.Format(level, curCap);
            nextResults = nextCap == null ? "" : string.Format(level, nextCap);
        }
    }
}
