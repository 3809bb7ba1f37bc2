// Stand-in for Unity's Unity.Collections.NativeSlice<T>: a strided view of native memory.
using System;
using System.Runtime.CompilerServices;

namespace Unity.Collections
{
	public unsafe struct NativeSlice<T> where T : struct
	{
		internal byte* m_Buffer;
		internal int m_Stride;
		internal int m_Length;

		public NativeSlice(NativeArray<T> array, int start, int length)
		{
			if (start < 0 || length < 0 || start + length > array.Length)
			{
				throw new ArgumentOutOfRangeException(nameof(length), $"Slice [{start}, {start + length}) is out of range of an array of length {array.Length}.");
			}
			m_Stride = Unsafe.SizeOf<T>();
			m_Buffer = (byte*)array.m_Buffer + (long)start * m_Stride;
			m_Length = length;
		}

		internal int Length
		{
			get
			{
				return m_Length;
			}
		}

		internal T this[int index]
		{
			get
			{
				// The bounds check runs in every build here, while Unity checks only when
				// collection checks are enabled.
				CheckIndex(index);
				return Unsafe.ReadUnaligned<T>(m_Buffer + (long)index * m_Stride);
			}
			set
			{
				CheckIndex(index);
				Unsafe.WriteUnaligned(m_Buffer + (long)index * m_Stride, value);
			}
		}

		private void CheckIndex(int index)
		{
			if ((uint)index >= (uint)m_Length)
			{
				throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Length}' Length.");
			}
		}
	}
}
