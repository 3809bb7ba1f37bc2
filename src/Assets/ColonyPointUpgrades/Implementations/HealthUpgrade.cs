/*
 * Upgrades colony health through levels that each set maximum health, regeneration maximum and
 * regeneration rate, using its own Level struct from the config. It applies to every colony.
 * ApplyLevel writes the three values of the highest unlocked level and sends a health packet
 * unless loading. Unlike the capacity upgrades, the localized text shows level numbers rather than
 * values.
 */
using UnityEngine;

namespace Assets.ColonyPointUpgrades.Implementations
{
    public class HealthUpgrade : IUpgradeAutoLoad
    {
        private const string KEY = "welremex.health";

        public Level[] Levels { get; set; }

        public int LevelCount { get => Levels.Length; }

        public string UniqueKey { get => KEY; }

        public HealthUpgrade()
        {
            Levels = ServerManager.UpgradeManager.Config.health.levels;
        }

        /// <summary>
        /// The count of unlocked levels doubles as the index of the next level, so this is that
        /// level's cost.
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

            // All three stats come from index unlockedLevels - 1. Each float is truncated by the
            // cast; for example, 7.9 becomes 7.
            colony.HealthMax = (int)Levels[unlockedLevels - 1].maxhealth;
            colony.HealthRegenMax = (int)Levels[unlockedLevels - 1].regenmax;
            colony.HealthRegenSpeed = (int)Levels[unlockedLevels - 1].regenrate;
            if (!isLoading)
            {
                // Health values go out via SendHealthPacket rather than the caps update the other
                // upgrades use.
                colony.SendHealthPacket();
            }
        }

        public bool AppliesToColony(ColonyGroup colony)
        {
            return true;
        }

        public void GetLocalizedValues(Players.Player player, ColonyGroup colony, int unlockedLevels, out string upgradeName, out string currentResults, out string nextResults)
        {
            upgradeName = Localization.GetSentence(player.LastKnownLocale, "upgrades.health.main");
            string level = Localization.GetSentence(player.LastKnownLocale, "upgrades.health.level");

            // Shows the level count itself. With 2 unlocked, current reads level 2 and next reads
            // level 3.
            currentResults = string.Format(level, unlockedLevels);
            // At or past the last level the next text is empty.
            nextResults = unlockedLevels >= Levels.Length ? "" : string.Format(level, unlockedLevels + 1);
        }

        /// <summary>
        /// Defines the server settings that will be upgraded to a certain colony level.
        /// </summary>
        public struct Level
        {
            public float regenmax;
            public float regenrate;
            public float maxhealth;
            /// <summary>
            /// Read by GetUpgradeCost for the level at this index.
            /// </summary>
            public long cost;
        }
    }
}
