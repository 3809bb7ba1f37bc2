/*
 * Holds a 2D ray as a float2 origin and a float2 direction, both stored exactly as passed in.
 */
using Unity.Mathematics;

namespace Welremex
{
	public struct RayPip2D
	{
		public float2 Origin;

		public float2 Direction;

		public RayPip2D(float2 origin, float2 direction)
		{
			Origin = origin;
			Direction = direction;
		}
	}
}
