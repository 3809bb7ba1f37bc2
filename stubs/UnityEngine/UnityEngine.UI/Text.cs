// Stand-in for Unity's UnityEngine.UI.Text: a UI label; a server draws nothing, it only keeps the text.
namespace UnityEngine.UI
{
	public class Text : Behaviour
	{
		public virtual string text { get; set; }

		public TextGenerator cachedTextGeneratorForLayout { get; } = new TextGenerator();

		public TextGenerationSettings GetGenerationSettings(Vector2 extents)
		{
			return new TextGenerationSettings { generationExtents = extents };
		}
	}
}
