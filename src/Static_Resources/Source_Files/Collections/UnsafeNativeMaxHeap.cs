using System;
using System.Runtime.CompilerServices;
using Unity.Burst.CompilerServices;

namespace Welremex.Collections.Native
{
	/// <summary>
	/// Heap where the maximal element is kept at the top.
	/// Heap is implemented by using array, where each element <br />E[k] has two children <br />E[2*k] and E[2*k + 1] and is a child of E[k/2].
	/// This implementation keeps first element at index 1 (on purpose) for simple indexing.
	/// </summary>
	/// <typeparam name="TKey">Key type</typeparam>
	/// <typeparam name="TValue">Value type</typeparam>
	/// <typeparam name="TKeyComparer">Key comparer</typeparam>
	/// <typeparam name="TAlloc">Allocator type</typeparam>
	public struct UnsafeNativeMaxHeap<TKey, TValue, TKeyComparer, TAlloc> : IDisposable
		where TKey : unmanaged
		where TValue : unmanaged
		where TKeyComparer : struct, IUnsafeComparer<TKey>
		where TAlloc : struct, IUnsafeAllocator
	{
		/// <summary>
		/// Slot 0 holds a placeholder, so the element count is one less than the list count.
		/// </summary>
		public int Count => data.Count - 1;
		public bool IsEmpty => data.Count == 1;
		public int Capacity => data.Capacity - 1;

		public UnsafeNativeMaxHeap(int capacity)
		{
			// One extra slot is reserved for the placeholder at index 0, so the requested capacity
			// stays usable for real elements.
			data = new UnsafeNativeList<Pair, TAlloc>(capacity + 1);
			data.Add(default(Pair)); //skip index 0 for simpler, faster indexing
		}

		/// <summary>
		/// Removes all elements in heap
		/// </summary>
		public void Clear()
		{
			data.Clear();
			// The placeholder must be re-added after clearing. Without it IsEmpty would be false
			// and Count would be -1 on an empty heap.
			data.Add(default(Pair));
		}

		/// <summary>
		/// Returns true if top item is available
		/// </summary>
		/// <param name="data">Item in heap with maximal key</param>
		/// <returns>True if item is available</returns>
		public bool TryPeekMax(out Pair data)
		{
			if (IsEmpty)
			{
				data = default(Pair);
				return false;
			}

			data = this.data[1];
			return true;
		}

		/// <summary>
		/// Peeks the top element in the heap.
		///	<param>
		/// Note: May crash with index out of range if there are not items in heap.
		/// </param>
		/// </summary>
		public Pair PeekMax() => data[1];

		/// <summary>
		/// Peeks the reference of top element in the heap
		/// </summary>
		public ref TKey PeekMaxKeyRef() => ref data.GetRef(1).key;

		/// <summary>
		/// Returns the reference to the item at given index of heap.
		/// Note: heap internally starts at first index, so reference of element published for an external user is shifted by one index
		/// </summary>
		public ref TValue PeekAtIndexValueRef(int index) => ref data.GetRef(index + 1).value;

		/// <summary>
		/// The index is zero-based, like PeekAtIndexValueRef. Positions follow the heap layout
		/// rather than sorted order, so only index 0 is guaranteed to be the maximum.
		/// </summary>
		public Pair PeekAtIndex(int index) => data[index + 1];

		/// <summary>
		/// Adds an element into heap
		/// </summary>
		/// <param name="key">Key of newly added element</param>
		/// <param name="value">Value of newly added element</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Add(TKey key, TValue value)
		{
			// The new element's 1-based heap index. For example, with 3 elements data.Count is 4,
			// so the new item lands at 4 and its parent is at 2.
			int curIndex = data.Count;
			data.PrepareAdd() = new Pair {key = key, value = value};
			// An index of 1 means this is the only element, so there is no parent to compare with.
			if (Hint.Unlikely(curIndex <= 1))
			{
				return;
			}

			// These refs are taken after PrepareAdd, so they point into the buffer as it is after
			// the new slot was made.
			ref Pair curRef = ref data.GetRef(curIndex);
			ref Pair parentRef = ref data.GetRef(curIndex >> 1);

			// Sift-up moves the element toward the root while it is strictly greater than its
			// parent. An equal key stays below its parent.
			while (curIndex > 1 && (default(TKeyComparer)).Compare(ref curRef.key, ref parentRef.key) > 0)
			{
				UnsafeNativeHelper.Swap(ref curRef, ref parentRef);

				curIndex >>= 1;
				curRef = ref parentRef;
				// When curIndex reaches 1 this points at placeholder slot 0. It is never compared,
				// because the loop tests curIndex > 1 first.
				parentRef = ref data.GetRef(curIndex >> 1);
			}
		}

		/// <summary>
		/// Same sift-up as the by-value overload. The key and value are copied out of the refs into
		/// the heap.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Add(ref TKey key, ref TValue value)
		{
			int curIndex = data.Count;
			data.PrepareAdd() = new Pair {key = key, value = value};
			if (Hint.Unlikely(curIndex <= 1))
			{
				return;
			}
			ref Pair curRef = ref data.GetRef(curIndex);
			ref Pair parentRef = ref data.GetRef(curIndex >> 1);

			while (curIndex > 1 && (default(TKeyComparer)).Compare(ref curRef.key, ref parentRef.key) > 0)
			{
				UnsafeNativeHelper.Swap(ref curRef, ref parentRef);

				curIndex >>= 1;
				curRef = ref parentRef;
				parentRef = ref data.GetRef(curIndex >> 1);
			}
		}

		/// <summary>
		/// Extracts the element with maximal key and removes it.
		/// Note: May crash with index out of range.
		/// </summary>
		public Pair ExtractMax()
		{
			// The top is copied before RemoveMaximal overwrites slot 1.
			var res = data[1];
			RemoveMaximal();
			return res;
		}

		/// <summary>
		/// Tries to extract the element with maximal key and removes it.
		/// Note: return false if danger of crashing because heap is empty.
		/// </summary>
		public bool TryExtractMax(out Pair pair)
		{
			// A count above 1 means at least one real element beyond the placeholder.
			if (Hint.Likely(data.Count > 1))
			{
				pair = data[1];
				RemoveMaximal();
				return true;
			}

			pair = default(Pair);
			return false;
		}

		/// <summary>
		/// Tries to extract a value with maximal key and remove it.
		/// </summary>
		public bool TryExtractMaxValue(out TValue val)
		{
			if (Hint.Likely(data.Count > 1))
			{
				val = data.GetRef(1).value;
				RemoveMaximal();
				return true;
			}

			val = default(TValue);
			return false;
		}

		public struct Pair
		{
			public TKey key;
			public TValue value;
		}

		/// <summary>
		/// Removes element with maximal key so that every rebalancing function for binary heap is preserved.
		/// Element is removed by moving the last element to the top of heap and then performing a swap of it with its children until children are smaller.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		void RemoveMaximal()
		{
			// The last element now sits in slot 1. If only the placeholder remains, the heap is
			// empty and there is nothing to sift.
			data.RemoveSwapBackVoid(1);
			if (Hint.Unlikely(data.Count <= 1))
				return;

			// Nodes with index below this have at least a left child. For example, 5 elements give
			// data.Count 6 and a bound of 3: nodes 1 and 2 have children, and node 3 would need
			// index 6.
			int parentIndex = (data.Count + 1) / 2;
			int curIndex = 1;

			while (curIndex < parentIndex)
			{
				// The loop bound guarantees the left child exists. The right child may not, so it
				// is checked against data.Count.
				int leftIndex = (curIndex << 1);
				int rightIndex = (curIndex << 1) + 1;

				ref Pair parent = ref data.GetRef(curIndex);
				ref Pair left = ref data.GetRef(leftIndex);

				// The parent moves toward the larger child. When the two children are equal, the
				// left one is taken.
				if ((default(TKeyComparer)).Compare(ref left.key, ref parent.key) > 0)
				{
					if (rightIndex < data.Count)
					{
						ref Pair right = ref data.GetRef(rightIndex);

						if ((default(TKeyComparer)).Compare(ref right.key, ref left.key) > 0)
						{
							UnsafeNativeHelper.Swap(ref right, ref parent);
							curIndex = rightIndex;
							continue;
						}
					}

					UnsafeNativeHelper.Swap(ref left, ref parent);
					curIndex = leftIndex;
					continue;
				}

				// The left child does not beat the parent here, so only the right child can still
				// force a swap.
				if (rightIndex >= data.Count)
					break;

				ref Pair rRef = ref data.GetRef(rightIndex);

				// Equal keys stop the sift-down.
				if ((default(TKeyComparer)).Compare(ref rRef.key, ref parent.key) <= 0)
					break;

				UnsafeNativeHelper.Swap(ref rRef, ref parent);
				curIndex = rightIndex;
			}
		}

		/// <summary>
		/// Slot 0 is the placeholder and slots 1..Count hold the heap. E[k] has children at 2k and
		/// 2k+1.
		/// </summary>
		UnsafeNativeList<Pair, TAlloc> data;

		public void Dispose()
		{
			data.Dispose();
		}
	}
}
