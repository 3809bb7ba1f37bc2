// Stand-in for Unity's UnityEngine.Hash128: a 128-bit hash value, shown as 32 hex digits of its bytes.
using System;
using System.Text;

namespace UnityEngine
{
	/// <summary>
	/// This stub compares only through Equals; Unity's Hash128 also has ==, != and ordering
	/// operators.
	/// </summary>
	public struct Hash128 : IEquatable<Hash128>
	{
		private ulong u64_0;
		private ulong u64_1;

		public Hash128(ulong u64_0, ulong u64_1)
		{
			this.u64_0 = u64_0;
			this.u64_1 = u64_1;
		}

		public bool Equals(Hash128 other)
		{
			return u64_0 == other.u64_0 && u64_1 == other.u64_1;
		}

		public override bool Equals(object obj)
		{
			return obj is Hash128 hash && Equals(hash);
		}

		public override int GetHashCode()
		{
			return u64_0.GetHashCode() ^ u64_1.GetHashCode();
		}

		public override string ToString()
		{
			StringBuilder text = new StringBuilder(32);
			AppendBytes(text, u64_0);
			AppendBytes(text, u64_1);
			return text.ToString();
		}

		private static void AppendBytes(StringBuilder text, ulong value)
		{
			for (int i = 0; i < 8; i++)
			{
				text.Append(((byte)(value >> (i * 8))).ToString("x2"));
			}
		}
	}
}
