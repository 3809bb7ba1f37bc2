/*
 * Three allocators wrap Unity's tracked allocation and differ only in the Allocator label they
 * pass: Persistent, TempJob or Temp. Each Free passes the same label as its Malloc. Malloc sizes
 * the block as element size times length, aligned for the type, and Free releases only a reference
 * that reports IsAllocated and then resets the caller's reference to default. UnsafeDummyAllocator
 * cannot allocate and frees nothing, which fits views over memory owned elsewhere, as
 * BorrowInterpretedAs and the NativeArray copy build.
 */
using System;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace Welremex.Collections.Native
{
    public struct UnsafePersistentAllocator : IUnsafeAllocator
    {
        public unsafe T* Malloc<T>(int length) where T : unmanaged
        {
            // length counts elements, not bytes: 10 floats ask for 40 bytes aligned to 4. The
            // final argument is the number of call stack frames to skip when the allocation is
            // recorded.
            var memory = (T*)UnsafeUtility.MallocTracked(UnsafeUtility.SizeOf<T>() * length, UnsafeUtility.AlignOf<T>(), Allocator.Persistent, 1);
            return memory;
        }

        public unsafe void Free<T, TAlloc>(ref UnsafeReference<T, TAlloc> ptr) where T : unmanaged where TAlloc : struct, IUnsafeAllocator
        {
            // Checking IsAllocated first turns freeing a reference that holds no memory into a
            // no-op.
            if (ptr.IsAllocated)
            {
                UnsafeUtility.FreeTracked(ptr.GetPointer(), Allocator.Persistent);
                ptr = default(UnsafeReference<T, TAlloc>);
            }
        }
    }
    public struct UnsafeTempJobAllocator : IUnsafeAllocator
    {
        public unsafe T* Malloc<T>(int length) where T : unmanaged
        {
            var memory = (T*)UnsafeUtility.MallocTracked(UnsafeUtility.SizeOf<T>() * length, UnsafeUtility.AlignOf<T>(), Allocator.TempJob, 1);
            return memory;
        }

        public unsafe void Free<T, TAlloc>(ref UnsafeReference<T, TAlloc> ptr) where T : unmanaged where TAlloc : struct, IUnsafeAllocator
        {
            if (ptr.IsAllocated)
            {
                UnsafeUtility.FreeTracked(ptr.GetPointer(), Allocator.TempJob);
                ptr = default(UnsafeReference<T, TAlloc>);
            }
        }
    }
    public struct UnsafeTempAllocator : IUnsafeAllocator
    {
        public unsafe T* Malloc<T>(int length) where T : unmanaged
        {
            var memory = (T*)UnsafeUtility.MallocTracked(UnsafeUtility.SizeOf<T>() * length, UnsafeUtility.AlignOf<T>(), Allocator.Temp, 1);
            return memory;
        }

        public unsafe void Free<T, TAlloc>(ref UnsafeReference<T, TAlloc> ptr) where T : unmanaged where TAlloc : struct, IUnsafeAllocator
        {
            if (ptr.IsAllocated)
            {
                UnsafeUtility.FreeTracked(ptr.GetPointer(), Allocator.Temp);
                ptr = default(UnsafeReference<T, TAlloc>);
            }
        }
    }
    public struct UnsafeDummyAllocator : IUnsafeAllocator
    {
        public unsafe T* Malloc<T>(int length) where T : unmanaged
        {
            // Allocation always throws, so this allocator only fits arrays built over memory that
            // already exists.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Nothing is released here; the memory belongs to whoever allocated it.
        /// </summary>
        public void Free<T, TAlloc>(ref UnsafeReference<T, TAlloc> ptr) where T : unmanaged where TAlloc : struct, IUnsafeAllocator
        {
            
        }
    }
}
