// Stand-in for Unity's UnityEngine.TextGenerationSettings: the settings a TextGenerator lays text out with.
namespace UnityEngine
{
	public struct TextGenerationSettings
	{
		public Vector2 generationExtents;
	}
}
