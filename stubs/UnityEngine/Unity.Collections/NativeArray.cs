// Stand-in for Unity's Unity.Collections.NativeArray<T>: an array in native memory, the members this server calls.
using System;
using System.Runtime.CompilerServices;
using Unity.Collections.LowLevel.Unsafe;

namespace Unity.Collections
{
	public unsafe struct NativeArray<T> : IDisposable where T : struct
	{
		internal void* m_Buffer;
		internal int m_Length;
		internal Allocator m_AllocatorLabel;

		public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
		{
			if (length < 0)
			{
				throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
			}
			if (allocator <= Allocator.None)
			{
				throw new ArgumentException("Allocator must be Temp, TempJob or Persistent", nameof(allocator));
			}
			long size = (long)UnsafeUtility.SizeOf<T>() * length;
			m_Buffer = UnsafeUtility.MallocTracked(size, UnsafeUtility.AlignOf<T>(), allocator, 0);
			m_Length = length;
			m_AllocatorLabel = allocator;
			if (options == NativeArrayOptions.ClearMemory)
			{
				UnsafeUtility.MemClear(m_Buffer, size);
			}
		}

		public int Length
		{
			get
			{
				return m_Length;
			}
		}

		public bool IsCreated
		{
			get
			{
				return m_Buffer != null;
			}
		}

		public T this[int index]
		{
			get
			{
				CheckIndex(index);
				return Unsafe.Add(ref Unsafe.AsRef<T>(m_Buffer), index);
			}
			set
			{
				CheckIndex(index);
				Unsafe.Add(ref Unsafe.AsRef<T>(m_Buffer), index) = value;
			}
		}

		public T[] ToArray()
		{
			T[] array = new T[m_Length];
			for (int i = 0; i < m_Length; i++)
			{
				array[i] = Unsafe.Add(ref Unsafe.AsRef<T>(m_Buffer), i);
			}
			return array;
		}

		public void Dispose()
		{
			if (m_Buffer != null && m_AllocatorLabel > Allocator.None)
			{
				UnsafeUtility.FreeTracked(m_Buffer, m_AllocatorLabel);
			}
			// Disposing sets the length to 0, so any later index fails CheckIndex with
			// IndexOutOfRangeException, where Unity's safety checks throw ObjectDisposedException
			// for a deallocated array.
			m_Buffer = null;
			m_Length = 0;
		}

		/// <summary>
		/// Runs in every build here; Unity checks indexes only where collection safety checks are
		/// on.
		/// </summary>
		private void CheckIndex(int index)
		{
			if ((uint)index >= (uint)m_Length)
			{
				throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Length}' Length.");
			}
		}
	}
}
