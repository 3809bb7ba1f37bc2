/*
 * Raises a colony's builder size limit as colony-point upgrade levels are unlocked, reading
 * per-level cost and capacity from the upgrade config. It applies only once the colony has
 * completed the science mapped from "welremex.constructionbuilder". If that string has no key in
 * the science mapping, it never applies. ApplyLevel copies the highest unlocked level's capacity
 * into the colony and sends a caps update unless a load is in progress. GetLocalizedValues formats
 * the current and next capacity for the player's locale.
 */
using UnityEngine;

namespace Assets.ColonyPointUpgrades.Implementations
{
    public class BuilderSizeUpgrade : IUpgradeAutoLoad
    {
        private const string KEY = "welremex.buildersize";

        public UpgradesManager.Level[] Levels { get; set; }

        public int LevelCount { get => Levels.Length; }

        public string UniqueKey { get => KEY; }

        /// <summary>
        /// Stays null when the science string has no mapping, which makes AppliesToColony return
        /// false for every colony.
        /// </summary>
        public Science.ScienceKey? BuilderScience { get; set; }

        public BuilderSizeUpgrade()
        {
            Levels = ServerManager.UpgradeManager.Config.buildersize.levels;
            if (ServerManager.ScienceManager.ScienceStringToKeyMapping.TryGetValue("welremex.constructionbuilder", out var result))
            {
                BuilderScience = result;
            }
        }

        /// <summary>
        /// The argument is used directly as the index, so it yields the next level's cost. With 2
        /// levels unlocked, Levels[2] is the third level. Callers must pass a value below
        /// LevelCount.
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

            // unlockedLevels is a count, so level n sits at index n - 1. For example, 3 unlocked
            // reads Levels[2].capacity, and the cast truncates it to int.
            colony.BuilderSizeLimit = (int)Levels[unlockedLevels - 1].capacity;
            if (!isLoading)
            {
                colony.SendCapsUpdate();
            }
        }

        public bool AppliesToColony(ColonyGroup colony)
        {
            if (BuilderScience != null)
                return colony.ScienceData.CompletedScience.Contains((Science.ScienceKey)BuilderScience);

            return false;
        }

        public void GetLocalizedValues(Players.Player player, ColonyGroup colony, int unlockedLevels, out string upgradeName, out string currentResults, out string nextResults)
        {
            upgradeName = Localization.GetSentence(player.LastKnownLocale, "upgrades.builder.main");
            string level = Localization.GetSentence(player.LastKnownLocale, "upgrades.builder.level");
            // For the current value, index unlockedLevels - 1 is -1 when nothing is unlocked, and
            // the server's BuilderLimitStart is passed as the fallback.
            var curCap = UpgradesManager.Level.GetCapacity(Levels, unlockedLevels - 1, ServerManager.ServerSettings.Colony.BuilderLimitStart);
            var nextCap = UpgradesManager.Level.GetCapacity(Levels, unlockedLevels, 0); // Zero guarantees Nullable is null on max levels

            currentResults = string.Format(level, curCap);
            nextResults = nextCap == null ? "" : string.Format(level, nextCap);
        }
    }
}
