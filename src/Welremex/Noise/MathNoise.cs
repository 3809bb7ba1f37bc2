/*
 * Evaluates a 2D gradient noise at four points. Each point is skewed onto a triangular grid, and
 * its three surrounding corners are hashed with Permute. Each corner adds a gradient dot product
 * scaled by a radial falloff, and the sum is multiplied by 130.
 */
using Unity.Mathematics;

namespace Welremex.Noise
{
	public static class MathNoise
	{
		public static float4 snoise4x(float2 a, float2 b, float2 c, float2 d)
		{
			return math.float4(snoise(a), snoise(b), snoise(c), snoise(d));
		}

		private static float snoise(float2 v)
		{
			const float cx = 0.211324865405187f;
			const float cy = 0.366025403784439f;
			const float cz = -0.577350269189626f;
			const float cw = 0.024390243902439f;

			float ix = Floor(v.x + (v.x + v.y) * cy);
			float iy = Floor(v.y + (v.x + v.y) * cy);
			float x0x = v.x - ix + (ix + iy) * cx;
			float x0y = v.y - iy + (ix + iy) * cx;

			// Picks the middle corner according to which offset component is larger, which selects
			// one of the two triangles in the cell.
			float i1x = x0x > x0y ? 1f : 0f;
			float i1y = x0x > x0y ? 0f : 1f;
			float x1x = x0x + cx - i1x;
			float x1y = x0y + cx - i1y;
			float x2x = x0x + cz;
			float x2y = x0y + cz;

			// Keeps the corner coordinates within 0 to 289 before they are hashed.
			ix = Mod289(ix);
			iy = Mod289(iy);
			float p0 = Permute(Permute(iy) + ix);
			float p1 = Permute(Permute(iy + i1y) + ix + i1x);
			float p2 = Permute(Permute(iy + 1f) + ix + 1f);

			float m0 = Weight(x0x, x0y);
			float m1 = Weight(x1x, x1y);
			float m2 = Weight(x2x, x2y);

			return 130f * (Gradient(p0, cw, m0, x0x, x0y) + Gradient(p1, cw, m1, x1x, x1y) + Gradient(p2, cw, m2, x2x, x2y));
		}

		private static float Weight(float x, float y)
		{
			// A contribution fades to 0 once the squared distance reaches 0.5; a squared distance
			// of 0.25 gives 0.25 to the fourth power, 0.00390625.
			float m = math.max(0.5f - (x * x + y * y), 0f);
			m *= m;
			return m * m;
		}

		private static float Gradient(float p, float cw, float m, float x, float y)
		{
			float gx = 2f * Frac(p * cw) - 1f;
			float h = math.abs(gx) - 0.5f;
			float a0 = gx - Floor(gx + 0.5f);
			m *= 1.79284291400159f - 0.85373472095314f * (a0 * a0 + h * h);
			return m * (a0 * x + h * y);
		}

		private static float Floor(float x)
		{
			return (float)System.Math.Floor(x);
		}

		private static float Frac(float x)
		{
			return x - Floor(x);
		}

		private static float Mod289(float x)
		{
			// Wraps into the range [0, 289): 300 gives 11.
			return x - Floor(x * (1f / 289f)) * 289f;
		}

		private static float Permute(float x)
		{
			// Permute(10) is 3410 mod 289, which is 231.
			return Mod289((34f * x + 1f) * x);
		}
	}
}
