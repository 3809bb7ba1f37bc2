// Stand-in for Unity's UnityEngine.Experimental.Rendering.GraphicsFormat: pixel formats of graphics data.
namespace UnityEngine.Experimental.Rendering
{
	public enum GraphicsFormat
	{
		R8G8B8A8_UNorm = 4,
		B8G8R8A8_UNorm = 88
	}
}
