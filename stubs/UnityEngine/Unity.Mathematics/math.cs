// Stand-in for Unity's Unity.Mathematics.math: the functions this server calls; hash is this stand-in's own mix of the words.
namespace Unity.Mathematics
{
	public static class math
	{
		public const float PI = 3.14159274f;

		public static int2 int2(int x, int y)
		{
			return new int2(x, y);
		}

		public static int2 int2(float2 v)
		{
			return new int2(v);
		}

		public static int3 int3(int x, int y, int z)
		{
			return new int3(x, y, z);
		}

		public static int3 int3(int v)
		{
			return new int3(v);
		}

		public static int3 int3(int2 xy, int z)
		{
			return new int3(xy, z);
		}

		public static int3 int3(int x, int2 yz)
		{
			return new int3(x, yz);
		}

		public static int3 int3(float3 v)
		{
			return new int3(v);
		}

		public static int4 int4(int2 xy, int z, int w)
		{
			return new int4(xy, z, w);
		}

		public static float2 float2(float x, float y)
		{
			return new float2(x, y);
		}

		public static float3 float3(float x, float y, float z)
		{
			return new float3(x, y, z);
		}

		public static float3 float3(int3 v)
		{
			return new float3(v);
		}

		public static float4 float4(float x, float y, float z, float w)
		{
			return new float4(x, y, z, w);
		}

		public static float4 float4(float2 xy, float2 zw)
		{
			return new float4(xy, zw);
		}

		public static int abs(int x)
		{
			// System.Math.Abs throws OverflowException for int.MinValue, while Unity's math.abs
			// returns int.MinValue.
			return System.Math.Abs(x);
		}

		public static int min(int x, int y)
		{
			return x < y ? x : y;
		}

		public static int max(int x, int y)
		{
			return x > y ? x : y;
		}

		public static int clamp(int x, int a, int b)
		{
			return max(a, min(b, x));
		}

		public static float abs(float x)
		{
			return System.Math.Abs(x);
		}

		public static float min(float x, float y)
		{
			// System.Math.Min gives NaN when either argument is NaN, whereas Unity's math.min
			// returns the other argument when only one is NaN, so clamp and saturate can differ
			// too; max below differs the same way.
			return System.Math.Min(x, y);
		}

		public static float max(float x, float y)
		{
			return System.Math.Max(x, y);
		}

		public static float clamp(float x, float a, float b)
		{
			return max(a, min(b, x));
		}

		public static float lerp(float x, float y, float s)
		{
			return x + s * (y - x);
		}

		public static float unlerp(float a, float b, float x)
		{
			return (x - a) / (b - a);
		}

		public static float remap(float a, float b, float c, float d, float x)
		{
			return lerp(c, d, unlerp(a, b, x));
		}

		public static float saturate(float x)
		{
			return clamp(x, 0f, 1f);
		}

		public static float sqrt(float x)
		{
			return (float)System.Math.Sqrt(x);
		}

		public static float rsqrt(float x)
		{
			return 1f / (float)System.Math.Sqrt(x);
		}

		public static float rcp(float x)
		{
			return 1f / x;
		}

		public static float ceil(float x)
		{
			return (float)System.Math.Ceiling(x);
		}

		public static float cos(float x)
		{
			return (float)System.Math.Cos(x);
		}

		public static float radians(float x)
		{
			return x * 0.0174532924f;
		}

		public static int2 min(int2 x, int2 y)
		{
			return new int2(x.x < y.x ? x.x : y.x, x.y < y.y ? x.y : y.y);
		}

		public static int2 max(int2 x, int2 y)
		{
			return new int2(x.x > y.x ? x.x : y.x, x.y > y.y ? x.y : y.y);
		}

		public static int dot(int2 x, int2 y)
		{
			return x.x * y.x + x.y * y.y;
		}

		public static uint hash(int2 v)
		{
			return Finish(Mix(Mix(0x9E3779B9u, (uint)v.x), (uint)v.y));
		}

		public static float2 abs(float2 x)
		{
			return new float2(System.Math.Abs(x.x), System.Math.Abs(x.y));
		}

		/// <summary>
		/// Works per component through System.Math.Min and Max, as do the float3 and float4
		/// overloads, so NaN handling follows System.Math and not Unity, as with the float min
		/// above.
		/// </summary>
		public static float2 min(float2 x, float2 y)
		{
			return new float2(System.Math.Min(x.x, y.x), System.Math.Min(x.y, y.y));
		}

