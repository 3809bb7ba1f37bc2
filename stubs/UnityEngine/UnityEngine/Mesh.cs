// Stand-in for Unity's UnityEngine.Mesh: shape data for drawing; the server draws nothing.
namespace UnityEngine
{
	public sealed class Mesh : Object
	{
	}
}
