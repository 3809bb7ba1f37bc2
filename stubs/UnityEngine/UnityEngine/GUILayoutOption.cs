// Stand-in for Unity's UnityEngine.GUILayoutOption: a layout option passed to GUILayout calls.
namespace UnityEngine
{
	public sealed class GUILayoutOption
	{
		internal GUILayoutOption()
		{
		}
	}
}