		public static float2 max(float2 x, float2 y)
		{
			return new float2(System.Math.Max(x.x, y.x), System.Math.Max(x.y, y.y));
		}

		public static float csum(float2 x)
		{
			return x.x + x.y;
		}

		public static float cmax(float2 x)
		{
			return max(x.x, x.y);
		}

		public static float dot(float2 x, float2 y)
		{
			return x.x * y.x + x.y * y.y;
		}

		/// <summary>
		/// Internal here, like the float3, float4 and int3 overloads, while Unity's hash overloads
		/// are public.
		/// </summary>
		internal static uint hash(float2 v)
		{
			return Finish(Mix(Mix(0x9E3779B9u, asuint(v.x)), asuint(v.y)));
		}

		public static float2 lerp(float2 x, float2 y, float2 s)
		{
			return x + s * (y - x);
		}

		public static float2 lerp(float2 x, float2 y, float s)
		{
			return x + s * (y - x);
		}

		public static float2 floor(float2 x)
		{
			return new float2((float)System.Math.Floor(x.x), (float)System.Math.Floor(x.y));
		}

		public static float2 ceil(float2 x)
		{
			return new float2((float)System.Math.Ceiling(x.x), (float)System.Math.Ceiling(x.y));
		}

		public static float length(float2 x)
		{
			return (float)System.Math.Sqrt(dot(x, x));
		}

		internal static float lengthsq(float2 x)
		{
			return dot(x, x);
		}

		public static float distance(float2 x, float2 y)
		{
			return length(y - x);
		}

		public static float distancesq(float2 x, float2 y)
		{
			return lengthsq(y - x);
		}

		public static float2 normalize(float2 x)
		{
			return rsqrt(dot(x, x)) * x;
		}

		public static float2 normalizesafe(float2 x, float2 defaultvalue = default(float2))
		{
			float len = dot(x, x);
			return len > 1.17549435E-38f ? x * rsqrt(len) : defaultvalue;
		}

		public static bool any(bool2 x)
		{
			return x.x || x.y;
		}

		public static bool all(bool2 x)
		{
			return x.x && x.y;
		}

		public static int3 abs(int3 x)
		{
			// Throws OverflowException for an int.MinValue component, where Unity returns it
			// unchanged.
			return new int3(System.Math.Abs(x.x), System.Math.Abs(x.y), System.Math.Abs(x.z));
		}

		public static int3 min(int3 x, int3 y)
		{
			return new int3(x.x < y.x ? x.x : y.x, x.y < y.y ? x.y : y.y, x.z < y.z ? x.z : y.z);
		}

		public static int3 max(int3 x, int3 y)
		{
			return new int3(x.x > y.x ? x.x : y.x, x.y > y.y ? x.y : y.y, x.z > y.z ? x.z : y.z);
		}

		public static int cmax(int3 x)
		{
			return max(max(x.x, x.y), x.z);
		}

		public static int dot(int3 x, int3 y)
		{
			return x.x * y.x + x.y * y.y + x.z * y.z;
		}

		internal static uint hash(int3 v)
		{
			return Finish(Mix(Mix(Mix(0x9E3779B9u, (uint)v.x), (uint)v.y), (uint)v.z));
		}

		public static float3 abs(float3 x)
		{
			return new float3(System.Math.Abs(x.x), System.Math.Abs(x.y), System.Math.Abs(x.z));
		}

		public static float3 min(float3 x, float3 y)
		{
			return new float3(System.Math.Min(x.x, y.x), System.Math.Min(x.y, y.y), System.Math.Min(x.z, y.z));
		}

		public static float3 max(float3 x, float3 y)
		{
			return new float3(System.Math.Max(x.x, y.x), System.Math.Max(x.y, y.y), System.Math.Max(x.z, y.z));
		}

		public static float csum(float3 x)
		{
			return x.x + x.y + x.z;
		}

		public static float dot(float3 x, float3 y)
		{
			return x.x * y.x + x.y * y.y + x.z * y.z;
		}

		public static float3 select(float3 falseValue, float3 trueValue, bool3 test)
		{
			return new float3(test.x ? trueValue.x : falseValue.x, test.y ? trueValue.y : falseValue.y, test.z ? trueValue.z : falseValue.z);
		}

		internal static uint hash(float3 v)
		{
			return Finish(Mix(Mix(Mix(0x9E3779B9u, asuint(v.x)), asuint(v.y)), asuint(v.z)));
		}

