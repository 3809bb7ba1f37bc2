/*
 * Keeps items in ascending order in one array, so lookups, inserts and removals can all use
 * Array.BinarySearch with a comparer chosen once in the constructor. The Add variants grow the
 * array when it is full, turn a negative search result into an insertion point, and keep the first
 * count slots sorted. The indexer setter and Insert(int, T) write wherever they are told. Removal
 * and Clear reset freed slots to default.
 */
using Welremex.Helpers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Welremex.Collections
{
	public class SortedSet<T> : IList<T>
	{
		/// <summary>
		/// Adapts a delegate to IComparer&lt;T&gt;, so Array.BinarySearch can use either a caller's
		/// function or the hash-code fallback.
		/// </summary>
		private class Comparer : IComparer<T>
		{
			public Func<T, T, int> comparerFunc;

			public int Compare(T x, T y)
			{
				return comparerFunc(x, y);
			}
		}

		/// <summary>
		/// Walks indexes 0 to count-1 of the live array with no version check, so it sees inserts
		/// and removals made between MoveNext calls.
		/// </summary>
		private class ItemEnumerator : IEnumerator<T>, IEnumerator, IDisposable
		{
			private SortedSet<T> set;

			private int index = -1;

			public T Current => set.items[index];

			object IEnumerator.Current => Current;

			public ItemEnumerator(SortedSet<T> set)
			{
				this.set = set;
			}

			public void Dispose()
			{
			}

			public bool MoveNext()
			{
				index++;
				return index < set.count;
			}

			public void Reset()
			{
				index = -1;
			}
		}

		private T[] items;

		private int count;

		private IComparer<T> comparer;

		//if not specified: strings and stuff that implements IComparable use comparable comparisons, anything else uses the .GetHashcode() as comparison
		public SortedSet(int capacity, Func<T, T, int> compareFunc = null)
		{
			// A floor of 3 keeps Grow making progress: 3 becomes 4, then 6, then 9. A length of 1
			// times 1.6 would truncate back to 1.
			capacity = Math.Max(capacity, 3);
			if (compareFunc == null)
			{
				if (typeof(T) == typeof(string))
				{
					comparer = (IComparer<T>)StringComparer.Ordinal;
				}
				else if (typeof(IComparable<T>).IsAssignableFrom(typeof(T)) || typeof(IComparable).IsAssignableFrom(typeof(T)))
				{
					comparer = Comparer<T>.Default;
				}
				else
				{
					comparer = new Comparer
					{
						comparerFunc = delegate (T a, T b)
						{
							// Under this fallback, distinct items with equal hash codes compare as
							// equal, so AddIfUnique keeps only the first one and Contains reports
							// either one as present.
							return a.GetHashCode().CompareTo(b.GetHashCode());
						}
					};
				}
			}
			else
			{
				comparer = new Comparer
				{
					comparerFunc = compareFunc
				};
			}
			items = new T[capacity];
		}

		public T[] EntriesRaw => items;

		public int Count
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return count;
			}
		}

		public bool IsReadOnly => false;

		public T this[int index]
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return items[index];
			}
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				items[index] = value;
			}
		}

		public void Add(T item)
		{
			if (count == items.Length)
			{
				Grow();
			}
			// If equal items exist, BinarySearch returns one of their indexes and the new item
			// goes in there, so Add keeps duplicates. A miss returns the complement of the
			// insertion point; for example, -3 becomes slot 2.
			int index = Array.BinarySearch(items, 0, count, item, comparer);
			if (index < 0)
			{
				index = ~index;
			}
			if (index < count)
			{
				items.Insert(item, index, count);
			}
			else
			{
				items[index] = item;
			}
			count++;
		}

		/// <summary>
		/// Takes a result already obtained from Contains(item, out index) to skip a second search.
		/// It is valid only if the set has not changed since then; Grow does not move items, so the
		/// index survives a resize.
		/// </summary>
		public void Add(T item, int binarySearchResult)
		{
			if (count == items.Length)
			{
				Grow();
			}
			if (binarySearchResult < 0)
			{
				binarySearchResult = ~binarySearchResult;
			}
			if (binarySearchResult < count)
			{
				items.Insert(item, binarySearchResult, count);
			}
			else
			{
				items[binarySearchResult] = item;
			}
			count++;
		}

		public bool AddIfUnique(T item)
		{
			if (count == items.Length)
			{
				Grow();
			}
			int index = Array.BinarySearch(items, 0, count, item, comparer);
			if (index < 0)
			{
				index = ~index;
				if (index < count)
				{
					items.Insert(item, index, count);
				}
				else
				{
					items[index] = item;
				}
				count++;
				return true;
			}
			return false;
		}

		/// <summary>
		/// When an equal item exists, it is replaced in place, so the count stays the same and the
		/// new instance wins.
		/// </summary>
		public void AddOverride(T item)
		{
			if (count == items.Length)
			{
				Grow();
			}
			int index = Array.BinarySearch(items, 0, count, item, comparer);
			if (index < 0)
			{
				index = ~index;
				if (index < count)
				{
					items.Insert(item, index, count);
				}
				else
				{
					items[index] = item;
				}
				count++;
			}
			else
			{
				items[index] = item;
			}
		}

		/// <summary>
		/// Removes the largest item; the set must not be empty.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public T PopLast()
		{
			count--;
			T result = items[count];
			items[count] = default(T);
			return result;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool Contains(T item)
		{
			return Array.BinarySearch(items, 0, count, item, comparer) >= 0;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool Contains(T item, out int foundIndex)
		{
			foundIndex = Array.BinarySearch(items, 0, count, item, comparer);
			return foundIndex >= 0;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool Remove(T item)
		{
			if (count <= 0)
			{
				return false;
			}
			int foundIndex = 0;
			if (Contains(item, out foundIndex))
			{
				RemoveAt(foundIndex);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Example: with count 5, RemoveAt(1, 2) gives endIndex 3. The items at 3 and 4 go to Shift
		/// with offset -2, slots 4 and 3 are reset, and count ends at 3.
		/// </summary>
		public void RemoveAt(int index, int amount = 1)
		{
			int endIndex = index + amount;
			if (endIndex < count)
			{
				items.Shift(endIndex, count - endIndex, -amount);
			}
			while (amount-- > 0)
			{
				items[--count] = default(T);
			}
		}

		private void Grow()
		{
			Array.Resize(ref items, (int)((float)items.Length * 1.6f));
		}

		public void Clear()
		{
			Array.Clear(items, 0, count);
			count = 0;
		}

		/// <summary>
		/// Passing false only resets count, so old values stay in the array and remain visible
		/// through EntriesRaw.
		/// </summary>
		public void Clear(bool requiresZeroing)
		{
			if (requiresZeroing)
			{
				Array.Clear(items, 0, count);
			}
			count = 0;
		}

		public void CopyTo(T[] array, int arrayIndex)
		{
			Array.Copy(items, 0, array, arrayIndex, count);
		}

		/// <summary>
		/// A too-small target gets a fresh array of exactly count. A larger target first has its
		/// stale slots past our count cleared. The target keeps its own comparer.
		/// </summary>
		public void CopyTo(SortedSet<T> set)
		{
			if (set.items.Length < count)
			{
				set.items = new T[count];
			}
			else if (set.count > count)
			{
				Array.Clear(set.items, count, set.count - count);
			}
			CopyTo(set.items, 0);
			set.count = count;
		}

		public IEnumerator<T> GetEnumerator()
		{
			return new ItemEnumerator(this);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return new ItemEnumerator(this);
		}

		/// <summary>
		/// Finds an item that compares equal by binary search, not by Equals.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int IndexOf(T item)
		{
			if (!Contains(item, out int foundIndex))
			{
				return -1;
			}
			return foundIndex;
		}

		/// <summary>
		/// The index is used as given, so the caller must choose a position that keeps the array
		/// sorted, or later binary searches give wrong answers.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Insert(int index, T item)
		{
			if (count == items.Length)
			{
				Grow();
			}
			if (index < count)
			{
				items.Insert(item, index, count);
			}
			else
			{
				items[index] = item;
			}
			count++;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void RemoveAt(int index)
		{
			RemoveAt(index, 1);
		}
	}
}
