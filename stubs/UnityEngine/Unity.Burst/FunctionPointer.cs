// Stand-in for Unity's Unity.Burst.FunctionPointer<T>: a pointer to a function, kept as a plain value; Invoke gives back the delegate it points to.
using System;
using System.Runtime.InteropServices;

namespace Unity.Burst
{
	public readonly struct FunctionPointer<T>
	{
		private readonly IntPtr _ptr;

		public FunctionPointer(IntPtr ptr)
		{
			_ptr = ptr;
		}

		public IntPtr Value
		{
			get
			{
				return _ptr;
			}
		}

		public bool IsCreated
		{
			get
			{
				return _ptr != IntPtr.Zero;
			}
		}

		public T Invoke
		{
			get
			{
				if (BurstCompiler.TryGetCompiled(_ptr, out object compiled))
				{
					return (T)compiled;
				}
				return Marshal.GetDelegateForFunctionPointer<T>(_ptr);
			}
		}
	}
}
