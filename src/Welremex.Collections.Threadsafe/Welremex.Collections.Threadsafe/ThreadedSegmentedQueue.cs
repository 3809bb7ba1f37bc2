using System;
using System.Collections.Generic;
using System.Threading; 

namespace Welremex.Collections.Threadsafe
{
    /// <summary>
    /// A first in first out multiple-writer, multiple-reader threadsafe queue. 
    /// Under the hood it appends segments that are lock free to add to and can be removed from while the segment is being written to asynchronously, without needing a lock on the whole structure.
    /// Has allocation free queueing until there is squeeze, where the individual chunks in the linked list are reused.
    /// </summary>
    public class ThreadedSegmentedQueue<T>
    {
        /// <summary>
        /// Holds SEGMENT_SIZE slots for write indexes segmentIndex * SEGMENT_SIZE up to the next
        /// multiple of SEGMENT_SIZE minus one. Writers fill the Tail segment and readers drain the
        /// Head segment; segments are linked through next.
        /// </summary>
        private class Segment
        {
            private T[] items;
            private int MaxWrittenIndex;
            private int NextReadIndex;
            private Segment next;
            private long segmentIndex;
            private ThreadedSegmentedQueue<T> source;

            public Segment(long index, ThreadedSegmentedQueue<T> source)
            {
                this.items = new T[SEGMENT_SIZE];
                this.segmentIndex = index;
                this.source = source;
                // -1 means no slot is published yet, so a reader's first index 0 counts as past
                // the end.
                MaxWrittenIndex = -1;
                NextReadIndex = 0;
            }

            public long Index { get { return segmentIndex; } }
            public Segment Next { get { return next; } }

            public bool TryAppend(long writeIndex, T value)
            {
                // A write index belongs here only if its upper bits match. With size 128,
                // writeIndex 300 masks to 256, so only segment 2 accepts it; other writers spin
                // until Tail reaches their segment.
                if(segmentIndex * SEGMENT_SIZE != (writeIndex & ~SEGMENT_MASK))
                {
                    return false;
                }

                var indexInSegment = (int)(writeIndex & SEGMENT_MASK);
                items[indexInSegment] = value;
                // The barrier keeps the item store ahead of publishing the slot through
                // MaxWrittenIndex.
                Thread.MemoryBarrier();

                var spin = new SpinWait();
                // Slots are published strictly in order: a writer waits until the slot below it is
                // published, so readers never see a gap. Slot 0 waits on the initial -1.
                while(indexInSegment - 1 != Interlocked.CompareExchange(ref MaxWrittenIndex, indexInSegment, indexInSegment - 1))
                {
                    spin.SpinOnce();
                }

                // Only the writer of the last slot links the next segment, so each full segment
                // gets exactly one successor.
                if (indexInSegment == SEGMENT_SIZE - 1)
                {
                    Segment newSegment = null;
                    // A pooled segment is taken only while more than one is pooled. The check is
                    // repeated under the lock because another writer may have emptied the pool in
                    // between.
                    if (source.UnusedSegments.Count > 1)
                    {
                        lock (source.UnusedSegments)
                        {
                            if (source.UnusedSegments.Count > 1)
                            {
                                newSegment = source.UnusedSegments.Dequeue();
                                newSegment.next = null;
                                // The recycled segment is reset before it is reachable through
                                // next or Tail.
                                newSegment.segmentIndex = segmentIndex + 1;
                                newSegment.MaxWrittenIndex = -1;
                                newSegment.NextReadIndex = 0;
                                Thread.MemoryBarrier();
                            }
                        }
                    }

                    // Readers that finish this segment spin on next; writers of the next index
                    // spin on Tail. Both are set here.
                    next = source.Tail = newSegment ?? new Segment(segmentIndex + 1, source);
                }

                return true;
            }

            public bool TryRemove(out T result)
            {
                var spin = new SpinWait();
                int writtenIndex, readIndex;

                while (true)
                {
                    writtenIndex = Thread.VolatileRead(ref MaxWrittenIndex);
                    readIndex = Thread.VolatileRead(ref NextReadIndex);

                    if (readIndex > writtenIndex)
                    {
                        result = default(T);
                        return false;
                    }

                    Thread.MemoryBarrier();
                    result = items[readIndex];

                    // If Head moved on, this segment may already be pooled and reused, so the
                    // value just read is dropped and the caller retries on the new Head.
                    if (source.Head != this)
                    {
                        result = default(T);
                        return false;
                    }

                    // The compare-exchange claims the slot, so each index goes to exactly one
                    // reader; losers reread and retry.
                    if (readIndex == Interlocked.CompareExchange(ref NextReadIndex, readIndex + 1, readIndex))
                    {
                        break;
                    }

                    spin.SpinOnce();
                }

                // The reader of the last slot advances Head. It waits for next because the writer
                // of that slot may not have linked it yet.
                if (readIndex == SEGMENT_SIZE - 1)
                {
                    while (next == null)
                    {
                        spin.SpinOnce();
                    }
                    
                    source.Head = next;

                    if (source.UnusedSegments.Count < source.maxUnusedSegments)
                    {
                        lock (source.UnusedSegments)
                        {
                            if (source.UnusedSegments.Count < source.maxUnusedSegments)
                            {
                                // Slots are cleared before pooling so a pooled segment keeps no
                                // old items alive.
                                Array.Clear(items, 0, items.Length);
                                source.UnusedSegments.Enqueue(this);
                            }
                        }
                    }
                }

                return true;
            }

