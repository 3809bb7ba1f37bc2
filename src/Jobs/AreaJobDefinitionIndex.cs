/*
 * Wraps an int index for area job definitions with value equality. Equality, hashing and ToString
 * all use the raw int, so two indexes with the same Value act as the same dictionary key. A Value
 * of 0 is the default, which IsDefault reports.
 */
using System;

namespace Jobs
{
	public struct AreaJobDefinitionIndex : IEquatable<AreaJobDefinitionIndex>
	{
		public int Value;

		public AreaJobDefinitionIndex(int value)
		{
			Value = value;
		}

		public bool IsDefault => Value == 0;

		public bool Equals(AreaJobDefinitionIndex other)
		{
			return Value == other.Value;
		}

		public override bool Equals(object obj)
		{
			return obj is AreaJobDefinitionIndex other && Value == other.Value;
		}

		public override int GetHashCode()
		{
			return Value;
		}

		public override string ToString()
		{
			return Value.ToString();
		}

		public static bool operator ==(AreaJobDefinitionIndex a, AreaJobDefinitionIndex b)
		{
			return a.Value == b.Value;
		}

		public static bool operator !=(AreaJobDefinitionIndex a, AreaJobDefinitionIndex b)
		{
			return a.Value != b.Value;
		}
	}
}
