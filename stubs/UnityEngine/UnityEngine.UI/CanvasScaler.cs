// Stand-in for Unity's UnityEngine.UI.CanvasScaler: scales a UI canvas; a server shows none.
namespace UnityEngine.UI
{
	public class CanvasScaler : Behaviour
	{
		public float scaleFactor { get; set; } = 1f;
	}
}
