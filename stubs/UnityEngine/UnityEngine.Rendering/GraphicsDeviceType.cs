// Stand-in for Unity's UnityEngine.Rendering.GraphicsDeviceType: the kinds of graphics device; a server runs with none.
namespace UnityEngine.Rendering
{
	public enum GraphicsDeviceType
	{
		Null = 4
	}
}
