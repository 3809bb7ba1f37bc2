// Stand-in for Unity's Unity.Mathematics.bool4: the members this server calls.
namespace Unity.Mathematics
{
	public struct bool4 : System.IEquatable<bool4>
	{
		public bool x;
		public bool y;
		public bool z;
		public bool w;

		public bool Equals(bool4 rhs)
		{
			return x == rhs.x && y == rhs.y && z == rhs.z && w == rhs.w;
		}

		public override bool Equals(object o)
		{
			return o is bool4 converted && Equals(converted);
		}

		public override int GetHashCode()
		{
			// Bits 0 to 3 hold the flags; Unity's hash differs.
			return (x ? 1 : 0) | (y ? 2 : 0) | (z ? 4 : 0) | (w ? 8 : 0);
		}

		public override string ToString()
		{
			return string.Format("bool4({0}, {1}, {2}, {3})", x, y, z, w);
		}
	}
}
