// Stand-in for Unity's UnityEngine.Debug: log calls written to standard output and passed to Application's log events.
using System;

namespace UnityEngine
{
	public static class Debug
	{
		public static void Log(object message)
		{
			// Log, warning and error calls pass callbacks an empty stack trace here, where Unity
			// captures one unless its stack-trace setting is None.
			Write(ToText(message), string.Empty, LogType.Log);
		}

		public static void LogFormat(string format, params object[] args)
		{
			Write(string.Format(format, args), string.Empty, LogType.Log);
		}

		public static void LogWarning(object message)
		{
			Write(ToText(message), string.Empty, LogType.Warning);
		}

		public static void LogError(object message)
		{
			Write(ToText(message), string.Empty, LogType.Error);
		}

		public static void LogException(Exception exception)
		{
			string condition = exception.GetType().Name + ": " + exception.Message;
			string stackTrace = exception.StackTrace ?? string.Empty;
			Write(condition, stackTrace, LogType.Exception);
		}

		private static string ToText(object message)
		{
			return message == null ? "Null" : message.ToString();
		}

		private static void Write(string condition, string stackTrace, LogType type)
		{
			if (stackTrace.Length > 0)
			{
				Console.Out.WriteLine(condition + Environment.NewLine + stackTrace);
			}
			else
			{
				Console.Out.WriteLine(condition);
			}
			Application.CallLogCallbacks(condition, stackTrace, type);
		}
	}
}
