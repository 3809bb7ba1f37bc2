/*
 * Decodes binary data, such as fixed-width numbers, 7-bit variable-length integers, UTF-8 strings,
 * Unity vectors and a JSON subset, through a read-only, non-seekable Stream. Each reader holds
 * three backends: one over a managed byte array, one over unsafe native memory and one over
 * another ByteReader. A SetData overload chooses which one internalActive points to, and every
 * read goes through that field. The static Get overloads take an instance from a shared pool and
 * call SetData, while Close and Return hand it back, so a reader must not be used after closing.
 * JSON is parsed by the nested JTokenReader from a temporary char copy of the remaining bytes.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using Newtonsoft.Json.Linq;
using Welremex.Collections.Native;
using Shared.Networking;
using Unity.Collections;

namespace Welremex
{
    public class ByteReader : Stream
    {
        /// <summary>
        /// Passed to both object pools in this file: the reader pool and the JSON StringBuilder
        /// pool.
        /// </summary>
        const int MAX_POOL_SIZE = 10;

        /// <summary>
        /// All three backends are created once per instance and reused across pool cycles. SetData
        /// only refills the chosen backend's fields and repoints internalActive, so no backend is
        /// allocated per read.
        /// </summary>
        public ByteReader()
        {
            this.internalNative = new ByteReaderNativeArray();
            this.internalFlat = new ByteReaderFlatArray();
            this.internalCompressed = new ByteReaderCompressed();
            // Sixteen bytes fit the widest fixed-width read here, a quaternion of four floats. The
            // same array is the default chunk buffer for CopyTo, so every fixed-width read and
            // every CopyTo call overwrites its contents.
            this.readBuffer = new byte[16];
        }

        /// <summary>
        /// Points to whichever backend the last SetData call chose. On a fresh instance that never
        /// had SetData called it is null, and every read through it throws.
        /// </summary>
        private IByteReaderInternal internalActive;
        private ByteReaderNativeArray internalNative;
        private ByteReaderFlatArray internalFlat;
        private ByteReaderCompressed internalCompressed;
        byte[] readBuffer;

        public bool AtEnd
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return this.internalActive.AtEnd; }
        }
        /// <summary>
        /// Remaining byte count, Length minus Position, computed only for the flat and native
        /// backends; a reader over compressed data throws here.
        /// </summary>
        public int BytesAvailable
        {
            get
            {
                if (this.internalActive == this.internalFlat)
                {
                    return this.internalFlat.Length - this.internalFlat.Position;
                }
                if(this.internalActive == this.internalNative)
                {
                    return this.internalNative.Length - this.internalNative.Position;
                }
                throw new NotSupportedException("Only works with flat buffer readers");
            }
        }
        
        public override long Length
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return this.internalActive.Length; }
        }
        public int LengthInt
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return this.internalActive.Length; }
        }
        /// <summary>
        /// Setting Position throws, matching CanSeek being false; IncrementPosition is the way to
        /// skip forward.
        /// </summary>
        public override long Position
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return this.internalActive.Position; }
            set
            {
                throw new NotSupportedException();
            }
        }
        public int PositionInt
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return this.internalActive.Position; }
        }

        /// <summary>
        /// Notice: The buffer is _shared_ amongst users.
        /// It can be MUCH larger than you expect, so don't iterate the buffer directly
        /// Please only use and read from BufferNative
        /// </summary>
        public byte[] Buffer
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                // Hands out the whole array the flat backend was given, by reference and without
                // any offset, so indexes into it are array indexes rather than reader positions;
                // every other backend throws.
                if (this.internalActive == this.internalFlat)
                {
                    return this.internalFlat.data;
                }
                throw new NotSupportedException();
            }
        }
        public UnsafeNativeArray<byte, UnsafeDummyAllocator> BufferNative
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                // Returns the dummy-allocator view that SetData wrapped around the caller's
                // pointer. It is only available while the native backend is active, and the memory
                // behind it belongs to whoever passed it in.
                if (this.internalActive == this.internalNative)
                {
                    return this.internalNative.data;
                }
                throw new NotSupportedException();
            }
        }
        
        public override bool CanRead
        {
            get { return true; }
        }
        public override bool CanSeek
        {
            get { return false; }
        }
        public override bool CanWrite
        {
            get { return false; }
        }
        
        /// <summary>
        /// Overrides Stream.Close, which Stream.Dispose calls, so disposing the reader in a using
        /// block puts it back in the pool. The base Close is never called.
        /// </summary>
        public override void Close()
        {
            Return(this);
            return;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ClientMessageType ReadClientMessageType()
        {
            // The message type is stored as a variable-length unsigned integer and cast straight
            // to the enum, with no check that the value is defined.
            return (ClientMessageType)this.ReadVariableUInt();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ServerMessageType ReadServerMessageType()
        {
            return (ServerMessageType)this.ReadVariableUInt();
        }

        /// <summary>
        /// Warning; this one will ALLOCATE; use with care
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public byte[] ReadBytes(int count)
        {
            // The count returned by the inner read is dropped. If fewer than count bytes remain,
            // the tail of the new array keeps its zero default.
            var newBytes = new byte[count];
            this.ReadBytes(newBytes, 0, count);
            return newBytes;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public byte[] ReadBytes()
        {
            // Drains everything from Position to the end into a pooled builder; ToArray is taken
            // before the using block disposes the builder.
            using (var builder = ByteBuilder.Get())
            {
                var count = this.internalActive.ReadAllBytesTo(builder);
                return builder.ToArray();
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int ReadRemainingBytesTo(ByteBuilder b)
        {
            // Unlike the parameterless ReadBytes, the caller owns b and decides when it is
            // released.
            return this.internalActive.ReadAllBytesTo(b);
        }

        /// <summary>
        /// Zero-allocation read bytes versions
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int ReadBytes(byte[] array, int startIndex, int count)
        {
            // Returns the number of bytes the backend actually copied; CopyTo relies on this count
            // to detect the end.
            return this.internalActive.ReadBytes(array, startIndex, count);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int ReadBytes<TAlloc>(UnsafeNativeArray<byte, TAlloc> array, int startIndex, int count) where TAlloc : struct, IUnsafeAllocator
        {
            return this.internalActive.ReadBytes(array, startIndex, count);
        }

        /// <summary>
        /// Similar to CopyToAsync, this reads the reader STARTING AT THE CURRENT POSITION in to the stream
        /// INCLUDING any size/length descriptor.
        /// </summary>
        /// <param name="count">
        /// How many bytes to read; 
        /// if it's less than 0, will read as much as possible to the end of the bytereader
        /// WARNING: only for small data
        /// </param>
        /// <param name="buffer">
        /// Optional buffer; a shared buffer is used otherwise
        /// </param>
        public int CopyTo(Stream stream, int count, byte[] buffer = null)
        {
            // A negative count means no limit. Set to int.MaxValue, Math.Min below then always
            // picks the buffer length.
            if (count < 0)
            {
                count = int.MaxValue;
            }
            if (buffer == null)
            {
                // Falls back to the 16-byte readBuffer, so copying without a caller buffer costs
                // one backend call per 16 bytes.
                buffer = this.readBuffer;
            }
            int amountCopied = 0;
            // Worked example with the shared buffer and count 40 over enough data: chunks of 16,
            // 16 and 8 are copied and count reaches 0. The next pass asks for 0 bytes, gets 0,
            // writes zero bytes to stream and returns 40.
            while (true)
            {
                int maxLength = Math.Min(count, buffer.Length);
                int read = this.internalActive.ReadBytes(buffer, 0, maxLength);
                stream.Write(buffer, 0, read);
                amountCopied += read;
                if(read <= 0)
                {
                    return amountCopied;
                }
                // count drops by the size requested, not by read, so a short but nonzero read
                // still uses up that whole chunk of the budget.
                count -= maxLength;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ByteReader ReadCompressed()
        {
            // The returned reader is a second pooled instance that reads through this one, so this
            // reader must stay open until that one is done and closed.
            return ByteReader.Get(this);
        }
        public void ReadCompressedComplete()
        {
            // A zero variable-length value marks the end of the compressed area. A nonzero value
            // is only logged, and by then it has already been consumed.
            uint sizeOfCompressed = this.ReadVariableUInt();
            if(sizeOfCompressed != 0)
            {
                Log.WriteWarning(string.Format("Expected end of compressed byte area; but found next compressed block of length {0}", sizeOfCompressed));
            }
            return;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void IncrementPosition(int count = 1)
        {
            // Skips count bytes by moving the backend's position; nothing is decoded.
            this.internalActive.IncrementPosition(count);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool ReadBool()
        {
            // A -1 from the backend is turned into EndOfStreamException by each single-byte read.
            // Here any nonzero byte counts as true.
            int value = this.internalActive.ReadByte();
            if (value == -1) { throw new EndOfStreamException(); }
            return value != 0;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public byte ReadU8()
        {
            int value = this.internalActive.ReadByte();
            if (value == -1) { throw new EndOfStreamException(); }
            return (byte)value;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public sbyte ReadS8()
        {
            int value = this.internalActive.ReadByte();
            if (value == -1) { throw new EndOfStreamException(); }
            // The cast reinterprets the byte as two's complement, so 0xFF becomes -1.
            return (sbyte)value;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ushort ReadU16()
        {
            // Fixed-width reads do not check how many bytes the backend copied, and BitConverter
            // decodes in the host's byte order, as BitConverter.IsLittleEndian reports.
            this.internalActive.ReadBytes(this.readBuffer, 0, 2);
            return BitConverter.ToUInt16(this.readBuffer, 0);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public short ReadS16()
        {
            this.internalActive.ReadBytes(this.readBuffer, 0, 2);
            return BitConverter.ToInt16(this.readBuffer, 0);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public uint ReadU32()
        {
            this.internalActive.ReadBytes(this.readBuffer, 0, 4);
            return BitConverter.ToUInt32(this.readBuffer, 0);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int ReadS32()
        {
            this.internalActive.ReadBytes(this.readBuffer, 0, 4);
            return BitConverter.ToInt32(this.readBuffer, 0);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ulong ReadU64()
        {
            this.internalActive.ReadBytes(this.readBuffer, 0, 8);
            return BitConverter.ToUInt64(this.readBuffer, 0);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long ReadS64()
        {
            this.internalActive.ReadBytes(this.readBuffer, 0, 8);
            return BitConverter.ToInt64(this.readBuffer, 0);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float ReadF32()
        {
            this.internalActive.ReadBytes(this.readBuffer, 0, 4);
            return BitConverter.ToSingle(this.readBuffer, 0);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double ReadF64()
        {
            this.internalActive.ReadBytes(this.readBuffer, 0, 8);
            return BitConverter.ToDouble(this.readBuffer, 0);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Vector3Int ReadVector3Int()
        {
            // Three consecutive 32-bit integers at offsets 0, 4 and 8 of the scratch array, in x,
            // y, z order.
            this.internalActive.ReadBytes(this.readBuffer, 0, 4 * 3);
            return new Vector3Int(BitConverter.ToInt32(this.readBuffer, 0), BitConverter.ToInt32(this.readBuffer, 4), BitConverter.ToInt32(this.readBuffer, 8));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Vector3Int ReadChunkPosition()
        {
            // Coordinates are stored divided by 16 and restored with a left shift of 4. x and z
            // are signed variable-length integers and y is unsigned. Example: a stored x of 3
            // yields 48, and a stored -2 yields -32.
            int x = this.ReadVariableInt() << 4;
            int y = (int)this.ReadVariableUInt() << 4;
            int z = this.ReadVariableInt() << 4;
            return new Vector3Int(x, y, z);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public UnityEngine.Vector3 ReadVector3Single()
        {
            this.internalActive.ReadBytes(this.readBuffer, 0, 4 * 3);
            return new UnityEngine.Vector3(BitConverter.ToSingle(this.readBuffer, 0), BitConverter.ToSingle(this.readBuffer, 4), BitConverter.ToSingle(this.readBuffer, 8));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public UnityEngine.Bounds ReadBounds()
        {
            // Arguments are evaluated left to right, so the first vector read is the center and
            // the second the size passed to the Bounds constructor.
            return new UnityEngine.Bounds(this.ReadVector3Single(), this.ReadVector3Single());
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public UnityEngine.Quaternion ReadQuaternion()
        {
            // Sixteen bytes fill the whole scratch array; the floats are taken in x, y, z, w
            // order.
            this.internalActive.ReadBytes(this.readBuffer, 0, 4 * 4);
            return new UnityEngine.Quaternion(BitConverter.ToSingle(this.readBuffer, 0), BitConverter.ToSingle(this.readBuffer, 4), BitConverter.ToSingle(this.readBuffer, 8), BitConverter.ToSingle(this.readBuffer, 12));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public UnityEngine.Color32 ReadColor32()
        {
            this.internalActive.ReadBytes(this.readBuffer, 0, 4);
            // The four bytes map in order to r, g, b and a.
            return new UnityEngine.Color32(this.readBuffer[0], this.readBuffer[1], this.readBuffer[2], this.readBuffer[3]);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public string ReadString()
        {
            // A string carries a variable-length unsigned byte count, not a char count, before its
            // UTF-8 bytes; the count is cast to int for the backend.
            return this.internalActive.ReadUTF8((int)this.ReadVariableUInt());
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public string ReadStringUTF8(int byteCount)
        {
            // No prefix is read here; the caller supplies the byte count.
            return this.internalActive.ReadUTF8(byteCount);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public string ReadOptionalString()
        {
            // A leading bool flags whether a string follows. False yields null and consumes only
            // that one byte.
            if (this.ReadBool())
            {
                return this.ReadString();
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public StreamReader ReadStringAsReader()
        {
            // Same length prefix as ReadString, but the bytes come back as a StreamReader built by
            // the backend instead of a string.
            return this.internalActive.ReadUTF8Reader((int)this.ReadVariableUInt());
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public StreamReader ReadAsStreamReader(int length)
        {
            return this.internalActive.ReadUTF8Reader(length);
        }

        public UnityEngine.Matrix4x4 ReadMatrix4x4()
        {
            // Unity's Matrix4x4 constructor takes columns, so the stream holds four column vectors
            // in order.
            return new UnityEngine.Matrix4x4(this.ReadVector4(), this.ReadVector4(), this.ReadVector4(), this.ReadVector4());
        }

        public UnityEngine.Vector4 ReadVector4()
        {
            // Object initializers run in the order written, so the stream order here is w, x, y,
            // z. ReadQuaternion uses x, y, z, w instead.
            return new UnityEngine.Vector4
            {
                w = this.ReadF32(),
                x = this.ReadF32(),
                y = this.ReadF32(),
                z = this.ReadF32()
            };
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Vector3Int ReadVariableVector3Int()
        {
            // Each component is a signed variable-length integer, read in x, y, z order; separate
            // statements pin that order.
            int x = this.ReadVariableInt();
            int y = this.ReadVariableInt();
            int z = this.ReadVariableInt();
            return new Vector3Int(x, y, z);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ushort ReadVariableUShort()
        {
            // Reads at most three bytes: the first two give 7 bits each, the third is shifted in
            // whole at bit 14, and the ushort cast drops bits above 15. Example: 300 is stored as
            // 0xAC 0x02. 0xAC has its high bit set, so result takes 0x2C (44); 0x02 is below 128,
            // giving 44 | (2 << 7) = 300.
            int readValue = this.internalActive.ReadByte();
            if (readValue == -1) throw new EndOfStreamException();
            if (readValue < 128) return (ushort)readValue;
            ushort result = (ushort)(readValue & 0x7F);

            readValue = this.internalActive.ReadByte();
            if (readValue == -1) throw new EndOfStreamException();
            if (readValue < 128) return (ushort)(result | (readValue << 7));
            result |= (ushort)((readValue & 0x7F) << 7);
            readValue = this.internalActive.ReadByte();
            if (readValue == -1) throw new EndOfStreamException();
            return (ushort)(result | (readValue << 14));
        }

        /// <summary>
        /// Little-endian base-128: each byte adds its low 7 bits at the current offset, and a set
        /// high bit means another byte follows. Example: 0xAC 0x02 gives 44, then 2 &lt;&lt; 7, so
        /// 300; a single byte below 128 is its own value.
        /// </summary>
        public uint ReadVariableUInt()
        {
            uint value = 0;
            int offset = 0;
            while (true)
            {
                int readValue = this.internalActive.ReadByte();
                if (readValue == -1) throw new EndOfStreamException();
                value |= (uint)((readValue & 0x7F) << offset);

                if (readValue > 127)
                {
                    offset += 7; //doesn't use full 32bit range on last bits 
                }
                else
                {
                    break;
                }
            }
            return value;
        }

        /// <summary>
        /// Signed variant: bit 6 of the last byte is the sign, and when it is set every bit from
        /// offset upwards becomes one. Example: 0x7E alone gives 126 with offset 7; bit 6 is set,
        /// so the result is 126 | (~0 &lt;&lt; 7) = -2. A positive 64 needs 0xC0 0x00, because 0x40
        /// alone reads as -64.
        /// </summary>
        public int ReadVariableInt()
        {
            int result = 0;
            int offset = 0;
            int readValue;
            do
            {
                readValue = this.internalActive.ReadByte();
                if (readValue == -1) throw new EndOfStreamException();
                result |= ((readValue & 0x7F) << offset);
                offset += 7;
            } while ((readValue & 0x80) != 0);
            // Once offset reaches 32 the loop has already filled every bit, so no sign extension
            // is applied.
            if (offset < 32 && (readValue & 0x40) == 0x40)
            {
                result |= (~0 << offset);
            }
            return result;
        }

        /// <summary>
        /// Ready long as variable byte
        /// This one also uses the same logic as the codebase, so long.MaxValue doesn't work either
        /// </summary>
        public long ReadVariableLong()
        {
            long result = 0;
            int offset = 0;
            int readValue;
            do
            {
                readValue = this.internalActive.ReadByte();
                if (readValue == -1) throw new EndOfStreamException();
                // The 0x7FL mask makes this a 64-bit shift; an int expression would only shift
                // within 32 bits.
                result |= (readValue & 0x7FL) << offset;
                offset += 7;
            } while ((readValue & 0x80) != 0);
            // Same sign rule as ReadVariableInt, applied up to 64 bits.
            if (offset < 64 && (readValue & 0x40) == 0x40)
            {
                result |= (~0L << offset);
            }
            return result;
        }

        /// <summary>
        /// Sets the data to a byte-array. Does _not_ duplicate, so it's super fast.
        /// </summary>
        public ByteReader SetData(byte[] data, int index, int length)
        {
            // Reset runs first, dropping the previous flat array and compressed state. The flat
            // backend then covers data from index up to index + length; that end is not checked
            // against data.Length here.
            this.Reset();
            this.internalFlat.data = data;
            this.internalFlat.index = index;
            this.internalFlat.indexEnd = index + length;
            this.internalActive = this.internalFlat;
            return this;
        }

        /// <summary>
        /// supports unsafe native arrays nativly
        /// </summary>
        public unsafe ByteReader SetData<TAlloc>(UnsafeNativeArray<byte, TAlloc> data, int index, int length) where TAlloc : struct, IUnsafeAllocator
        {
            this.Reset();
            // An unallocated source gives an empty default view. Otherwise only the pointer and
            // length are kept, so the memory must stay allocated while this reader uses it.
            if(data.IsAllocated)
            {
                this.internalNative.data = new UnsafeNativeArray<byte, UnsafeDummyAllocator>(data.GetPointer(), data.Length);
            }
            else
            {
                this.internalNative.data = new UnsafeNativeArray<byte, UnsafeDummyAllocator>();
            }
            // index + length is not checked against data.Length here.
            this.internalNative.index = index;
            this.internalNative.indexEnd = index + length;
            this.internalActive = this.internalNative;
            return this;
        }

        public ByteReader SetData(ByteReader compressed)
        {
            this.Reset();
            // The compressed backend reads through the given reader, which must stay open while
            // this one is in use. ReadCompressed and Get(ByteReader) both reach this overload.
            this.internalCompressed.source = compressed;
            this.internalActive = this.internalCompressed;
            return this;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void Reset()
        {
            // Only the flat array reference and the compressed state are cleared. The native view
            // and internalActive keep their old values until the next SetData replaces them.
            this.internalFlat.data = null;
            this.internalCompressed.Cleanup();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static ByteReader Get(byte[] data, int index = 0, int length = -1)
        {
            // A negative length means the rest of the array from index. For a 10-byte array and
            // index 4 that is 6 bytes.
            if (length < 0)
            {
                length = data.Length - index;
            }
            var result = ByteReader.instancePool.Get();
            result.SetData(data, index, length);
            return result;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static ByteReader Get<TAlloc>(UnsafeNativeArray<byte, TAlloc> data, int index = 0, int length = -1) where TAlloc : struct, IUnsafeAllocator
        {
            if (length < 0)
            {
                // As in the array overload, a negative length covers the native array from index
                // to its end.
                length = data.Length - index;
            }
            var result = ByteReader.instancePool.Get();
            result.SetData<TAlloc>(data, index, length);
            return result;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static ByteReader Get(ByteReader compressedData)
        {
            var result = ByteReader.instancePool.Get();
            result.SetData(compressedData);
            return result;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static ByteReader Get()
        {
            // Returns a pooled reader with no new data set; call a SetData overload before
            // reading.
            return ByteReader.instancePool.Get();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Return(ByteReader builder)
        {
            // Close routes here as well, so closing and returning are the same step, and the
            // caller must drop its reference afterwards.
            ByteReader.instancePool.Return(builder);
        }

        public override void Flush()
        {
            // Flush, Seek, SetLength and Write all throw, since the reader only reads and CanSeek
            // and CanWrite are false.
            throw new NotSupportedException();
        }
        public override int Read(byte[] buffer, int offset, int count)
        {
            // Stream.Read maps to the zero-allocation ReadBytes, so code holding a plain Stream
            // reference reads through the active backend.
            return ReadBytes(buffer, offset, count);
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
            throw new NotSupportedException();
        }

        public override int ReadByte()
        {
            // Unlike ReadU8, this passes the backend's -1 through instead of throwing, as
            // Stream.ReadByte callers expect.
            return this.internalActive.ReadByte();
        }

        /// <summary>
        /// Static pool behind every Get and Return. The lambda passed to it calls Reset on a
        /// reader, dropping its flat array reference and compressed state.
        /// </summary>
        private static ThreadedObjectPool<ByteReader> instancePool = new ThreadedObjectPool<ByteReader>(
            null, 
            MAX_POOL_SIZE, 
            reader =>
            {
                reader.Reset();
            }, 
            null);

        /// <summary>
        /// The same variable-length decoding as the instance methods, for any Stream, so code that
        /// only holds a Stream can read these integers without a ByteReader.
        /// </summary>
        public static class VariableLength
        {
            /// <summary>
            /// Reads a variable-length uint from a plain stream
            /// (the last byte only contributes 7 bits, so uint.MaxValue doesn't round-trip.)
            /// </summary>
            public static uint ReadVariableUInt(Stream stream)
            {
                uint value = 0;
                int offset = 0;
                while (true)
                {
                    // Stream.ReadByte returns -1 at the end, which becomes EndOfStreamException,
                    // as in the instance version.
                    int readValue = stream.ReadByte();
                    if (readValue == -1) throw new EndOfStreamException();
                    value |= (uint)((readValue & 0x7F) << offset);

                    if (readValue > 127)
                    {
                        offset += 7; //doesn't use full 32bit range on last bits 
                    }
                    else
                    {
                        break;
                    }
                }
                return value;
            }

            public static int ReadVariableInt(Stream stream)
            {
                int result = 0;
                int offset = 0;
                int readValue;
                do
                {
                    readValue = stream.ReadByte();
                    if (readValue == -1) throw new EndOfStreamException();
                    result |= ((readValue & 0x7F) << offset);
                    offset += 7;
                } while ((readValue & 0x80) != 0);
                // Bit 6 of the final byte is the sign; see ReadVariableInt for a worked example.
                if (offset < 32 && (readValue & 0x40) == 0x40)
                {
                    result |= (~0 << offset);
                }
                return result;
            }
        }

        /// <summary>
        /// Parses one JSON value from a char copy of the reader's remaining bytes, tracking its
        /// place with readingIndex. The constructor allocates the temporary char array and takes a
        /// pooled StringBuilder, and Dispose must run to release both.
        /// </summary>
        private struct JTokenReader : IDisposable
        {
            public JTokenReader(ByteReaderFlatArray internalFlat)
            {
                this.stringBuilder = StringBuilderPool.Get();
                this.readingIndex = 0;
                // Decodes every byte from Position to the end, not just the length the caller
                // expects. GetMaxCharCount sizes the buffer for the worst case, and charsCount
                // keeps how many chars UTF-8 decoding actually produced.
                int countLeft = internalFlat.Length - internalFlat.Position;
                int maxCharCount = Encoding.UTF8.GetMaxCharCount(countLeft);
                this.chars = new UnsafeNativeArray<char, UnsafeTempAllocator>(maxCharCount, NativeArrayOptions.UninitializedMemory);
                unsafe
                {
                    // fixed pins the managed array so the garbage collector cannot move it while
                    // GetChars reads through the pointer.
                    fixed (byte* ptr = &internalFlat.data[internalFlat.Position])
                    {
                        this.charsCount = Encoding.UTF8.GetChars(ptr, countLeft, this.chars.GetPointer(), maxCharCount);
                    }
                }
            }

            public JTokenReader(ByteReaderNativeArray native)
            {
                this.stringBuilder = StringBuilderPool.Get();
                this.readingIndex = 0;
                int countLeft = native.Length - native.Position;
                int maxCharCount = Encoding.UTF8.GetMaxCharCount(countLeft);
                this.chars = new UnsafeNativeArray<char, UnsafeTempAllocator>(maxCharCount, NativeArrayOptions.UninitializedMemory);
                unsafe
                {
                    // Native memory does not move, so the pointer is simply offset by Position
                    // without pinning.
                    var ptr = native.data.GetPointer() + native.Position;
                    this.charsCount = Encoding.UTF8.GetChars(ptr, countLeft, this.chars.GetPointer(), maxCharCount);
                }
            }

            public void Dispose()
            {
                this.chars.Dispose();
                StringBuilderPool.Return(this.stringBuilder);
            }

            public JToken ReadJToken()
            {
                // Loops only so that leading comments can be skipped; every other first char
                // either returns a value or throws.
                while (this.readingIndex < this.charsCount)
                {
                    // SkipWhiteSpace leaves readingIndex on a non-space char or reports that the
                    // input ran out.
                    if (!this.SkipWhiteSpace())
                    {
                        throw new EndOfStreamException();
                    }
                    char peekedChar = this.chars[this.readingIndex];
                    switch (peekedChar)
                    {
                        case '"':
                            {
                                return JValue.CreateString(this.ReadQuotedString());
                            }
                        case '{':
                            {
                                return this.ReadObject();
                            }
                        case '[':
                            {
                                return this.ReadArray();
                            }
                        // Only the first letter of a literal is checked, in either case;
                        // ReadTrueValue, ReadFalseValue and ReadNullValue skip the remaining
                        // letters by count without comparing them.
                        case 't':
                        case 'T':
                            {
                                return this.ReadTrueValue();
                            }
                        case 'f':
                        case 'F':
                            {
                                return this.ReadFalseValue();
                            }
                        case 'n':
                        case 'N':
                            {
                                return this.ReadNullValue();
                            }
                        // A number must start with '-' or a digit; a leading '+' or '.' reaches
                        // the default case and throws.
                        case '-':
                        case '0':
                        case '1':
                        case '2':
                        case '3':
                        case '4':
                        case '5':
                        case '6':
                        case '7':
                        case '8':
                        case '9':
                            {
                                return this.ReadNumberValue();
                            }
                        // A comment is skipped, and the loop goes on to the value after it.
                        case '/':
                            {
                                this.SkipComment();
                                break;
                            }
                        default:
                            {
                                throw new FormatException("Unexpected chars in .json reading token");
                            }
                    }
                }
                throw new EndOfStreamException("Unexpected end of string in json");
            }

            /// <summary>
            /// Called with readingIndex on the opening quote. Returns the unescaped text and leaves
            /// readingIndex just past the closing quote; the shared stringBuilder is cleared first.
            /// </summary>
            string ReadQuotedString()
            {
                //start quoted
                this.readingIndex++;

                this.stringBuilder.Clear();
                while (this.readingIndex < this.charsCount)
                {
                    char c = this.chars[this.readingIndex];
                    switch (c)
                    {
                        case '"':
                            {
                                this.readingIndex++;
                                return this.stringBuilder.ToString();
                            }

                        case '\\':
                            {
                                // An escape needs a following char, so a backslash as the last
                                // char ends the input.
                                if (this.readingIndex + 1 >= this.charsCount)
                                {
                                    throw new EndOfStreamException("Failed to close string \" \"");
                                }
                                switch (this.chars[this.readingIndex + 1])
                                {
                                    case '"':
                                        {
                                            this.stringBuilder.Append('"');
                                            break;
                                        }
                                    case '\\':
                                        {
                                            this.stringBuilder.Append('\\');
                                            break;
                                        }
                                    case '/':
                                        {
                                            this.stringBuilder.Append('/');
                                            break;
                                        }
                                    case 'b':
                                        {
                                            this.stringBuilder.Append('\b');
                                            break;
                                        }
                                    case 'f':
                                        {
                                            this.stringBuilder.Append('\f');
                                            break;
                                        }
                                    case 'n':
                                        {
                                            this.stringBuilder.Append('\n');
                                            break;
                                        }
                                    case 'r':
                                        {
                                            this.stringBuilder.Append('\r');
                                            break;
                                        }
                                    case 't':
                                        {
                                            this.stringBuilder.Append('\t');
                                            break;
                                        }
                                    // Any escape other than the eight above, including a
                                    // backslash-u hex escape, throws NotImplementedException.
                                    default:
                                        {
                                            throw new NotImplementedException("Missing support for other escape sequences; started as \\" + this.chars[this.readingIndex + 1]);
                                        }
                                }
                                // Skips both the backslash and the escape letter.
                                this.readingIndex += 2;
                                break;
                            }

                        default:
                            {
                                this.stringBuilder.Append(c);
                                this.readingIndex++;
                                break;
                            }
                    }
                }
                throw new EndOfStreamException("Failed to close string \" \"");
            }

            /// <summary>
            /// Entered on '{'. Commas are skipped wherever they appear. Each member is a quoted
            /// key, optional whitespace, ':' and a value, and JObject.Add throws if a key repeats.
            /// </summary>
            JObject ReadObject()
            {
                var result = new JObject();
                this.readingIndex++;

                while (this.readingIndex < this.charsCount)
                {
                    if (!this.SkipWhiteSpace())
                    {
                        throw new EndOfStreamException("Failed to close object { }");
                    }
                    char c = this.chars[this.readingIndex];
                    switch (c)
                    {
                        case '}':
                            {
                                this.readingIndex++;
                                return result;
                            }

                        case ',':
                            {
                                this.readingIndex++;
                                break;
                            }

                        case '"':
                            {
                                // Keys must be double-quoted; an unquoted key reaches the default
                                // case and throws.
                                var key = this.ReadQuotedString();
                                if (!this.SkipWhiteSpace())
                                {
                                    throw new EndOfStreamException("Unexpected end of stream reading key-val pair in an object");
                                }
                                c = this.chars[this.readingIndex];
                                if (c != ':')
                                {
                                    throw new FormatException("Unexpected char after reading property name in an object");
                                }
                                this.readingIndex++;

                                if (!this.SkipWhiteSpace())
                                {
                                    throw new EndOfStreamException("Unexpected end of stream reading key-val pair in an object");
                                }
                                // The value is parsed recursively, so nesting depth is bounded
                                // only by the call stack.
                                var item = this.ReadJToken();
                                result.Add(key, item);
                                break;
                            }

                        case '/':
                            {
                                this.SkipComment();
                                break;
                            }

                        default:
                            {
                                throw new FormatException("Unexpected char after reading property name in an object");
                            }
                    }
                }
                throw new EndOfStreamException("Unexpected end of stream reading key-val pair in an object");
            }

            /// <summary>
            /// Entered on '['. Any char other than ']', ',' or '/' starts an element, parsed by the
            /// recursive ReadJToken, which also skips leading whitespace.
            /// </summary>
            JArray ReadArray()
            {
                var result = new JArray();
                this.readingIndex++;

                while (this.readingIndex < this.charsCount)
                {
                    if (!this.SkipWhiteSpace())
                    {
                        throw new EndOfStreamException("Failed to close array [ ]");
                    }
                    char c = this.chars[this.readingIndex];
                    switch (c)
                    {
                        case ']':
                            {
                                this.readingIndex++;
                                return result;
                            }

                        case ',':
                            {
                                this.readingIndex++;
                                break;
                            }

                        case '/':
                            {
                                this.SkipComment();
                                break;
                            }

                        default:
                            {
                                result.Add(this.ReadJToken());
                                break;
                            }
                    }
                }
                throw new EndOfStreamException("Failed to close array [ ]");
            }

            JValue ReadTrueValue()
            {
                this.readingIndex += 4;
                return new JValue(true);
            }

            JValue ReadFalseValue()
            {
                this.readingIndex += 5;
                return new JValue(false);
            }

            JValue ReadNullValue()
            {
                // Yields a JValue of null type from JValue.CreateNull, not a C# null reference.
                this.readingIndex += 4;
                return JValue.CreateNull();
            }

            /// <summary>
            /// Counts the run of chars that can appear in a number and stops at the first other
            /// char, which is left unread. A '.', 'e' or 'E' anywhere in the run marks it as
            /// floating point. Example: at "-12," the run is 3 chars and integer parsing gives -12.
            /// </summary>
            JValue ReadNumberValue()
            {
                int numberLength = 0;
                bool isFloatingPrecision = false;
                while (this.readingIndex + numberLength < this.charsCount)
                {
                    char c = this.chars[this.readingIndex + numberLength];
                    switch (c)
                    {
                        case '+':
                        case '-':
                        case '0':
                        case '1':
                        case '2':
                        case '3':
                        case '4':
                        case '5':
                        case '6':
                        case '7':
                        case '8':
                        case '9':
                            {
                                numberLength++;
                                break;
                            }
                        case '.':
                        case 'E':
                        case 'e':
                            {
                                isFloatingPrecision = true;
                                numberLength++;
                                break;
                            }
                        default:
                            {
                                return this.HandleEndOfNumber(numberLength, isFloatingPrecision);
                            }
                    }
                }
                // Input can end right after a number, as in a bare top-level value; the run found
                // so far is still parsed.
                if (numberLength > 0)
                {
                    return this.HandleEndOfNumber(numberLength, isFloatingPrecision);
                }
                throw new FormatException("Not a number?");
            }

            unsafe JValue HandleEndOfNumber(int numberLength, bool isFloatingPrecision)
            {
                //for this part we _could_ use JSON.NET's internal number parser, 
                //but that's considered 'internal use only' so,
                //this should remain compatible.
                if (isFloatingPrecision)
                {
                    // Floating values go through double.TryParse with the invariant culture, so
                    // '.' is the decimal point on every locale; "1.5e3" gives 1500.
                    var fromString = new string(this.chars.GetPointer(), this.readingIndex, numberLength);
                    this.readingIndex += numberLength;
                    if (double.TryParse(fromString, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double result))
                    {
                        return new JValue(result);
                    }
                    throw new FormatException("Couldn't parse number that seems to be floating precision as float");
                }
                else
                {
                    // Integers are built digit by digit in a long. A '-' anywhere in the run
                    // negates the result and '+' is ignored. Example: "+42" gives 42 and "-7"
                    // gives -7.
                    long result = 0;
                    bool isNeg = false;
                    for (int i = 0; i < numberLength; i++)
                    {
                        char c = this.chars[this.readingIndex + i];
                        if (c == '-')
                        {
                            isNeg = true;
                        }
                        else if (c >= '0' && c <= '9')
                        {
                            int toSomeDigit = c - '0';
                            result = (result * 10) + toSomeDigit;
                        }
                    }
                    if (isNeg)
                    {
                        result *= -1;
                    }
                    this.readingIndex += numberLength;
                    return new JValue(result);
                }
            }

            //skips the comment, if the stream starts off with a comment.
            void SkipComment()
            {
                // Entered on the first '/'; the second char decides between a line comment and a
                // block comment.
                this.readingIndex++;
                if (this.readingIndex >= this.charsCount)
                {
                    throw new EndOfStreamException("End of stream reading json comment header");
                }

                var headerChar = this.chars[this.readingIndex];
                switch (headerChar)
                {
                    //short comment
                    case '/':
                        {
                            // Reads from the second '/' up to and including the first '\n' or
                            // '\r'. If no line break follows, the comment runs to the end of
                            // input.
                            do
                            {
                                var next = this.chars[this.readingIndex++];
                                if (next == '\n' || next == '\r')
                                {
                                    return;
                                }
                            } while (this.readingIndex < this.charsCount);
                            return;
                        }
                    //long comment
                    case '*':
                        {
                            do
                            {
                                var next = this.chars[this.readingIndex++];
                                if (next == '*')
                                {
                                    if (this.readingIndex < this.charsCount)
                                    {
                                        if (this.chars[this.readingIndex++] == '/')
                                        {
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        return;
                                    }
                                }
                            } while (this.readingIndex < this.charsCount);
                            return;
                        }

                    default:
                        {
                            throw new FormatException("Expected either // or /* outside of json syntax; got something else");
                        }
                }
            }

            //returns false if reaches the end of the array without finding actual chars.
            bool SkipWhiteSpace()
            {
                // Only space, tab, CR and LF count as whitespace. Returns true with readingIndex
                // on the next other char.
                while (this.readingIndex < this.charsCount)
                {
                    var c = this.chars[this.readingIndex];
                    switch (c)
                    {
                        case ' ':
                        case '\t':
                        case '\r':
                        case '\n':
                            {
                                this.readingIndex++;
                                break;
                            }

                        default:
                            {
                                return true;
                            }
                    }
                }
                return false;
            }

            /// <summary>
            /// Temporary UTF-8 decode of the remaining input, freed in Dispose. Only the first
            /// charsCount entries are meaningful, since the array is allocated uninitialized.
            /// </summary>
            UnsafeNativeArray<char, UnsafeTempAllocator> chars;
            readonly int charsCount;
            int readingIndex;//you can't have more than int.MaxValue many of these by default, 
                             //and i don't think that people will ever want a JToken
                             //that is long.MaxValue bytes large.

            static ThreadedObjectPool<StringBuilder> StringBuilderPool = new ThreadedObjectPool<StringBuilder>(null, MAX_POOL_SIZE, null, null);
            /// <summary>
            /// Taken from StringBuilderPool in the constructor and reused by every ReadQuotedString
            /// call.
            /// </summary>
            StringBuilder stringBuilder;
        }

        /// <summary>
        /// Parses one JSON value stored as expectedByteLength bytes at the current position. A zero
        /// or negative length returns null and reads nothing.
        /// </summary>
        public JToken ReadJToken(int expectedByteLength)
        {
            if (expectedByteLength <= 0)
            {
                //nothing to do
                return null;
            }
            // The compressed backend has no array to parse in place, so the bytes are first read
            // into a pooled ByteBuilder and parsed through a temporary flat reader. Both go back
            // to their pools when the using blocks end.
            if(this.internalActive == this.internalCompressed)
            {
                using (var temp = ByteBuilder.Get())
                {
                    temp.EnsureCapacity(expectedByteLength);
                    this.ReadBytes(temp.Array, 0, expectedByteLength);
                    using (var readerTmp = ByteReader.Get(temp.Array, 0, expectedByteLength))
                    {
                        return readerTmp.ReadJToken(expectedByteLength);
                    }
                }
            }
            // The parser is given every remaining byte but stops after the first complete value.
            // The finally block then moves Position on by exactly expectedByteLength, whatever the
            // parser consumed and even when it throws.
            if(this.internalActive == this.internalFlat)
            {
                using(var copy = new JTokenReader(this.internalFlat))
                {
                    try
                    {
                        return copy.ReadJToken();
                    }
                    finally
                    {
                        this.internalFlat.IncrementPosition(expectedByteLength);
                    }
                }
            }
            // Same steps as the flat case, parsing straight from native memory.
            if(this.internalActive == this.internalNative)
            {
                using (var copy = new JTokenReader(this.internalNative))
                {
                    try
                    {
                        return copy.ReadJToken();
                    }
                    finally
                    {
                        this.internalNative.IncrementPosition(expectedByteLength);
                    }
                }
            }
            // Reached when internalActive is none of the three backends, for example on a reader
            // whose data was never set.
            throw new NotImplementedException("Unexpected internal type in bytereader");
        }
    }
}
