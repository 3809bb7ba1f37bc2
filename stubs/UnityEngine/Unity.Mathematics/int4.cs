// Stand-in for Unity's Unity.Mathematics.int4: the members this server calls.
namespace Unity.Mathematics
{
	public struct int4 : System.IEquatable<int4>
	{
		public int x;
		public int y;
		public int z;
		public int w;

		/// <summary>
		/// Internal here, while Unity's int4 constructors are public.
		/// </summary>
		internal int4(int x, int y, int z, int w)
		{
			this.x = x;
			this.y = y;
			this.z = z;
			this.w = w;
		}

		internal int4(int2 xy, int z, int w)
		{
			x = xy.x;
			y = xy.y;
			this.z = z;
			this.w = w;
		}

		public bool Equals(int4 rhs)
		{
			return x == rhs.x && y == rhs.y && z == rhs.z && w == rhs.w;
		}

		public override bool Equals(object o)
		{
			return o is int4 converted && Equals(converted);
		}

		public override int GetHashCode()
		{
			return (int)math.hash(this);
		}

		public override string ToString()
		{
			return string.Format("int4({0}, {1}, {2}, {3})", x, y, z, w);
		}
	}
}
