/*
 * Internal byte reader that tracks position and length, can skip ahead, and reads single bytes,
 * bulk bytes into managed arrays, native arrays or a ByteBuilder, and UTF-8 strings or readers of
 * a given length.
 */
using System.IO;
using Welremex.Collections.Native;
namespace Welremex;

internal interface IByteReaderInternal
{
	bool AtEnd { get; }

	int Length { get; }

	int Position { get; }

	void IncrementPosition(int count);

	int ReadAllBytesTo(ByteBuilder b);

	int ReadBytes<TAlloc>(UnsafeNativeArray<byte, TAlloc> array, int startIndex, int count) where TAlloc : struct, IUnsafeAllocator;

	int ReadBytes(byte[] output, int outputIndex, int count);

	int ReadByte();

	string ReadUTF8(int length);

	StreamReader ReadUTF8Reader(int length);
}
