// Stand-in for Unity's Unity.Mathematics.bool3: the members this server calls.
namespace Unity.Mathematics
{
	public struct bool3
	{
		public bool x;
		public bool y;
		public bool z;
	}
}
