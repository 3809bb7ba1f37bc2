// Stand-in for Unity's Unity.Mathematics.int3: the members this server calls.
namespace Unity.Mathematics
{
	public struct int3 : System.IEquatable<int3>
	{
		public int x;
		public int y;
		public int z;

		public static readonly int3 zero;

		public int3(int x, int y, int z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		/// <summary>
		/// This constructor and the ones below are internal here, while Unity's are public.
		/// </summary>
		internal int3(int v)
		{
			x = v;
			y = v;
			z = v;
		}

		internal int3(int2 xy, int z)
		{
			x = xy.x;
			y = xy.y;
			this.z = z;
		}

		internal int3(int x, int2 yz)
		{
			this.x = x;
			y = yz.x;
			z = yz.y;
		}

		internal int3(float3 v)
		{
			x = (int)v.x;
			y = (int)v.y;
			z = (int)v.z;
		}

		public static int3 operator +(int3 lhs, int3 rhs)
		{
			return new int3(lhs.x + rhs.x, lhs.y + rhs.y, lhs.z + rhs.z);
		}

		public static int3 operator +(int3 lhs, int rhs)
		{
			return new int3(lhs.x + rhs, lhs.y + rhs, lhs.z + rhs);
		}

		public static int3 operator -(int3 lhs, int3 rhs)
		{
			return new int3(lhs.x - rhs.x, lhs.y - rhs.y, lhs.z - rhs.z);
		}

		public static int3 operator -(int3 lhs, int rhs)
		{
			return new int3(lhs.x - rhs, lhs.y - rhs, lhs.z - rhs);
		}

		public static int3 operator &(int3 lhs, int rhs)
		{
			return new int3(lhs.x & rhs, lhs.y & rhs, lhs.z & rhs);
		}

		public static bool3 operator <(int3 lhs, int3 rhs)
		{
			return new bool3(lhs.x < rhs.x, lhs.y < rhs.y, lhs.z < rhs.z);
		}

		public static bool3 operator <=(int3 lhs, int3 rhs)
		{
			return new bool3(lhs.x <= rhs.x, lhs.y <= rhs.y, lhs.z <= rhs.z);
		}

		public static bool3 operator >(int3 lhs, int3 rhs)
		{
			return new bool3(lhs.x > rhs.x, lhs.y > rhs.y, lhs.z > rhs.z);
		}

		public static bool3 operator >=(int3 lhs, int3 rhs)
		{
			return new bool3(lhs.x >= rhs.x, lhs.y >= rhs.y, lhs.z >= rhs.z);
		}

		public static bool3 operator ==(int3 lhs, int3 rhs)
		{
			return new bool3(lhs.x == rhs.x, lhs.y == rhs.y, lhs.z == rhs.z);
		}

		public static bool3 operator !=(int3 lhs, int3 rhs)
		{
			return new bool3(lhs.x != rhs.x, lhs.y != rhs.y, lhs.z != rhs.z);
		}

		public int2 xz
		{
			get
			{
				return new int2(x, z);
			}
			set
			{
				x = value.x;
				z = value.y;
			}
		}

		public bool Equals(int3 rhs)
		{
			return x == rhs.x && y == rhs.y && z == rhs.z;
		}

		public override bool Equals(object o)
		{
			return o is int3 converted && Equals(converted);
		}

		public override int GetHashCode()
		{
			return (int)math.hash(this);
		}

		public override string ToString()
		{
			return string.Format("int3({0}, {1}, {2})", x, y, z);
		}
	}
}
