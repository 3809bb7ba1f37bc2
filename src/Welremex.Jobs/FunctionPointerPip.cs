/*
 * Carries a GCHandle as an IntPtr and turns it back into the typed delegate on demand.
 */
using System;
using System.Runtime.InteropServices;

namespace Welremex.Jobs
{
	public struct FunctionPointerPip<T> where T : Delegate
	{
		private readonly IntPtr handle;

		public FunctionPointerPip(IntPtr handle)
		{
			this.handle = handle;
		}

		public T GetDelegate()
		{
			return (T)GCHandle.FromIntPtr(handle).Target;
		}
	}
}
