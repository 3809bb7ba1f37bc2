/*
 * Keeps a delegate reachable through a GCHandle and hands that handle out as an IntPtr inside
 * FunctionPointerPip, which is usable only until Dispose frees it.
 */
using System;
using System.Runtime.InteropServices;

namespace Welremex.Jobs
{
	public struct FunctionPointerHelper<T> : IDisposable where T : Delegate
	{
		private GCHandle handle;

		public FunctionPointerHelper(T function)
		{
			handle = GCHandle.Alloc(function);
		}

		public FunctionPointerPip<T> PointerPip => new FunctionPointerPip<T>(GCHandle.ToIntPtr(handle));

		public void Dispose()
		{
			if (handle.IsAllocated)
			{
				handle.Free();
			}
			handle = default(GCHandle);
		}
	}
}
