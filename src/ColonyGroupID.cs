/*
 * Wraps an int colony group ID. Equality, hashing and ordering all use Value alone. Only positive
 * values are valid, so a default instance, holding 0, is invalid. ColonyTracker hands these out
 * starting at 1.
 */
using System;

public struct ColonyGroupID : IEquatable<ColonyGroupID>, IComparable<ColonyGroupID>
{
	public int Value;

	public ColonyGroupID(int value)
	{
		Value = value;
	}

	public bool IsValid => Value > 0;

	public bool Equals(ColonyGroupID other)
	{
		return Value == other.Value;
	}

	public override bool Equals(object obj)
	{
		return obj is ColonyGroupID other && Value == other.Value;
	}

	public override int GetHashCode()
	{
		return Value;
	}

	public int CompareTo(ColonyGroupID other)
	{
		return Value.CompareTo(other.Value);
	}

	public override string ToString()
	{
		return Value.ToString();
	}

	public static bool operator ==(ColonyGroupID a, ColonyGroupID b)
	{
		return a.Value == b.Value;
	}

	public static bool operator !=(ColonyGroupID a, ColonyGroupID b)
	{
		return a.Value != b.Value;
	}
}
