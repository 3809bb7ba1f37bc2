namespace Welremex
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Reflection;
	using UnityEngine;

	/// <summary>
	/// Log is a static utility class to handle logging to the engine console and to registered external loggers.
	/// </summary>
	/// <remarks>
	/// Use this to write your parts in parallel to the general log.
	/// </remarks>
	public static class Log
	{
		/// <summary>
		/// If a message is logged, this action gets called with that message when it is registered
		/// </summary>
		private static List<Action<LogMessage>> ExternalLogs = new List<Action<LogMessage>>(3);
		/// <summary>
		/// If an exception is logged, this action gets called with that exception when it is registered
		/// </summary>
		private static List<Action<LogExceptionMessage>> ExternalExceptionLogs = new List<Action<LogExceptionMessage>>(3);

		/// <summary>
		/// Add a function to which all logging messages are passed on
		/// </summary>
		public static void AddExternalLog(Action<LogMessage> writer)
		{
			// There is no null or duplicate check. A null writer makes every later Write throw
			// when it is invoked, and a writer added twice is called twice per message. Nothing in
			// this class removes a writer.
			ExternalLogs.Add(writer);
		}

		/// <summary>
		/// Add a function to which all logging exceptions are passed on
		/// </summary>
		public static void AddExternalExceptionLog(Action<LogExceptionMessage> writer)
		{
			// The same rules as AddExternalLog apply. These writers receive exceptions only, never
			// plain messages.
			ExternalExceptionLogs.Add(writer);
		}
		#region Write

		/// <summary>
		/// Writes a string to the default loggers
		/// </summary>
		/// <param name="s">The message to write</param>
		public static void Write(string s)
		{
			//Because this is just a constant, we do not want to format it to add extra overhead
			WriteInternal(LogType.Log, GetFormattedString(LogType.Log, s));
		}
		/// <summary>
		/// Writes a string along with one argument to the default loggers
		/// </summary>
		/// <typeparam name="TArg0">The arguments type</typeparam>
		/// <param name="s">The formattable string to write</param>
		/// <param name="arg0">The argument to write</param>
		public static void Write<TArg0>(string s, TArg0 arg0)
		{
			// TArg0 has no implicit conversion to string, so this binds to the params object[]
			// overload of GetFormattedString, and arg0 is boxed into a one-element array. The same
			// holds for every generic overload in this class.
			WriteInternal(LogType.Log, GetFormattedString(LogType.Log, s, arg0));
		}
		/// <summary>
		/// Writes a string along with two arguments to the default loggers
		/// </summary>
		/// <typeparam name="TArg0">The first arguments type</typeparam>
		/// <typeparam name="TArg1">The second arguments type</typeparam>
		/// <param name="s">The formattable string to write</param>
		/// <param name="arg0">The first argument to write</param>
		/// <param name="arg1">The second argument to write</param>
		public static void Write<TArg0, TArg1>(string s, TArg0 arg0, TArg1 arg1)
		{
			WriteInternal(LogType.Log, GetFormattedString(LogType.Log, s, arg0, arg1));
		}
		/// <summary>
		/// Writes a string along with three arguments to the default loggers
		/// </summary>
		/// <typeparam name="TArg0">The first arguments type</typeparam>
		/// <typeparam name="TArg1">The second arguments type</typeparam>
		/// <typeparam name="TArg2">The third arguments type</typeparam>
		/// <param name="s">The formattable string to write</param>
		/// <param name="arg0">The first argument to write</param>
		/// <param name="arg1">The second argument to write</param>
		/// <param name="arg2">The third argument to write</param>
		public static void Write<TArg0, TArg1, TArg2>(string s, TArg0 arg0, TArg1 arg1, TArg2 arg2)
		{
			WriteInternal(LogType.Log, GetFormattedString(LogType.Log, s, arg0, arg1, arg2));
		}
		/// <summary>
		/// Writes a string along with (many) arguments to the default loggers
		/// </summary>
		/// <param name="s">The formattable string to write</param>
		/// <param name="args">The arguments to write</param>
		public static void Write(string s, params object[] args)
		{
			//The arguments are unknown, so we always format the string.
			WriteInternal(LogType.Log, GetFormattedString(LogType.Log, s, args));
		}
		#endregion
		#region WriteError

		/// <summary>
		/// Writes a error string to the default loggers
		/// </summary>
		/// <param name="s">The message to write</param>
		public static void WriteError(string s)
		{
			//Stack traces are important in errors.
			//Therefore, we add 'Environment.StackTrace' to the string.
			WriteInternal(LogType.Error, GetFormattedString(LogType.Error, s + Environment.StackTrace));
		}
		/// <summary>
		/// Writes a error string along with one argument to the default loggers
		/// </summary>
		/// <typeparam name="TArg0">The arguments type</typeparam>
		/// <param name="s">The formattable string to write</param>
		/// <param name="arg0">The argument to write</param>
		public static void WriteError<TArg0>(string s, TArg0 arg0)
		{
			// The stack trace is joined to s before the arguments are substituted, so it appears
			// directly after the formatted message text.
			WriteInternal(LogType.Error, GetFormattedString(LogType.Error, s + Environment.StackTrace, arg0));
		}
		/// <summary>
		/// Writes a error string along with two arguments to the default loggers
		/// </summary>
		/// <typeparam name="TArg0">The first arguments type</typeparam>
		/// <typeparam name="TArg1">The second arguments type</typeparam>
		/// <param name="s">The formattable string to write</param>
		/// <param name="arg0">The first argument to write</param>
		/// <param name="arg1">The second argument to write</param>
		public static void WriteError<TArg0, TArg1>(string s, TArg0 arg0, TArg1 arg1)
		{
			WriteInternal(LogType.Error, GetFormattedString(LogType.Error, s + Environment.StackTrace, arg0, arg1));
		}
		/// <summary>
		/// Writes a error string along with three arguments to the default loggers
		/// </summary>
		/// <typeparam name="TArg0">The first arguments type</typeparam>
		/// <typeparam name="TArg1">The second arguments type</typeparam>
		/// <typeparam name="TArg2">The third arguments type</typeparam>
		/// <param name="s">The formattable string to write</param>
		/// <param name="arg0">The first argument to write</param>
		/// <param name="arg1">The second argument to write</param>
		/// <param name="arg2">The third argument to write</param>
		public static void WriteError<TArg0, TArg1, TArg2>(string s, TArg0 arg0, TArg1 arg1, TArg2 arg2)
		{
			WriteInternal(LogType.Error, GetFormattedString(LogType.Error, s + Environment.StackTrace, arg0, arg1, arg2));
		}
		/// <summary>
		/// Writes a error string along with (many) arguments to the default loggers
		/// </summary>
		/// <param name="s">The formattable string to write</param>
		/// <param name="args">The arguments to write</param>
		public static void WriteError(string s, params object[] args)
		{
			WriteInternal(LogType.Error, GetFormattedString(LogType.Error, s + Environment.StackTrace, args));
		}
		#endregion
		#region WriteWarning

		/// <summary>
		/// Writes a warning string to the default loggers
		/// </summary>
		/// <param name="s">The message to write</param>
		public static void WriteWarning(string s)
		{
			//Because this is just a constant, we do not want to format it
			WriteInternal(LogType.Warning, GetFormattedString(LogType.Warning, s));
		}
		/// <summary>
		/// Writes a warning string along with one argument to the default loggers
		/// </summary>
		/// <typeparam name="TArg0">The arguments type</typeparam>
		/// <param name="s">The formattable string to write</param>
		/// <param name="arg0">The argument to write</param>
		public static void WriteWarning<TArg0>(string s, TArg0 arg0)
		{
			WriteInternal(LogType.Warning, GetFormattedString(LogType.Warning, s, arg0));
		}
		/// <summary>
		/// Writes a warning string along with two arguments to the default loggers
		/// </summary>
		/// <typeparam name="TArg0">The first arguments type</typeparam>
		/// <typeparam name="TArg1">The second arguments type</typeparam>
		/// <param name="s">The formattable string to write</param>
		/// <param name="arg0">The first argument to write</param>
		/// <param name="arg1">The second argument to write</param>
		public static void WriteWarning<TArg0, TArg1>(string s, TArg0 arg0, TArg1 arg1)
		{
			WriteInternal(LogType.Warning, GetFormattedString(LogType.Warning, s, arg0, arg1));
		}
		/// <summary>
		/// Writes a warning string along with three arguments to the default loggers
		/// </summary>
		/// <typeparam name="TArg0">The first arguments type</typeparam>
		/// <typeparam name="TArg1">The second arguments type</typeparam>
		/// <typeparam name="TArg2">The third arguments type</typeparam>
		/// <param name="s">The formattable string to write</param>
		/// <param name="arg0">The first argument to write</param>
		/// <param name="arg1">The second argument to write</param>
		/// <param name="arg2">The third argument to write</param>
		public static void WriteWarning<TArg0, TArg1, TArg2>(string s, TArg0 arg0, TArg1 arg1, TArg2 arg2)
		{
			WriteInternal(LogType.Warning, GetFormattedString(LogType.Warning, s, arg0, arg1, arg2));
		}
		/// <summary>
		/// Writes a warning string along with (many) arguments to the default loggers
		/// </summary>
		/// <param name="s">The formattable string to write</param>
		/// <param name="args">The arguments to write</param>
		public static void WriteWarning(string s, params object[] args)
		{
			WriteInternal(LogType.Warning, GetFormattedString(LogType.Warning, s, args));
		}
		#endregion

		#region WriteException
		/// <summary>
		/// Writes a exception string to the default loggers
		/// </summary>
		/// <param name="exc">The Exception, of which its message and stack trace are written</param>
		public static void WriteException(Exception exc)
		{
			// The fixed label goes through the unformatted path, giving
			// "[timestamp][Exception]:Exception:" ahead of the exception.
			WriteException("Exception:", exc);
		}
		/// <summary>
		/// Writes a exception along with a custom string to the default loggers
		/// </summary>
		/// <param name="message">'Custom' message to write with the exception</param>
		/// <param name="exc">The Exception, of which its message and stack trace are written</param>
		public static void WriteException(string message, Exception exc)
		{
			// message is not passed through string.Format here, so braces in it are kept
			// literally.
			WriteExceptionInternal(GetFormattedString(LogType.Exception, message), exc);
		}
		/// <summary>
		/// Writes a exception with a custom string with one arguments to the default loggers
		/// </summary>
		/// <typeparam name="TArg0">The arguments type</typeparam>
		/// <param name="message">'custom' message to write with the exception</param>
		/// <param name="exc">The Exception, of which its message and stack trace are written</param>
		/// <param name="arg0">The argument to write</param>
		public static void WriteException<TArg0>(string message, Exception exc, TArg0 arg0)
		{
			WriteExceptionInternal(GetFormattedString(LogType.Exception, message, arg0), exc);
		}
		/// <summary>
		/// Writes a exception with a custom string with two arguments to the default loggers
		/// </summary>
		/// <typeparam name="TArg0">The first arguments type</typeparam>
		/// <typeparam name="TArg1">The second arguments type</typeparam>
		/// <param name="message">'custom' message to write with the exception</param>
		/// <param name="exc">The Exception, of which its message and stack trace are written</param>
		/// <param name="arg0">The first argument to write</param>
		/// <param name="arg1">The second argument to write</param>
		public static void WriteException<TArg0, TArg1>(string message, Exception exc, TArg0 arg0, TArg1 arg1)
		{
			WriteExceptionInternal(GetFormattedString(LogType.Exception, message, arg0, arg1), exc);
		}
		/// <summary>
		/// Writes a exception with a custom string with three arguments to the default loggers
		/// </summary>
		/// <typeparam name="TArg0">The first arguments type</typeparam>
		/// <typeparam name="TArg1">The second arguments type</typeparam>
		/// <typeparam name="TArg2">The third arguments type</typeparam>
		/// <param name="message">'custom' message to write with the exception</param>
		/// <param name="exc">The Exception, of which its message and stack trace are written</param>
		/// <param name="arg0">The first argument to write</param>
		/// <param name="arg1">The second argument to write</param>
		/// <param name="arg2">The third argument to write</param>
		public static void WriteException<TArg0, TArg1, TArg2>(string message, Exception exc, TArg0 arg0, TArg1 arg1, TArg2 arg2)
		{
			WriteExceptionInternal(GetFormattedString(LogType.Exception, message, arg0, arg1, arg2), exc);
		}
		/// <summary>
		/// Writes a exception with a custom string with (many) arguments to the default loggers
		/// </summary>
		/// <param name="message">'custom' message to write with the exception</param>
		/// <param name="exc">The Exception, of which its message and stack trace are written</param>
		/// <param name="args">The arguments to write</param>
		public static void WriteException(string message, Exception exc, params object[] args)
		{
			WriteExceptionInternal(GetFormattedString(LogType.Exception, message, args), exc);
		}
		#endregion

		#region Utility Methods
		private static void WriteInternal(LogType type, string s)
		{
			// The payload passed on to the writers already carries the timestamp and type prefix.
			LogMessage message = new LogMessage(s, type);

			// Only Error, Warning and Log reach the engine console; any other LogType value would
			// go to the external logs alone.
			switch (type)
			{
				case LogType.Error:
					Debug.LogError(s);
					break;
				case LogType.Warning:
					Debug.LogWarning(s);
					break;
				case LogType.Log:
					Debug.Log(s);
					break;
			}

			// The count is read once, so a writer registered from inside another writer is first
			// called on the next message.
			for (int i = 0, iCount = ExternalLogs.Count; i < iCount; i++)
			{
				// Writers run synchronously, in registration order, after the console write. If
				// one throws, the later ones are skipped and the exception reaches the caller of
				// Write.
				ExternalLogs[i].Invoke(message);
			}
		}

		private static void WriteExceptionInternal(string s, Exception exception)
		{
			// The console gets the payload and the exception as two separate error entries.
			Debug.LogError(s);
			Debug.LogException(exception);

			for (int i = 0, iCount = ExternalExceptionLogs.Count; i < iCount; i++)
			{
				// Each level of the recursion calls every exception writer again. An exception
				// with two nested inner exceptions therefore reaches each writer three times,
				// outermost first.
				ExternalExceptionLogs[i].Invoke(new LogExceptionMessage(s, exception));
			}

			// exception must not be null, since its InnerException is read here.
			if(exception.InnerException != null)
			{
				// The inner chain is logged depth-first, one recursion per level, before this
				// level's loader exceptions. The "Inner exception:" label does not go through
				// GetFormattedString, so it carries no timestamp or type prefix.
				WriteExceptionInternal("Inner exception:", exception.InnerException);
			}

			if (exception is ReflectionTypeLoadException)
			{
				ReflectionTypeLoadException rtle = exception as ReflectionTypeLoadException;
				int counter = 0;
				// Null entries in LoaderExceptions are skipped, so the counter numbers only the
				// ones logged. For { a, null, b } the labels are "Type exception #0:" and "Type
				// exception #1:".
				foreach (Exception loadExc in rtle.LoaderExceptions.Where(loadExc => loadExc != null))
				{
					WriteExceptionInternal(string.Format("Type exception #{0}:", counter++), loadExc);
				}
			}
		}

		/// <summary>
		/// Builds "[timestamp][type]:text", so LogType.Warning with "Low disk" gives
		/// "[&lt;timestamp&gt;][Warning]:Low disk". s is not passed through string.Format here, so
		/// braces in it stay literal.
		/// </summary>
		private static string GetFormattedString(LogType type, string s) { return string.Format("[{0}][{1}]:{2}", Time.FullTimeStamp(), type, s); }

		private static string GetFormattedString(LogType type, string s, string arg0) { return string.Format("[{0}][{1}]:{2}", Time.FullTimeStamp(), type, string.Format(s, arg0)); }

		private static string GetFormattedString(LogType type, string s, string arg0, string arg1) { return string.Format("[{0}][{1}]:{2}", Time.FullTimeStamp(), type, string.Format(s, arg0, arg1)); }

		private static string GetFormattedString(LogType type, string s, string arg0, string arg1, string arg2) { return string.Format("[{0}][{1}]:{2}", Time.FullTimeStamp(), type, string.Format(s, arg0, arg1, arg2)); }

		/// <summary>
		/// string.Format throws ArgumentNullException when args is null, and FormatException when s
		/// names an index past the end of args, such as "{1}" with one argument. For "Loaded {0} of
		/// {1}" with 3 and 5 the text becomes "Loaded 3 of 5".
		/// </summary>
		private static string GetFormattedString(LogType type, string s, params object[] args) { return string.Format("[{0}][{1}]:{2}", Time.FullTimeStamp(), type, string.Format(s, args)); }

		#endregion
	}

	/// <summary>
	/// Immutable logging string
	/// </summary>
	public struct LogMessage
	{
		/// <summary>
		/// The payload of the logging message, the payload is a 'formatted' string.
		/// </summary>
		public readonly string payload;
		/// <summary>
		/// The type of the logging message, the type can be a log, a warning or a error.
		/// </summary>
		public readonly LogType type;

		/// <summary>
		/// Creates a new immutable LogMessage
		/// </summary>
		/// <param name="payload">The payload</param>
		/// <param name="type">The type of the logging message</param>
		public LogMessage(string payload, LogType type)
		{
			this.payload = payload;
			this.type = type;
		}
	}

	/// <summary>
	/// Immutable exception logging string
	/// </summary>
	public struct LogExceptionMessage
	{
		/// <summary>
		/// The payload of the logging message, the payload can be a standard string, which is 'formatted', but usually yields information about why the exception occured
		/// </summary>
		public readonly string payload;
		/// <summary>
		/// The exception that was logged.
		/// </summary>
		public readonly Exception exception;

		/// <summary>
		/// Creates a new immutable LogExceptionMessage
		/// </summary>
		/// <param name="payload">The payload</param>
		/// <param name="exception">The exception that was logged</param>
		public LogExceptionMessage(string payload, Exception exception)
		{
			this.payload = payload;
			this.exception = exception;
		}
	}
}
