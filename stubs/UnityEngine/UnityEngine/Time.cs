// Stand-in for Unity's UnityEngine.Time: the members this server calls, advanced by the player loop.
namespace UnityEngine
{
	public static class Time
	{
		public static int frameCount { get; internal set; }
	}
}
