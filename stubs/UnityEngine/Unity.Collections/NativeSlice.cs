// Stand-in for Unity's Unity.Collections.NativeSlice<T>: a strided view of native memory, made by NativeSliceUnsafeUtility.
namespace Unity.Collections
{
	public unsafe struct NativeSlice<T> where T : struct
	{
		internal byte* m_Buffer;
		internal int m_Stride;
		internal int m_Length;
	}
}
