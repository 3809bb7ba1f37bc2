/*
 * Builds binary messages in a growable byte array that is reused through a static pool: Get hands
 * out a builder, each Write appends at storedCount and grows storage through EnsureSpaceLeft, and
 * Dispose or Return hands it back, with Reset given to the pool as its per-item callback.
 * Fixed-size numbers go out little-endian through a 16-byte scratch array. WriteVariable emits
 * 7-bit groups (plain for uint, sign-extended for int and long), which also prefix strings and LZ4
 * chunks. The nested Stream and TextWriter append to the same builder, and VariableLength repeats
 * the integer encodings for any Stream.
 */
using Welremex.Collections.Native;
using Welremex.LZ4;
using Shared.Networking;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;

namespace Welremex
{
    /// <summary>
    /// Reusable write buffer class, similar to <c>MemoryStream</c>, but non-alloc and some extra methods.<br/>
    /// Handles the majority of builtin types.
    /// </summary>
    public class ByteBuilder : IDisposable
    {
        /// <summary>
        /// Created once in the constructor and bound to this builder, so every AsStream call
        /// returns the same object writing into the same storage.
        /// </summary>
        private ByteBuilderStream streamVersion;
        /// <summary>
        /// Created once in the constructor like the stream; its writes land in the same storage and
        /// advance the same storedCount.
        /// </summary>
        private ByteBuilderTextWriter textWriterVersion;

        /// <inheritdoc cref="Capacity">
        /// Length in bytes of the array of bytes this writes to.<br/>
        /// For writing <c>string</c>s, this will also use extra space to store the length before each string.
        /// </inheritdoc>
        public int Capacity => storage.Length;

        /// <inheritdoc cref="Length">
        /// Currently written length of all writen data.
        /// </inheritdoc>
        public int Length => storedCount;

        /// <inheritdoc cref="Array">
        /// Currently used buffer. Be sure to only use [<see cref="Length"/>] space, the array is as much bigger than that as it needs to be.
        /// </inheritdoc>
        public byte[] Array => storage;

        /// <inheritdoc cref="AsStream">
        /// Optionally used version of the type as a <c>Stream</c>, backed by it's parent. <b>This stream can only be used to write</b>.
        /// </inheritdoc>
        public Stream AsStream => streamVersion;

        /// <inheritdoc cref="AsTextWriter">
        /// Optionally used version of the type as a <c>TextWriter</c>, backed by it's parent. <b>This text writer can only be used to write</b>.
        /// </inheritdoc>
        public TextWriter AsTextWriter => textWriterVersion;

        /// <summary>
        /// Backing array; only the first storedCount bytes are meaningful, and whatever lies past
        /// that is left over from earlier use or growth.
        /// </summary>
        private byte[] storage = new byte[INITIAL_BUFFER_SIZE];
        /// <summary>
        /// Scratch space for one value before it is copied into storage: 8 bytes is the most the
        /// integer writers use, and Write(char) encodes a single char into it.
        /// </summary>
        private byte[] buffer = new byte[16];

        public ByteBuilder()
        {
            // UTF-8 without a byte order mark, set to throw on invalid input instead of replacing
            // it; the encoder below keeps state and is used only by Write(char).
            encoding = new UTF8Encoding(false, true);
            encoder = encoding.GetEncoder();
            streamVersion = new ByteBuilderStream(this);
            textWriterVersion = new ByteBuilderTextWriter(this);
        }

        /// <inheritdoc cref="EnsureCapacity(int)">
        /// Expands the internal buffer to hold at least the given amount of bytes
        /// </inheritdoc>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void EnsureCapacity(int bytes)
        {
            // Grows to exactly the requested size with no doubling, so calling this for each small
            // increase would copy the whole array each time; the appending writers use
            // EnsureSpaceLeft instead.
            if (storage.Length < bytes)
                System.Array.Resize(ref storage, bytes);
        }

