/*
 * Returns a reference straight into the native memory by pointer indexing, for int or uint
 * indices. No bounds check is performed.
 */
using System.Runtime.CompilerServices;

namespace Welremex.Collections.Native
{
	public partial struct UnsafeNativeArray<T, TAlloc>
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe ref T GetRef(int index)
		{
			return ref pointer.GetPointer()[index];
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe ref T GetRef(uint index)
		{
			return ref pointer.GetPointer()[index];
		}
	}
}
