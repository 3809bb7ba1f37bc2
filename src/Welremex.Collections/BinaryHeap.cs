/*
 * Keeps a binary min-heap in two parallel arrays, keys and values. Slot i has its children at 2i+1
 * and 2i+2, and no child key compares lower than its parent. Add sifts the new pair up from the
 * end, and extraction moves the last pair down from the root. Both move keys and values together
 * so the two arrays stay aligned. The comparer defaults to Comparer<TKey>.Default, and the arrays
 * double in size when full.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Welremex.Collections
{
	public class BinaryHeap<TKey, TVal>
	{
		public delegate bool ShouldExtractKeyValueDelegate<TData>(TKey key, ref TData data);

		private TKey[] keys;
		private TVal[] values;
		private int count;
		private readonly Func<TKey, TKey, int> comparer;

		public BinaryHeap(int capacity, Func<TKey, TKey, int> comparer = null)
		{
			keys = new TKey[Math.Max(capacity, 1)];
			values = new TVal[keys.Length];
			this.comparer = comparer ?? Comparer<TKey>.Default.Compare;
		}

		public int Count => count;

		public int Capacity => keys.Length;

		public bool IsEmpty => count == 0;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TKey PeekMinKey()
		{
			if (count == 0)
			{
				throw new InvalidOperationException("Heap is empty");
			}
			return keys[0];
		}

		public void PeekAtIndex(int index, out TKey key, out TVal val)
		{
			key = keys[index];
			val = values[index];
		}

		public TKey PeekKeyAtIndex(int index)
		{
			return keys[index];
		}

		public TVal PeekValueAtIndex(int index)
		{
			return values[index];
		}

		public bool IsMinKeySmallerThanThis(TKey key)
		{
			return count > 0 && comparer(keys[0], key) < 0;
		}

		public void Add(TKey key, TVal val)
		{
			if (count == keys.Length)
			{
				// Capacity is at least 1, so doubling never stays at zero: 1, 2, 4.
				Array.Resize(ref keys, count * 2);
				Array.Resize(ref values, count * 2);
			}
			int i = count++;
			while (i > 0)
			{
				// Slots 5 and 6 both have slot 2 as their parent.
				int parent = (i - 1) >> 1;
				// An equal key stops the climb, so a new key never moves above an equal parent.
				if (comparer(key, keys[parent]) >= 0)
				{
					break;
				}
				keys[i] = keys[parent];
				values[i] = values[parent];
				i = parent;
			}
			keys[i] = key;
			values[i] = val;
		}

		public void ExtractKeyValueMin(out TKey key, out TVal val)
		{
			if (count == 0)
			{
				throw new InvalidOperationException("Heap is empty");
			}
			key = keys[0];
			val = values[0];
			count--;
			TKey lastKey = keys[count];
			TVal lastVal = values[count];
			// Clears the vacated slot so it no longer references the removed key or value.
			keys[count] = default;
			values[count] = default;
			if (count == 0)
			{
				return;
			}
			int i = 0;
			while (true)
			{
				int child = i * 2 + 1;
				if (child >= count)
				{
					break;
				}
				// Follows the smaller child so the value placed in the parent ends up no greater
				// than either child.
				if (child + 1 < count && comparer(keys[child + 1], keys[child]) < 0)
				{
					child++;
				}
				if (comparer(keys[child], lastKey) >= 0)
				{
					break;
				}
				keys[i] = keys[child];
				values[i] = values[child];
				i = child;
			}
			keys[i] = lastKey;
			values[i] = lastVal;
		}

		public bool TryExtractKeyValueMin(out TKey key, out TVal val)
		{
			if (count == 0)
			{
				key = default;
				val = default;
				return false;
			}
			ExtractKeyValueMin(out key, out val);
			return true;
		}

		public TVal ExtractValueMin()
		{
			ExtractKeyValueMin(out _, out TVal val);
			return val;
		}

		public bool TryExtractPossibleMax(out TKey key, out TVal val)
		{
			if (count == 0)
			{
				key = default;
				val = default;
				return false;
			}
			// Takes the last array slot, which is a leaf, so nothing needs reordering; its key is
			// not guaranteed to be the largest.
			count--;
			key = keys[count];
			val = values[count];
			keys[count] = default;
			values[count] = default;
			return true;
		}

		public void RecalculateTo(BinaryHeap<TKey, TVal> otherHeap, Func<TVal, TKey> newKeyFunc)
		{
			for (int i = 0; i < count; i++)
			{
				// Each value is re-keyed by newKeyFunc and pushed into otherHeap one at a time,
				// and then this heap is emptied.
				otherHeap.Add(newKeyFunc(values[i]), values[i]);
			}
			Clear();
		}

		public void ShrinkCapacity(int newCapacity)
		{
			// Never shrinks below count or 1: with count 10, a request for 4 keeps 10 slots.
			newCapacity = Math.Max(Math.Max(newCapacity, count), 1);
			if (newCapacity < keys.Length)
			{
				Array.Resize(ref keys, newCapacity);
				Array.Resize(ref values, newCapacity);
			}
		}

		public void Clear()
		{
			Array.Clear(keys, 0, count);
			Array.Clear(values, 0, count);
			count = 0;
		}
	}
}
