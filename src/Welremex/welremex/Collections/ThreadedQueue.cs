/*
 * Implements a first-in first-out queue on a circular array. Every operation except the Count and
 * Capacity getters runs under one spin lock. head is the next slot to dequeue and tail is the next
 * slot to fill, and count tells empty from full, since head equals tail in both cases. Enqueue
 * doubles the array when it is full, while TryEnqueue refuses instead, and resizing unrolls the
 * live items to the start of a new array.
 */
using System.Runtime.CompilerServices;
namespace Welremex.Collections.Threadsafe
{

    public class ThreadedQueue<T>
    {
        private T[] data;
        private int head;
        private int tail;
        private int count;
        private Threading.SpinLock spinLock;

        public ThreadedQueue(int capacity = 4)
        {
            this.data = new T[capacity];
            this.head = 0;
            this.tail = 0;
            this.count = 0;
        }

        /// <summary>
        /// Read without the lock, so the value can be stale by the time it is used.
        /// </summary>
        public int Count {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return this.count; }
        }

        public int Capacity {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this.data.Length;
            }
            // The value must be at least Count, or the unrolled items cannot fit in the new array.
            set
            {
                spinLock.Enter();
                try
                {
                    SetCapacity_Internal(value);
                }
                finally
                {
                    spinLock.Exit();
                }
            }
        }

        public void Clear()
        {
            spinLock.Enter();
            try
            {
                if (this.count > 0)
                {
                    // head below tail means the items are contiguous. Otherwise they wrap, and a
                    // full queue with head equal to tail also takes the two-part path: with length
                    // 4 and head 2, slots 2 to 3 are cleared and then slots 0 to 1.
                    if (this.head < this.tail)
                    {
                        System.Array.Clear(this.data, this.head, this.count);
                    }
                    else
                    {
                        System.Array.Clear(this.data, this.head, this.data.Length - this.head);
                        System.Array.Clear(this.data, 0, this.tail);
                    }

                    this.count = 0;
                }

                this.head = 0;
                this.tail = 0;
            }
            finally
            {
                spinLock.Exit();
            }
        }

        public bool TryEnqueue(T item)
        {
            spinLock.Enter();
            try
            {
                // A full queue is left unchanged. With capacity 0 this always happens.
                if (this.count == this.data.Length)
                {
                    return false;
                }

                this.data[this.tail] = item;
                this.tail = (this.tail + 1) % this.data.Length;
                ++this.count;
                return true;
            }
            finally
            {
                spinLock.Exit();
            }
        }
        public void Enqueue(T item)
        {
            spinLock.Enter();
            try
            {
                if (this.count == this.data.Length)
                {
                    // Max(1, ...) lets a queue built with capacity 0 grow to 1.
                    this.SetCapacity_Internal(System.Math.Max(1, this.data.Length * 2));
                }

                this.data[this.tail] = item;
                this.tail = (this.tail + 1) % this.data.Length;
                ++this.count;

            }
            finally
            {
                spinLock.Exit();
            }
        }

        public bool TryDequeue(out T item)
        {
            spinLock.Enter();
            try
            {
                if (this.count == 0)
                {
                    item = default(T);
                    return false;
                }

                item = this.data[this.head];
                // Resetting the slot stops the queue from holding the dequeued reference.
                this.data[this.head] = default(T);
                this.head = (this.head + 1) % this.data.Length;
                --this.count;
                return true;
            }
            finally
            {
                spinLock.Exit();
            }
        }

        public bool TryPeek(out T item)
        {
            spinLock.Enter();
            try
            {
                if (this.count == 0)
                {
                    item = default(T);
                    return false;
                }

                item = this.data[this.head];
                return true;
            }
            finally
            {
                spinLock.Exit();
            }


        }

        public bool TryGetAtIndex(int index, out T item)
        {
            spinLock.Enter();
            try
            {
                if (index >= 0 && index < this.count)
                {
                    // index counts from the oldest item. With length 4, head 3 and index 2, the
                    // read comes from slot 1.
                    item = this.data[(this.head + index) % this.data.Length];
                    return true;
                }
                item = default(T);
                return false;
            }
            finally
            {
                spinLock.Exit();
            }
        }

        /// <summary>
        /// Called only while the lock is held.
        /// </summary>
        private void SetCapacity_Internal(int capacity)
        {
            T[] array = new T[capacity];
            if (this.count > 0)
            {
                if (this.head < this.tail)
                {
                    System.Array.Copy(this.data, this.head, array, 0, this.count);
                }
                else
                {
                    System.Array.Copy(this.data, this.head, array, 0, this.data.Length - this.head);
                    System.Array.Copy(this.data, 0, array, this.data.Length - this.head, this.tail);
                }
            }

            this.data = array;
            this.head = 0;
            // Example: a full queue of length 4 with head 2 copies slots 2 to 3 to new slots 0 to
            // 1, then slots 0 to 1 to new slots 2 to 3. In a new array of 8, tail becomes 4. If
            // the new capacity equals count, the queue is full and tail wraps to 0.
            this.tail = (this.count == capacity ? 0 : this.count);
        }

    }
}
