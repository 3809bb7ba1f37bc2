// Stand-in for Unity's UnityEngine.GUIStyle: how an immediate-mode GUI element looks.
namespace UnityEngine
{
	public sealed class GUIStyle
	{
		internal GUIStyle()
		{
		}

		public GUIStyle(GUIStyle other)
		{
			normal.background = other.normal.background;
		}

		public GUIStyleState normal { get; set; } = new GUIStyleState();
	}
}
