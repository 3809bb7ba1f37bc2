// Stand-in for Unity's Unity.Collections.LowLevel.Unsafe.UnsafeUtility: native memory over NativeMemory and Buffer, counting live allocations while leak detection is on.
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using SystemUnsafe = System.Runtime.CompilerServices.Unsafe;

namespace Unity.Collections.LowLevel.Unsafe
{
	public static unsafe class UnsafeUtility
	{
		private struct AlignOfHelper<T> where T : struct
		{
			public byte dummy;
			public T data;
		}

		private static readonly ConcurrentDictionary<IntPtr, long> s_LiveAllocations = new ConcurrentDictionary<IntPtr, long>();
		private static NativeLeakDetectionMode s_LeakDetectionMode = NativeLeakDetectionMode.Enabled;

		public static void SetLeakDetectionMode(NativeLeakDetectionMode value)
		{
			s_LeakDetectionMode = value;
			if (value == NativeLeakDetectionMode.Disabled)
			{
				s_LiveAllocations.Clear();
			}
		}

		public static int CheckForLeaks()
		{
			return s_LiveAllocations.Count;
		}

		public static ref T AsRef<T>(void* ptr) where T : struct
		{
			return ref SystemUnsafe.AsRef<T>(ptr);
		}

		public static int SizeOf<T>() where T : struct
		{
			return SystemUnsafe.SizeOf<T>();
		}

		public static int AlignOf<T>() where T : struct
		{
			return SystemUnsafe.SizeOf<AlignOfHelper<T>>() - SystemUnsafe.SizeOf<T>();
		}

		public static void* AddressOf<T>(ref T output) where T : struct
		{
			return SystemUnsafe.AsPointer(ref output);
		}

		public static void MemCpy(void* destination, void* source, long size)
		{
			Buffer.MemoryCopy(source, destination, size, size);
		}

		public static void MemMove(void* destination, void* source, long size)
		{
			Buffer.MemoryCopy(source, destination, size, size);
		}

		public static void MemClear(void* destination, long size)
		{
			NativeMemory.Clear(destination, (nuint)size);
		}

		public static void* MallocTracked(long size, int alignment, Allocator allocator, int callstacksToSkip)
		{
			if (size < 0)
			{
				throw new ArgumentOutOfRangeException(nameof(size), "Size must be >= 0");
			}
			if (allocator <= Allocator.None)
			{
				throw new ArgumentException("Allocator must be Temp, TempJob or Persistent", nameof(allocator));
			}
			// Temp memory here is ordinary heap memory that stays until FreeTracked, unlike Unity,
			// which releases Temp allocations at the end of the frame.
			void* memory = NativeMemory.AlignedAlloc((nuint)size, (nuint)alignment);
			if (s_LeakDetectionMode != NativeLeakDetectionMode.Disabled)
			{
				s_LiveAllocations[(IntPtr)memory] = size;
			}
			return memory;
		}

		public static void FreeTracked(void* memory, Allocator allocator)
		{
			if (allocator <= Allocator.None)
			{
				return;
			}
			s_LiveAllocations.TryRemove((IntPtr)memory, out long size);
			NativeMemory.AlignedFree(memory);
		}
	}
}
