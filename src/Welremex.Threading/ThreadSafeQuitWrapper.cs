/*
 * Runs a loop function repeatedly on a background thread until it is stopped. The loop can return
 * false to stop on its own. Join sets a quit flag, and the loop gets one more pass after the flag
 * is seen before the thread ends. With Automatic quitting, Join is registered through
 * Application.OnQuit at order 0.
 */
using System;
using System.Threading;
using UnityEngine;

namespace Welremex.Threading
{
	public class ThreadSafeQuitWrapper
	{
		public enum EQuitType
		{
			Automatic,
			Manual
		}

		private readonly Func<ThreadSafeQuitWrapper, bool> loop;
		private readonly Thread thread;
		private volatile bool quitRequested;

		public AutoResetEvent AutoResetEvent { get; } = new AutoResetEvent(false);

		public ThreadSafeQuitWrapper(string name, Func<ThreadSafeQuitWrapper, bool> loop, EQuitType quitType, ThreadPriority priority)
		{
			this.loop = loop;
			thread = new Thread(Run)
			{
				Name = name,
				IsBackground = true,
				Priority = priority
			};
			if (quitType == EQuitType.Automatic)
			{
				Application.OnQuit(0, Join, "Stopping thread " + name);
			}
			thread.Start();
		}

		public void Join()
		{
			quitRequested = true;
			if (Thread.CurrentThread == thread)
			{
				// A thread cannot join itself, so in that case only the flag is set.
				return;
			}
			do
			{
				// Signals AutoResetEvent every 10 ms so a loop waiting on the event wakes and sees
				// the quit request.
				AutoResetEvent.Set();
			}
			while (!thread.Join(10));
		}

		private void Run()
		{
			try
			{
				while (true)
				{
					// The flag is read before loop is called, so one final pass runs after the
					// quit request.
					bool lastRun = quitRequested;
					if (!loop(this) || lastRun)
					{
						break;
					}
				}
			}
			catch (Exception exception)
			{
				Debug.LogException(exception);
			}
		}
	}
}
