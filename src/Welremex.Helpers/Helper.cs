using System;
using System.Collections.Generic;

namespace Welremex.Helpers
{
	public static class Helper
	{
		public static void IntrospectiveSort<T, TComp>(T[] items, int index, int length, TComp comparer) where TComp : IComparer<T>
		{
			items.AsSpan(index, length).Sort(comparer);
		}
	}
}
