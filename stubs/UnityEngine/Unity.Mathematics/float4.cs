// Stand-in for Unity's Unity.Mathematics.float4: the members this server calls.
using UnityEngine;

namespace Unity.Mathematics
{
	public struct float4 : System.IEquatable<float4>
	{
		public float x;
		public float y;
		public float z;
		public float w;

		/// <summary>
		/// Internal here, while Unity's constructors are public; code outside uses math.float4 or
		/// the conversion from float.
		/// </summary>
		internal float4(float x, float y, float z, float w)
		{
			this.x = x;
			this.y = y;
			this.z = z;
			this.w = w;
		}

		internal float4(float v)
		{
			x = v;
			y = v;
			z = v;
			w = v;
		}

		internal float4(float2 xy, float2 zw)
		{
			x = xy.x;
			y = xy.y;
			z = zw.x;
			w = zw.y;
		}

		public static implicit operator float4(float v)
		{
			return new float4(v);
		}

		public static float4 operator -(float4 lhs, float4 rhs)
		{
			return new float4(lhs.x - rhs.x, lhs.y - rhs.y, lhs.z - rhs.z, lhs.w - rhs.w);
		}

		public static float4 operator *(float4 lhs, float4 rhs)
		{
			return new float4(lhs.x * rhs.x, lhs.y * rhs.y, lhs.z * rhs.z, lhs.w * rhs.w);
		}

		public float2 xy
		{
			get
			{
				return new float2(x, y);
			}
			set
			{
				x = value.x;
				y = value.y;
			}
		}

		public float2 xz
		{
			get
			{
				return new float2(x, z);
			}
			set
			{
				x = value.x;
				z = value.y;
			}
		}

		public float2 yx
		{
			get
			{
				return new float2(y, x);
			}
			set
			{
				y = value.x;
				x = value.y;
			}
		}

		public float2 yz
		{
			get
			{
				return new float2(y, z);
			}
			set
			{
				y = value.x;
				z = value.y;
			}
		}

		public float2 zx
		{
			get
			{
				return new float2(z, x);
			}
			set
			{
				z = value.x;
				x = value.y;
			}
		}

		public float2 zy
		{
			get
			{
				return new float2(z, y);
			}
			set
			{
				z = value.x;
				y = value.y;
			}
		}

		public float2 zw
		{
			get
			{
				return new float2(z, w);
			}
			set
			{
				z = value.x;
				w = value.y;
			}
		}

		public float2 wx
		{
			get
			{
				return new float2(w, x);
			}
			set
			{
				w = value.x;
				x = value.y;
			}
		}

		public bool Equals(float4 rhs)
		{
			return x == rhs.x && y == rhs.y && z == rhs.z && w == rhs.w;
		}

		public override bool Equals(object o)
		{
			return o is float4 converted && Equals(converted);
		}

		public override int GetHashCode()
		{
			return (int)math.hash(this);
		}

		public override string ToString()
		{
			return string.Format("float4({0}f, {1}f, {2}f, {3}f)", x, y, z, w);
		}
	}
}
