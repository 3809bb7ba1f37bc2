// Stand-in for Unity's Unity.Burst.BurstCompiler: "compiling" a delegate keeps it alive and hands out a FunctionPointer whose Invoke is that delegate.
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace Unity.Burst
{
	public static class BurstCompiler
	{
		private static readonly ConcurrentDictionary<IntPtr, object> s_Compiled = new ConcurrentDictionary<IntPtr, object>();

		public static FunctionPointer<T> CompileFunctionPointer<T>(T delegateMethod) where T : class
		{
			IntPtr handle = GCHandle.ToIntPtr(GCHandle.Alloc(delegateMethod));
			s_Compiled[handle] = delegateMethod;
			return new FunctionPointer<T>(handle);
		}

		internal static bool TryGetCompiled(IntPtr ptr, out object compiled)
		{
			return s_Compiled.TryGetValue(ptr, out compiled);
		}
	}
}
