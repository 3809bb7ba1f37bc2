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
			data = new UnsafeNativeArray<T, TAlloc>(Math.Max(capacity, 1), NativeArrayOptions.UninitializedMemory);
			count = 0;
		}

		public int Count => count;

		public int Capacity => data.Length;

		public T this[int index] => data[index];

		public ref T GetRef(int index)
		{
			return ref data.GetRef(index);
		}

		public ref T PrepareAdd()
		{
			if (count == data.Length)
			{
				var grown = new UnsafeNativeArray<T, TAlloc>(Math.Max(count * 2, 4), NativeArrayOptions.UninitializedMemory);
				if (count > 0)
				{
					data.CopyTo(grown, 0, count, 0);
				}
				data.Dispose();
				data = grown;
			}
			return ref data.GetRef(count++);
		}

		public void Add(T value)
		{
			PrepareAdd() = value;
		}

		public void Insert(int index, ref T value)
		{
			PrepareAdd();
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
