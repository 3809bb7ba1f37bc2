// Stand-in for Unity's UnityEngine.WaitForEndOfFrame: a value a coroutine yields to wait for the end of the frame.
namespace UnityEngine
{
	public sealed class WaitForEndOfFrame
	{
	}
}
