/*
 * A double-ended queue kept in a ring buffer whose length is always a power of two, so wrapping an
 * index is a bitwise AND with Length - 1. tail is the slot of the front item and head is the slot
 * just past the back item; head == tail means empty, and one slot always stays free so a full
 * buffer never looks empty. Each push first grows the buffer if needed, doubling it and moving the
 * wrapped part so the items stay in order. Nothing here is synchronized.
 */
using System;
using Unity.Collections; 

namespace Welremex.Collections.Native
{
    public struct UnsafeNativeDeque<T, TAlloc> : IDisposable where T : unmanaged where TAlloc : struct, IUnsafeAllocator
    {
        private UnsafeNativeArray<T, TAlloc> data;
        private int tail;
        private int head;

        public UnsafeNativeDeque(int capacity)
        {
            // Rounds capacity up to a power of two: 5 gives 8, while 0 or 1 gives 1, which grows
            // on the first push.
            int size = 1;
            while (size < capacity) size <<= 1;
            this.data = new UnsafeNativeArray<T, TAlloc>(size, NativeArrayOptions.UninitializedMemory);
            this.head = 0;
            this.tail = 0;
        }

        /// <summary>
        /// Works across the wrap: with length 8, tail 6 and head 2, (2 - 6) &amp; 7 = 4.
        /// </summary>
        public int Count { get { return (head - tail) & (data.Length - 1); } }

        /// <summary>
        /// Only the indices are reset; the old values stay in memory.
        /// </summary>
        public void Clear()
        {
            head = 0;
            tail = 0;
        }
        /// <summary>
        /// index counts from the front, so GetAt(0) is the item PopFront would return.
        /// </summary>
        public ref T GetAt(int index)
        {
            return ref data.GetRef(WrapAdd(tail, index));
        }

        public void PushBack(ref T value)
        {
            // Growing must come first because it can replace data and move head or tail.
            GrowIfNecessary();
            int prevHead = head;
            head = WrapAdd(head, 1);
            data[prevHead] = value;
        }
        public void PushFront(ref T value)
        {
            GrowIfNecessary();
            tail = WrapSub(tail, 1);
            data[tail] = value;
        }

        /// <summary>
        /// PopBack and PopFront assume at least one item; the Try forms test head == tail first.
        /// </summary>
        public T PopBack()
        {
            head = WrapSub(head, 1);
            return data[head];
        }
        public T PopFront()
        {
            int prevTail = tail;
            tail = WrapAdd(tail, 1);
            return data[prevTail];
        }

        public bool TryPopBack(out T value)
        {
            if (head == tail)
            {
                value = default(T);
                return false;
            }
            value = PopBack();
            return true;
        }

        public bool TryPopFront(out T value)
        {
            if (head == tail)
            {
                value = default(T);
                return false;
            }
            value = PopFront();
            return true;
        }

        public void Enqueue(ref T item) { PushBack(ref item); }
        public void Enqueue(T item) { Enqueue(ref item); }

        public T Dequeue() { return PopFront(); }
        public bool TryDequeue(out T item) { return TryPopFront(out item); }

        private int WrapSub(int a, int b) { return (a - b) & (data.Length - 1); }
        private int WrapAdd(int a, int b) { return (a + b) & (data.Length - 1); }

        private void GrowIfNecessary()
        {
            // Grows once only one free slot is left, i.e. at Length - 1 items, before a push could
            // make head equal tail.
            if (data.Length - Count == 1)
            {
                int prevLength = data.Length;
                var newArray = new UnsafeNativeArray<T, TAlloc>(data.Length * 2, NativeArrayOptions.UninitializedMemory);
                // The old contents land unchanged in the first half, so every index still names
                // the same item; HandleCapacityIncrease then fixes a wrapped range.
                data.CopyTo(newArray);
                data.Dispose();
                data = newArray;
                HandleCapacityIncrease(prevLength);
            }
        }

        private void HandleCapacityIncrease(int oldLength)
        {
            int newLength = data.Length;
            // Only a wrapped buffer needs work, and the shorter piece moves. With old length 8,
            // tail 3 and head 2, items 0 and 1 copy to 8 and 9 and head becomes 10; with tail 6
            // and head 5, items 6 and 7 copy to 14 and 15 and tail becomes 14.
            if (tail > head)
            {
                if (head < (oldLength - tail))
                {
                    data.CopyTo(data, 0, head, oldLength);
                    head += oldLength;
                }
                else
                {
                    int length = newLength - (oldLength - tail);
                    data.CopyTo(data, tail, oldLength - tail, length);
                    tail = length;
                }
            }
        }

        public void Dispose()
        {
            data.Dispose();
        }
    }
}
