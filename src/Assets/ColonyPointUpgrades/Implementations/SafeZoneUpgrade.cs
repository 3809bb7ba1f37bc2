/*
 * Enlarges the safe radius around a colony's banner through colony-point upgrade levels from the
 * upgrade config. It applies to every colony. ApplyLevel writes the highest unlocked level's
 * capacity into BannerSafeRadius and sends a caps update unless loading. For the current value,
 * GetLocalizedValues passes the server's Banner.SafeRadiusMinimum.
 */
using UnityEngine;

namespace Assets.ColonyPointUpgrades.Implementations
{
    public class SafeZoneUpgrade : IUpgradeAutoLoad
    {
        private const string KEY = "welremex.safezone";

        public UpgradesManager.Level[] Levels { get; set; }

        public int LevelCount { get => Levels.Length; }

        public string UniqueKey { get => KEY; }

        public SafeZoneUpgrade()
        {
            Levels = ServerManager.UpgradeManager.Config.safezones.levels;
        }

        /// <summary>
        /// Uses the unlocked count as the index, giving the next level's cost. It must be below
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

            // Capacity here is a radius. For example, 2 unlocked reads Levels[1].capacity,
            // truncated to int.
            colony.BannerSafeRadius = (int)Levels[unlockedLevels - 1].capacity;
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
            upgradeName = Localization.GetSentence(player.LastKnownLocale, "upgrades.safezone.main");
            string level = Localization.GetSentence(player.LastKnownLocale, "upgrades.safezone.level");

            // The minimum safe radius is passed as the fallback for the current value. The index
            // is -1 when no level is unlocked.
            var curCap = UpgradesManager.Level.GetCapacity(Levels, unlockedLevels - 1, ServerManager.ServerSettings.Banner.SafeRadiusMinimum);
            var nextCap = UpgradesManager.Level.GetCapacity(Levels, unlockedLevels, 0); // Zero guarantees Nullable is null on max levels

            currentResults = string.Format(level, curCap);
            nextResults = nextCap == null ? "" : string.Format(level, nextCap);
        }
    }
}
