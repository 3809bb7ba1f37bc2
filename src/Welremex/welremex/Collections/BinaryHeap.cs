/*
 * Shares a BinaryHeap between threads by guarding it with a reader/writer spin lock. Peeks and
 * Capacity take the reader side. Add, Clear, ShrinkCapacity, RecalculateTo and the extract calls
 * take the writer side. Each method locks, forwards to the inner heap and releases in a finally
 * block, so an exception from the heap still frees the lock. The Try variants check Count inside
 * the same lock as the operation, which makes the test and the action one step. Count and IsEmpty
 * read with no lock.
 */
using Welremex.Helpers;
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Welremex.Collections.Threadsafe
{
    public class ThreadedBinaryHeap<TKey, TVal>
    {
        /// <summary>
        /// Guards every call on this instance. RecalculateTo onto another ThreadedBinaryHeap also
        /// takes that instance's lock.
        /// </summary>
        private Threading.ReadWriteSpinLock spinLock;

        private readonly BinaryHeap<TKey, TVal> InternalHeap;

        public ThreadedBinaryHeap(int capacity, Func<TKey, TKey, int> comparer = null)
        {
            this.InternalHeap = new BinaryHeap<TKey, TVal>(capacity, comparer);
        }

        /// <summary>
        /// With no lock taken, the answer can change before the caller acts on it. Use
        /// TryPeekMinKey or TryExtractKeyValueMin when the decision must still hold.
        /// </summary>
        public bool IsEmpty
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return InternalHeap.Count == 0;
            }
        }

        /// <summary>
        /// Unlike TryPeekMinKey, this does no empty check, so on an empty heap the result is
        /// whatever the inner PeekMinKey does.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TKey PeekMinKey()
        {
            spinLock.EnterReader();

            try
            {
                return InternalHeap.PeekMinKey();
            }
            finally
            {
                spinLock.ExitReader();
            }
        }


        /// <summary>
        /// Returns false with a default key instead of calling into an empty heap.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool TryPeekMinKey(out TKey key)
        {
            spinLock.EnterReader();

            try
            {
                if (InternalHeap.Count == 0)
                {
                    key = default(TKey);
                    return false;
                }
                key = InternalHeap.PeekMinKey();
                return true;
            }
            finally
            {
                spinLock.ExitReader();
            }
        }

        /// <summary>
        /// Only the upper bound is checked here; the index is passed to PeekAtIndex as given.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool TryPeekAtIndex(int index, out TKey key, out TVal val)
        {
            spinLock.EnterReader();

            try
            {
                if(InternalHeap.Count <= index)
                {
                    key = default(TKey);
                    val = default(TVal);
                    return false;
                }
                InternalHeap.PeekAtIndex(index, out key, out val);
                return true;
            }
            finally
            {
                spinLock.ExitReader();
            }
        }

        /// <summary>
        /// Holds this heap's writer lock for the whole call, so no other thread reads or changes
        /// the source partway through.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void RecalculateTo(BinaryHeap<TKey, TVal> otherHeap, Func<TVal, TKey> newKeyFunc)
        {
            spinLock.EnterWriter();
            try
            {
                InternalHeap.RecalculateTo(otherHeap, newKeyFunc);
            }
            finally
            {
                spinLock.ExitWriter();
            }
        }

        /// <summary>
        /// Locks in a fixed order: first the target's writer lock, then this heap's writer lock
        /// inside the overload above. Both heaps stay locked until the inner call returns.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void RecalculateTo(ThreadedBinaryHeap<TKey, TVal> otherHeap, Func<TVal, TKey> newKeyFunc)
        {
            otherHeap.spinLock.EnterWriter();
            try
            {
                this.RecalculateTo(otherHeap.InternalHeap, newKeyFunc);
            }
            finally
            {
                otherHeap.spinLock.ExitWriter();
            }
        }

        public int Count {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return InternalHeap.Count;
            }
        }

        public int Capacity {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                spinLock.EnterReader();
                try
                {
                    return InternalHeap.Capacity;
                }
                finally
                {
                    spinLock.ExitReader();
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void ShrinkCapacity(int newCapacity)
        {
            spinLock.EnterWriter();
            try
            {
                this.InternalHeap.ShrinkCapacity(newCapacity);
            }
            finally
            {
                spinLock.ExitWriter();
            }
        }

        public void Clear()
        {
            spinLock.EnterWriter();
            try
            {
                this.InternalHeap.Clear();
            }
            finally
            {
                spinLock.ExitWriter();
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Add(TKey key, TVal val)
        {
            spinLock.EnterWriter();
            try
            {
                this.InternalHeap.Add(key, val);
            }
            finally
            {
                spinLock.ExitWriter();
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TVal ExtractValueMin()
        {
            spinLock.EnterWriter();
            try
            {
                return this.InternalHeap.ExtractValueMin();
            }
            finally
            {
                spinLock.ExitWriter();
            }
        }

        /// <summary>
        /// Forwards under the writer lock; what counts as a possible max is decided by the inner
        /// heap.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool TryExtractPossibleMax(out TKey key, out TVal val)
        {
            spinLock.EnterWriter();
            try
            {
                return this.InternalHeap.TryExtractPossibleMax(out key, out val);
            }
            finally
            {
                spinLock.ExitWriter();
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void ExtractKeyValueMin(out TKey key, out TVal val)
        {
            spinLock.EnterWriter();
            try
            {
                this.InternalHeap.ExtractKeyValueMin(out key, out val);
            }
            finally
            {
                spinLock.ExitWriter();
            }
        }


        /// <summary>
        /// The empty check and the extraction share one writer lock, so a concurrent extractor
        /// cannot empty the heap between them.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool TryExtractKeyValueMin(out TKey key, out TVal val)
        {
            spinLock.EnterWriter();
            try
            {
                if (this.InternalHeap.Count == 0)
                {
                    key = default(TKey);
                    val = default(TVal);
                    return false;
                }

                this.InternalHeap.ExtractKeyValueMin(out key, out val);
                return true;
            }
            finally
            {
                spinLock.ExitWriter();
            }
        }

        /// <summary>
        /// The predicate sees the current smallest key and the caller's data by ref while the
        /// writer lock is held, so the minimum cannot change between check and extraction. It is
        /// not called on an empty heap, and other threads wait while it runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool TryExtractKeyValueMinIf<TData>(BinaryHeap<TKey, TVal>.ShouldExtractKeyValueDelegate<TData> shouldExtract, ref TData data, out TKey key, out TVal val)
        {
            spinLock.EnterWriter();
            try
            {
                if (this.InternalHeap.Count > 0 && shouldExtract(InternalHeap.PeekMinKey(), ref data))
                {
                    this.InternalHeap.ExtractKeyValueMin(out key, out val);
                    return true;
                }

                key = default(TKey);
                val = default(TVal);
                return false;
            }
            finally
            {
                spinLock.ExitWriter();
            }
        }
    }
}
