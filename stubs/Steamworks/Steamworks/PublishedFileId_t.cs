// Stand-in for Steamworks.NET's PublishedFileId_t: the ID of a Steam Workshop item.
using System;

namespace Steamworks
{
	public struct PublishedFileId_t : IEquatable<PublishedFileId_t>, IComparable<PublishedFileId_t>
	{
		public static readonly PublishedFileId_t Invalid = new PublishedFileId_t(0xFFFFFFFFFFFFFFFF);

		public ulong m_PublishedFileId;

		public PublishedFileId_t(ulong value)
		{
			m_PublishedFileId = value;
		}

		public bool Equals(PublishedFileId_t other)
		{
			return m_PublishedFileId == other.m_PublishedFileId;
		}

		public override bool Equals(object other)
		{
			return other is PublishedFileId_t id && Equals(id);
		}

		public override int GetHashCode()
		{
			return m_PublishedFileId.GetHashCode();
		}

		public int CompareTo(PublishedFileId_t other)
		{
			return m_PublishedFileId.CompareTo(other.m_PublishedFileId);
		}

		public override string ToString()
		{
			return m_PublishedFileId.ToString();
		}

		public static bool operator ==(PublishedFileId_t x, PublishedFileId_t y)
		{
			return x.m_PublishedFileId == y.m_PublishedFileId;
		}

		public static bool operator !=(PublishedFileId_t x, PublishedFileId_t y)
		{
			return x.m_PublishedFileId != y.m_PublishedFileId;
		}
	}
}
