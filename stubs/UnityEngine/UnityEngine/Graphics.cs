// Stand-in for Unity's UnityEngine.Graphics: drawing calls; the server draws nothing.
namespace UnityEngine
{
	public static class Graphics
	{
		public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count)
		{
		}
	}
}
