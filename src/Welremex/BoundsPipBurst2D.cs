/*
 * Represents a 2D box over float2, with inclusive containment and overlap tests, a distance from
 * outside, and a slab-based ray test.
 */
using Unity.Mathematics;

namespace Welremex
{
	public struct BoundsPipBurst2D
	{
		public float2 Min;

		public float2 Max;

		public BoundsPipBurst2D(float2 min, float2 max)
		{
			Min = min;
			Max = max;
		}

		public bool Contains(float2 position)
		{
			return position.x >= Min.x && position.y >= Min.y && position.x <= Max.x && position.y <= Max.y;
		}

		public bool Intersects(BoundsPipBurst2D other)
		{
			return Min.x <= other.Max.x && Min.y <= other.Max.y && Max.x >= other.Min.x && Max.y >= other.Min.y;
		}

		public float ManhattenDistance(float2 position)
		{
			// Each axis contributes its gap outside the box, or 0 inside it: a box from 0 to 2 on
			// both axes and the point (5, -1) give 3 + 1 = 4.
			float dx = math.max(math.max(Min.x - position.x, position.x - Max.x), 0f);
			float dy = math.max(math.max(Min.y - position.y, position.y - Max.y), 0f);
			return dx + dy;
		}

		public bool IntersectsRay(RayPip2D ray, out float tmin)
		{
			tmin = float.NegativeInfinity;
			float tmax = float.PositiveInfinity;
			if (!Slab(ray.Origin.x, ray.Direction.x, Min.x, Max.x, ref tmin, ref tmax))
			{
				return false;
			}
			if (!Slab(ray.Origin.y, ray.Direction.y, Min.y, Max.y, ref tmin, ref tmax))
			{
				return false;
			}
			// tmin is left as the entry parameter, which is negative when the origin is inside;
			// the ray hits if the overlap reaches 0 or beyond.
			return tmax >= math.max(tmin, 0f);
		}

		private static bool Slab(float origin, float direction, float min, float max, ref float tmin, ref float tmax)
		{
			if (direction == 0f)
			{
				// A zero direction leaves tmin and tmax untouched, so tmin stays negative infinity
				// when both direction components are zero.
				return origin >= min && origin <= max;
			}
			float t0 = (min - origin) / direction;
			float t1 = (max - origin) / direction;
			tmin = math.max(tmin, math.min(t0, t1));
			tmax = math.min(tmax, math.max(t0, t1));
			return true;
		}
	}
}
