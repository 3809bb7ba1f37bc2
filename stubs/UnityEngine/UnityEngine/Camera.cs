// Stand-in for Unity's UnityEngine.Camera: the members this server calls; Camera.main is the scene's first active camera, which draws nothing.
namespace UnityEngine
{
	public class Camera : Behaviour
	{
		public static Camera main
		{
			get
			{
				return FindObjectOfType<Camera>(false);
			}
		}

		public RenderingPath renderingPath { get; set; }

		public Matrix4x4 projectionMatrix { get; set; }

		public Matrix4x4 worldToCameraMatrix { get; set; }
	}
}
