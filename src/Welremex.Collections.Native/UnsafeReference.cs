/*
 * Adds to UnsafeReference a constructor that passes a count of 1 on, and a by-reference accessor
 * that dereferences its stored pointer.
 */
using Unity.Collections;

namespace Welremex.Collections.Native
{
	public partial struct UnsafeReference<T, TAlloc>
	{
		public UnsafeReference(NativeArrayOptions clearOptions)
			: this(1, clearOptions)
		{
		}

		public unsafe ref T GetRef()
		{
			return ref *pointer;
		}
	}
}
