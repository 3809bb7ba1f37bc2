using System;

namespace Welremex.Collections.Native
{
	/// <summary>
	/// Native, unsafe sorted set. Items in a collection are kept sorted with an ascending order of values of type T,
	/// ordered by a user-defined TComp comparer.
	/// </summary>
	/// <typeparam name="T">Type of the key</typeparam>
	/// <typeparam name="TComp">Type of the user-defined comparing policy</typeparam>
	/// <typeparam name="TAlloc">Type of the allocator</typeparam>
	public struct UnsafeNativeSortedSet<T, TComp, TAlloc> : IDisposable
		where T : unmanaged
		where TComp : struct, IUnsafeComparer<T>
		where TAlloc : struct, IUnsafeAllocator
	{
		/// <summary>
		/// Kept ascending by TComp. TryAdd keeps items unique, but this field is public, so direct
		/// writes must preserve the order.
		/// </summary>
		public UnsafeNativeList<T, TAlloc> values;

		public UnsafeNativeSortedSet(int capacity)
		{
			values = new UnsafeNativeList<T, TAlloc>(capacity);
		}

		public int Count => values.Count;

		public void Dispose()
		{
			values.Dispose();
		}

		/// <summary>
		/// Clears the collection
		/// </summary>
		public void Clear()
		{
			values.Clear();
		}

		/// <summary>
		/// Removes value at given index
		/// </summary>
		public void RemoveAt(int idx)
		{
			values.RemoveAtVoid(idx);
		}

		/// <summary>
		/// Removes the last item from the sorted set and returns it
		/// </summary>
		public T PopLast()
		{
			// The last item is the greatest by TComp.
			return values.RemoveLast();
		}

		/// <summary>
		/// Try to add an item to a set. If it is not already in a set.
		/// </summary>
		public bool TryAdd(T val)
		{
			return TryAdd(ref val);
		}

		/// <summary>
		/// Try to add an item to a set. If it is not already in a set.
		/// </summary>
		/// <param name="val">Value that is being added</param>
		/// <returns>True if value did not already exist</returns>
		public bool TryAdd(ref T val)
		{
			// On a miss idx is the complemented insertion point, reused so the search runs only
			// once.
			if (!Contains(ref val, out int idx))
			{
				Add(ref val, idx);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Adds item to the set at the given position. Index must exist in valid range!.
		/// </summary>
		public void Add(ref T val, int binarySearchResult)
		{
			// No duplicate check here. Passing a found index inserts an equal item next to the
			// existing one.
			if (binarySearchResult < 0)
			{
				binarySearchResult = ~binarySearchResult;
			}

			// An insertion point equal to Count appends.
			if (binarySearchResult < values.Count)
			{
				values.Insert(binarySearchResult, ref val);
			}
			else
			{
				values.PrepareAdd() = val;
			}
		}

		/// <summary>
		/// Returns true if key exists so that value can be extracted.
		/// </summary>
		public bool Contains(ref T key) => values.BinarySearch<TComp>(ref key) >= 0;

		/// <summary>
		/// Returns true if key exists so that value can be extracted.
		/// </summary>
		public bool Contains(T key) => Contains(ref key);

		/// <summary>
		/// This method returns true if key exists in the list so that its value can be obtained.
		/// If so, it saves its position as an index value that can be used to get its value.
		/// The second available method GetValueAtIndex(ref int idx), i.e. out parameter int idx,
		/// is a faster way to obtain the value for that key instead of GetValue(ref key) method
		/// since binary search needs to be made only once.
		/// </summary>
		public bool Contains(ref T key, out int foundIndex)
		{
			foundIndex = values.BinarySearch<TComp>(ref key);

			return foundIndex >= 0;
		}

		/// <summary>
		/// Gets reference of item at a given index in a set
		/// </summary>
		public ref T GetAtIndex(int idx) => ref values.GetRef(idx);
		/// <summary>
		/// Gets reference of item at a given index in a set
		/// </summary>
		public ref T GetAtIndex(ref int idx) => ref values.GetRef(idx);
	}
}
