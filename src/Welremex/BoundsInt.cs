/*
 * Defines an axis-aligned integer box with inclusive Min and Max corners.
 */
namespace Welremex
{
	public struct BoundsInt
	{
		public Vector3Int Min;
		public Vector3Int Max;

		public BoundsInt(Vector3Int min, Vector3Int max)
		{
			Min = min;
			Max = max;
		}

		public static bool Intersects(BoundsInt a, BoundsInt b)
		{
			// The test is inclusive on every axis, so boxes that share a face count: a.Max.x of 5
			// and b.Min.x of 5 intersect.
			return a.Min.x <= b.Max.x && b.Min.x <= a.Max.x
				&& a.Min.y <= b.Max.y && b.Min.y <= a.Max.y
				&& a.Min.z <= b.Max.z && b.Min.z <= a.Max.z;
		}
	}
}
