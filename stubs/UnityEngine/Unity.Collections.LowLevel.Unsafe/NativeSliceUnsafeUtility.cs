// Stand-in for Unity's Unity.Collections.LowLevel.Unsafe.NativeSliceUnsafeUtility: the members this server calls.
namespace Unity.Collections.LowLevel.Unsafe
{
	public static unsafe class NativeSliceUnsafeUtility
	{
		public static NativeSlice<T> ConvertExistingDataToNativeSlice<T>(void* dataPointer, int stride, int length) where T : struct
		{
			return new NativeSlice<T>
			{
				m_Buffer = (byte*)dataPointer,
				m_Stride = stride,
				m_Length = length
			};
		}
	}
}
