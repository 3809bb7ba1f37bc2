/*
 * Wraps an int colony ID with equality, hashing and ordering by Value alone. Only positive values
 * are valid, so default(ColonyID) with 0 is invalid.
 */
using System;

public struct ColonyID : IEquatable<ColonyID>, IComparable<ColonyID>
{
	public int Value;

	public ColonyID(int value)
	{
		Value = value;
	}

	public bool IsValid => Value > 0;

	public bool Equals(ColonyID other)
	{
		return Value == other.Value;
	}

	public override bool Equals(object obj)
	{
		return obj is ColonyID other && Value == other.Value;
	}

	public override int GetHashCode()
	{
		return Value;
	}

	public int CompareTo(ColonyID other)
	{
		return Value.CompareTo(other.Value);
	}

	public override string ToString()
	{
		return Value.ToString();
	}

	public static bool operator ==(ColonyID a, ColonyID b)
	{
		return a.Value == b.Value;
	}

	public static bool operator !=(ColonyID a, ColonyID b)
	{
		return a.Value != b.Value;
	}
}