        /// <summary>
        /// Ensures there is at least the given amount of space left in the buffer.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void EnsureSpaceLeft(int bytes)
        {
            // Grows to whichever is larger, the exact need or double the current size, which keeps
            // repeated small appends from copying every time. Example: Capacity 4096, storedCount
            // 4000, request 200 gives Max(4200, 8192) = 8192.
            if (storage.Length < storedCount + bytes)
                System.Array.Resize(ref storage, Math.Max(storedCount + bytes, storage.Length * 2));
        }

        /// <summary>
        /// Sets the written amount of bytes. Used for reusing this class as a pool
        /// </summary>
        public void SetLength(int packetSize)
        {
            // Only moves the end marker: storage is neither resized nor cleared, so the caller
            // must keep packetSize within Capacity and the bytes below it must already hold the
            // intended data.
            storedCount = packetSize;
        }

        /// <summary>
        /// Returns the full buffer
        /// </summary>
        public ReadOnlySpan<byte> FullBufferAsReadonlySpan() => new(storage, 0, storage.Length);

        /// <summary>
        /// Returns only the written bytes in the buffer
        /// </summary>
        public ReadOnlySpan<byte> WrittenBufferAsReadonlySpan() => new(storage, 0, storedCount);

        /// <summary>
        /// Copies the given bytes to the buffer as initialization
        /// </summary>
        public void InitializeFrom(ReadOnlySpan<byte> bytes)
        {
            // Writes from index 0 whatever was stored before, so earlier content is replaced, not
            // appended to; the array grows to the exact length if needed.
            EnsureCapacity(bytes.Length);
            bytes.CopyTo(storage);
            storedCount = bytes.Length;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Dispose()
        {
            // Hands this instance back to the shared pool, so it must not be touched after
            // disposal, because a later Get can give it to another user.
            Return(this);
        }

        /// <summary>
        /// Allocates and copies the used part of the buffer to the returned array as a sort of "export" function
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public byte[] ToArray()
        {
            // The copy is the only part of the builder's data that stays valid once the builder is
            // reset or returned to the pool.
            var arr = new byte[storedCount];
            System.Array.Copy(storage, arr, storedCount);
            return arr;
        }

        /// <summary>
        /// Compresses (using LZ4) and writes the given builder's written data to this builder
        /// </summary>
        public void WriteCompressed(ByteBuilder builder)
        {
            // Reads the other builder's storage and storedCount directly, so only its written
            // bytes are compressed.
            WriteCompressed(builder.storage, builder.storedCount);
        }

        /// <summary>
        /// Compresses (using LZ4) and writes the given raw bytes to this builder
        /// </summary>
        public void WriteCompressed(byte[] raw, int rawLength)
        {
            // Borrowed output array sized by LZ4Codec.MaximumOutputLength for one chunk, so any
            // chunk fits; the local name hides the scratch field of the same name.
            var buffer = CompressionBuffers.Get();

            try
            {
                // Input is split into 16 KiB pieces, each compressed on its own. Example:
                // rawLength 40000 gives chunks of 16384, 16384 and 7232 bytes; rawLength 0 skips
                // the loop and writes only the terminator.
                for (int i = 0; i < rawLength; i += COMPRESSION_CHUNK_SIZE)
                {
                    int chunkLength = Math.Min(COMPRESSION_CHUNK_SIZE, rawLength - i);
                    int length = LZ4Codec.Encode(
                        raw, i, chunkLength,
                        buffer, 0, buffer.Length);

                    // Each chunk is framed as an unsigned variable-length byte count followed by
                    // that many compressed bytes.
                    WriteVariable((uint)length);
                    Write(buffer, 0, length);
                }

                // 0 signifies end of transmission
                WriteVariable((uint)0);
            }
            finally
            {
                // In finally so the borrowed buffer goes back to the pool even when encoding or
                // writing throws.
                CompressionBuffers.Return(buffer);
            }
        }

        /// <inheritdoc cref="Write(Matrix4x4)">
        /// Writes the given matrix
        /// </inheritdoc>
        public void Write(Matrix4x4 matrix)
        {
            // Four columns of four floats each, 64 bytes in column order.
            Write(matrix.GetColumn(0));
            Write(matrix.GetColumn(1));
            Write(matrix.GetColumn(2));
            Write(matrix.GetColumn(3));
        }

        /// <inheritdoc cref="Write(Vector4)">
        /// Writes the given vector
        /// </inheritdoc>
        public void Write(Vector4 vec4)
        {
            // The order is w, x, y, z, unlike the Quaternion writer, which uses x, y, z, w; a
            // reader must follow the same order for each type.
            Write(vec4.w);
            Write(vec4.x);
            Write(vec4.y);
            Write(vec4.z);
        }

        /// <summary>
        /// Writes to this builder all the bytes from the given <paramref name="reader"/>
        /// </summary>
        /// <returns>Bytes read from <paramref name="reader"/></returns>
        public int Write(ByteReader reader, int count)
        {
            // Makes room for the full count, but storedCount only grows by what the reader
            // actually delivered, which may be less.
            EnsureCapacity(storedCount + count);
            int read = reader.ReadBytes(storage, storedCount, count);
            storedCount += read;
            return read;
        }

        /// <see langword="ushort"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Write(ClientMessageType b)
        {
            // Widened through ushort to the unsigned variable-length form, so values below 128
            // take one byte.
            WriteVariable((uint)(ushort)b);
        }

        /// <see langword="ushort"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Write(ServerMessageType b)
        {
            WriteVariable((uint)(ushort)b);
        }

        /// <see langword="byte"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Write(bool b)
        {
            EnsureSpaceLeft(1);
            // One byte per bool: 1 for true, 0 for false.
            storage[storedCount++] = b ? (byte)1 : (byte)0;
        }

        /// <see langword="byte[]"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Write(ByteBuilder builder)
        {
            // Copies only the other builder's written bytes, with no length prefix.
            Write(builder.storage, 0, builder.storedCount);
        }

        /// <see langword="byte[]"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Write(byte[] b)
        {
            Write(b, 0, b.Length);
        }

        /// <inheritdoc cref="Write(byte[])"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Write(byte[] b, int bIndex, int count)
        {
            // Growth must come before the copy, because Resize replaces storage with a new array.
            EnsureSpaceLeft(count);
            System.Array.Copy(b, bIndex, storage, storedCount, count);
            storedCount += count;
        }

        /// <param name="ptr">Native memory pointer and address. Do not anything with it afterwards</param>
        /// <inheritdoc cref="Write(byte[])"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void Write(IntPtr ptr, int count)
        {
            // Space is reserved before pinning: Resize inside the fixed block would swap in a new
            // array while the old one stays pinned. The count bytes at ptr are copied as they are,
            // with no bounds check on the source.
            EnsureSpaceLeft(count);
            fixed (byte* storagePtr = storage)
            {
                UnsafeUtility.MemCpy(storagePtr + storedCount, ptr.ToPointer(), count);
            }
            storedCount += count;
        }

        /// <inheritdoc cref="Write(byte[])"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Write<TAlloc>(UnsafeNativeArray<byte, TAlloc> b, int bIndex, int count) where TAlloc : struct, IUnsafeAllocator
        {
            EnsureSpaceLeft(count);
            UnsafeNativeArrayUtility.Copy<byte, TAlloc>(b, bIndex, this.storage, storedCount, count);
            storedCount += count;
        }

        /// <see langword="byte"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Write(byte b)
        {
            EnsureSpaceLeft(1);
            storage[storedCount++] = b;
        }

        /// <see langword="byte"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Write(sbyte b)
        {
            EnsureSpaceLeft(1);
            storage[storedCount++] = (byte)b;
        }

        /// <inheritdoc cref="Write(char)"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void Write(char v)
        {
            int bytesUsed = 0;
            fixed (byte* ptr = buffer)
            {
                // The encoder is flushed on every call, so each char is encoded alone; a surrogate
                // pair split across two calls is not joined, and the encoding is set to throw on
                // invalid input. No length prefix is written.
                bytesUsed = encoder.GetBytes(&v, 1, ptr, buffer.Length, true);
            }
            Write(buffer, 0, bytesUsed);
        }

        /// <inheritdoc cref="Write(char)"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Write(char[] v, int index, int charCount)
        {
            // Measures the exact UTF-8 size first so one EnsureSpaceLeft covers the whole run
            // before encoding straight into storage; no length prefix is written.
            int byteCount = encoding.GetByteCount(v, index, charCount);
            EnsureSpaceLeft(byteCount);
            int written = encoding.GetBytes(v, index, charCount, Array, storedCount);
            storedCount += written;
        }

        /// <see langword="ushort"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Write(ushort v)
        {
            // Little-endian: low byte first. The short overload below produces the same two bytes
            // for the same bit pattern.
            this.buffer[0] = (byte)v;
            this.buffer[1] = (byte)(v >> 8);
            Write(buffer, 0, 2);
        }

        /// <see langword="short"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Write(short v)
        {
            this.buffer[0] = (byte)v;
            this.buffer[1] = (byte)(v >> 8);
            Write(buffer, 0, 2);
        }

        /// <see langword="int"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Write(int v)
        {
            // Low byte first. Example: 0x12345678 is written as 78 56 34 12.
            this.buffer[0] = (byte)v;
            this.buffer[1] = (byte)(v >> 8);
            this.buffer[2] = (byte)(v >> 16);
            this.buffer[3] = (byte)(v >> 24);
            Write(buffer, 0, 4);
        }

        /// <inheritdoc cref="WriteAt(int,int)"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void WriteAt(int startOffset, int v)
        {
            // Overwrites 4 bytes at any earlier offset, little-endian, without checking capacity
            // or moving storedCount; it suits patching a slot reserved with an earlier Write(int),
            // and startOffset + 4 must stay within Capacity.
            storage[startOffset++] = (byte)v;
            storage[startOffset++] = (byte)(v >> 8);
            storage[startOffset++] = (byte)(v >> 16);
            storage[startOffset++] = (byte)(v >> 24);
        }

        /// <see langword="uint"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Write(uint v)
        {
            this.buffer[0] = (byte)v;
            this.buffer[1] = (byte)(v >> 8);
            this.buffer[2] = (byte)(v >> 16);
            this.buffer[3] = (byte)(v >> 24);
            Write(buffer, 0, 4);
        }

        /// <see langword="long"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Write(long v)
        {
            // Eight bytes, lowest first; the signed shift's sign bits never reach the kept low
            // byte, so negative values come out as two's complement.
            this.buffer[0] = (byte)v;
            this.buffer[1] = (byte)(v >> 8);
            this.buffer[2] = (byte)(v >> 16);
            this.buffer[3] = (byte)(v >> 24);
            this.buffer[4] = (byte)(v >> 32);
            this.buffer[5] = (byte)(v >> 40);
            this.buffer[6] = (byte)(v >> 48);
            this.buffer[7] = (byte)(v >> 56);
            Write(buffer, 0, 8);
        }

        /// <see langword="ulong"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Write(ulong v)
        {
            this.buffer[0] = (byte)v;
            this.buffer[1] = (byte)(v >> 8);
            this.buffer[2] = (byte)(v >> 16);
            this.buffer[3] = (byte)(v >> 24);
            this.buffer[4] = (byte)(v >> 32);
            this.buffer[5] = (byte)(v >> 40);
            this.buffer[6] = (byte)(v >> 48);
            this.buffer[7] = (byte)(v >> 56);
            Write(buffer, 0, 8);
        }

        /// <see langword="float"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void Write(float v)
        {
            // Reinterprets the IEEE 754 bits as a uint, so the float goes out as 4 little-endian
            // bytes. Example: 1.0f is 0x3F800000, written as 00 00 80 3F.
            Write(*(uint*)&v);
        }

        /// <see langword="double"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void Write(double v)
        {
            // Reinterprets the 64 IEEE bits as a long and writes them as 8 little-endian bytes.
            Write((ulong)*(long*)&v);
        }

        /// <inheritdoc cref="Write(string)"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Write(string v)
        {
            // Writes the UTF-8 byte count as 7-bit groups, lowest first, with bit 7 set on every
            // byte but the last. Example: 300 becomes 0xAC 0x02.
            void WriteRunLengthInt(int value)
            {
                uint length = (uint)value;
                while (length >= 128)
                {
                    Write((byte)(length | 128));
                    length >>= 7;
                }
                Write((byte)length);
            }

            // The prefix counts UTF-8 bytes, not chars: "é" is 1 char but 2 bytes. A null string
            // fails here in GetByteCount, so WriteOptionalString handles null values.
            int length = encoding.GetByteCount(v);
            WriteRunLengthInt(length);
            EnsureSpaceLeft(length);
            int written = encoding.GetBytes(v, 0, v.Length, storage, storedCount);
            storedCount += written;
        }

        public int WriteUTF8CString(string v)
        {
            // Same bytes as WriteUTF8String, followed by a single 0 byte and no length prefix; the
            // count returned includes that terminator.
            int result = WriteUTF8String(v);
            
            EnsureSpaceLeft(1);
            storage[storedCount++] = 0;
            
            return result + 1;
        }

        public int WriteUTF8String(string v)
        {
            // Chars up to 127 encode to one identical byte in UTF-8, so an all-ASCII string can be
            // copied char by char without the encoder. No length prefix is written; the return
            // value is the number of bytes appended.
            if (IsASCII(v))
            {
                // fast path - no UTF-8 encoding needed
                EnsureSpaceLeft(v.Length);
                for (int i = 0; i < v.Length; i++)
                {
                    storage[storedCount++] = (byte)v[i];
                }
                return v.Length;
            }

            // Non-ASCII path: exact byte count first, then one reservation and a direct encode
            // into storage.
            int length = encoding.GetByteCount(v);
            EnsureSpaceLeft(length);
            int written = encoding.GetBytes(v, 0, v.Length, storage, storedCount);
            storedCount += written;
            return written;
        }

        public int WriteUTF8String(char[] v, int offset, int length)
        {
            // Same as the string overload, over chars offset to offset + length - 1 of the array.
            if (IsASCII(v, offset, length))
            {
                // fast path - no UTF-8 encoding needed
                EnsureSpaceLeft(length);

                for (int i = 0; i < length; i++)
                {
                    storage[storedCount++] = (byte)v[offset + i];
                }

                return length;
            }

            int count = encoding.GetByteCount(v, offset, length);
            EnsureSpaceLeft(count);
            int written = encoding.GetBytes(v, offset, length, storage, storedCount);
            storedCount += written;
            return written;
        }

        /// <summary>
        /// Any char above 127 sends the caller to the full UTF-8 path; an empty string counts as
        /// ASCII and writes nothing.
        /// </summary>
        private static bool IsASCII(string v)
        {
            for (int i = 0; i < v.Length; i++)
            {
                if (v[i] > 127)
                    return false;
            }
            return true;
        }

        private static bool IsASCII(char[] chars, int offset, int length)
        {
            for (int i = 0; i < length; i++)
            {
                if (chars[offset + i] > 127)
                    return false;
            }
            return true;
        }

        /// <inheritdoc cref="Write(Vector3Int)"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Write(Vector3Int v)
        {
            // Three 4-byte ints, 12 bytes.
            Write(v.x);
            Write(v.y);
            Write(v.z);
        }

        /// <inheritdoc cref="Write(Vector3)"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Write(Vector3 v)
        {
            // Three 4-byte floats, 12 bytes.
            Write(v.x);
            Write(v.y);
            Write(v.z);
        }

        /// <inheritdoc cref="Write(Color32)"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Write(Color32 c)
        {
            // One byte per channel, r, g, b, a.
            Write(c.r);
            Write(c.g);
            Write(c.b);
            Write(c.a);
        }

        /// <inheritdoc cref="Write(Quaternion)"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Write(Quaternion v)
        {
            // Four floats in x, y, z, w order, 16 bytes.
            Write(v.x);
            Write(v.y);
            Write(v.z);
            Write(v.w);
        }

        /// <summary>
        /// Writes the given position shifted down by 4 bits per axis as variable length values, the y axis unsigned
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void WriteChunkPosition(Vector3Int v)
        {
            // The arithmetic shift divides by 16 rounding toward negative infinity: 35 becomes 2
            // and -1 becomes -1. x and z use the signed form; y is cast to uint, so a negative y
            // after the shift takes the 5-byte unsigned form.
            WriteVariable(v.x >> 4);
            WriteVariable((uint)(v.y >> 4));
            WriteVariable(v.z >> 4);
        }

        /// <inheritdoc cref="WriteVariable(ushort)"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void WriteVariable(Vector3Int v)
        {
            // Each axis as a signed variable-length int, 1 to 5 bytes each.
            WriteVariable(v.x);
            WriteVariable(v.y);
            WriteVariable(v.z);
        }

        /// <inheritdoc cref="WriteVariable(ushort)"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void WriteVariable(int x)
        {
            // Signed 7-bit groups: the loop stops once the remaining bits are all copies of the
            // sign and bit 6 of the last byte matches that sign, so a reader can sign-extend from
            // it. Examples: 63 gives 0x3F, 64 gives 0xC0 0x00, -64 gives 0x40, -65 gives 0xBF
            // 0x7F.
            bool hasMore = true;

            while (hasMore)
            {
                byte b = (byte)(x & 0x7F);

                x >>= 7;

                if ((x == 0 && (b & 0x40) == 0) || (x == -1 && (b & 0x40) == 0x40))
                    hasMore = false;
                else
                    b |= 0x80;

                Write(b);
            }
        }

        /// <inheritdoc cref="WriteVariable(ushort)"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void WriteVariable(long x)
        {
            // The same signed encoding as the int overload, with up to 10 bytes for a 64-bit
            // value.
            bool hasMore = true;

            while (hasMore)
            {
                byte b = (byte)(x & 0x7F);

                x >>= 7;

                if ((x == 0 && (b & 0x40) == 0) || (x == -1 && (b & 0x40) == 0x40))
                    hasMore = false;
                else
                    b |= 0x80;

                Write(b);
            }
        }

        /// <inheritdoc cref="WriteVariable(ushort)"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void WriteVariable(uint x)
        {
            // Unsigned 7-bit groups, lowest first; the do-while makes 0 a single 0x00 byte.
            // Example: 300 gives 0xAC 0x02, and uint.MaxValue takes 5 bytes.
            do
            {
                byte b = (byte)(x & 0x7F);

                x >>= 7;

                if (x != 0)
                    b |= 0x80;

                Write(b);
            }
            while (x != 0);
        }

        /// <inheritdoc cref="WriteVariable(ushort)"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void WriteVariableKnownFit(ushort x)
        {
            // Writes the same bytes as WriteVariable(uint) would for this value, but with no
            // capacity check: the caller must already have 3 free bytes. The byte cast keeps the
            // low 7 bits and the OR sets the continuation bit. Example: 200 gives 0xC8 0x01 and
            // 65535 gives 0xFF 0xFF 0x03.
            if (x <= 127 /*(short)(1 << 7) - 1 = 0111 1111 */)
            {
                storage[storedCount++] = (byte)x;
            }
            else if (x <= 16383 /*(short)(1 << 14) - 1 = 0011 1111 1111 1111*/)
            {
                storage[storedCount++] = (byte)(x | 128); // requires the msb bit
                storage[storedCount++] = (byte)(x >> 7);
            }
            else
            {
                storage[storedCount++] = (byte)(x | 128);
                storage[storedCount++] = (byte)((x >> 7) | 128); // requires the msb bit
                storage[storedCount++] = (byte)(x >> 14);
            }
        }

        /// <see cref="WriteVariable(uint)"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void WriteVariable(ushort x)
        {
            // Reserves the 3-byte worst case once, so the unchecked writer above cannot run past
            // storage.
            EnsureSpaceLeft(MIN_SIZE_VAR_USHORT);
            WriteVariableKnownFit(x);
        }

        /// <see langword="string"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void WriteOptionalString(string v)
        {
            // A presence byte comes first, 0 for null and 1 otherwise, so null is a single 0 byte
            // and an empty string is 1 then a 0 length.
            Write(v != null);
            if (v != null)
                Write(v);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Reset()
        {
            // Keeps the array and its capacity, so a pooled builder grows once and reuses that
            // space; old bytes stay until overwritten.
            storedCount = 0;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static ByteBuilder Get()
        {
            // Pairs with Return or Dispose; builders obtained here should go back once their bytes
            // are no longer needed.
            return instancePool.Get();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Return(ByteBuilder builder)
        {
            instancePool.Return(builder);
        }

        /// <summary>
        /// Shared by all threads; holds at most MAX_POOL_SIZE builders and is given Reset as its
        /// per-item callback.
        /// </summary>
        private static ThreadedObjectPool<ByteBuilder> instancePool = new ThreadedObjectPool<ByteBuilder>(null, MAX_POOL_SIZE, builder => builder.Reset());
        private int storedCount;
        private Encoding encoding;
        private Encoder encoder;

        /// <summary>
        /// Output arrays for WriteCompressed, each sized for the worst-case LZ4 output of one 16
        /// KiB chunk; the pool keeps up to 5.
        /// </summary>
        public static ThreadedObjectPool<byte[]> CompressionBuffers = new ThreadedObjectPool<byte[]>(() => new byte[LZ4Codec.MaximumOutputLength(COMPRESSION_CHUNK_SIZE)], 5);
        private const int COMPRESSION_CHUNK_SIZE = 16 * 1024;
        private const int MAX_POOL_SIZE = 30;
        private const int INITIAL_BUFFER_SIZE = 4096;
        /// <summary>
        /// A ushort has 16 bits, and at 7 bits per byte that needs at most 3 bytes.
        /// </summary>
        public const int MIN_SIZE_VAR_USHORT = 3;

        /// <summary>
        /// Writes binary values, not text: Write(int) appends 4 raw bytes rather than digits, and
        /// strings go in as UTF-8 with no length prefix.
        /// </summary>
        private class ByteBuilderTextWriter : TextWriter
        {
            readonly ByteBuilder internalBuilder;

            /// <summary>
            /// Reports the builder's own UTF-8 encoding, the one the char overloads encode with.
            /// </summary>
            public override Encoding Encoding => internalBuilder.encoding;

            public ByteBuilderTextWriter(ByteBuilder b)
            {
                internalBuilder = b;
            }

            public override void Write(bool value)
            {
                internalBuilder.Write(value);
            }

            public override void Write(char value)
            {
                internalBuilder.Write(value);
            }

            public override void Write(char[] buffer)
            {
                // A null array fails at buffer.Length before anything is written.
                internalBuilder.Write(buffer, 0, buffer.Length);
            }

            public override void Write(char[] buffer, int index, int count)
            {
                internalBuilder.Write(buffer, index, count);
            }

            public override void Write(double value)
            {
                internalBuilder.Write(value);
            }

            public override void Write(float value)
            {
                internalBuilder.Write(value);
            }

            public override void Write(int value)
            {
                internalBuilder.Write(value);
            }

            public override void Write(uint value)
            {
                internalBuilder.Write(value);
            }

            public override void Write(long value)
            {
                internalBuilder.Write(value);
            }

            public override void Write(ulong value)
            {
                internalBuilder.Write(value);
            }

            public override void Write(string value)
            {
                internalBuilder.WriteUTF8String(value);
            }

            public override void WriteLine(string value)
            {
                internalBuilder.WriteUTF8String(value);
                // The base WriteLine appends the writer's newline chars through the char overrides
                // above, so they are UTF-8 encoded into the builder too.
                WriteLine();
            }
        }

        /// <summary>
        /// Write-only and append-only: Length and Position both report the builder's written
        /// length, and seeking or setting either fails.
        /// </summary>
        private class ByteBuilderStream : Stream
        {
            readonly ByteBuilder internalBuilder;

            public override bool CanRead => false;

            public override bool CanSeek => false;

            public override bool CanWrite => true;

            public override long Length => internalBuilder.Length;

            public override long Position
            {
                get => internalBuilder.Length;
                set => throw new NotSupportedException();
            }

            public ByteBuilderStream(ByteBuilder builder)
            {
                internalBuilder = builder;
            }

            /// <summary>
            /// Empty because each Write copies straight into the builder's array, so nothing is
            /// held back.
            /// </summary>
            public override void Flush()
            { }

            public override int Read(byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException();
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new NotSupportedException();
            }

            public override void SetLength(long value)
            {
                throw new NotSupportedException();
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                internalBuilder.Write(buffer, offset, count);
            }
        }

        public static class VariableLength
        {
            /// <summary>
            /// Same signed 7-bit encoding as ByteBuilder.WriteVariable(long), sent one byte at a
            /// time with WriteByte.
            /// </summary>
            public static void Write(long x, Stream stream)
            {
                bool hasMore = true;

                while (hasMore)
                {
                    byte b = (byte)(x & 0x7F);

                    x >>= 7;

                    if ((x == 0 && (b & 0x40) == 0) || (x == -1 && (b & 0x40) == 0x40))
                        hasMore = false;
                    else
                        b |= 0x80;

                    stream.WriteByte(b);
                }
            }

            public static void Write(int x, Stream stream)
            {
                bool hasMore = true;

                while (hasMore)
                {
                    byte b = (byte)(x & 0x7F);

                    x >>= 7;

                    if ((x == 0 && (b & 0x40) == 0) || (x == -1 && (b & 0x40) == 0x40))
                        hasMore = false;
                    else
                        b |= 0x80;

                    stream.WriteByte(b);
                }
            }

            /// <summary>
            /// Same unsigned encoding as ByteBuilder.WriteVariable(uint); 0 is written as one 0x00
            /// byte.
            /// </summary>
            public static void Write(uint x, Stream stream)
            {
                do
                {
                    byte b = (byte)(x & 0x7F);

                    x >>= 7;

                    if (x != 0)
                        b |= 0x80;

                    stream.WriteByte(b);
                }
                while (x != 0);
            }

            /// <summary>
            /// Counts 7-bit groups without writing them: 0 through 127 take 1 byte, 300 takes 2,
            /// uint.MaxValue takes 5.
            /// </summary>
            public static int GetLengthInBytes(uint x)
            {
                int bytesTaken = 0;

                do
                {
                    x >>= 7;

                    ++bytesTaken;
                }
                while (x != 0);

                return bytesTaken;
            }

            /// <summary>
            /// Runs the signed loop but only counts its steps, so it matches WriteVariable(int): 63
            /// takes 1 byte, 64 and -65 take 2.
            /// </summary>
            public static int GetLengthInBytes(int x)
            {
                int bytesTaken = 0;

                while (true)
                {
                    var b = (byte)(x & 0x7F);

                    x >>= 7;
                    ++bytesTaken;

                    if ((x == 0 && (b & 0x40) == 0) || (x == -1 && (b & 0x40) == 0x40))
                        break;
                }

                return bytesTaken;
            }
        }
    }
}
