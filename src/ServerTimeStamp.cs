/*
 * A point on the simulated server clock, stored as milliseconds since ServerTime was last reset.
 * Now, IsPassed, TimeSinceThis and TimeTillThis all read ServerTime.MillisecondsSinceStart, so
 * their results stay fixed while the clock is paused. Equality, hashing, ordering and every
 * comparison operator use only the millisecond value.
 */
using System;

public struct ServerTimeStamp : IEquatable<ServerTimeStamp>, IComparable<ServerTimeStamp>
{
	public long Milliseconds;

	public ServerTimeStamp(long milliseconds)
	{
		Milliseconds = milliseconds;
	}

	public static ServerTimeStamp Now => new ServerTimeStamp(ServerTime.MillisecondsSinceStart);

	/// <summary>
	/// A stamp equal to the current time already counts as passed.
	/// </summary>
	public bool IsPassed => Milliseconds <= ServerTime.MillisecondsSinceStart;

	public long TimeSinceThis => ServerTime.MillisecondsSinceStart - Milliseconds;

	/// <summary>
	/// Becomes negative once the stamp has passed.
	/// </summary>
	public long TimeTillThis => Milliseconds - ServerTime.MillisecondsSinceStart;

	/// <summary>
	/// Moves the stamp earlier if it lies more than millisecondsFromNow ahead, and never moves it
	/// later. Example: now 1000, stamp 5000 and argument 2000 give a stamp of 3000.
	/// </summary>
	public void EnsureAtMost(long millisecondsFromNow)
	{
		Milliseconds = Math.Min(Milliseconds, ServerTime.MillisecondsSinceStart + millisecondsFromNow);
	}

	public ServerTimeStamp Add(long milliseconds)
	{
		return new ServerTimeStamp(Milliseconds + milliseconds);
	}

	public ServerTimeStamp Add(ServerTimeSpan span)
	{
		return new ServerTimeStamp(Milliseconds + span.Milliseconds);
	}

	public int CompareTo(ServerTimeStamp other)
	{
		return Milliseconds.CompareTo(other.Milliseconds);
	}

	public bool Equals(ServerTimeStamp other)
	{
		return Milliseconds == other.Milliseconds;
	}

	public override bool Equals(object obj)
	{
		return obj is ServerTimeStamp other && Equals(other);
	}

	public override int GetHashCode()
	{
		return Milliseconds.GetHashCode();
	}

	public override string ToString()
	{
		return Milliseconds.ToString();
	}

	public static bool operator ==(ServerTimeStamp a, ServerTimeStamp b)
	{
		return a.Milliseconds == b.Milliseconds;
	}

	public static bool operator !=(ServerTimeStamp a, ServerTimeStamp b)
	{
		return a.Milliseconds != b.Milliseconds;
	}

	public static bool operator <(ServerTimeStamp a, ServerTimeStamp b)
	{
		return a.Milliseconds < b.Milliseconds;
	}

	public static bool operator >(ServerTimeStamp a, ServerTimeStamp b)
	{
		return a.Milliseconds > b.Milliseconds;
	}

	public static bool operator <=(ServerTimeStamp a, ServerTimeStamp b)
	{
		return a.Milliseconds <= b.Milliseconds;
	}

	public static bool operator >=(ServerTimeStamp a, ServerTimeStamp b)
	{
		return a.Milliseconds >= b.Milliseconds;
	}
}
