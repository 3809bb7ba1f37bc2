/*
 * Recycles reference-type instances through a thread-safe queue. Get hands out a pooled object or
 * builds a new one. Return resets an object and keeps it unless maxCapacity items are already
 * queued, in which case the disposer gets it. Clear drains the queue and disposes everything in
 * it.
 */
using System;
using Welremex.Collections.Threadsafe;
using System.Runtime.CompilerServices;

namespace Welremex
{
	/// <summary>
	/// Threadsafe reference object pool. DO NOT USE THIS for structs.
	/// </summary>
	public class ThreadedObjectPool<T> where T : class
	{
		public ThreadedObjectPool(Func<T> constructor = null, int maxCapacity = 10, Action<T> resetter = null, Action<T> disposer = null)
		{
			this.maxCapacity = maxCapacity;
			objects = new ThreadedSegmentedQueue<T>(maxCapacity);
			objectConstructor = constructor;
			objectResetter = resetter;
			objectDisposer = disposer;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public T Get()
		{
			if (objects.TryDequeue(out T poolObject))
				return poolObject;

			// Falls back to Activator.CreateInstance when no constructor was given or the
			// constructor returned null, which needs T to have a public parameterless constructor.
			var constructor = objectConstructor;
			return constructor?.Invoke() ?? Activator.CreateInstance<T>();
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Return(T obj)
		{
			if (obj == null)
				return;

			// The reset runs before the capacity check, so an object that ends up disposed has
			// been reset first.
			objectResetter?.Invoke(obj);

			if (objects.Count >= maxCapacity)
				objectDisposer?.Invoke(obj);
			else
				objects.Enqueue(obj);
		}

		public void Clear()
		{
			while (objects.TryDequeue(out T poolObject))
				objectDisposer?.Invoke(poolObject);
		}

		private ThreadedSegmentedQueue<T> objects;

		private Func<T> objectConstructor;

		private Action<T> objectResetter;

		private Action<T> objectDisposer;

		private int maxCapacity;
	}
}
