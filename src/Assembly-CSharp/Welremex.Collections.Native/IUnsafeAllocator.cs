/*
 * Allocator contract that returns pointers to unmanaged memory and frees through a ref
 * UnsafeReference tied to an allocator struct.
 */
namespace Welremex.Collections.Native;

public interface IUnsafeAllocator
{
	unsafe T* Malloc<T>(int length) where T : unmanaged;

	void Free<T, TAlloc>(ref UnsafeReference<T, TAlloc> ptr) where T : unmanaged where TAlloc : struct, IUnsafeAllocator;
}
