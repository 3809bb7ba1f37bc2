/*
 * A box in local space plus a rotation; CalculateAABB gives the axis-aligned box around the
 * rotated corners.
 */
using UnityEngine;
using Welremex;

namespace MeshedObjects
{
	public struct RotatedBounds
	{
		public BoundsPip Bounds;
		public Quaternion Rotation;

		public RotatedBounds(BoundsPip bounds, Quaternion rotation)
		{
			Bounds = bounds;
			Rotation = rotation;
		}

		public RotatedBounds(Vector3 offset, Vector3 size, Quaternion rotation)
		{
			// E.g. offset (0,1,0) and size (2,2,2) give min (-1,0,-1) and max (1,2,1).
			Bounds = new BoundsPip(offset - size * 0.5f, offset + size * 0.5f);
			Rotation = rotation;
		}

		public BoundsPip CalculateAABB()
		{
			Vector3 min = Bounds.Min;
			Vector3 max = Bounds.Max;
			Vector3 resultMin = Rotation * min;
			Vector3 resultMax = resultMin;
			// Bits 0, 1 and 2 of i choose max over min for x, y and z, so i from 1 to 7 covers the
			// other seven corners; corner 0 seeds the result.
			for (int i = 1; i < 8; i++)
			{
				Vector3 corner = Rotation * new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
				resultMin = Vector3.Min(resultMin, corner);
				resultMax = Vector3.Max(resultMax, corner);
			}
			return new BoundsPip(resultMin, resultMax);
		}
	}
}
