// Stand-in for Unity's UnityEngine.Texture: an image; a server keeps only its size.
namespace UnityEngine
{
	public class Texture : Object
	{
		public int width { get; protected set; }

		public int height { get; protected set; }
	}
}
