// Stand-in for Unity's Unity.Mathematics.bool2: the members this server calls.
namespace Unity.Mathematics
{
	public struct bool2 : System.IEquatable<bool2>
	{
		public bool x;
		public bool y;

		internal bool2(bool x, bool y)
		{
			this.x = x;
			this.y = y;
		}

		public static bool2 operator &(bool2 lhs, bool2 rhs)
		{
			return new bool2(lhs.x & rhs.x, lhs.y & rhs.y);
		}

		public static bool2 operator |(bool2 lhs, bool2 rhs)
		{
			return new bool2(lhs.x | rhs.x, lhs.y | rhs.y);
		}

		public bool Equals(bool2 rhs)
		{
			return x == rhs.x && y == rhs.y;
		}

		public override bool Equals(object o)
		{
			return o is bool2 converted && Equals(converted);
		}

		public override int GetHashCode()
		{
			// Packs the flags into bits 0 and 1; Unity's hash differs.
			return (x ? 1 : 0) | (y ? 2 : 0);
		}

		public override string ToString()
		{
			return string.Format("bool2({0}, {1})", x, y);
		}
	}
}
