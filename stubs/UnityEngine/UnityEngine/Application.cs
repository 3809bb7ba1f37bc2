// Stand-in for Unity's UnityEngine.Application: the log events this server listens to.
using System;

namespace UnityEngine
{
	public static class Application
	{
		public delegate void LogCallback(string condition, string stackTrace, LogType type);

		public static event LogCallback logMessageReceived;

		public static event LogCallback logMessageReceivedThreaded;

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
