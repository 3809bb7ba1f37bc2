/*
 * Records which thread is the main thread and lets any thread queue actions to run there after an
 * optional delay. An OnUpdate callback moves due actions out of the queue under the lock, then
 * runs them with the lock released. Exceptions from actions are logged, and the remaining actions
 * still run.
 */
using System;
using System.Collections.Generic;
using System.Threading;

[ModLoader.ModManager]
public static class ThreadManager
{
	/// <summary>
	/// Holds -1 until SetMainThread is called; only then can IsMainThread report true.
	/// </summary>
	private static int mainThreadID = -1;
	private static readonly List<(double time, Action action)> queued = new List<(double time, Action action)>();
	/// <summary>
	/// Filled and cleared within each InvokeQueued call. The actions run outside the lock, so other
	/// threads are not blocked while they execute.
	/// </summary>
	private static readonly List<Action> due = new List<Action>();

	public static bool IsMainThread => Thread.CurrentThread.ManagedThreadId == mainThreadID;

	public static void SetMainThread()
	{
		mainThreadID = Thread.CurrentThread.ManagedThreadId;
	}

	public static void AssertIsMainThreadUncoditional(string name)
	{
		if (!IsMainThread)
		{
			Welremex.Log.WriteError($"{name} was called from a thread other than the main thread");
		}
	}

	public static void InvokeOnMainThread(Action action, double delaySeconds = 0.0)
	{
		lock (queued)
		{
			// The due time is the current time since start plus the delay.
			queued.Add((Welremex.Time.SecondsSinceStartDouble + delaySeconds, action));
		}
	}

	public static void Sleep(int milliseconds)
	{
		Thread.Sleep(milliseconds);
	}

	[ModLoader.ModCallback(ModLoader.EModCallbackType.OnUpdate, "welremex.threadmanager.invokequeued")]
	private static void InvokeQueued()
	{
		double now = Welremex.Time.SecondsSinceStartDouble;
		lock (queued)
		{
			for (int i = 0; i < queued.Count; i++)
			{
				if (queued[i].time <= now)
				{
					due.Add(queued[i].action);
					// The i-- keeps the loop on the element that shifts into the removed slot.
					queued.RemoveAt(i--);
				}
			}
		}
		for (int i = 0; i < due.Count; i++)
		{
			try
			{
				due[i]();
			}
			catch (Exception e)
			{
				Welremex.Log.WriteException("Exception in an action invoked on the main thread", e);
			}
		}
		due.Clear();
	}
}
