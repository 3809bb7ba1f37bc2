// Stand-in for Unity's UnityEngine.GUIStyleState: the look of a GUIStyle in one state.
namespace UnityEngine
{
	public sealed class GUIStyleState
	{
		public Texture2D background { get; set; }
	}
}
