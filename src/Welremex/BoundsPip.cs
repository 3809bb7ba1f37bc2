/*
 * Stores an axis-aligned box as Min and Max corners, with helpers to move it, grow it to cover
 * another box, and cast a ray against it. IntersectRay applies the slab test on each axis through
 * IntersectSlab, narrowing a shared entry and exit parameter and recording which face set the
 * entry.
 */
using System;
using UnityEngine;

namespace Welremex
{
	public struct BoundsPip
	{
		public Vector3 Min;
		public Vector3 Max;

		public BoundsPip(Vector3 min, Vector3 max)
		{
			Min = min;
			Max = max;
		}

		public Vector3 Center => new Vector3((Min.x + Max.x) * 0.5f, (Min.y + Max.y) * 0.5f, (Min.z + Max.z) * 0.5f);

		public Vector3 Size => new Vector3(Max.x - Min.x, Max.y - Min.y, Max.z - Min.z);

		public void SetMinMax(Vector3 min, Vector3 max)
		{
			Min = min;
			Max = max;
		}

		public void Shift(Vector3 offset)
		{
			Min = new Vector3(Min.x + offset.x, Min.y + offset.y, Min.z + offset.z);
			Max = new Vector3(Max.x + offset.x, Max.y + offset.y, Max.z + offset.z);
		}

		public void Encapsulate(BoundsPip other)
		{
			Min = new Vector3(Math.Min(Min.x, other.Min.x), Math.Min(Min.y, other.Min.y), Math.Min(Min.z, other.Min.z));
			Max = new Vector3(Math.Max(Max.x, other.Max.x), Math.Max(Max.y, other.Max.y), Math.Max(Max.z, other.Max.z));
		}

		public bool IntersectRay(RayPip ray, out float distance, out VoxelSide sideHit)
		{
			float enter = float.NegativeInfinity;
			float exit = float.PositiveInfinity;
			VoxelSide enterSide = VoxelSide.None;
			// Any axis can reject the ray; an exit below 0 means the box lies wholly behind the
			// origin.
			if (!IntersectSlab(ray.origin.x, ray.direction.x, Min.x, Max.x, VoxelSide.xMin, VoxelSide.xPlus, ref enter, ref exit, ref enterSide)
				|| !IntersectSlab(ray.origin.y, ray.direction.y, Min.y, Max.y, VoxelSide.yMin, VoxelSide.yPlus, ref enter, ref exit, ref enterSide)
				|| !IntersectSlab(ray.origin.z, ray.direction.z, Min.z, Max.z, VoxelSide.zMin, VoxelSide.zPlus, ref enter, ref exit, ref enterSide)
				|| exit < 0f)
			{
				distance = 0f;
				sideHit = VoxelSide.None;
				return false;
			}
			// When the origin is inside the box, the hit is reported at distance 0 with no face.
			if (enter < 0f)
			{
				distance = 0f;
				sideHit = VoxelSide.None;
				return true;
			}
			distance = enter;
			sideHit = enterSide;
			return true;
		}

		private static bool IntersectSlab(float origin, float direction, float min, float max, VoxelSide minSide, VoxelSide maxSide, ref float enter, ref float exit, ref VoxelSide enterSide)
		{
			if (direction == 0f)
			{
				// A ray parallel to this axis hits only if its origin lies between the two planes.
				return origin >= min && origin <= max;
			}
			float inverse = 1f / direction;
			float near = (min - origin) * inverse;
			float far = (max - origin) * inverse;
			VoxelSide nearSide = minSide;
			// A negative direction reaches the max plane first, so the entry face switches: origin
			// x 3, direction -1 and box 0 to 1 give near 2 through xPlus.
			if (near > far)
			{
				float swap = near;
				near = far;
				far = swap;
				nearSide = maxSide;
			}
			if (near > enter)
			{
				enter = near;
				enterSide = nearSide;
			}
			if (far < exit)
			{
				exit = far;
			}
			// The ray misses once the latest entry comes after the earliest exit.
			return enter <= exit;
		}
	}
}