		public static float3 lerp(float3 x, float3 y, float s)
		{
			return x + s * (y - x);
		}

		public static float length(float3 x)
		{
			return (float)System.Math.Sqrt(dot(x, x));
		}

		public static float3 normalize(float3 x)
		{
			return rsqrt(dot(x, x)) * x;
		}

		public static bool any(bool3 x)
		{
			return x.x || x.y || x.z;
		}

		public static bool all(bool3 x)
		{
			return x.x && x.y && x.z;
		}

		public static int4 min(int4 x, int4 y)
		{
			return new int4(x.x < y.x ? x.x : y.x, x.y < y.y ? x.y : y.y, x.z < y.z ? x.z : y.z, x.w < y.w ? x.w : y.w);
		}

		public static int4 max(int4 x, int4 y)
		{
			return new int4(x.x > y.x ? x.x : y.x, x.y > y.y ? x.y : y.y, x.z > y.z ? x.z : y.z, x.w > y.w ? x.w : y.w);
		}

		public static int dot(int4 x, int4 y)
		{
			return x.x * y.x + x.y * y.y + x.z * y.z + x.w * y.w;
		}

		public static uint hash(int4 v)
		{
			return Finish(Mix(Mix(Mix(Mix(0x9E3779B9u, (uint)v.x), (uint)v.y), (uint)v.z), (uint)v.w));
		}

		public static float4 abs(float4 x)
		{
			return new float4(System.Math.Abs(x.x), System.Math.Abs(x.y), System.Math.Abs(x.z), System.Math.Abs(x.w));
		}

		public static float4 min(float4 x, float4 y)
		{
			return new float4(System.Math.Min(x.x, y.x), System.Math.Min(x.y, y.y), System.Math.Min(x.z, y.z), System.Math.Min(x.w, y.w));
		}

		public static float4 max(float4 x, float4 y)
		{
			return new float4(System.Math.Max(x.x, y.x), System.Math.Max(x.y, y.y), System.Math.Max(x.z, y.z), System.Math.Max(x.w, y.w));
		}

		public static float cmin(float4 x)
		{
			return min(min(min(x.x, x.y), x.z), x.w);
		}

		public static float dot(float4 x, float4 y)
		{
			return x.x * y.x + x.y * y.y + x.z * y.z + x.w * y.w;
		}

		internal static uint hash(float4 v)
		{
			return Finish(Mix(Mix(Mix(Mix(0x9E3779B9u, asuint(v.x)), asuint(v.y)), asuint(v.z)), asuint(v.w)));
		}

		public static bool any(bool4 x)
		{
			return x.x || x.y || x.z || x.w;
		}

		public static bool all(bool4 x)
		{
			return x.x && x.y && x.z && x.w;
		}

		internal static uint asuint(float x)
		{
			return (uint)System.BitConverter.SingleToInt32Bits(x);
		}

		internal static float asfloat(uint x)
		{
			return System.BitConverter.Int32BitsToSingle((int)x);
		}

		public static int countbits(uint x)
		{
			return System.Numerics.BitOperations.PopCount(x);
		}

		public static int tzcnt(uint x)
		{
			return x == 0 ? 32 : System.Numerics.BitOperations.TrailingZeroCount(x);
		}

		public static int tzcnt(int x)
		{
			return tzcnt((uint)x);
		}

		public static int min(int x, int y, int z)
		{
			return min(min(x, y), z);
		}

		public static uint min(uint x, uint y)
		{
			return x < y ? x : y;
		}

		public static uint max(uint x, uint y)
		{
			return x > y ? x : y;
		}

		public static long min(long x, long y)
		{
			return x < y ? x : y;
		}

		public static long max(long x, long y)
		{
			return x > y ? x : y;
		}

		/// <summary>
		/// NaN handling follows System.Math here, as with float min and max.
		/// </summary>
		public static double min(double x, double y)
		{
			return System.Math.Min(x, y);
		}

		public static double max(double x, double y)
		{
			return System.Math.Max(x, y);
		}

		private static uint Mix(uint h, uint word)
		{
			h ^= word * 0x85EBCA6Bu;
			h = (h << 13) | (h >> 19);
			return h * 5u + 0xE6546B64u;
		}

		private static uint Finish(uint h)
		{
			h ^= h >> 16;
			h *= 0x85EBCA6Bu;
			h ^= h >> 13;
			h *= 0xC2B2AE35u;
			return h ^ (h >> 16);
		}
	}
}
