// Stand-in for Unity's UnityEngine.TextureFormat: pixel layouts of a texture.
namespace UnityEngine
{
	public enum TextureFormat
	{
		ARGB32 = 5,
		RGBA32 = 4
	}
}
