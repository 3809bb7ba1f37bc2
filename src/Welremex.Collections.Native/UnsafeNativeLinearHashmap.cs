/*
 * Open-addressing hash map in native memory with linear probing over a power-of-two table. _IsSet
 * marks the occupied slots. The table grows before an insert would push it past half full, so a
 * probe always reaches an empty slot. Entries cannot be removed; Clear only zeroes the flags.
 */
using System;
using Unity.Collections;

namespace Welremex.Collections.Native
{
	public struct UnsafeNativeLinearHashmap<TKey, TValue, THasher, TAlloc> : IDisposable
		where TKey : unmanaged
		where TValue : unmanaged
		where THasher : struct, IUnsafeHashing<TKey>
		where TAlloc : struct, IUnsafeAllocator
	{
		public struct Entry
		{
			public TKey Key;
			public TValue Value;
		}

		/// <summary>
		/// One flag byte per slot: 0 means empty and 1 means occupied.
		/// </summary>
		public UnsafeNativeArray<byte, TAlloc> _IsSet;
		public UnsafeNativeArray<Entry, TAlloc> _Entries;
		private int count;

		public UnsafeNativeLinearHashmap(int capacity)
		{
			// The table is the smallest power of two of at least 8 that is not less than twice the
			// capacity. Capacity 5 gives 16.
			int size = 8;
			while (size < capacity * 2)
			{
				size <<= 1;
			}
			_IsSet = new UnsafeNativeArray<byte, TAlloc>(size, NativeArrayOptions.ClearMemory);
			_Entries = new UnsafeNativeArray<Entry, TAlloc>(size, NativeArrayOptions.UninitializedMemory);
			count = 0;
		}

		public int Count => count;

		public bool TryFindInternalEntryIndex(TKey key, out int internalIndex)
		{
			return TryFindInternalEntryIndex(ref key, out internalIndex);
		}

		public bool TryFindInternalEntryIndex(ref TKey key, out int internalIndex)
		{
			if (count > 0)
			{
				THasher hasher = default(THasher);
				int mask = _IsSet.Length - 1;
				int index = Mix(hasher.GetHashCode(ref key)) & mask;
				// With no removals, reaching an empty slot proves the key is absent.
				while (_IsSet[index] != 0)
				{
					if (hasher.Equals(ref _Entries.GetRef(index).Key, ref key))
					{
						internalIndex = index;
						return true;
					}
					index = (index + 1) & mask;
				}
			}
			internalIndex = -1;
			return false;
		}

		public bool TryGetValue(TKey key, out TValue value)
		{
			if (TryFindInternalEntryIndex(ref key, out int index))
			{
				value = _Entries.GetRef(index).Value;
				return true;
			}
			value = default(TValue);
			return false;
		}

		public bool TryInsertNew(TKey key, TValue value)
		{
			return TryInsertNew(ref key, ref value);
		}

		/// <summary>
		/// Returns false if the key already exists and leaves its value unchanged.
		/// </summary>
		public bool TryInsertNew(ref TKey key, ref TValue value)
		{
			int index = FindSlot(ref key);
			if (_IsSet[index] != 0)
			{
				return false;
			}
			SetSlot(index, ref key, ref value);
			return true;
		}

		public void Insert(TKey key, TValue value)
		{
			int index = FindSlot(ref key);
			if (_IsSet[index] != 0)
			{
				_Entries.GetRef(index).Value = value;
				return;
			}
			SetSlot(index, ref key, ref value);
		}

		public void Clear()
		{
			if (_IsSet.IsAllocated)
			{
				_IsSet.Clear();
			}
			count = 0;
		}

		private int FindSlot(ref TKey key)
		{
			// The growth check comes before the probe, so even a call that only overwrites a key
			// can grow the table. Size 8 holds 4 entries, and a fifth insert grows it to 16.
			if (!_IsSet.IsAllocated || (count + 1) * 2 > _IsSet.Length)
			{
				Grow();
			}
			THasher hasher = default(THasher);
			int mask = _IsSet.Length - 1;
			int index = Mix(hasher.GetHashCode(ref key)) & mask;
			while (_IsSet[index] != 0 && !hasher.Equals(ref _Entries.GetRef(index).Key, ref key))
			{
				index = (index + 1) & mask;
			}
			return index;
		}

		private void SetSlot(int index, ref TKey key, ref TValue value)
		{
			_IsSet[index] = 1;
			ref Entry entry = ref _Entries.GetRef(index);
			entry.Key = key;
			entry.Value = value;
			count++;
		}

		private void Grow()
		{
			UnsafeNativeArray<byte, TAlloc> oldIsSet = _IsSet;
			UnsafeNativeArray<Entry, TAlloc> oldEntries = _Entries;
			// Doubles the size, or starts at 8 for a table that was never allocated.
			int size = Math.Max(oldIsSet.IsAllocated ? oldIsSet.Length * 2 : 8, 8);
			_IsSet = new UnsafeNativeArray<byte, TAlloc>(size, NativeArrayOptions.ClearMemory);
			_Entries = new UnsafeNativeArray<Entry, TAlloc>(size, NativeArrayOptions.UninitializedMemory);
			count = 0;
			if (!oldIsSet.IsAllocated)
			{
				return;
			}
			THasher hasher = default(THasher);
			int mask = size - 1;
			for (int i = 0; i < oldIsSet.Length; i++)
			{
				if (oldIsSet[i] == 0)
				{
					continue;
				}
				ref Entry entry = ref oldEntries.GetRef(i);
				int index = Mix(hasher.GetHashCode(ref entry.Key)) & mask;
				// Keys from the old table are unique, so reinsertion only looks for an empty slot.
				while (_IsSet[index] != 0)
				{
					index = (index + 1) & mask;
				}
				_IsSet[index] = 1;
				_Entries.GetRef(index) = entry;
				count++;
			}
			oldIsSet.Dispose();
			oldEntries.Dispose();
		}

		/// <summary>
		/// Unlike the dictionary's Mix, this one can return a negative value. The non-negative mask
		/// applied afterwards still yields a valid index.
		/// </summary>
		private static int Mix(int hash)
		{
			uint h = (uint)hash * 0x9E3779B1u;
			return (int)(h ^ (h >> 15));
		}

		public void Dispose()
		{
			_IsSet.Dispose();
			_Entries.Dispose();
			_IsSet = default(UnsafeNativeArray<byte, TAlloc>);
			_Entries = default(UnsafeNativeArray<Entry, TAlloc>);
			count = 0;
		}
	}
}
