// Stand-in for Unity's UnityEngine.HashUnsafeUtilities: 128-bit hashes of memory, by Bob Jenkins' SpookyHash V2 (public domain), seeded and returned through the two pointers.
using System;

namespace UnityEngine
{
	public static unsafe class HashUnsafeUtilities
	{
		private const ulong Const = 0xdeadbeefdeadbeefUL;
		private const int NumVars = 12;
		private const int BlockSize = NumVars * 8;
		private const int BufSize = 2 * BlockSize;

		public static void ComputeHash128(void* data, ulong dataSize, ulong* hash1, ulong* hash2)
		{
			if (dataSize < BufSize)
			{
				Short((byte*)data, dataSize, hash1, hash2);
				return;
			}
			ulong* h = stackalloc ulong[NumVars];
			h[0] = h[3] = h[6] = h[9] = *hash1;
			h[1] = h[4] = h[7] = h[10] = *hash2;
			h[2] = h[5] = h[8] = h[11] = Const;
			byte* current = (byte*)data;
			ulong blocks = dataSize / BlockSize;
			ulong* block = stackalloc ulong[NumVars];
			for (ulong i = 0; i < blocks; i++)
			{
				Buffer.MemoryCopy(current, block, BlockSize, BlockSize);
				Mix(block, h);
				current += BlockSize;
			}
			int remainder = (int)(dataSize - blocks * BlockSize);
			byte* last = (byte*)block;
			for (int i = 0; i < BlockSize; i++)
			{
				last[i] = i < remainder ? current[i] : (byte)0;
			}
			last[BlockSize - 1] = (byte)remainder;
			End(block, h);
			*hash1 = h[0];
			*hash2 = h[1];
		}

		private static ulong Rot64(ulong x, int k)
		{
			return (x << k) | (x >> (64 - k));
		}

		private static ulong Read64(byte* p)
		{
			ulong value;
			Buffer.MemoryCopy(p, &value, 8, 8);
			return value;
		}

		private static uint Read32(byte* p)
		{
			uint value;
			Buffer.MemoryCopy(p, &value, 4, 4);
			return value;
		}

		private static void Mix(ulong* data, ulong* s)
		{
			s[0] += data[0]; s[2] ^= s[10]; s[11] ^= s[0]; s[0] = Rot64(s[0], 11); s[11] += s[1];
			s[1] += data[1]; s[3] ^= s[11]; s[0] ^= s[1]; s[1] = Rot64(s[1], 32); s[0] += s[2];
			s[2] += data[2]; s[4] ^= s[0]; s[1] ^= s[2]; s[2] = Rot64(s[2], 43); s[1] += s[3];
			s[3] += data[3]; s[5] ^= s[1]; s[2] ^= s[3]; s[3] = Rot64(s[3], 31); s[2] += s[4];
			s[4] += data[4]; s[6] ^= s[2]; s[3] ^= s[4]; s[4] = Rot64(s[4], 17); s[3] += s[5];
			s[5] += data[5]; s[7] ^= s[3]; s[4] ^= s[5]; s[5] = Rot64(s[5], 28); s[4] += s[6];
			s[6] += data[6]; s[8] ^= s[4]; s[5] ^= s[6]; s[6] = Rot64(s[6], 39); s[5] += s[7];
			s[7] += data[7]; s[9] ^= s[5]; s[6] ^= s[7]; s[7] = Rot64(s[7], 57); s[6] += s[8];
			s[8] += data[8]; s[10] ^= s[6]; s[7] ^= s[8]; s[8] = Rot64(s[8], 55); s[7] += s[9];
			s[9] += data[9]; s[11] ^= s[7]; s[8] ^= s[9]; s[9] = Rot64(s[9], 54); s[8] += s[10];
			s[10] += data[10]; s[0] ^= s[8]; s[9] ^= s[10]; s[10] = Rot64(s[10], 22); s[9] += s[11];
			s[11] += data[11]; s[1] ^= s[9]; s[10] ^= s[11]; s[11] = Rot64(s[11], 46); s[10] += s[0];
		}

		private static void EndPartial(ulong* h)
		{
			h[11] += h[1]; h[2] ^= h[11]; h[1] = Rot64(h[1], 44);
			h[0] += h[2]; h[3] ^= h[0]; h[2] = Rot64(h[2], 15);
			h[1] += h[3]; h[4] ^= h[1]; h[3] = Rot64(h[3], 34);
			h[2] += h[4]; h[5] ^= h[2]; h[4] = Rot64(h[4], 21);
			h[3] += h[5]; h[6] ^= h[3]; h[5] = Rot64(h[5], 38);
			h[4] += h[6]; h[7] ^= h[4]; h[6] = Rot64(h[6], 33);
			h[5] += h[7]; h[8] ^= h[5]; h[7] = Rot64(h[7], 10);
			h[6] += h[8]; h[9] ^= h[6]; h[8] = Rot64(h[8], 13);
			h[7] += h[9]; h[10] ^= h[7]; h[9] = Rot64(h[9], 38);
			h[8] += h[10]; h[11] ^= h[8]; h[10] = Rot64(h[10], 53);
			h[9] += h[11]; h[0] ^= h[9]; h[11] = Rot64(h[11], 42);
			h[10] += h[0]; h[1] ^= h[10]; h[0] = Rot64(h[0], 54);
		}

