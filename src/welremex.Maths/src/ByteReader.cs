/*
 * Implements IByteReaderInternal three ways and adds a standalone native-memory reader. Two
 * sources walk a span from index to indexEnd, one over a managed array and one over unmanaged
 * memory. The third pulls LZ4-compressed chunks from another ByteReader, each stored as a
 * variable-length unsigned size followed by that many compressed bytes. It decodes them one at a
 * time into a pooled buffer until it meets a zero size or the end of the source, then returns the
 * buffer to the pool. ByteReaderNative is a struct that decodes variable-length integers straight
 * from native memory, keeping its own position.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json.Linq;
using Welremex.Collections.Native;
using Welremex.LZ4;
using Shared.Networking;
using Math = System.Math;

namespace Welremex
{
  internal class ByteReaderFlatArray : IByteReaderInternal
  {
    public byte[] data;
    public int index;
    public int indexEnd;
    public int Position => index;
    public bool AtEnd => this.indexEnd <= this.index;
    /// <summary>
    /// Length reports the absolute end position, not the number of bytes left.
    /// </summary>
    public int Length => indexEnd;

    public int ReadBytes(byte[] output, int outputIndex, int count)
    {
      // Copies no more than remains before indexEnd and returns the count actually copied, so a
      // short result signals the end of the data.
      var countCopied = Math.Min(count, this.indexEnd - this.index);
      Buffer.BlockCopy(this.data, this.index, output, outputIndex, countCopied);
      this.index += countCopied;
      return countCopied;
    }

    public int ReadBytes<TAlloc>(UnsafeNativeArray<byte, TAlloc> output, int startIndex, int count) where TAlloc : struct, IUnsafeAllocator
    {
      var countCopied = Math.Min(count, this.indexEnd - this.index);
      UnsafeNativeArrayUtility.Copy<byte, TAlloc>(this.data, this.index, output, startIndex, countCopied);
      this.index += countCopied;
      return countCopied;
    }

    public void IncrementPosition(int count)
    {
      // Not clamped, so the position may pass indexEnd. AtEnd then reports true.
      this.index += count;
    }

    public int ReadByte()
    {
      if (this.index >= this.indexEnd)
        return -1;
      return this.data[this.index++];
    }


    public int ReadAllBytesTo(ByteBuilder b)
    {
      var length = indexEnd - index;
      b.Write(data, index, length);
      index = indexEnd;
      return length;
    }

    public string ReadUTF8(int length)
    {
      string str = Encoding.UTF8.GetString(this.data, this.index, length);
      this.index += length;
      // string.IsInterned returns the pooled instance when an equal interned string already
      // exists, and otherwise the new string. Nothing new is added to the intern pool.
      return string.IsInterned(str) ?? str;
    }

    public System.IO.StreamReader ReadUTF8Reader(int length)
    {
      // The stream shares the array without copying. The index advances at once, before anything
      // is read from the stream.
      var memoryStream = new System.IO.MemoryStream(data, index, length, false);
      index += length;
      return new System.IO.StreamReader(memoryStream, Encoding.UTF8);
    }
  }

  internal class ByteReaderNativeArray : IByteReaderInternal
  {
    public Collections.Native.UnsafeNativeArray<byte, UnsafeDummyAllocator> data;
    public int index;
    public int indexEnd;
    public int Position => index;
    public bool AtEnd => this.indexEnd <= this.index;
    public int Length => indexEnd;

    public int ReadBytes(byte[] output, int outputIndex, int count)
    {
      var countCopied = Math.Min(count, this.indexEnd - this.index);
      UnsafeNativeArrayUtility.Copy<byte, UnsafeDummyAllocator>(this.data, this.index, output, outputIndex, countCopied);
      this.index += countCopied;
      return countCopied;
    }

    public int ReadBytes<TAlloc>(UnsafeNativeArray<byte, TAlloc> output, int startIndex, int count) where TAlloc : struct, IUnsafeAllocator
    {
      var countCopied = Math.Min(count, this.indexEnd - this.index);
      this.data.CopyTo(output, this.index, countCopied, startIndex);
      this.index += countCopied;
      return countCopied;
    }

    public void IncrementPosition(int count)
    {
      this.index += count;
    }

    public int ReadByte()
    {
      if (this.index >= this.indexEnd)
        return -1;

      return this.data[this.index++];
    }


    public int ReadAllBytesTo(ByteBuilder b)
    {
      var length = indexEnd - index;
      b.Write(data, index, length);
      index = indexEnd;
      return length;
    }
    public unsafe string ReadUTF8(int length)
    {
      string str = Encoding.UTF8.GetString(data.GetPointer() + index, length);
      this.index += length;
      return string.IsInterned(str) ?? str;
    }

    public System.IO.StreamReader ReadUTF8Reader(int length)
    {
      throw new NotSupportedException();
    }
  }

  internal class ByteReaderCompressed : IByteReaderInternal
  {
    private BufferedReader buffReader;
    public ByteReader source;
    public byte[] buffer;
    public int bufferIndex;
    public int bufferCount;

    /// <summary>
    /// Reading AtEnd has side effects. When the current chunk is used up it loads the next one, and
    /// when none remains it releases the buffer.
    /// </summary>
    public bool AtEnd => (this.buffer == null || this.bufferIndex >= this.bufferCount) && !this.GetNextChunk();
    /// <summary>
    /// Position and length are not tracked across compressed chunks, so both throw.
    /// </summary>
    public int Position => throw new NotSupportedException();
    public int Length => throw new NotSupportedException();

    public ByteReaderCompressed()
    {
      this.buffReader = new BufferedReader(this);
    }

    public void IncrementPosition(int count)
    {
      // Advances one byte at a time through AtEnd, so chunk boundaries are crossed and decoded as
      // needed. It stops early at the end of the data.
      for (; count > 0 && !this.AtEnd; count--)
      {
        this.bufferIndex++;
      }
    }

    public void Cleanup()
    {
      this.source = null;
      // Hands the pooled decode buffer back. The reader then has no buffer until GetNextChunk
      // borrows another one.
      ByteBuilder.CompressionBuffers.Return(buffer);
      this.buffer = null;
    }

    public int ReadByte()
    {
      if (this.AtEnd)
        return -1;

      int result = this.buffer[this.bufferIndex++];
      // Fetching right after the last byte of a chunk lets the buffer be released as soon as the
      // data ends.
      if (this.bufferIndex >= this.bufferCount)
        this.GetNextChunk();
      return result;
    }

    public int ReadBytes(byte[] output, int outputIndex, int count)
    {
      int countRead = 0;
      while (count > 0)
      {
        // A null buffer counts as empty, so the first call triggers the initial chunk load.
        int localBufferCount = this.buffer == null ? 0 : this.bufferCount - this.bufferIndex;
        if (localBufferCount == 0)
        {
          if (!this.GetNextChunk())
            return countRead;
        }
        else
        {
          // Each pass copies at most what is left in the current chunk. For 100 bytes requested
          // with 60 left, 60 are copied, a new chunk is decoded, and then the remaining 40 are
          // copied.
          int maxCount = Math.Min(count, localBufferCount);
          Buffer.BlockCopy(this.buffer, this.bufferIndex, output, outputIndex, maxCount);
          count -= maxCount;
          outputIndex += maxCount;
          this.bufferIndex += maxCount;
          countRead += maxCount;
        }
      }

      if (this.bufferIndex >= this.bufferCount)
        this.GetNextChunk();
      return countRead;
    }

    public int ReadBytes<TAlloc>(UnsafeNativeArray<byte, TAlloc> output, int outputIndex, int count) where TAlloc : struct, IUnsafeAllocator
    {
      int countRead = 0;
      while (count > 0)
      {
        int localBufferCount = this.buffer == null ? 0 : this.bufferCount - this.bufferIndex;
        if (localBufferCount == 0)
        {
          if (!this.GetNextChunk())
            return countRead;
        }
        else
        {
          int maxCount = Math.Min(count, localBufferCount);
          UnsafeNativeArrayUtility.Copy<byte, TAlloc>(this.buffer, this.bufferIndex, output, outputIndex, maxCount);
          count -= maxCount;
          outputIndex += maxCount;
          this.bufferIndex += maxCount;
          countRead += maxCount;
        }
      }

      if (this.bufferIndex >= this.bufferCount)
        this.GetNextChunk();
      return countRead;
    }

    public string ReadUTF8(int length)
    {
      // The StreamReader reads exactly length decoded bytes through BufferedReader, and those
      // bytes may span several chunks.
      var reader = this.ReadUTF8Reader(length);

      var str = reader.ReadToEnd();
      str = string.IsInterned(str) ?? str;

      if (this.bufferIndex >= this.bufferCount)
        this.GetNextChunk();
      return str;
    }

    public System.IO.StreamReader ReadUTF8Reader(int length)
    {
      // Setting length caps how many bytes the shared BufferedReader hands out. The same stream
      // object is reused for every call.
      this.buffReader.length = length;
      return new System.IO.StreamReader(buffReader, Encoding.UTF8);
    }

    private bool GetNextChunk()
    {
      if (this.source == null || this.source.AtEnd)
      {
        this.Cleanup();
        return false;
      }

      // bufferCount first holds the compressed size read from the source, and is then replaced by
      // the decoded size.
      this.bufferCount = (int) this.source.ReadVariableUInt();
      // A zero size marks the end of the compressed stream.
      if (this.bufferCount == 0)
      {
        this.Cleanup();
        return false;
      }

      if (this.buffer == null)
        this.buffer = ByteBuilder.CompressionBuffers.Get();
      this.bufferIndex = 0;
      // Compressed bytes go into a second pooled buffer, so a chunk's compressed size has to fit
      // in one pooled buffer. That buffer is returned in finally, even if decoding throws.
      var predecode = ByteBuilder.CompressionBuffers.Get();
      try
      {
        this.source.ReadBytes(predecode, 0, this.bufferCount);
        // Decode writes into this.buffer from offset 0 and is limited to its length. Its return
        // value becomes the readable byte count.
        this.bufferCount = LZ4Codec.Decode(
            predecode,
            0,
            this.bufferCount,
            this.buffer,
            0,
            this.buffer.Length, false);
      }
      finally
      {
        ByteBuilder.CompressionBuffers.Return(predecode);
      }
      return true;
    }

    public int ReadAllBytesTo(ByteBuilder b)
    {
      int count = 0;
      while (true)
      {
        // Drains the rest of the current chunk, then each following chunk, until GetNextChunk
        // reports no more data.
        int localBufferCount = buffer == null ? 0 : bufferCount - bufferIndex;
        if (localBufferCount == 0)
        {
          if (GetNextChunk())
            continue;
          return count;
        }

        b.Write(buffer, bufferIndex, localBufferCount);
        bufferIndex = bufferCount;
        count += localBufferCount;
      }
    }

    /// <summary>
    /// Stream class to return data for <see cref="ByteReaderCompressed.ReadUTF8Reader"/> so we can reuse the same
    /// <see cref="System.IO.StreamReader"/> over and over down the line to avoid GC spikes.
    /// </summary>
    private class BufferedReader : System.IO.Stream
    {
      public ByteReaderCompressed source;
      public int length;

      public override bool CanRead => true;
      public override bool CanSeek => false;
      public override bool CanWrite => false;
      public override long Length => throw new NotSupportedException();
      public override long Position
      {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
      }
      public BufferedReader(ByteReaderCompressed parent)
      {
        this.source = parent;
      }

      public override void Flush()
      {
      }

      public override int Read(byte[] buffer, int offset, int count)
      {
        // A read never exceeds the remaining length. Returning 0 once the length is used up tells
        // StreamReader that the stream has ended.
        int countToRead = Math.Min(this.length, count);
        if (countToRead <= 0)
          return countToRead;

        var countRead = source.ReadBytes(buffer, offset, countToRead);
        length -= countRead;
        return countRead;
      }

      public override long Seek(long offset, System.IO.SeekOrigin origin)
      {
        throw new NotSupportedException();
      }

      public override void SetLength(long value)
      {
        throw new NotSupportedException();
      }

      public override void Write(byte[] buffer, int offset, int count)
      {
        throw new NotSupportedException();
      }

      public override int ReadByte()
      {
        // Single-byte reads also count against the remaining length.
        int result = source.ReadByte();
        if (result != -1)
          length--;
        return result;
      }
    }
  }

  public struct ByteReaderNative
  {
    private UnsafeNativeArray<byte, UnsafeDummyAllocator> bytes;
    private int position;

    public int Position => this.position;

    public static ByteReaderNative New<TAlloc>(UnsafeNativeArray<byte, TAlloc> array)
        where TAlloc : struct, IUnsafeAllocator
    {
      return ByteReaderNative.New<TAlloc>(array, 0, array.Length);
    }

    public static unsafe ByteReaderNative New<TAlloc>(UnsafeNativeArray<byte, TAlloc> array, int index, int length)
        where TAlloc : struct, IUnsafeAllocator
    {
      var result = new ByteReaderNative();

      // Wraps the array memory starting at index without copying, and the result does not own that
      // memory. Because this is a struct, every copy keeps its own position.
      result.bytes = new UnsafeNativeArray<byte, UnsafeDummyAllocator>(array.GetPointer() + index, length);
      return result;
    }

    public ClientMessageType ReadClientMessageType()
    {
      // The message type is sent as a variable-length unsigned value and truncated to 16 bits.
      return (ClientMessageType) (ushort) this.ReadVariableUInt();
    }

    public ushort ReadVariableUShort()
    {
      // Reads up to three bytes, taking seven value bits from each of the first two. For 0xAC 0x02
      // the result is 0x2C | 2 << 7 = 300.
      ref byte ptr = ref this.bytes.GetRef(this.position++);
      if (ptr < 0x80)
        return ptr;
      ushort result = (ushort) (ptr & 0x7f);

      ptr = ref this.bytes.GetRef(this.position++);

      if (ptr < 0x80)
        return (ushort) (result | ptr << 7);
      result |= (ushort) ((ptr & 0x7f) << 7);

      ptr = ref this.bytes.GetRef(this.position++);

      // The third byte is used whole and shifted by 14, and the cast keeps only the low 16 bits.
      return (ushort) (result | ptr << 14);
    }

    public UInt32 ReadVariableUInt()
    {
      UInt32 result = 0;
      int shiftCount = 0;
      while (true)
      {
        var b = this.bytes.GetRef(this.position++);
        // Little-endian base-128: each byte adds its low seven bits at the next shift, and a clear
        // high bit ends the value. For 0xAC 0x02 this gives 44 + (2 << 7) = 300.
        result |= (b & 0x7fu) << shiftCount;
        if ((b & 0x80) == 0)
          return result;

        shiftCount += 7;
      }
    }

    /// <summary>
    /// Read a variable sized int, see https://developers.google.com/protocol-buffers/docs/encoding for more
    /// </summary>
    public int ReadVariableInt()
    {
      int result = 0;
      int shiftCount = 0;
      byte b;
      do
      {
        b = this.bytes[this.position++];
        result |= (b & 0x7f) << shiftCount;
        shiftCount += 7;
      } while ((b & 0x80) != 0);

      // The sign comes from bit 0x40 of the last byte, not from zigzag encoding. A lone 0x7F reads
      // 127 with shiftCount 7; bit 0x40 is set, so the upper bits are filled with ones and the
      // result is -1.
      if ((shiftCount < 32) && ((b & 0x40) == 0x40))
        result |= (~0) << shiftCount;
      return result;
    }

    /// <summary>
    /// Read the chunk position with <see cref="ReadVariableInt"/> and <see cref="ReadVariableUInt"/>.
    /// </summary>
    public Vector3Int ReadChunkPosition()
    {
      // C# evaluates arguments left to right, so x, y and z are read in that order. The shift
      // multiplies each value by 16, and y is read unsigned.
      return new Vector3Int(this.ReadVariableInt() << 4, (int) this.ReadVariableUInt() << 4, this.ReadVariableInt() << 4);
    }

    public void Skip(int packetLength)
    {
      this.position += packetLength;
    }
  }
}
