// Stand-in for Unity's UnityEngine.UI.VerticalLayoutGroup: lays UI children out in a column; a server shows none, it only keeps what is set.
namespace UnityEngine.UI
{
	public class VerticalLayoutGroup : Behaviour
	{
		public float spacing { get; set; }

		public RectOffset padding { get; set; } = new RectOffset();
	}
}
