// Stand-in for Unity's UnityEngine.GUI: immediate-mode GUI calls; a server shows no GUI.
namespace UnityEngine
{
	public static class GUI
	{
		public static GUISkin skin { get; set; } = new GUISkin();

		public static void Box(Rect position, string text, GUIStyle style)
		{
		}
	}
}
