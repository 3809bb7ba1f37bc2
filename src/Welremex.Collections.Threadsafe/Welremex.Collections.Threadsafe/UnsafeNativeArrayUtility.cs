/*
 * Bulk copies between managed arrays, UnsafeNativeArray and NativeArray of unmanaged T, each done
 * as one MemCpy of itemCount times the element size. A managed array is pinned with fixed for the
 * duration of the copy, and native addresses come from GetRef on the first element to copy. The
 * NativeArray overload wraps the target's pointer in an UnsafeNativeArray with the dummy allocator
 * and reuses the native-to-native copy.
 */
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace Welremex.Collections.Native
{
    public static class UnsafeNativeArrayUtility
    {
        public static unsafe void Copy<T, TAlloc>(T[] source, int sourceIndex, UnsafeNativeArray<T, TAlloc> goal, int goalIndex, int itemCount) where T : unmanaged where TAlloc : struct, IUnsafeAllocator
        {
            // Pinning stops the garbage collector from moving source while MemCpy reads it;
            // indexing source[sourceIndex] also rejects a start index outside the array.
            fixed (void* src = &source[sourceIndex])
            {
                void* gl = UnsafeUtility.AddressOf<T>(ref goal.GetRef(goalIndex));
                // Counts are in elements and become bytes here: 16 items of a 12-byte struct copy
                // 192 bytes.
                long copySizeInBytes = UnsafeUtility.SizeOf<T>() * itemCount;
                UnsafeUtility.MemCpy(gl, src, copySizeInBytes);
            }
        }

        public static unsafe void Copy<T, TAlloc>(UnsafeNativeArray<T, TAlloc> source, int sourceIndex, T[] goal, int goalIndex, int itemCount) where T : unmanaged where TAlloc : struct, IUnsafeAllocator
        {
            fixed (void* gl = &goal[goalIndex])
            {
                void* src = UnsafeUtility.AddressOf<T>(ref source.GetRef(sourceIndex));
                long copySizeInBytes = UnsafeUtility.SizeOf<T>() * itemCount;
                UnsafeUtility.MemCpy(gl, src, copySizeInBytes);
            }
        }

        public static unsafe void Copy<T, TAllocA, TAllocB>(UnsafeNativeArray<T, TAllocA> source, int sourceIndex, UnsafeNativeArray<T, TAllocB> goal, int goalIndex, int itemCount) where T : unmanaged where TAllocA : struct, IUnsafeAllocator where TAllocB : struct, IUnsafeAllocator
        {
            void* gl = UnsafeUtility.AddressOf<T>(ref goal.GetRef(goalIndex));
            void* src = UnsafeUtility.AddressOf<T>(ref source.GetRef(sourceIndex));
            long copySizeInBytes = UnsafeUtility.SizeOf<T>() * itemCount;
            UnsafeUtility.MemCpy(gl, src, copySizeInBytes);
        }

        public static unsafe void Copy<T, TAlloc>(UnsafeNativeArray<T, TAlloc> source, int sourceIndex, NativeArray<T> goal, int goalIndex, int itemCount) where T : unmanaged where TAlloc : struct, IUnsafeAllocator
        {
            // The wrapper owns nothing, since the dummy allocator's Free does nothing; the
            // NativeArray keeps its memory.
            UnsafeNativeArray<T, UnsafeDummyAllocator> goalWrapper = new UnsafeNativeArray<T, UnsafeDummyAllocator>((T*)NativeArrayUnsafeUtility.GetUnsafePtr(goal), goal.Length);
            Copy(source, sourceIndex, goalWrapper, goalIndex, itemCount);
        }
    }
}
