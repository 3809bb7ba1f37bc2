/*
 * A fixed-length block of unmanaged elements whose memory comes from the TAlloc allocator through
 * an UnsafeReference and is addressed by raw pointer. Indexers, copies, shifts, clears, searching
 * and sorting all work on pointer.GetPointer(), with no index checks, turning element counts into
 * byte sizes with the element size. The Borrow methods hand out NativeArray, NativeSlice or
 * reinterpreted views over the same memory that own none of it, so they stay usable only while
 * this array stays allocated.
 */
using System;
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace Welremex.Collections.Native
{
    public partial struct UnsafeNativeArray<T, TAlloc> : IDisposable where T : unmanaged where TAlloc : struct, IUnsafeAllocator
    {
        private UnsafeReference<T, TAlloc> pointer;
        private int length;


        public UnsafeNativeArray(int length, NativeArrayOptions clearOptions)
        {
            pointer = new UnsafeReference<T, TAlloc>(length, clearOptions);
            this.length = length;
        }
        /// <summary>
        /// Wraps memory allocated elsewhere; length is taken as given and nothing is copied.
        /// </summary>
        public unsafe UnsafeNativeArray(T* existingArray, int length)
        {
            pointer = new UnsafeReference<T, TAlloc>(existingArray);
            this.length = length;
        }
        /// <summary>
        /// A negative length, the default, copies the whole source array; otherwise only the first
        /// length items are allocated and copied.
        /// </summary>
        public UnsafeNativeArray(T[] existingItems, int length = -1)
        {
            if(length < 0)
            {
                length = existingItems.Length;
            }

            // Uninitialized memory is enough here because the loop below writes every slot.
            this.pointer = new UnsafeReference<T, TAlloc>(length, NativeArrayOptions.UninitializedMemory);
            this.length = length;

            for(int i = 0; i < length; i++)
            {
                GetRef(i) = existingItems[i];
            }
        }
        /// <summary>
        /// itemCount elements starting at startIndex in the source go to index 0 of a new array of
        /// exactly itemCount length, allocated with TAlloc whatever the source's allocator.
        /// </summary>
        public static UnsafeNativeArray<T, TAlloc> CreateCopyFrom<TAllocExisting>(UnsafeNativeArray<T, TAllocExisting> existingArray, int startIndex, int itemCount) where TAllocExisting : struct, IUnsafeAllocator
        {
            var newArray = new UnsafeNativeArray<T, TAlloc>(itemCount, NativeArrayOptions.UninitializedMemory);
            existingArray.CopyTo(newArray, startIndex, itemCount, 0);
            return newArray;
        }

        /// <summary>
        /// Carries a view created with Allocator.None, so it owns no memory and its Dispose is
        /// empty; disposing it leaves this array's memory allocated.
        /// </summary>
        public struct BorrowedNativeArray : IDisposable
        {
            public NativeArray<T> Array;

            public void Dispose()
            {
            }
        }

        public struct BorrowedNativeSlice : IDisposable
        {
            public NativeSlice<T> Slice;

            public void Dispose()
            {
            }
        }

        public unsafe T this[int index]
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return pointer.GetPointer()[index];
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                pointer.GetPointer()[index] = value;
            }
        }

        /// <summary>
        /// Computes the element address in bytes as base plus index times sizeof(T): index 3 of
        /// 8-byte elements lies at base plus 24.
        /// </summary>
        public unsafe T this[uint index]
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return (*(T*)((long)(pointer.GetPointer()) + (index * sizeof(T))));
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                *(T*)((long)(pointer.GetPointer()) + (index * sizeof(T))) = value;
            }
        }

        public int Length { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return length; } }
        public bool IsAllocated { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return pointer.IsAllocated; } }

        /// <summary>
        /// Searches the whole Length; the overloads below narrow the range to count items from 0 or
        /// from start. TComp supplies the ordering the range must already be sorted by.
        /// </summary>
        public int BinarySearch<TComp>(ref T val) where TComp : IUnsafeComparer<T>
        {
            return BinarySearch<TComp>(0, length, ref val);
        }
        public int BinarySearch<TComp>(int count, ref T val) where TComp : IUnsafeComparer<T>
        {
            return BinarySearch<TComp>(0, count, ref val);
        }
        public unsafe int BinarySearch<TComp>(int start, int count, ref T val) where TComp : IUnsafeComparer<T>
        {
            return UnsafeNativeHelper.BinarySearch<T, TComp>(pointer.GetPointer(), start, count, ref val);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public BorrowedNativeArray BorrowNativeArray()
        {
            return BorrowNativeArray(length);
        }
        /// <summary>
        /// length may be smaller than Length to expose only a prefix; Allocator.None marks the
        /// NativeArray as not owning the memory.
        /// </summary>
        public unsafe BorrowedNativeArray BorrowNativeArray(int length)
        {
            return new BorrowedNativeArray()
            {
                Array = NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<T>(pointer.GetPointer(), length, Allocator.None),
            };
        }
        /// <summary>
        /// The slice's first element lies start elements past the base pointer.
        /// </summary>
        public unsafe BorrowedNativeSlice BorrowNativeSlice(int start, int count)
        {
            return new BorrowedNativeSlice()
            {
                Slice = NativeSliceUnsafeUtility.ConvertExistingDataToNativeSlice<T>(pointer.GetPointer() + start, 0, count),
            };
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe T* GetPointer()
        {
            return pointer.GetPointer();
        }

        public unsafe void Clear()
        {
            // Zeroes all Length elements as raw bytes.
            UnsafeUtility.MemClear(pointer.GetPointer(), UnsafeUtility.SizeOf<T>() * length);
        }
        public unsafe void Clear(int start, int count)
        {
            UnsafeUtility.MemClear(pointer.GetPointer() + start, UnsafeUtility.SizeOf<T>() * count);
        }
        /// <summary>
        /// Unstable: elements that compare equal may end up in a different order.
        /// </summary>
        public unsafe void SortUnstable<TComp>(int start, int count, TComp comparer) where TComp : IUnsafeComparer<T>
        {
            UnsafeNativeHelper.QuickSort<T, TComp>(pointer.GetPointer(), comparer, start, count);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void ShiftLeft(int itemIndex, int itemCount, int distance)
        {
            // MemMove copes with overlap: ShiftLeft(5, 3, 2) moves elements 5 to 7 into 3 to 5,
            // and slots 6 and 7 keep their old values.
            UnsafeUtility.MemMove(pointer.GetPointer() + (itemIndex - distance), pointer.GetPointer() + itemIndex, UnsafeUtility.SizeOf<T>() * itemCount);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void ShiftRight(int itemIndex, int itemCount, int distance)
        {
            // ShiftRight(2, 3, 1) moves elements 2 to 4 into 3 to 5, leaving slot 2 unchanged.
            UnsafeUtility.MemMove(pointer.GetPointer() + (itemIndex + distance), pointer.GetPointer() + itemIndex, UnsafeUtility.SizeOf<T>() * itemCount);
        }

        public void CopyTo<TAllocOther>(UnsafeNativeArray<T, TAllocOther> goal) where TAllocOther : struct, IUnsafeAllocator
        {
            CopyTo(goal, 0, length, 0);
        }
        /// <summary>
        /// Offsets are computed in bytes, so arrays with different allocators share one MemCpy;
        /// unlike the MemMove in the shift methods, MemCpy is meant for ranges that do not overlap.
        /// </summary>
        public unsafe void CopyTo<TAllocOther>(UnsafeNativeArray<T, TAllocOther> goal, int startIndex, int itemCount, int goalIndex) where TAllocOther : struct, IUnsafeAllocator
        {
            int size = UnsafeUtility.SizeOf<T>();
            UnsafeUtility.MemCpy((byte*)goal.pointer.GetPointer() + size * goalIndex, (byte*)pointer.GetPointer() + size * startIndex, size * itemCount);
        }
        public unsafe UnsafeNativeArray<U, UnsafeDummyAllocator> BorrowInterpretedAs<U>() where U : unmanaged
        {
            // Total bytes divided by the new element size, rounded down: 10 uints are 40 bytes,
            // which gives 20 ushorts or 3 items of a 12-byte type.
            int itemCount = UnsafeUtility.SizeOf<T>() * length / UnsafeUtility.SizeOf<U>();
            // The view is typed with UnsafeDummyAllocator, whose Free does nothing, and it points
            // at this array's memory.
            return new UnsafeNativeArray<U, UnsafeDummyAllocator>((U*)pointer.GetPointer(), itemCount);
        }

        public void Dispose()
        {
            // Disposes the UnsafeReference holding the memory that every borrowed view points
            // into.
            pointer.Dispose();
        }
    }
}
