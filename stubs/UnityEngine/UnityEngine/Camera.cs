// Stand-in for Unity's UnityEngine.Camera: the members this server calls; a server has no camera.
namespace UnityEngine
{
	public class Camera
	{
		public static Camera main
		{
			get
			{
				return null;
			}
		}

		public RenderingPath renderingPath { get; set; }

		public Matrix4x4 projectionMatrix { get; set; }

		public Matrix4x4 worldToCameraMatrix { get; set; }
	}
}
