/*
 * Linear-scan helpers over a list of banners, comparing positions by MaxPartAbs distance.
 */
using Welremex.Collections;

namespace BlockEntities.Implementations
{
    public static class BannerExtensions
    {
        public static int GetClosestDistance(this StructList<BannerTracker.Banner> banners, Welremex.Vector3Int position)
        {
            // An empty list reports int.MaxValue, so any range comparison against it fails.
            if (banners.Count < 1)
            {
                return int.MaxValue;
            }
            int min = (banners[0].Position - position).MaxPartAbs;
            for (int i = 1; i < banners.Count; i++)
            {
                int next = (banners[i].Position - position).MaxPartAbs;
                if (next < min)
                {
                    min = next;
                }
            }
            return min;
        }

        public static int GetClosestDistance(this StructList<BannerTracker.Banner> banners, Welremex.Vector3Int position, out BannerTracker.Banner found)
        {
            if (banners.Count < 1)
            {
                found = null;
                return int.MaxValue;
            }
            found = banners[0];
            int min = (found.Position - position).MaxPartAbs;
            for (int i = 1; i < banners.Count; i++)
            {
                int next = (banners[i].Position - position).MaxPartAbs;
                // Strict less-than keeps the earliest banner on ties.
                if (next < min)
                {
                    min = next;
                    found = banners[i];
                }
            }
            return min;
        }

        public static bool HasWithinRange(this StructList<BannerTracker.Banner> banners, Welremex.Vector3Int position, int maxRange)
        {
            for (int i = 0; i < banners.Count; i++)
            {
                // The test is inclusive, so a banner exactly maxRange away counts.
                if ((banners[i].Position - position).MaxPartAbs <= maxRange)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool ContainsPosition(this StructList<BannerTracker.Banner> banners, Welremex.Vector3Int position)
        {
            for (int i = 0; i < banners.Count; i++)
            {
                // Exact position match, not a range test.
                if (banners[i].Position == position)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
