// Stand-in for Unity's UnityEngine.UI.LayoutElement: the size a UI element asks of its layout; a server shows none, it only keeps what is set.
namespace UnityEngine.UI
{
	public class LayoutElement : Behaviour
	{
		public float preferredHeight { get; set; } = -1f;

		public bool ignoreLayout { get; set; }
	}
}
