/*
 * Wraps an int index for area jobs with value equality. Equality, hashing and ToString all use the
 * raw int. A Value of 0 is the default, which IsDefault reports.
 */
using System;

namespace Jobs
{
	public struct AreaJobIndex : IEquatable<AreaJobIndex>
	{
		public int Value;

		public AreaJobIndex(int value)
		{
			Value = value;
		}

		public bool IsDefault => Value == 0;

		public bool Equals(AreaJobIndex other)
		{
			return Value == other.Value;
		}

		public override bool Equals(object obj)
		{
			return obj is AreaJobIndex other && Value == other.Value;
		}

		public override int GetHashCode()
		{
			return Value;
		}

		public override string ToString()
		{
			return Value.ToString();
		}

		public static bool operator ==(AreaJobIndex a, AreaJobIndex b)
		{
			return a.Value == b.Value;
		}

		public static bool operator !=(AreaJobIndex a, AreaJobIndex b)
		{
			return a.Value != b.Value;
		}
	}
}
