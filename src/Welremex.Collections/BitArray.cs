/*
 * Packs booleans into an int array at 32 bits per word, supports reads and writes of single bits,
 * and can emit the bits as a byte stream.
 */
using System;

namespace Welremex.Collections
{
	public class BitArray
	{
		public int[] Data { get; }

		public int Length { get; }

		public BitArray(int length, bool value = false)
		{
			Length = length;
			// 33 bits need 2 words; index 37 is stored in word 1, bit 5.
			Data = new int[(length + 31) >> 5];
			if (value)
			{
				// -1 sets every bit, including the unused bits past Length in the last word.
				Array.Fill(Data, -1);
			}
		}

		public bool this[int index]
		{
			get
			{
				return (Data[index >> 5] & (1 << (index & 31))) != 0;
			}
			set
			{
				if (value)
				{
					Data[index >> 5] |= 1 << (index & 31);
				}
				else
				{
					Data[index >> 5] &= ~(1 << (index & 31));
				}
			}
		}

		public bool SetBitTrue(int index)
		{
			// Returns true only when the bit actually changed; SetBitFalse follows the same rule.
			int mask = 1 << (index & 31);
			ref int word = ref Data[index >> 5];
			if ((word & mask) != 0)
			{
				return false;
			}
			word |= mask;
			return true;
		}

		public bool SetBitFalse(int index)
		{
			int mask = 1 << (index & 31);
			ref int word = ref Data[index >> 5];
			if ((word & mask) == 0)
			{
				return false;
			}
			word &= ~mask;
			return true;
		}

		public void WriteToBytes(ByteBuilder builder)
		{
			int byteCount = (Length + 7) >> 3;
			for (int i = 0; i < byteCount; i++)
			{
				// Emits each word low byte first: byte 5 comes from word 1 shifted right by 8, and
				// a Length of 12 writes 2 bytes.
				builder.Write((byte)(Data[i >> 2] >> ((i & 3) << 3)));
			}
		}
	}
}
