// Stand-in for Unity's Unity.Jobs.JobHandle: a scheduled job, run on the .NET thread pool; Complete waits for it.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Unity.Collections;
using UnityEngine;

namespace Unity.Jobs
{
	public struct JobHandle
	{
		private static readonly ConcurrentDictionary<long, Task> s_Running = new ConcurrentDictionary<long, Task>();
		private static long s_LastId;

		internal long m_Id;

		public void Complete()
		{
			if (m_Id != 0 && s_Running.TryGetValue(m_Id, out Task task))
			{
				task.Wait();
			}
		}

		/// <summary>
		/// Empty here, because Schedule hands work to the thread pool at once; Unity holds
		/// scheduled jobs until this call or a Complete.
		/// </summary>
		public static void ScheduleBatchedJobs()
		{
		}

		public static unsafe JobHandle CombineDependencies(NativeSlice<JobHandle> jobs)
		{
			JobHandle* handles = (JobHandle*)jobs.m_Buffer;
			Task[] tasks = new Task[jobs.Length];
			for (int i = 0; i < tasks.Length; i++)
			{
				tasks[i] = handles[i].GetTask();
			}
			return Start(Task.WhenAll(tasks));
		}

		internal static JobHandle Schedule(Action work, JobHandle dependsOn)
		{
			Task dependency = dependsOn.GetTask();
			Action guarded = () =>
			{
				try
				{
					work();
				}
				catch (Exception exception)
				{
					Debug.LogException(exception);
				}
			};
			Task task = dependency.IsCompleted ? Task.Run(guarded) : dependency.ContinueWith(previous => guarded(), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
			return Start(task);
		}

		private static JobHandle Start(Task task)
		{
			if (task.IsCompleted)
			{
				return default(JobHandle);
			}
			long id = Interlocked.Increment(ref s_LastId);
			s_Running[id] = task;
			task.ContinueWith(finished => s_Running.TryRemove(id, out Task removed), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
			return new JobHandle { m_Id = id };
		}

		private Task GetTask()
		{
			if (m_Id != 0 && s_Running.TryGetValue(m_Id, out Task task))
			{
				return task;
			}
			return Task.CompletedTask;
		}
	}
}
