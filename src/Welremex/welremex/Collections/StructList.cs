/*
 * Implements a growable list as a struct: an array plus a count, with only the first count slots
 * live. Copying the struct copies the array reference and the count separately, so two copies
 * share storage but not length. For this reason, CopyAdditiveTo takes its target by ref. A default
 * value has no array, so the constructor, SetCapacity or CopyAdditiveTo must give it one before
 * Add. Removal comes in order-keeping forms that shift the tail and in swap-back forms that move
 * the last item into the hole.
 */
using Welremex.Helpers;
using System.Runtime.CompilerServices;
using System;
using System.Collections.Generic;

namespace Welremex.Collections
{
	public struct StructList<T>
	{
		/// <summary>
		/// A value-type wrapper around a Comparison delegate, so Sort(Comparison) can use the
		/// generic introsort.
		/// </summary>
		private struct FunctorComparer : IComparer<T>
		{
			private Comparison<T> comparison;

			public FunctorComparer(Comparison<T> comparison)
			{
				this.comparison = comparison;
			}

			public int Compare(T x, T y)
			{
				return comparison(x, y);
			}
		}

		private T[] items;

		private int count;

		public StructList(int initialCapacity)
		{
			if (initialCapacity == 0)
			{
				items = Array.Empty<T>();
			}
			else
			{
				items = new T[initialCapacity];
			}
			count = 0;
		}

		/// <summary>
		/// Appends the live items after other's items. A too-small allocated target grows to
		/// exactly the combined count: 3 items added to a list holding 2 in 4 slots gives an array
		/// of 5, with the new items at 2 to 4.
		/// </summary>
		public void CopyAdditiveTo(ref StructList<T> other)
		{
			if (other.IsAllocated)
			{
				int totalCount = count + other.count;
				if (totalCount > other.items.Length)
				{
					Array.Resize(ref other.items, totalCount);
				}
			}
			else
			{
				other.items = new T[count];
			}
			Array.Copy(items, 0, other.items, other.count, count);
			other.count += count;
		}

		public void Sort(Comparison<T> comparison)
		{
            if (count > 1)
            {
                Helper.IntrospectiveSort<T, FunctorComparer>(items, 0, count, new FunctorComparer(comparison));
            }
		}

		/// <summary>
		/// The TComp constraint lets a struct comparer be passed without boxing.
		/// </summary>
		public void Sort<TComp>(TComp comparison) where TComp : IComparer<T>
		{
            if (count > 1)
            {
                Helper.IntrospectiveSort(items, 0, count, comparison);
            }
			
		}

		/// <summary>
		/// Returns a StructList&lt;ushort&gt; whatever T is, copying length values, that is 2 *
		/// length bytes, from ptr. The caller must ensure that many values are readable there.
		/// </summary>
		public unsafe static StructList<ushort> Create(ushort* ptr, int length)
		{
			StructList<ushort> result = default;
			result.items = new ushort[length];
			result.count = length;
			fixed (ushort* destination = result.items)
			{
				System.Buffer.MemoryCopy(ptr, destination, 2 * length, 2 * length);
			}
			return result;
		}

		public int Capacity => items.Length;

		public bool IsAllocated => items != null;

