/*
 * A stack over a growable array guarded by one SpinLock: each member that reads or changes the
 * items enters the lock, works on data and count, and exits in a finally block. count is the
 * number of live items and data[count - 1] is the top. Push grows the array by doubling, while
 * TryPush refuses when full, so a caller can choose between growth and a fixed bound. Count, the
 * Capacity getter and UnsafeGetArray read the fields without taking the lock.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Welremex.Collections.Threadsafe
{
    /// <summary>
    /// A simple threadsafe stack with basic operations
    /// </summary>
    public class ThreadedStack<T>
    {
        /// <summary>
        /// Slots 0 to count - 1 hold the items in push order; later slots hold default or values
        /// left by ClearBlittables.
        /// </summary>
        private T[] data;
        private int count;
        /// <summary>
        /// SpinLock is a mutable struct, so it stays a plain field used in place; a copy would be a
        /// separate lock that excludes nothing.
        /// </summary>
        private SpinLock spinLock;

        /// <summary>
        /// Yikes! Only do if you understand the risks of accessing the buffer without a thread lock
        /// </summary>
        public T[] UnsafeGetArray() { return data; }

        /// <summary>
        /// Read without the lock, so under concurrent use the value may already be out of date when
        /// the caller acts on it.
        /// </summary>
        public int Count { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return count; } }
        public int Capacity {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return data.Length; }
            set
            {
                // Enter sets taken only once the lock is held, so the finally exits only a lock
                // this call owns; every locked member repeats this pattern.
                bool taken = false;
                spinLock.Enter(ref taken);
                try
                {
                    // A capacity below count would drop live items, so it is rejected; a capacity
                    // equal to count is accepted.
                    if (value < count)
                        throw new ArgumentOutOfRangeException(nameof(value));
                    SetCapacity_Internal(value);
                }
                finally
                {
                    if (taken)
                        spinLock.Exit();
                }
            }
        }

        /// <summary>
        /// A capacity of 0 is accepted; the first Push then grows the array to 4.
        /// </summary>
        public ThreadedStack(int capacity = 4)
        {
            this.data = new T[capacity];
            this.count = 0;
        }

        public void Clear()
        {
            bool taken = false;
            spinLock.Enter(ref taken);
            try
            {
                // Only the used prefix needs zeroing, because TryPop resets each slot it vacates.
                Array.Clear(data, 0, count);
                this.count = 0;
            }
            finally
            {
                if (taken)
                    spinLock.Exit();
            }
        }
        public void ClearBlittables()
        {
            bool taken = false;
            spinLock.Enter(ref taken);
            try
            {
                // Only count is reset; the old values stay in the array until later pushes
                // overwrite them, whereas Clear zeroes them.
                this.count = 0;
            }
            finally
            {
                if (taken)
                    spinLock.Exit();
            }
        }
        public bool TryPeek(out T item)
        {
            bool taken = false;
            spinLock.Enter(ref taken);
            try
            {
                if (count > 0)
                {
                    item = data[count - 1];
                    return true;
                }
                item = default(T);
                return false;
            }
            finally
            {
                if (taken)
                    spinLock.Exit();
            }
        }
        /// <summary>
        /// Related to Stack.Pop, returns false if the stack is empty
        /// </summary>
        public bool TryPop(out T item)
        {
            bool taken = false;
            spinLock.Enter(ref taken);
            try
            {
                if (count > 0)
                {
                    // Decrementing first makes the same index both the read and the reset; writing
                    // default means the array no longer holds the popped item.
                    item = data[--count];
                    data[count] = default(T);
                    return true;
                }
                item = default(T);
                return false;
            }
            finally
            {
                if (taken)
                    spinLock.Exit();
            }
        }

        /// <summary>
        /// Try pushes returns false when the size of the buffer is filled. It never resizes the buffer.
        /// </summary>
        public bool TryPush(T item)
        {
            bool taken = false;
            spinLock.Enter(ref taken);
            try
            {
                // This fixed-size variant returns false when full instead of calling
                // SetCapacity_Internal.
                if (count == data.Length)
                {
                    return false;
                }

                data[count++] = item;
                return true;
            }
            finally
            {
                if (taken)
                    spinLock.Exit();
            }
        }

        public void Push(T item)
        {
            bool taken = false;
            spinLock.Enter(ref taken);
            try
            {
                if (count == data.Length)
                {
                    // Doubles the length, so 4 becomes 8 and then 16; a zero-length array goes to
                    // 4, because doubling 0 would stay 0.
                    SetCapacity_Internal(data.Length == 0 ? 4 : data.Length * 2);
                }

                data[count++] = item;
            }
            finally
            {
                if (taken)
                    spinLock.Exit();
            }
        }
        public bool TryGetAtIndex(int index, out T item)
        {
            bool taken = false;
            spinLock.Enter(ref taken);
            try
            {
                // index counts from the bottom: 0 is the oldest item still held and count - 1 is
                // the item TryPeek returns.
                if(index >= count)
                {
                    item = default(T);
                    return false;
                }
                item = data[index];
                return true;
            }
            finally
            {
                if (taken)
                    spinLock.Exit();
            }
        }

        /// <summary>
        /// Callers must already hold spinLock. When the length changes, Array.Resize copies the
        /// items into a new array and assigns it to data, so an array obtained earlier from
        /// UnsafeGetArray no longer sees later pushes.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void SetCapacity_Internal(int capacity)
        {
            Array.Resize(ref data, capacity);
        }
    }
}
