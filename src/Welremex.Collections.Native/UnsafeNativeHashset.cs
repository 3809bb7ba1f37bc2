/*
 * Set backed by UnsafeNativeDictionary with unused byte values. TryInsert returns false on a
 * duplicate, and Remove reports whether the item was present. Enumeration yields the keys through
 * the dictionary's raw enumerator. Dispose releases the native memory.
 */
using System;

namespace Welremex.Collections.Native
{
	public struct UnsafeNativeHashset<T, THasher, TAlloc> : IDisposable
		where T : unmanaged
		where THasher : struct, IUnsafeHashing<T>
		where TAlloc : struct, IUnsafeAllocator
	{
		public struct Enumerator : IDisposable
		{
			private UnsafeNativeDictionary<T, byte, THasher, TAlloc>.EnumeratorRaw inner;

			public Enumerator(UnsafeNativeDictionary<T, byte, THasher, TAlloc>.EnumeratorRaw inner)
			{
				this.inner = inner;
			}

			public T Current => inner.GetCurrentKey();

			public bool MoveNext()
			{
				return inner.MoveNext();
			}

			/// <summary>
			/// Does nothing; it exists so foreach can use the enumerator.
			/// </summary>
			public void Dispose()
			{
			}
		}

		private UnsafeNativeDictionary<T, byte, THasher, TAlloc> items;

		public UnsafeNativeHashset(int capacity)
		{
			items = new UnsafeNativeDictionary<T, byte, THasher, TAlloc>(capacity);
		}

		public int Count => items.Count;

		public Enumerator GetEnumerator()
		{
			return new Enumerator(items.GetEnumeratorRaw());
		}

		public bool TryInsert(T item)
		{
			return items.TryInsert(item, 0);
		}

		public bool Remove(T item)
		{
			return items.Remove(item).Item1;
		}

		public void Clear()
		{
			items.Clear();
		}

		public void Dispose()
		{
			items.Dispose();
		}
	}
}