		public int Count
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return count;
			}
		}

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

		/// <summary>
		/// Never shrinks an existing array. Length 10 with a request of 4 keeps 10, while a request
		/// of 16 resizes to 16 and keeps the items. A null array gets exactly the requested size.
		/// </summary>
		public void SetCapacity(int capacity)
		{
			if (items == null)
			{
				if (capacity == 0)
				{
					items = Array.Empty<T>();
					return;
				}
				items = new T[capacity];
				return;
			}
			int currentCapacity = items.Length;
			if (currentCapacity >= capacity && capacity < currentCapacity * 2)
			{
				return;
			}
			if (capacity == 0)
			{
				items = Array.Empty<T>();
				return;
			}
			Array.Resize(ref items, capacity);
		}

		/// <summary>
		/// Sets the length unchecked. The value must stay within 0..Capacity, and slots brought
		/// into range keep whatever they held.
		/// </summary>
		public void SetCount(int count)
		{
			this.count = count;
		}

		/// <summary>
		/// Matches by reference identity rather than Equals, and removes only the first match by
		/// moving the last item into its place.
		/// </summary>
		public bool TryRemoveSwapBackByReference<U>(U item) where U : class, T
		{
			if (count == 0)
			{
				return false;
			}
			for (int i = 0; i < count; i++)
			{
				if ((object)items[i] == (object)item)
				{
					RemoveSwapback(i);
					return true;
				}
			}
			return false;
		}

		public bool TryRemoveByReference<U>(U item) where U : class, T
		{
			if (count == 0)
			{
				return false;
			}
			for (int i = 0; i < count; i++)
			{
				if ((object)items[i] == (object)item)
				{
					RemoveAt(i);
					return true;
				}
			}
			return false;
		}

		public bool ContainsByReference<U>(U item, out int idx) where U : class, T
		{
			idx = -1;
			if (count == 0)
			{
				return false;
			}
			for (int i = 0; i < count; i++)
			{
				if ((object)items[i] == (object)item)
				{
					idx = i;
					return true;
				}
			}
			return false;
		}

		public bool ContainsByReference<U>(U item) where U : class, T
		{
			if (count == 0)
			{
				return false;
			}
			for (int i = 0; i < count; i++)
			{
				if ((object)items[i] == (object)item)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Example: [a, b, c, d] with i = 1 becomes [a, d, c] and slot 3 is reset. Removing the
		/// last item just clears it.
		/// </summary>
		public void RemoveSwapback(int i)
		{
			if (i != --count)
			{
				items[i] = items[count];
				items[count] = default(T);
			}
			else
			{
				items[i] = default(T);
			}
		}

		/// <summary>
		/// Leaves a second copy of the moved item in the old last slot until that slot is
		/// overwritten.
		/// </summary>
		public void RemoveSwapbackNoZeroing(int i)
		{
			if (i != --count)
			{
				items[i] = items[count];
			}
		}

		/// <summary>
		/// The list must not be empty.
		/// </summary>
		public T RemoveLast()
		{
			T[] array = items;
			int lastIndex = (count = count - 1);
			T result = array[lastIndex];
			items[count] = default(T);
			return result;
		}

		/// <summary>
		/// The ref points into the current array. Once Grow replaces the array, writes through it
		/// no longer reach the list.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public ref T GetAt(int index)
		{
			return ref items[index];
		}

		/// <summary>
		/// The array can be longer than Count. Slots past Count hold defaults or, after
		/// ClearBlittables, SetCount or RemoveSwapbackNoZeroing, old values.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public T[] GetArrayUnsafe()
		{
			return items;
		}

		/// <summary>
		/// The caller must know a slot is free; past Capacity, the store throws.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void AddNoResize(T item)
		{
			items[count++] = item;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Add(T item)
		{
			if (count == items.Length)
			{
				Grow();
			}
			items[count++] = item;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Add(ref T item)
		{
			if (count == items.Length)
			{
				Grow();
			}
			items[count++] = item;
		}

		/// <summary>
		/// Grows until at least two slots are free: with 4 slots and a count of 3, 3 + 1 &gt;= 4
		/// triggers a grow to 8.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Add(T item1, T item2)
		{
			while (count + 1 >= items.Length)
			{
				Grow();
			}
			items[count++] = item1;
			items[count++] = item2;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Insert(int index, T item)
		{
			if (count == items.Length)
			{
				Grow();
			}
			if (index == count)
			{
				items[index] = item;
			}
			else
			{
				items.Insert(item, index, count);
			}
			count++;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Insert(int index, T item1, T item2)
		{
			while (count + 1 >= items.Length)
			{
				Grow();
			}
			if (index == count)
			{
				items[count] = item1;
				items[count + 1] = item2;
			}
			else
			{
				items.Insert(item1, item2, index, count);
			}
			count += 2;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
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

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Clear()
		{
            if (count > 0)
            {
                Array.Clear(items, 0, count);
                count = 0;
            }
		}

		/// <summary>
		/// Only resets count. Old values stay in the array and keep referenced objects reachable.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void ClearBlittables()
		{
			count = 0;
		}

		/// <summary>
		/// Applies a floor of 2 before doubling, so an empty array goes to 4, then 8, then 16.
		/// </summary>
		private void Grow()
		{
			Array.Resize(ref items, 2 * Math.Max(2, items.Length));
		}

		/// <summary>
		/// Scans linearly using EqualityComparer&lt;T&gt;.Default.
		/// </summary>
		public int IndexOf(T item)
		{
			if (count == 0)
			{
				return -1;
			}
			EqualityComparer<T> equalityComparer = EqualityComparer<T>.Default;
			for (int i = 0; i < count; i++)
			{
				if (equalityComparer.Equals(items[i], item))
				{
					return i;
				}
			}
			return -1;
		}

		public bool Contains(T item)
		{
			return IndexOf(item) >= 0;
		}

		public void RemoveAt(int index)
		{
			RemoveAt(index, 1);
		}

		public void CopyTo(T[] array, int arrayIndex)
		{
			Array.Copy(items, 0, array, arrayIndex, count);
		}

		public bool Remove(T item)
		{
			int index = IndexOf(item);
			if (index >= 0)
			{
				RemoveAt(index);
				return true;
			}
			return false;
		}
	}
}
