/*
 * Holds items in a circular array where logical position i is stored at (head + i) modulo the
 * array length, and head moves forward on each dequeue. Growth and UnsafeGetArray copy the items
 * back so they start at slot 0.
 */
using System;

namespace Welremex.Collections
{
	public class Deque<T>
	{
		private T[] items = new T[4];
		private int head;
		private int count;

		public int Count => count;

		public T this[int index] => items[(head + index) % items.Length];

		public ref T GetAt(int index)
		{
			return ref items[(head + index) % items.Length];
		}

		public void EnsureCapacity(int capacity)
		{
			if (capacity > items.Length)
			{
				// Copies in logical order so the wrapped part lands after the front part, which
				// lets head reset to 0.
				T[] newItems = new T[capacity];
				for (int i = 0; i < count; i++)
				{
					newItems[i] = this[i];
				}
				items = newItems;
				head = 0;
			}
		}

		public void Enqueue(T item)
		{
			if (count == items.Length)
			{
				EnsureCapacity(items.Length * 2);
			}
			items[(head + count) % items.Length] = item;
			count++;
		}

		public void PushBack(T item)
		{
			Enqueue(item);
		}

		public bool TryPeekFront(out T item)
		{
			if (count == 0)
			{
				item = default;
				return false;
			}
			item = items[head];
			return true;
		}

		/// <summary>
		/// No empty check is made here; callers must know that count is above 0.
		/// </summary>
		public T DequeueNoReturnKnownSafe()
		{
			T item = items[head];
			items[head] = default;
			head = (head + 1) % items.Length;
			count--;
			return item;
		}

		public bool TryDequeue(out T item)
		{
			if (!TryPeekFront(out item))
			{
				return false;
			}
			DequeueNoReturnKnownSafe();
			return true;
		}

		public bool TryPopFront(out T item)
		{
			return TryDequeue(out item);
		}

		public void RemoveAt(int index)
		{
			// Shifts every later item back one place, so the cost grows with the number of items
			// after index.
			for (int i = index; i < count - 1; i++)
			{
				GetAt(i) = this[i + 1];
			}
			GetAt(count - 1) = default;
			count--;
		}

		public T[] UnsafeGetArray()
		{
			// Wrapped contents, such as head 6 and count 4 in 8 slots, are copied into a new array
			// of the same length.
			if (head + count > items.Length)
			{
				T[] newItems = new T[items.Length];
				for (int i = 0; i < count; i++)
				{
					newItems[i] = this[i];
				}
				items = newItems;
			}
			else if (head > 0)
			{
				Array.Copy(items, head, items, 0, count);
				// After head 3, count 2 is moved down to slot 0, this clears slots 2 to 4, which
				// held the old copies.
				Array.Clear(items, count, head);
			}
			head = 0;
			// Returns the live backing array, so later writes to the deque change it.
			return items;
		}

		public void Clear()
		{
			Array.Clear(items, 0, items.Length);
			head = 0;
			count = 0;
		}
	}
}
