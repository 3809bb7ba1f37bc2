// Stand-in for Unity's Unity.Mathematics.bool3: the members this server calls.
namespace Unity.Mathematics
{
	public struct bool3 : System.IEquatable<bool3>
	{
		public bool x;
		public bool y;
		public bool z;

		internal bool3(bool x, bool y, bool z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public static bool3 operator &(bool3 lhs, bool3 rhs)
		{
			return new bool3(lhs.x & rhs.x, lhs.y & rhs.y, lhs.z & rhs.z);
		}

		public static bool3 operator |(bool3 lhs, bool3 rhs)
		{
			return new bool3(lhs.x | rhs.x, lhs.y | rhs.y, lhs.z | rhs.z);
		}

		public bool Equals(bool3 rhs)
		{
			return x == rhs.x && y == rhs.y && z == rhs.z;
		}

		public override bool Equals(object o)
		{
			return o is bool3 converted && Equals(converted);
		}

		public override int GetHashCode()
		{
			// Packs the flags into bits 0 to 2; Unity's hash differs.
			return (x ? 1 : 0) | (y ? 2 : 0) | (z ? 4 : 0);
		}

		public override string ToString()
		{
			return string.Format("bool3({0}, {1}, {2})", x, y, z);
		}
	}
}
