/*
 * Keeps a growable list of unmanaged values in an UnsafeNativeArray buffer, where count marks how
 * many leading slots are live and the rest of the buffer is left uninitialized. Additions go
 * through PrepareAdd, which doubles the buffer when it is full and returns a reference to the new
 * slot. Calling EnsureSpareCapacity and then PrepareAddNoResize skips the per-add capacity check.
 * Removal, search, sorting and slicing act only on the first count slots, and Dispose frees the
 * buffer.
 */
using System;
using Unity.Collections;

namespace Welremex.Collections.Native
{
	public struct UnsafeNativeList<T, TAlloc> : IDisposable where T : unmanaged where TAlloc : struct, IUnsafeAllocator
	{
		private UnsafeNativeArray<T, TAlloc> data;
		private int count;

		public UnsafeNativeList(int capacity)
		{
			// Capacity is at least 1, so a request of 0 still allocates a buffer.
			data = new UnsafeNativeArray<T, TAlloc>(Math.Max(capacity, 1), NativeArrayOptions.UninitializedMemory);
			count = 0;
		}

		public int Count => count;

		public int Capacity => data.Length;

		public bool IsAllocated => data.IsAllocated;

		public T this[int index] => data[index];

		public ref T GetRef(int index)
		{
			return ref data.GetRef(index);
		}

		public ref T PrepareAdd()
		{
			if (count == data.Length)
			{
				// Doubles with a floor of 4: a full list of 1 grows to 4, and a full list of 8
				// grows to 16.
				SetCapacity(Math.Max(count * 2, 4));
			}
			return ref data.GetRef(count++);
		}

		public ref T PrepareAddNoResize()
		{
			// No capacity check is made here; callers must first reserve room with
			// EnsureSpareCapacity.
			return ref data.GetRef(count++);
		}

		public void EnsureSpareCapacity(int spare)
		{
			if (count + spare > data.Length)
			{
				SetCapacity(Math.Max(count + spare, data.Length * 2));
			}
		}

		/// <summary>
		/// Copies only the live prefix into the new buffer before the old one is freed, so
		/// references returned earlier by GetRef or PrepareAdd are stale afterwards.
		/// </summary>
		private void SetCapacity(int capacity)
		{
			var grown = new UnsafeNativeArray<T, TAlloc>(capacity, NativeArrayOptions.UninitializedMemory);
			if (count > 0)
			{
				data.CopyTo(grown, 0, count, 0);
			}
			data.Dispose();
			data = grown;
		}

		public void Add(T value)
		{
			PrepareAdd() = value;
		}

		public void Add(ref T value)
		{
			PrepareAdd() = value;
		}

		public void Insert(int index, ref T value)
		{
			PrepareAdd();
			// PrepareAdd has already raised count, so count - 1 - index is the number of elements
			// that sat at or after index: inserting at 1 into 3 items gives 2.
			data.ShiftRight(index, count - 1 - index, 1);
			data.GetRef(index) = value;
		}

		public void RemoveAtVoid(int index)
		{
			data.ShiftLeft(index + 1, count - index - 1, 1);
			count--;
		}

		public void RemoveSwapBackVoid(int index)
		{
			// Moves the last element into the gap instead of shifting the others, so element order
			// is not kept.
			count--;
			data.GetRef(index) = data.GetRef(count);
		}

		public T RemoveLast()
		{
			count--;
			return data.GetRef(count);
		}

		public int BinarySearch<TComp>(ref T value) where TComp : IUnsafeComparer<T>
		{
			return data.BinarySearch<TComp>(0, count, ref value);
		}

		public bool Contains<TEquals>(ref T value) where TEquals : struct, IUnsafeEquals<T>
		{
			return Contains<TEquals>(ref value, out _);
		}

		public bool Contains<TEquals>(ref T value, out int index) where TEquals : struct, IUnsafeEquals<T>
		{
			TEquals equals = default(TEquals);
			for (int i = 0; i < count; i++)
			{
				if (equals.Equals(ref data.GetRef(i), ref value))
				{
					index = i;
					return true;
				}
			}
			index = -1;
			return false;
		}

		public void SortUnstable<TComp>(TComp comparer) where TComp : IUnsafeComparer<T>
		{
			data.SortUnstable(0, count, comparer);
		}

		public UnsafeNativeArray<T, TAlloc> ToArray()
		{
			// The result is a separate allocation sized to exactly count, which the caller must
			// dispose.
			var result = new UnsafeNativeArray<T, TAlloc>(count, NativeArrayOptions.UninitializedMemory);
			if (count > 0)
			{
				data.CopyTo(result, 0, count, 0);
			}
			return result;
		}

		public UnsafeNativeArray<T, TAlloc>.BorrowedNativeSlice BorrowNativeSlice()
		{
			return data.BorrowNativeSlice(0, count);
		}

		public unsafe bool EqualPointer(UnsafeNativeList<T, TAlloc> other)
		{
			return data.GetPointer() == other.data.GetPointer();
		}

		public void Clear()
		{
			count = 0;
		}

		public void Dispose()
		{
			data.Dispose();
			count = 0;
		}
	}
}
