/*
 * Maps keys to values by separate chaining over a flat Entry array. buckets holds an entry index
 * plus one, so 0 marks an empty bucket, and each entry's Next points to the following entry in its
 * chain or is -1. A Hash of -1 marks a free slot, and Mix keeps real hashes nonnegative so the two
 * never clash. Removed slots are threaded onto freeList through Next and are reused before
 * usedEntries advances. The enumerators walk slots 0 to usedEntries and skip free ones, so
 * iteration follows slot order rather than insertion order.
 */
using System;
using System.Collections.Generic;

namespace Welremex.Collections
{
	public class Hashmap<TKey, TValue>
	{
		public struct Entry
		{
			public int Hash;
			public int Next;
			public TKey Key;
			public TValue Value;
		}

		public struct ValueEnumerator
		{
			private readonly Hashmap<TKey, TValue> map;
			private int index;

			public ValueEnumerator(Hashmap<TKey, TValue> map)
			{
				this.map = map;
				index = -1;
			}

			public TValue Current => map.entries[index].Value;

			public int CurrentInternalIndex => index;

			public bool MoveNext()
			{
				return map.TryMoveNext(ref index);
			}

			/// <summary>
			/// Returning itself lets a foreach loop run directly over the enumerator.
			/// </summary>
			public ValueEnumerator GetEnumerator()
			{
				return this;
			}
		}

		public struct RawEnumerator
		{
			private readonly Hashmap<TKey, TValue> map;
			private int index;

			public RawEnumerator(Hashmap<TKey, TValue> map)
			{
				this.map = map;
				index = -1;
			}

			public TKey CurrentKey => map.entries[index].Key;

			/// <summary>
			/// Returns a reference into the entries array, so writing through it changes the stored
			/// value.
			/// </summary>
			public ref TValue CurrentValue => ref map.entries[index].Value;

			public bool MoveNext()
			{
				return map.TryMoveNext(ref index);
			}
		}

		public struct PairEnumerator
		{
			private readonly Hashmap<TKey, TValue> map;
			private int index;

			public PairEnumerator(Hashmap<TKey, TValue> map)
			{
				this.map = map;
				index = -1;
			}

			public (TKey, TValue) Current => (map.entries[index].Key, map.entries[index].Value);

			public bool MoveNext()
			{
				return map.TryMoveNext(ref index);
			}

			public PairEnumerator GetEnumerator()
			{
				return this;
			}
		}

		private readonly IEqualityComparer<TKey> comparer = EqualityComparer<TKey>.Default;
		private int[] buckets;
		private Entry[] entries;
		private int usedEntries;
		private int freeList = -1;
		private int freeCount;

		public Hashmap(int capacity)
		{
			int size = Math.Max(capacity, 4);
			buckets = new int[size];
			entries = new Entry[size];
			// Every slot starts out free; a zeroed Hash would otherwise look like a used entry
			// with hash 0.
			MarkFree(0, size);
		}

		/// <summary>
		/// Removed slots stay below usedEntries, so they are subtracted.
		/// </summary>
		public int Count => usedEntries - freeCount;

		public int EntriesCapacity => entries.Length;

		public IEnumerable<KeyValuePair<TKey, TValue>> KeyValueEnumerable
		{
			get
			{
				for (int i = 0; i < usedEntries; i++)
				{
					if (entries[i].Hash >= 0)
					{
						yield return new KeyValuePair<TKey, TValue>(entries[i].Key, entries[i].Value);
					}
				}
			}
		}

		public TValue this[TKey key]
		{
			get
			{
				if (TryFindInternalEntryIndex(key, out int index))
				{
					return entries[index].Value;
				}
				throw new KeyNotFoundException();
			}
			set
			{
				Insert(key, value);
			}
		}

		public ValueEnumerator GetValueEnumerator()
		{
			return new ValueEnumerator(this);
		}

		public RawEnumerator GetRawEnumerator()
		{
			return new RawEnumerator(this);
		}

		public PairEnumerator GetPairEnumerator()
		{
			return new PairEnumerator(this);
		}

		public ref Entry UnsafeGet(int internalIndex)
		{
			return ref entries[internalIndex];
		}

		public ref TValue UnsafeGetValue(int internalIndex)
		{
			return ref entries[internalIndex].Value;
		}

