/*
 * Wraps an int notification identifier. Equality, ordering, and the == and != operators all
 * compare only Value. The hash code is the value itself, and ToString prints the value.
 */
using System;

namespace Shared.Notifications
{
	public struct NotificationID : IEquatable<NotificationID>, IComparable<NotificationID>
	{
		public int Value;

		public NotificationID(int value)
		{
			Value = value;
		}

		public bool Equals(NotificationID other)
		{
			return Value == other.Value;
		}

		public override bool Equals(object obj)
		{
			return obj is NotificationID other && Value == other.Value;
		}

		public override int GetHashCode()
		{
			return Value;
		}

		public int CompareTo(NotificationID other)
		{
			return Value.CompareTo(other.Value);
		}

		public override string ToString()
		{
			return Value.ToString();
		}

		public static bool operator ==(NotificationID a, NotificationID b)
		{
			return a.Value == b.Value;
		}

		public static bool operator !=(NotificationID a, NotificationID b)
		{
			return a.Value != b.Value;
		}
	}
}
