// Stand-in for Unity's UnityEngine.Application: the player's facts and log events; Quit is recorded for the player program, which ends its loop.
using System;

namespace UnityEngine
{
	public static class Application
	{
		public delegate void LogCallback(string condition, string stackTrace, LogType type);

		public static event LogCallback logMessageReceived;

		public static event LogCallback logMessageReceivedThreaded;

		public static event Action quitRequested;

		public static bool isQuitRequested { get; private set; }

		public static int targetFrameRate { get; set; } = -1;

		/// <summary>
		/// Always true here; Unity gives true only in batch mode.
		/// </summary>
		public static bool isBatchMode
		{
			get
			{
				return true;
			}
		}

		public static string unityVersion
		{
			get
			{
				return "none (stand-in on .NET " + Environment.Version + ")";
			}
		}

		public static RuntimePlatform platform
		{
			get
			{
				if (OperatingSystem.IsWindows())
				{
					return RuntimePlatform.WindowsPlayer;
				}
				if (OperatingSystem.IsMacOS())
				{
					return RuntimePlatform.OSXPlayer;
				}
				return RuntimePlatform.LinuxPlayer;
			}
		}

		/// <summary>
		/// Unlike Unity, which shuts the player down, this only sets the flag and raises
		/// quitRequested.
		/// </summary>
		public static void Quit()
		{
			isQuitRequested = true;
			quitRequested?.Invoke();
		}

		internal static void CallLogCallbacks(string condition, string stackTrace, LogType type)
		{
			Invoke(logMessageReceivedThreaded, condition, stackTrace, type);
			Invoke(logMessageReceived, condition, stackTrace, type);
		}

		private static void Invoke(LogCallback callbacks, string condition, string stackTrace, LogType type)
		{
			if (callbacks == null)
			{
				return;
			}
			foreach (LogCallback callback in callbacks.GetInvocationList())
			{
				try
				{
					callback(condition, stackTrace, type);
				}
				catch (Exception e)
				{
					Console.Error.WriteLine(e.ToString());
				}
			}
		}
	}
}
