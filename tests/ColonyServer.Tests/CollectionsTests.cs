/*
 * Exercises the server's collections by inserting out of order and checking the order after
 * removal or extraction. Three native collections take a comparer struct and an allocator type,
 * and each is disposed in a finally block. The managed ones tested are a threaded min-heap, a
 * sorted list, a sorted set with a custom order, a struct list and an object pool.
 */
using System.Collections.Generic;
using Welremex;
using Welremex.Collections;
using Welremex.Collections.Native;
using Welremex.Collections.Threadsafe;
using Xunit;

namespace ColonyServer.Tests
{
	public class CollectionsTests
	{
		/// <summary>
		/// Ascending int order with arguments passed by reference. All three native collections
		/// here use it.
		/// </summary>
		private struct IntComparer : IUnsafeComparer<int>
		{
			public int Compare(ref int a, ref int b)
			{
				return a.CompareTo(b);
			}
		}

		[Fact]
		public void NativeSortedListKeepsKeysAscendingAndRemovesByIndex()
		{
			var list = new UnsafeNativeSortedList<int, int, IntComparer, UnsafePersistentAllocator>(2);
			try
			{
				foreach (int key in new[] { 5, 1, 9, 3, 7 })
				{
					list.Add(key, key * 10);
				}
				// Removing index 1 from the keys 1, 3, 5, 7, 9 drops 3, which is why Contains(3)
				// is false below.
				list.RemoveAt(1);
				var keys = new List<int>();
				for (int i = 0; i < list.Count; i++)
				{
					keys.Add(list.GetKeyAtIndex(i));
				}
				Assert.Equal(new[] { 1, 5, 7, 9 }, keys);
				int seven = 7;
				// GetValue takes its key by ref, so the key needs a local variable.
				Assert.Equal(70, list.GetValue(ref seven));
				Assert.False(list.Contains(3));
			}
			finally
			{
				list.Dispose();
			}
		}

		[Fact]
		public void NativeSortedSetOrdersValues()
		{
			var set = new UnsafeNativeSortedSet<int, IntComparer, UnsafePersistentAllocator>(1);
			try
			{
				foreach (int value in new[] { 4, 2, 8, 6 })
				{
					Assert.True(set.TryAdd(value));
				}
				// A duplicate is refused. After PopLast takes 8, the set holds 2, 4 and 6, so
				// Count is 3.
				Assert.False(set.TryAdd(4));
				Assert.Equal(2, set.GetAtIndex(0));
				Assert.Equal(8, set.PopLast());
				Assert.True(set.Contains(6));
				Assert.Equal(3, set.Count);
			}
			finally
			{
				set.Dispose();
			}
		}

		[Fact]
		public void NativeMaxHeapExtractsLargestKeyFirst()
		{
			var heap = new UnsafeNativeMaxHeap<int, int, IntComparer, UnsafePersistentAllocator>(2);
			try
			{
				foreach (int key in new[] { 3, 11, 7, 1, 9, 5 })
				{
					// Each value is its negated key, so the check inside the loop shows values
					// stay paired with their keys through the heap's reordering.
					heap.Add(key, -key);
				}
				var order = new List<int>();
				while (heap.TryExtractMax(out var pair))
				{
					order.Add(pair.key);
					Assert.Equal(-pair.key, pair.value);
				}
				Assert.Equal(new[] { 11, 9, 7, 5, 3, 1 }, order);
			}
			finally
			{
				heap.Dispose();
			}
		}

		[Fact]
		public void ThreadedBinaryHeapExtractsSmallestKeyFirst()
		{
			// Unlike the native max-heap above, this heap hands out the smallest key first.
			var heap = new ThreadedBinaryHeap<long, string>(2);
			heap.Add(30, "c");
			heap.Add(10, "a");
			heap.Add(40, "d");
			heap.Add(20, "b");
			Assert.Equal(10, heap.PeekMinKey());
			var order = new List<string>();
			while (heap.TryExtractKeyValueMin(out _, out string value))
			{
				order.Add(value);
			}
			Assert.Equal(new[] { "a", "b", "c", "d" }, order);
			Assert.True(heap.IsEmpty);
		}

		[Fact]
		public void SortedListInsertsInOrderAndShiftsOnRemove()
		{
			var list = new Welremex.Collections.SortedList<int, string>(1);
			list.Add(20, "twenty");
			list.Add(5, "five");
			list.Add(10, "ten");
			list.Add(15, "fifteen");
			Assert.Equal(new[] { 5, 10, 15, 20 }, list.KeysUnboxed);
			// Removing from index 1 with 2 takes out 10 and 15 from 5, 10, 15, 20. That leaves 5
			// and 20, so index 1 holds "twenty".
			list.RemoveAt(1, 2);
			Assert.Equal(2, list.Count);
			Assert.Equal("twenty", list.GetValueAtIndex(1));
			// Key 5 is still present, so AddIfUnique refuses it.
			Assert.False(list.AddIfUnique(5, "again"));
		}

		[Fact]
		public void SortedSetUsesCustomOrder()
		{
			// The reversed comparer orders the set descending, so RemoveAt(0, 2) drops 4 and 3.
			var set = new Welremex.Collections.SortedSet<int>(1, (a, b) => b.CompareTo(a));
			foreach (int value in new[] { 1, 4, 2, 3 })
			{
				set.Add(value);
			}
			Assert.Equal(new[] { 4, 3, 2, 1 }, set);
			set.RemoveAt(0, 2);
			Assert.Equal(new[] { 2, 1 }, set);
		}

		[Fact]
		public void StructListSortsAndInserts()
		{
			var list = new StructList<int>(2);
			list.Add(3);
			list.Add(1);
			list.Add(2);
			list.Sort((a, b) => a.CompareTo(b));
			// Sorting gives 1, 2, 3, and inserting 9 at index 1 shifts 2 and 3 right.
			list.Insert(1, 9);
			Assert.Equal(new[] { 1, 9, 2, 3 }, new[] { list[0], list[1], list[2], list[3] });
		}

		[Fact]
		public void ObjectPoolReusesReturnedObjects()
		{
			// The last delegate clears a list. After first is returned and handed out again, it
			// must be the same object and empty, and the next Get must give a different list.
			var pool = new ObjectPool<List<int>>(() => new List<int>(), 1, l => l.Clear());
			var first = pool.Get();
			first.Add(1);
			pool.Return(first);
			pool.Return(new List<int>());
			var again = pool.Get();
			Assert.Same(first, again);
			Assert.Empty(again);
			Assert.NotSame(first, pool.Get());
		}
	}
}
