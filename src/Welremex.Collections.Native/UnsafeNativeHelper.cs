/*
 * Pointer-based search and sort helpers for unmanaged data, using a comparer supplied as a struct
 * type.
 */
namespace Welremex.Collections.Native
{
	public static class UnsafeNativeHelper
	{
		public static void Swap<T>(ref T a, ref T b)
		{
			T temp = a;
			a = b;
			b = temp;
		}

		/// <summary>
		/// Searches the sorted range [start, start + count). It returns the matching index, or the
		/// bitwise complement of the insertion point. Searching 5 in [1, 3, 7] ends with low = 2
		/// and returns ~2 = -3.
		/// </summary>
		public static unsafe int BinarySearch<T, TComp>(T* pointer, int start, int count, ref T val) where T : unmanaged where TComp : IUnsafeComparer<T>
		{
			TComp comparer = default(TComp);
			int low = start;
			int high = start + count - 1;
			while (low <= high)
			{
				// Halving the difference avoids overflow from adding low and high.
				int mid = low + ((high - low) >> 1);
				int order = comparer.Compare(ref pointer[mid], ref val);
				if (order == 0)
				{
					return mid;
				}
				if (order < 0)
				{
					low = mid + 1;
				}
				else
				{
					high = mid - 1;
				}
			}
			return ~low;
		}

		/// <summary>
		/// Hoare-style partition around the middle element. It recurses into the smaller side and
		/// loops on the larger one, which keeps recursion depth logarithmic.
		/// </summary>
		public static unsafe void QuickSort<T, TComp>(T* pointer, TComp comparer, int start, int count) where T : unmanaged where TComp : IUnsafeComparer<T>
		{
			int low = start;
			int high = start + count - 1;
			while (low < high)
			{
				T pivot = pointer[low + ((high - low) >> 1)];
				int i = low;
				int j = high;
				while (i <= j)
				{
					while (comparer.Compare(ref pointer[i], ref pivot) < 0)
					{
						i++;
					}
					while (comparer.Compare(ref pointer[j], ref pivot) > 0)
					{
						j--;
					}
					if (i <= j)
					{
						Swap(ref pointer[i], ref pointer[j]);
						i++;
						j--;
					}
				}
				if (j - low < high - i)
				{
					QuickSort(pointer, comparer, low, j - low + 1);
					low = i;
				}
				else
				{
					QuickSort(pointer, comparer, i, high - i + 1);
					high = j;
				}
			}
		}
	}
}
