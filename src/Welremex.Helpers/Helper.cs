/*
 * Provides small generic utilities: a sort over part of an array, a swap, and a string extension
 * that parses text into a requested type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Welremex.Helpers
{
	public static class Helper
	{
		public static void IntrospectiveSort<T, TComp>(T[] items, int index, int length, TComp comparer) where TComp : IComparer<T>
		{
			// Sorts only items[index..index+length) in place, using Span sort with the given
			// comparer.
			items.AsSpan(index, length).Sort(comparer);
		}

		public static void Swap<T>(ref T a, ref T b)
		{
			T temp = a;
			a = b;
			b = temp;
		}

		public static T ParseAs<T>(this string text)
		{
			// A nullable target parses as its underlying type: " 42 ".ParseAs<int?>() gives 42.
			// Enum names match case-insensitively, and other types convert using the invariant
			// culture.
			Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
			if (type.IsEnum)
			{
				return (T)Enum.Parse(type, text.Trim(), true);
			}
			return (T)Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
		}
	}
}
