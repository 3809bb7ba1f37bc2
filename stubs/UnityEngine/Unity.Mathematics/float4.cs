// Stand-in for Unity's Unity.Mathematics.float4: the members this server calls.
namespace Unity.Mathematics
{
	public struct float4
	{
		public float x;
		public float y;
		public float z;
		public float w;
	}
}
