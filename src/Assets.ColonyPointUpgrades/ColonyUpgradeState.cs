/*
 * Per-colony unlocked levels, indexed by upgrade index. Reads on a null array or outside its
 * bounds give 0. Writes grow the array to fit, so setting index 4 on a length-2 array resizes it
 * to length 5.
 */
using System;

namespace Assets.ColonyPointUpgrades
{
	public struct ColonyUpgradeState
	{
		public int[] UnlockedLevels;

		public int GetUnlockedLevels(int upgradeIndex)
		{
			if (UnlockedLevels == null || upgradeIndex < 0 || upgradeIndex >= UnlockedLevels.Length)
			{
				return 0;
			}
			return UnlockedLevels[upgradeIndex];
		}

		public void SetUnlockedLevels(int upgradeIndex, int levels)
		{
			if (UnlockedLevels == null)
			{
				UnlockedLevels = new int[upgradeIndex + 1];
			}
			else if (upgradeIndex >= UnlockedLevels.Length)
			{
				Array.Resize(ref UnlockedLevels, upgradeIndex + 1);
			}
			UnlockedLevels[upgradeIndex] = levels;
		}
	}
}
