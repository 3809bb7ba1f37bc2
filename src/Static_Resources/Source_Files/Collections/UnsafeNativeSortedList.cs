using System;

namespace Welremex.Collections.Native
{
	/// <summary>
	/// List with sorted keys in an ascending order, ordered by a user-defined key comparer.
	/// </summary>
	/// <typeparam name="TKey">Type of the key</typeparam>
	/// <typeparam name="TVal">Type of the value</typeparam>
	/// <typeparam name="TComp">Type of the user-defined comparing policy</typeparam>
	/// <typeparam name="TAlloc">Type of the allocator</typeparam>
	public struct UnsafeNativeSortedList<TKey, TVal, TComp, TAlloc> : IDisposable
		where TKey : unmanaged
		where TVal : unmanaged
		where TComp : struct, IUnsafeComparer<TKey>
		where TAlloc : struct, IUnsafeAllocator
	{
		/// <summary>
		/// Parallel lists: keys[i] pairs with vals[i]. Every change must touch both at the same
		/// index, and keys must stay ascending by TComp.
		/// </summary>
		public UnsafeNativeList<TKey, TAlloc> keys;
		public UnsafeNativeList<TVal, TAlloc> vals;

		public UnsafeNativeSortedList(int capacity)
		{
			keys = new UnsafeNativeList<TKey, TAlloc>(capacity);
			vals = new UnsafeNativeList<TVal, TAlloc>(capacity);
		}

		public int Count => keys.Count;

		public void Dispose()
		{
			keys.Dispose();
			vals.Dispose();
		}

		/// <summary>
		/// Clears the collection
		/// </summary>
		public void Clear()
		{
			keys.Clear();
			vals.Clear();
		}

		/// <summary>
		/// Removes value at given index
		/// </summary>
		public void RemoveAt(int idx)
		{
			keys.RemoveAtVoid(idx);
			vals.RemoveAtVoid(idx);
		}

		/// <summary>
		/// Returns reference to value of given key.
		/// </summary>
		public ref TVal GetValue(ref TKey key)
		{
			// Uses one binary search and throws KeyNotFoundException when the key is absent.
			if (!Contains(ref key, out int idx))
				throw new System.Collections.Generic.KeyNotFoundException();

			return ref vals.GetRef(idx);
		}

		public void Add(TKey key, TVal val)
		{
			Add(ref key, ref val);
		}

		/// <summary>
		/// Adds new key-value pair into a list at its sorted position.
		/// </summary>
		public void Add(ref TKey key, ref TVal val)
		{
			// The search result is used whether or not the key exists. An equal key is not
			// replaced; a second entry is inserted at the matched position.
			Contains(ref key, out int idx);
			Add(ref key, ref val, idx);
		}


		/// <summary>
		/// Accepts a BinarySearch result. A negative value is the complement of the insertion
		/// point, e.g. -3 means insert at 2.
		/// </summary>
		public void Add(ref TKey key, ref TVal val, int binarySearchResult)
		{
			if (binarySearchResult < 0)
			{
				binarySearchResult = ~binarySearchResult;
			}

			// An insertion point equal to Count means appending at the end.
			if (binarySearchResult < keys.Count)
			{
				keys.Insert(binarySearchResult, ref key);
				vals.Insert(binarySearchResult, ref val);
			}
			else
			{
				keys.PrepareAdd() = key;
				vals.PrepareAdd() = val;
			}
		}

		/// <summary>
		/// Returns true if key exists so that value can be extracted.
		/// </summary>
		public bool Contains(ref TKey key) => keys.BinarySearch<TComp>(ref key) >= 0;

		/// <summary>
		/// Returns true if key exists so that value can be extracted.
		/// </summary>
		public bool Contains(TKey key) => Contains(ref key);

		/// <summary>
		/// This method returns true if key exists in the list so that its value can be obtained.
		/// If so, it saves its position as an index value that can be used to get its value.
		/// The second available method GetValueAtIndex(ref int idx), i.e. out parameter int idx,
		/// is a faster way to obtain the value for that key instead of GetValue(ref key) method
		/// since binary search needs to be made only once.
		/// </summary>
		public bool Contains(ref TKey key, out int foundIndex)
		{
			// On a miss this holds the complement of the insertion point. Passing it to Add(ref
			// key, ref val, idx) avoids a second search.
			foundIndex = keys.BinarySearch<TComp>(ref key);

			return foundIndex >= 0;
		}

		/// <summary>
		/// Indices follow sorted order, 0..Count-1. Add and RemoveAt shift later entries, so stored
		/// indices go stale.
		/// </summary>
		public ref TKey GetKeyAtIndex(ref int idx) => ref keys.GetRef(idx);
		public ref TKey GetKeyAtIndex(int idx) => ref keys.GetRef(idx);
		public ref TVal GetValueAtIndex(ref int idx) => ref vals.GetRef(idx);
		public ref TVal GetValueAtIndex(int idx) => ref vals.GetRef(idx);
	}
}
