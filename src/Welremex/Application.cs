/*
 * Collects shutdown work and runs it once. OnQuit registers synchronous actions with an order, and
 * StartAsyncQuitToComplete starts background tasks. Kill waits for pending tasks and then runs the
 * actions sorted by order, with ties broken by registration sequence. One lock guards both lists,
 * and IsQuitQueued and IsQuiting expose the two flags that Kill sets.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Welremex
{
	public static class Application
	{
		private struct QuitAction
		{
			public int Order;
			public long Sequence;
			public Action Action;
			public string Description;
		}

		private static readonly object quitLock = new object();
		private static readonly List<QuitAction> quitActions = new List<QuitAction>();
		private static readonly List<Task> asyncQuitTasks = new List<Task>();
		private static long sequence;
		private static int quitQueued;
		private static int killed;

		public static bool IsQuitQueued => Volatile.Read(ref quitQueued) != 0;

		public static bool IsQuiting => Volatile.Read(ref killed) != 0;

		public static void OnQuit(int order, Action action, string description)
		{
			lock (quitLock)
			{
				quitActions.Add(new QuitAction
				{
					Order = order,
					Sequence = sequence++,
					Action = action,
					Description = description
				});
			}
		}

		public static void StartAsyncQuitToComplete(Action action)
		{
			// Exceptions are logged inside the task so that waiting on it does not throw.
			Task task = Task.Run(delegate
			{
				try
				{
					action();
				}
				catch (Exception exception)
				{
					Debug.LogException(exception);
				}
			});
			lock (quitLock)
			{
				// Finished tasks are dropped here so the list does not keep growing.
				asyncQuitTasks.RemoveAll(pending => pending.IsCompleted);
				asyncQuitTasks.Add(task);
			}
		}

		public static void WaitForQuits()
		{
			int waited = WaitForAsyncQuits();
			if (waited > 0)
			{
				Debug.Log($"Waited for {waited} pending quit task(s)");
			}
		}

		public static void WaitForQuitsNoLogging()
		{
			WaitForAsyncQuits();
		}

		private static int WaitForAsyncQuits()
		{
			Task[] pending;
			lock (quitLock)
			{
				asyncQuitTasks.RemoveAll(task => task.IsCompleted);
				pending = asyncQuitTasks.ToArray();
			}
			// Waits outside the lock; tasks started after the snapshot is taken are not waited
			// for.
			Task.WaitAll(pending);
			return pending.Length;
		}

		public static void QueueKill()
		{
			Volatile.Write(ref quitQueued, 1);
		}

		public static void Kill()
		{
			QueueKill();
			// Only the first caller gets past this point; later calls return immediately.
			if (Interlocked.Exchange(ref killed, 1) != 0)
			{
				return;
			}
			WaitForAsyncQuits();
			QuitAction[] actions;
			lock (quitLock)
			{
				// Sequence breaks ties because List.Sort is not stable: two actions at order 0 run
				// in the order they were registered.
				quitActions.Sort((a, b) => a.Order != b.Order ? a.Order.CompareTo(b.Order) : a.Sequence.CompareTo(b.Sequence));
				actions = quitActions.ToArray();
				// Actions run outside the lock, and any action registered after this copy is not
				// run.
				quitActions.Clear();
			}
			for (int i = 0; i < actions.Length; i++)
			{
				try
				{
					actions[i].Action();
				}
				catch (Exception exception)
				{
					// A failing action is logged with its description, and the remaining actions
					// still run.
					Debug.LogError($"Exception while quitting ({actions[i].Description})");
					Debug.LogException(exception);
				}
			}
		}
	}
}
