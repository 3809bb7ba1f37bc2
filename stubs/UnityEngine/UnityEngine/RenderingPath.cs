// Stand-in for Unity's UnityEngine.RenderingPath: the ways a camera renders.
namespace UnityEngine
{
	public enum RenderingPath
	{
		UsePlayerSettings = -1,
		VertexLit = 0,
		Forward = 1,
		DeferredShading = 3
	}
}
