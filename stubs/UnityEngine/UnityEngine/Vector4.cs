// Stand-in for Unity's UnityEngine.Vector4: the members this server calls.
namespace UnityEngine
{
	public struct Vector4
	{
		public float x;
		public float y;
		public float z;
		public float w;
	}
}
