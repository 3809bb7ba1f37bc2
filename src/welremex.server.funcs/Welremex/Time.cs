using System;
using static ModLoader;
using System.Diagnostics;

namespace Welremex
{
	/// <summary>
	/// Provides an additional infrastructure for frame-cached time variables. <br />
	/// So you are not overriding <see cref="UnityEngine.Time"/>.<br />
	/// So for example if multiple times in one frame the time is needed, it only needs to be calculated once.
	/// </summary>
	[ModManager]
	public static class Time
	{
		private static readonly Stopwatch startTimer 		= Stopwatch.StartNew();
		public static bool                WasBeforeWorldLoad = true;

		#region Readonly time - start only
		public static long MillisecondsSinceStart => startTimer.ElapsedMilliseconds;

		public static double SecondsSinceStartDouble => startTimer.Elapsed.TotalSeconds;

		public static int SecondsSinceStartInt => (int) startTimer.Elapsed.TotalSeconds;

		/// <summary>
		/// Uses the Stopwatch ElapsedTicks. Use only if you know what you are doing. You probably want Milliseconds or float seconds.
		/// </summary>
		public static long TicksSinceStart => startTimer.Elapsed.Ticks;
		#endregion

		// INFO: Part of the mod callback system
		[ModCallback(EModCallbackType.OnUpdateStart, "welremex.server.setsecondsthisframe", -1000f)]
		[ModDocumentation("Updates the 'ThisFrame' fields from Welremex.Time")]
		private static void SetThisFrame()
		{
			double next = SecondsSinceStartDouble;

			// On the first call there is no previous frame, so 0.02 stands in for the delta
			// instead of the whole time since start.
			if (SecondsLastFrame == 0)
			{
				SecondsLastFrame = 0.02;
			}
			else
			{
				// Must run before the assignment below overwrites the previous frame's time; e.g.
				// 5.30 - 5.28 gives 0.02.
				SecondsLastFrame = next - SecondsSinceStartDoubleThisFrame;
			}
			SecondsSinceStartDoubleThisFrame = next;

			// Copy before overwriting so the previous frame's value survives.
			MillisecondsSinceStartPreviousFrame = MillisecondsSinceStartThisFrame;
			MillisecondsSinceStartThisFrame = MillisecondsSinceStart;

			if (SecondsLastFrame > 1)
			{
				// The first frame over one second once a world name exists counts as the world
				// load and is not logged. Other slow frames warn.
				if (WasBeforeWorldLoad && ServerManager.WorldName != null)
				{
					WasBeforeWorldLoad = false;
				}
				else
				{
					Log.WriteWarning($"Frame took {SecondsLastFrame}");
				}
			}
		}

		public static double SecondsSinceStartDoubleThisFrame;

		public static long MillisecondsSinceStartThisFrame;

		public static long MillisecondsSinceStartPreviousFrame;

		public static double SecondsLastFrame;

		/// <summary>
		/// Returns yyyy-MM-dd_HH-mm-ss, e.g. 1998-06-02_20-30-00
		/// </summary>
		public static string FullTimeStamp()
		{
			return DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
		}
	}
}
