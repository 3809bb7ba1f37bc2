// Stand-in for Unity's UnityEngine.UI.RawImage: a UI image; a server shows none, it only keeps the colour.
namespace UnityEngine.UI
{
	public class RawImage : Behaviour
	{
		public Color color { get; set; } = Color.white;
	}
}
