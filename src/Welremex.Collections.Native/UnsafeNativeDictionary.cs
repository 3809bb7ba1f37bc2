/*
 * Chained hash map stored in native memory. buckets holds the 1-based index of each chain's head,
 * with 0 meaning empty. Entries link their chain through next, where -1 ends it. Removed entries
 * get hash -1 and join a free list that is reused before the arrays grow. Both enumerators scan
 * slots below usedEntries and skip entries with a negative hash. Dispose must be called to release
 * the memory.
 */
using System;
using Unity.Collections;

namespace Welremex.Collections.Native
{
	public struct UnsafeNativeDictionary<TKey, TValue, THasher, TAlloc> : IDisposable
		where TKey : unmanaged
		where TValue : unmanaged
		where THasher : struct, IUnsafeHashing<TKey>
		where TAlloc : struct, IUnsafeAllocator
	{
		/// <summary>
		/// hash is -1 on a removed entry. Live hashes come from Mix and are never negative, so the
		/// two cannot collide.
		/// </summary>
		public struct Entry
		{
			public int next;
			public int hash;
			public TKey key;
			public TValue value;
		}

		public struct Pair
		{
			public TKey key;
			public TValue value;
		}

		public struct Enumerator
		{
			private UnsafeNativeArray<Entry, TAlloc> entries;
			private readonly int usedEntries;
			private int index;

			public Enumerator(UnsafeNativeArray<Entry, TAlloc> entries, int usedEntries)
			{
				this.entries = entries;
				this.usedEntries = usedEntries;
				index = -1;
			}

			public Pair Current
			{
				get
				{
					ref Entry entry = ref entries.GetRef(index);
					return new Pair
					{
						key = entry.key,
						value = entry.value
					};
				}
			}

			public bool MoveNext()
			{
				while (++index < usedEntries)
				{
					if (entries.GetRef(index).hash >= 0)
					{
						return true;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Returns references, so keys and values can be changed in place while iterating.
		/// </summary>
		public struct EnumeratorRaw
		{
			private UnsafeNativeArray<Entry, TAlloc> entries;
			private readonly int usedEntries;
			private int index;

			public EnumeratorRaw(UnsafeNativeArray<Entry, TAlloc> entries, int usedEntries)
			{
				this.entries = entries;
				this.usedEntries = usedEntries;
				index = -1;
			}

			public ref TKey GetCurrentKey()
			{
				return ref entries.GetRef(index).key;
			}

			public ref TValue GetCurrentValue()
			{
				return ref entries.GetRef(index).value;
			}

			public bool MoveNext()
			{
				while (++index < usedEntries)
				{
					if (entries.GetRef(index).hash >= 0)
					{
						return true;
					}
				}
				return false;
			}
		}

		private UnsafeNativeArray<int, TAlloc> buckets;
		private UnsafeNativeArray<Entry, TAlloc> entries;
		/// <summary>
		/// High-water mark of slots ever used; slots at or above it are never read.
		/// </summary>
		private int usedEntries;
		/// <summary>
		/// Head of the removed-entry chain, linked through next; -1 when empty.
		/// </summary>
		private int freeList;
		private int freeCount;

		public UnsafeNativeDictionary(int capacity)
		{
			int size = Math.Max(capacity, 4);
			buckets = new UnsafeNativeArray<int, TAlloc>(size, NativeArrayOptions.ClearMemory);
			// Entries are left uninitialised because only slots below usedEntries are ever read.
			entries = new UnsafeNativeArray<Entry, TAlloc>(size, NativeArrayOptions.UninitializedMemory);
			usedEntries = 0;
			freeList = -1;
			freeCount = 0;
		}

		/// <summary>
		/// Five slots used with two removed gives a Count of 3.
		/// </summary>
		public int Count => usedEntries - freeCount;

		public Enumerator GetEnumerator()
		{
			return new Enumerator(entries, usedEntries);
		}

		public EnumeratorRaw GetEnumeratorRaw()
		{
			return new EnumeratorRaw(entries, usedEntries);
		}

		public bool TryFindInternalEntryIndex(TKey key, out int internalIndex)
		{
			return TryFindInternalEntryIndex(ref key, out internalIndex);
		}

		public bool TryFindInternalEntryIndex(ref TKey key, out int internalIndex)
		{
			if (usedEntries > 0)
			{
				THasher hasher = default(THasher);
				// Uses the same Mix as insertion. Its result is non-negative, so the % bucket
				// index is never negative.
				int hash = Mix(hasher.GetHashCode(ref key));
				for (int i = buckets[hash % buckets.Length] - 1; i >= 0; i = entries.GetRef(i).next)
				{
					ref Entry entry = ref entries.GetRef(i);
					// The cheap stored-hash comparison runs before the key equality test.
					if (entry.hash == hash && hasher.Equals(ref entry.key, ref key))
					{
						internalIndex = i;
						return true;
					}
				}
			}
			internalIndex = -1;
			return false;
		}

		public bool HasKey(TKey key)
		{
			return TryFindInternalEntryIndex(ref key, out _);
		}

		public ref TValue GetInternalValueRef(int internalIndex)
		{
			return ref entries.GetRef(internalIndex).value;
		}

		public bool TryGetValue(TKey key, out TValue value)
		{
			if (TryFindInternalEntryIndex(ref key, out int index))
			{
				value = entries.GetRef(index).value;
				return true;
			}
			value = default(TValue);
			return false;
		}

		/// <summary>
		/// On a duplicate key it returns false and leaves the stored value unchanged.
		/// </summary>
		public bool TryInsert(TKey key, TValue value)
		{
			if (TryFindInternalEntryIndex(ref key, out _))
			{
				return false;
			}
			InsertNewInline(ref key, ref value);
			return true;
		}

		/// <summary>
		/// Returns (true, old value) when it replaces an existing key, and (false, default) when it
		/// adds a new one.
		/// </summary>
		public (bool, TValue) Insert(TKey key, TValue value)
		{
			if (TryFindInternalEntryIndex(ref key, out int index))
			{
				ref Entry entry = ref entries.GetRef(index);
				TValue previous = entry.value;
				entry.value = value;
				return (true, previous);
			}
			InsertNewInline(ref key, ref value);
			return (false, default(TValue));
		}

		public int InsertNewInline(TKey key, TValue value)
		{
			return InsertNewInline(ref key, ref value);
		}

		/// <summary>
		/// Performs no duplicate check, so the caller must know the key is absent. A duplicate
		/// would sit at the chain head, and lookups would find it first.
		/// </summary>
		public int InsertNewInline(ref TKey key, ref TValue value)
		{
			int index;
			// A freed slot is reused before the entry array grows.
			if (freeCount > 0)
			{
				index = freeList;
				freeList = entries.GetRef(index).next;
				freeCount--;
			}
			else
			{
				if (usedEntries == entries.Length)
				{
					Grow();
				}
				index = usedEntries++;
			}
			int hash = Mix(default(THasher).GetHashCode(ref key));
			int bucket = hash % buckets.Length;
			ref Entry entry = ref entries.GetRef(index);
			entry.hash = hash;
			entry.key = key;
			entry.value = value;
			// Pushes the entry onto the chain head. For an empty bucket this stores 0 - 1 = -1.
			entry.next = buckets[bucket] - 1;
			buckets[bucket] = index + 1;
			return index;
		}

		/// <summary>
		/// Unlinks the entry from its chain, marks its hash -1 and pushes its slot onto the free
		/// list. The slot stays below usedEntries, and enumerators skip it.
		/// </summary>
		public (bool, TValue) Remove(TKey key)
		{
			if (usedEntries > 0)
			{
				THasher hasher = default(THasher);
				int hash = Mix(hasher.GetHashCode(ref key));
				int bucket = hash % buckets.Length;
				int previous = -1;
				for (int i = buckets[bucket] - 1; i >= 0; previous = i, i = entries.GetRef(i).next)
				{
					ref Entry entry = ref entries.GetRef(i);
					if (entry.hash != hash || !hasher.Equals(ref entry.key, ref key))
					{
						continue;
					}
					if (previous < 0)
					{
						buckets[bucket] = entry.next + 1;
					}
					else
					{
						entries.GetRef(previous).next = entry.next;
					}
					TValue value = entry.value;
					entry.hash = -1;
					entry.next = freeList;
					freeList = i;
					freeCount++;
					return (true, value);
				}
			}
			return (false, default(TValue));
		}

		public void RemoveNoReturn(TKey key)
		{
			Remove(key);
		}

		/// <summary>
		/// Zeroes the buckets and resets the counters. Old entry data stays in memory but becomes
		/// unreachable once usedEntries is 0.
		/// </summary>
		public void Clear()
		{
			if (buckets.IsAllocated)
			{
				buckets.Clear();
			}
			usedEntries = 0;
			freeList = -1;
			freeCount = 0;
		}

		/// <summary>
		/// Doubles the capacity, with a minimum of 4, then copies the used entries and rebuilds
		/// every chain for the new bucket count. Buckets and entries always keep the same length.
		/// Grow runs only when freeCount is 0, so every copied entry is live.
		/// </summary>
		private void Grow()
		{
			int size = Math.Max(entries.Length * 2, 4);
			UnsafeNativeArray<Entry, TAlloc> newEntries = new UnsafeNativeArray<Entry, TAlloc>(size, NativeArrayOptions.UninitializedMemory);
			if (usedEntries > 0)
			{
				entries.CopyTo(newEntries, 0, usedEntries, 0);
			}
			entries.Dispose();
			entries = newEntries;
			buckets.Dispose();
			buckets = new UnsafeNativeArray<int, TAlloc>(size, NativeArrayOptions.ClearMemory);
			for (int i = 0; i < usedEntries; i++)
			{
				ref Entry entry = ref entries.GetRef(i);
				if (entry.hash >= 0)
				{
					int bucket = entry.hash % size;
					entry.next = buckets[bucket] - 1;
					buckets[bucket] = i + 1;
				}
			}
		}

		/// <summary>
		/// Scrambles the bits with a multiply and a shift, then clears the sign bit. The result is
		/// never negative, which both the % bucket selection and the -1 free marker rely on.
		/// </summary>
		private static int Mix(int hash)
		{
			uint mixed = (uint)hash * 0x9E3779B1u;
			return (int)((mixed ^ (mixed >> 15)) & int.MaxValue);
		}

		/// <summary>
		/// Resets to the default state, so Count is 0 and Clear skips the unallocated buckets.
		/// </summary>
		public void Dispose()
		{
			buckets.Dispose();
			entries.Dispose();
			buckets = default(UnsafeNativeArray<int, TAlloc>);
			entries = default(UnsafeNativeArray<Entry, TAlloc>);
			usedEntries = 0;
			freeList = -1;
			freeCount = 0;
		}
	}
}