		public bool TryFindInternalEntryIndex(TKey key, out int internalIndex)
		{
			int hash = Mix(comparer.GetHashCode(key));
			// Walks the chain from the bucket head; hash % buckets.Length is never negative
			// because Mix never returns a negative value.
			for (int i = buckets[hash % buckets.Length] - 1; i >= 0; i = entries[i].Next)
			{
				if (entries[i].Hash == hash && comparer.Equals(entries[i].Key, key))
				{
					internalIndex = i;
					return true;
				}
			}
			internalIndex = -1;
			return false;
		}

		public bool TryGetValue(TKey key, out TValue value)
		{
			if (TryFindInternalEntryIndex(key, out int index))
			{
				value = entries[index].Value;
				return true;
			}
			value = default;
			return false;
		}

		public void Insert(TKey key, TValue value)
		{
			if (TryFindInternalEntryIndex(key, out int existing))
			{
				entries[existing].Value = value;
				return;
			}
			int hash = Mix(comparer.GetHashCode(key));
			int index;
			// Reuses the most recently freed slot first.
			if (freeCount > 0)
			{
				index = freeList;
				freeList = entries[index].Next;
				freeCount--;
			}
			else
			{
				if (usedEntries == entries.Length)
				{
					// Grow only runs when no slot is free, so every slot below usedEntries is live
					// at that point.
					Grow();
				}
				index = usedEntries++;
			}
			int bucket = hash % buckets.Length;
			entries[index].Hash = hash;
			entries[index].Key = key;
			entries[index].Value = value;
			// The new entry becomes the head of its bucket chain; with 8 buckets, hash 13 goes to
			// bucket 5.
			entries[index].Next = buckets[bucket] - 1;
			buckets[bucket] = index + 1;
		}

		public bool Remove(TKey key)
		{
			return Remove(key, out _);
		}

		public bool Remove(TKey key, out TValue value)
		{
			int hash = Mix(comparer.GetHashCode(key));
			int bucket = hash % buckets.Length;
			int previous = -1;
			for (int i = buckets[bucket] - 1; i >= 0; previous = i, i = entries[i].Next)
			{
				if (entries[i].Hash != hash || !comparer.Equals(entries[i].Key, key))
				{
					continue;
				}
				if (previous < 0)
				{
					// When the chain head is removed, the bucket is pointed past it, keeping the
					// plus-one encoding.
					buckets[bucket] = entries[i].Next + 1;
				}
				else
				{
					entries[previous].Next = entries[i].Next;
				}
				value = entries[i].Value;
				entries[i].Hash = -1;
				entries[i].Key = default;
				entries[i].Value = default;
				// Next is reused as the free-list link.
				entries[i].Next = freeList;
				freeList = i;
				freeCount++;
				return true;
			}
			value = default;
			return false;
		}

		public void Clear()
		{
			Array.Clear(buckets, 0, buckets.Length);
			Array.Clear(entries, 0, usedEntries);
			// Array.Clear has set Hash to 0, so the cleared slots must be marked free again.
			MarkFree(0, usedEntries);
			usedEntries = 0;
			freeList = -1;
			freeCount = 0;
		}

		private bool TryMoveNext(ref int index)
		{
			while (++index < usedEntries)
			{
				if (entries[index].Hash >= 0)
				{
					return true;
				}
			}
			index = usedEntries;
			return false;
		}

		private void Grow()
		{
			int size = entries.Length * 2;
			Array.Resize(ref entries, size);
			// The new upper half starts free, and buckets is rebuilt at the same size as entries,
			// with every live entry rechained.
			MarkFree(usedEntries, size - usedEntries);
			buckets = new int[size];
			for (int i = 0; i < usedEntries; i++)
			{
				if (entries[i].Hash >= 0)
				{
					int bucket = entries[i].Hash % size;
					entries[i].Next = buckets[bucket] - 1;
					buckets[bucket] = i + 1;
				}
			}
		}

		private static int Mix(int hash)
		{
			uint mixed = (uint)hash * 0x9E3779B1u;
			// Clearing the sign bit keeps the result at 0 or above.
			return (int)((mixed ^ (mixed >> 15)) & int.MaxValue);
		}

		private void MarkFree(int start, int count)
		{
			for (int i = start; i < start + count; i++)
			{
				entries[i].Hash = -1;
			}
		}
	}
}
