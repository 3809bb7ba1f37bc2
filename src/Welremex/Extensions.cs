using System;

namespace Welremex
{
	public static class Extensions
	{
		public static void Insert<T>(this T[] array, T item, int index, int count)
		{
			Array.Copy(array, index, array, index + 1, count - index);
			array[index] = item;
		}

		public static void Insert<T>(this T[] array, T item1, T item2, int index, int count)
		{
			Array.Copy(array, index, array, index + 2, count - index);
			array[index] = item1;
			array[index + 1] = item2;
		}

		public static void Shift<T>(this T[] array, int index, int count, int distance)
		{
			Array.Copy(array, index, array, index + distance, count);
		}
	}
}
