// Stand-in for Unity's UnityEngine.UI.Text: a UI label; a server draws nothing, it only keeps the text.
namespace UnityEngine.UI
{
	public class Text
	{
		public virtual string text { get; set; }
	}
}