		private static void End(ulong* data, ulong* h)
		{
			for (int i = 0; i < NumVars; i++)
			{
				h[i] += data[i];
			}
			EndPartial(h);
			EndPartial(h);
			EndPartial(h);
		}

		private static void ShortMix(ref ulong h0, ref ulong h1, ref ulong h2, ref ulong h3)
		{
			h2 = Rot64(h2, 50); h2 += h3; h0 ^= h2;
			h3 = Rot64(h3, 52); h3 += h0; h1 ^= h3;
			h0 = Rot64(h0, 30); h0 += h1; h2 ^= h0;
			h1 = Rot64(h1, 41); h1 += h2; h3 ^= h1;
			h2 = Rot64(h2, 54); h2 += h3; h0 ^= h2;
			h3 = Rot64(h3, 48); h3 += h0; h1 ^= h3;
			h0 = Rot64(h0, 38); h0 += h1; h2 ^= h0;
			h1 = Rot64(h1, 37); h1 += h2; h3 ^= h1;
			h2 = Rot64(h2, 62); h2 += h3; h0 ^= h2;
			h3 = Rot64(h3, 34); h3 += h0; h1 ^= h3;
			h0 = Rot64(h0, 5); h0 += h1; h2 ^= h0;
			h1 = Rot64(h1, 36); h1 += h2; h3 ^= h1;
		}

		private static void ShortEnd(ref ulong h0, ref ulong h1, ref ulong h2, ref ulong h3)
		{
			h3 ^= h2; h2 = Rot64(h2, 15); h3 += h2;
			h0 ^= h3; h3 = Rot64(h3, 52); h0 += h3;
			h1 ^= h0; h0 = Rot64(h0, 26); h1 += h0;
			h2 ^= h1; h1 = Rot64(h1, 51); h2 += h1;
			h3 ^= h2; h2 = Rot64(h2, 28); h3 += h2;
			h0 ^= h3; h3 = Rot64(h3, 9); h0 += h3;
			h1 ^= h0; h0 = Rot64(h0, 47); h1 += h0;
			h2 ^= h1; h1 = Rot64(h1, 54); h2 += h1;
			h3 ^= h2; h2 = Rot64(h2, 32); h3 += h2;
			h0 ^= h3; h3 = Rot64(h3, 25); h0 += h3;
			h1 ^= h0; h0 = Rot64(h0, 63); h1 += h0;
		}

		private static void Short(byte* message, ulong length, ulong* hash1, ulong* hash2)
		{
			ulong remainder = length % 32;
			ulong a = *hash1;
			ulong b = *hash2;
			ulong c = Const;
			ulong d = Const;
			byte* p = message;
			if (length > 15)
			{
				byte* end = message + (length / 32) * 32;
				for (; p < end; p += 32)
				{
					c += Read64(p);
					d += Read64(p + 8);
					ShortMix(ref a, ref b, ref c, ref d);
					a += Read64(p + 16);
					b += Read64(p + 24);
				}
				if (remainder >= 16)
				{
					c += Read64(p);
					d += Read64(p + 8);
					ShortMix(ref a, ref b, ref c, ref d);
					p += 16;
					remainder -= 16;
				}
			}
			d += length << 56;
			switch (remainder)
			{
				case 15:
					d += (ulong)p[14] << 48;
					goto case 14;
				case 14:
					d += (ulong)p[13] << 40;
					goto case 13;
				case 13:
					d += (ulong)p[12] << 32;
					goto case 12;
				case 12:
					d += Read32(p + 8);
					c += Read64(p);
					break;
				case 11:
					d += (ulong)p[10] << 16;
					goto case 10;
				case 10:
					d += (ulong)p[9] << 8;
					goto case 9;
				case 9:
					d += p[8];
					goto case 8;
				case 8:
					c += Read64(p);
					break;
				case 7:
					c += (ulong)p[6] << 48;
					goto case 6;
				case 6:
					c += (ulong)p[5] << 40;
					goto case 5;
				case 5:
					c += (ulong)p[4] << 32;
					goto case 4;
				case 4:
					c += Read32(p);
					break;
				case 3:
					c += (ulong)p[2] << 16;
					goto case 2;
				case 2:
					c += (ulong)p[1] << 8;
					goto case 1;
				case 1:
					c += p[0];
					break;
				case 0:
					c += Const;
					d += Const;
					break;
			}
			ShortEnd(ref a, ref b, ref c, ref d);
			*hash1 = a;
			*hash2 = b;
		}
	}
}
