// Stand-in for Unity's UnityEngine.Time: the members this server calls; the player program advances the frame count.
using System.Diagnostics;

namespace UnityEngine
{
	public static class Time
	{
		private static readonly Stopwatch s_SinceStartup = Stopwatch.StartNew();

		public static int frameCount { get; set; }

		public static float fixedDeltaTime { get; set; } = 0.02f;

		public static float realtimeSinceStartup
		{
			get
			{
				return (float)s_SinceStartup.Elapsed.TotalSeconds;
			}
		}
	}
}
