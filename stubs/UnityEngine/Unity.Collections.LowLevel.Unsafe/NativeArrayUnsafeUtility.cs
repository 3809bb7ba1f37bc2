// Stand-in for Unity's Unity.Collections.LowLevel.Unsafe.NativeArrayUnsafeUtility: the members this server calls.
namespace Unity.Collections.LowLevel.Unsafe
{
	public static unsafe class NativeArrayUnsafeUtility
	{
		public static NativeArray<T> ConvertExistingDataToNativeArray<T>(void* dataPointer, int length, Allocator allocator) where T : struct
		{
			return new NativeArray<T>
			{
				m_Buffer = dataPointer,
				m_Length = length,
				m_AllocatorLabel = allocator
			};
		}

		public static void* GetUnsafePtr<T>(this NativeArray<T> nativeArray) where T : struct
		{
			// There is no safety-handle write check here, unlike Unity with collection checks on.
			return nativeArray.m_Buffer;
		}
	}
}
