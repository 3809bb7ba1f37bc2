/*
 * Follows the same Get/Return/Clear flow as the threaded pool, but stores objects in a Deque with
 * no locking. Get takes a stored object or constructs one. Return resets the object and stores it
 * while fewer than maxCapacity are held, and otherwise passes it to the disposer. Clear empties
 * the store and disposes each object.
 */
using System;
using Welremex.Collections;
using System.Runtime.CompilerServices;

namespace Welremex
{
	/// <summary>
	/// Does not have a locking mechanism, so this is not thread-safe. For that you want <see cref="ThreadedObjectPool{T}"/>.
	/// </summary>
	public class ObjectPool<T> where T : class
	{
		public ObjectPool(Func<T> constructor = null, int maxCapacity = 10, Action<T> resetter = null, Action<T> disposer = null)
		{
			this.maxCapacity = maxCapacity;
			objects = new Deque<T>();
			objectConstructor = constructor;
			objectResetter = resetter;
			objectDisposer = disposer;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public T Get()
		{
			if (objects.TryDequeue(out T poolObject))
				return poolObject;

			var constructor = objectConstructor;
			// If no constructor was passed or it returns null, Activator.CreateInstance builds the
			// object instead.
			return constructor?.Invoke() ?? Activator.CreateInstance<T>();
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Return(T obj)
		{
			if (obj == null)
				return;

			objectResetter?.Invoke(obj);

			if (objects.Count >= maxCapacity)
				objectDisposer?.Invoke(obj);
			else
				objects.Enqueue(obj);
		}

		public void Clear()
		{
			// Objects are disposed only if a disposer was passed; otherwise they are simply
			// dropped from the pool.
			while (objects.TryDequeue(out T poolObject))
				objectDisposer?.Invoke(poolObject);
		}
		private readonly Deque<T> objects;

		private readonly Func<T> objectConstructor;

		private readonly Action<T> objectResetter;

		private readonly Action<T> objectDisposer;

		private readonly int maxCapacity;
	}
}