            public bool TryPeek(out T result)
            {
                // Plain reads with no Head check; the peeked value may already be taken by a
                // concurrent reader.
                var writtenIndex = MaxWrittenIndex;
                var readIndex = NextReadIndex;

                if (readIndex > writtenIndex)
                {
                    result = default(T);
                    return false;
                }

                Thread.MemoryBarrier();
                result = items[readIndex];
                return true;
            }
        }
        
        /// <summary>
        /// Number of items in this buffer must be a power of 2 for things to work.
        /// </summary>
        private const int SEGMENT_SIZE = 128;
        /// <summary>
        /// 128 - 1 = 127, the low bits that give the slot inside a segment.
        /// </summary>
        private const int SEGMENT_MASK = SEGMENT_SIZE - 1;

        private volatile Segment Head;
        private volatile Segment Tail;
        /// <summary>
        /// startedWrites counts claimed indexes, including items not yet stored; completedReads
        /// grows only after a successful removal.
        /// </summary>
        private long startedWrites = 0;
        private long completedReads = 0;

        private Queue<Segment> UnusedSegments;
        private int maxUnusedSegments;

        /// <summary>
        /// Construct the queue
        /// </summary>
        /// <param name="maxBufferedCapacity">Optional: How many items the queue is expected to contain on average (before recycling). This is used to calculate the number of segments to recycle. If unknown, then a very tiny initial cost will be paid per segment in the number of segments the queue grows to contain. If you know that at most, N items in the queue at a time, you can construct a queue where that never has to reallocate more segments</param>
        public ThreadedSegmentedQueue(int maxBufferedCapacity = 0)
        {
            this.Tail = this.Head = new Segment(0, this);
            /*
                Can commit up to SEGMENT_SIZE, - 1 items to be committed in one segment at once, because of the safety check for being able to commit quickly:
                This is the first segment after the oldest segments before reusing it (#segments before reusing is maxUnusedSegments)
                startedWrites - completedReads - (SEGMENT_SIZE - 1) < (maxUnusedSegments - 1) * SEGMENT_SIZE
                or 
                maxUnusedSegments = 1 + (127 + maxBufferedCapacity) / 128
            */
            maxUnusedSegments = 1 + (SEGMENT_SIZE - 1 + maxBufferedCapacity) / SEGMENT_SIZE;
            // maxUnusedSegments is 1 plus the rounded-up segment count of maxBufferedCapacity: 0
            // gives 1, 1000 gives 1 + 1127 / 128 = 9.
            UnusedSegments = new Queue<Segment>(maxUnusedSegments);
        }

        /// <summary>
        /// Gets the approximate number of items in the queue. Can change at any moment due to concurrency, and this is an approximate, so don't use for thread safety
        /// </summary>
        public int Count { get { return (int)(startedWrites - completedReads); } }

        /// <summary>
        /// Whether the buffer is most likely by 2 individual Write and TryRead operations. Altough not thread safe, it is an acceptable estimate for the item count when the buffer was really empty.
        /// </summary>
        public bool IsEmpty { get { return startedWrites == completedReads; } }

        /// <summary>
        /// Enqueue an item. This works with multiple-writers no issue of multiple threads also doing TryRead operations
        /// </summary>
        public void Enqueue(T item)
        {
            // Increment returns the new count, so subtracting 1 gives each writer a unique
            // zero-based index.
            var writeIndex = Interlocked.Increment(ref startedWrites) - 1;
            var spin = new SpinWait();
            // Fails until Tail is the segment owning writeIndex.
            while (!Tail.TryAppend(writeIndex, item))
            {
                spin.SpinOnce();
            }
        }

        /// <summary>
        /// Try to read from the queue. Returns false only when no writes are pending; it waits for data still being written into the segment, and it will maintain FIFO order always.
        /// </summary>
        public bool TryDequeue(out T result)
        {
            var spin = new SpinWait();
            long writeCount, readCount;

            while(true)
            {
                // Equal counts mean nothing is claimed and unread. A claimed write that is not yet
                // published makes TryRemove fail, so the loop spins until it appears.
                writeCount = Thread.VolatileRead(ref startedWrites);
                readCount = Thread.VolatileRead(ref completedReads);

                if (writeCount == readCount)
                {
                    result = default(T);
                    return false;
                }

                if (Head.TryRemove(out result))
                {
                    Interlocked.Increment(ref completedReads);
                    return true;
                }

                spin.SpinOnce();
            }
        }

        /// <summary>
        /// Like TryDequeue but leaves the item in place; it also spins while a claimed write is
        /// unpublished.
        /// </summary>
        public bool TryPeek(out T result)
        {
            var spin = new SpinWait();
            long writeCount, readCount;

            while (true)
            {
                writeCount = Thread.VolatileRead(ref startedWrites);
                readCount = Thread.VolatileRead(ref completedReads);

                if (writeCount == readCount)
                {
                    result = default(T);
                    return false;
                }

                if (Head.TryPeek(out result))
                {
                    return true;
                }

                spin.SpinOnce();
            }
        }
    }
}
