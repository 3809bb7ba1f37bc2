// Stand-in for Unity's UnityEngine.TextGenerator: lays out text for drawing; a server has no fonts, so text takes no room.
namespace UnityEngine
{
	public sealed class TextGenerator
	{
		public float GetPreferredHeight(string str, TextGenerationSettings settings)
		{
			return 0f;
		}
	}
}
