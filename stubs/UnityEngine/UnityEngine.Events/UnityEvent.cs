// Stand-in for Unity's UnityEngine.Events.UnityEvent: an event without arguments; the server adds no listener to it, so Invoke has none to call.
namespace UnityEngine.Events
{
	public class UnityEvent
	{
		public void Invoke()
		{
		}
	}
}
