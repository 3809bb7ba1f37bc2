/*
 * Holds one raw pointer to unmanaged T, either allocated through TAlloc (optionally zero-filled)
 * or adopted from an existing pointer. IsAllocated only tests the pointer for null, and Dispose
 * hands the whole struct to the allocator's Free.
 */
using System;
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace Welremex.Collections.Native
{
	public partial struct UnsafeReference<T, TAlloc> : IDisposable
		where T : unmanaged
		where TAlloc : struct, IUnsafeAllocator
	{
		[NativeDisableUnsafePtrRestriction]
		unsafe T* pointer;

		public unsafe UnsafeReference(int length, NativeArrayOptions clearOptions)
		{
			pointer = (default(TAlloc)).Malloc<T>(length);
			if (clearOptions == NativeArrayOptions.ClearMemory)
			{
				// Clears SizeOf<T>() * length bytes, e.g. an 8-byte T with length 4 clears 32
				// bytes; without ClearMemory the contents are left as Malloc returned them.
				UnsafeUtility.MemClear(
					(void*) pointer, UnsafeUtility.SizeOf<T>() * length);
			}
		}

		public unsafe UnsafeReference(T* existingPointer)
		{
			this.pointer = existingPointer;
		}

		public unsafe UnsafeReference(T existingItem)
		{
			pointer = (default(TAlloc)).Malloc<T>(1);
			*this.pointer = existingItem;
		}

		public unsafe bool IsAllocated
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => this.pointer != null;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe T* GetPointer()
		{
			return this.pointer;
		}

		public unsafe T GetValue()
		{
			return *this.pointer;
		}

		public void Dispose()
		{
			(default(TAlloc)).Free(ref this);
		}
	}
}
