/*
 * Per-item-type record of pathing impact and landmark type, cached in LandmarkManager's lookup
 * array.
 */
namespace AI
{
	public struct AIItemTypeData
	{
		public ItemTypes.EPathingImpact PathingImpact;

		public LandmarkType LandmarkType;

		public AIItemTypeData(ItemTypes.EPathingImpact pathingImpact, LandmarkType landmarkType)
		{
			PathingImpact = pathingImpact;
			LandmarkType = landmarkType;
		}
	}
}
