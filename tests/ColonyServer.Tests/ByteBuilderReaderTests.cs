/*
 * Round-trip checks for the binary writer and reader. The first test writes a mixed run of
 * fixed-size, variable-length, unsigned, float, string, vector, JSON and chunk-position values,
 * then reads them back in the same order and expects the reader to end exactly there. The second
 * test packs a large inner buffer as a compressed block between two plain values. It then checks
 * that the block's own reader returns every inner value and that the outer reader carries on past
 * the block.
 */
using Newtonsoft.Json.Linq;
using Welremex;
using Xunit;

namespace ColonyServer.Tests
{
	public class ByteBuilderReaderTests
	{
		/// <summary>
		/// The token mixes non-ASCII text, escaped quotes, a newline, a negative int, a float, an
		/// array of true, false and null, and a nested number too large for an int.
		/// </summary>
		private static readonly JToken Token = JToken.Parse("{\"name\":\"grüß \\\"x\\\"\\n\",\"n\":-12,\"f\":1.5,\"arr\":[true,false,null],\"nested\":{\"big\":123456789012}}");

		[Fact]
		public void ValuesWrittenByBuilderReadBackInOrder()
		{
			// The values sit on both sides of 63/64 and -64/-65 and include the int and long
			// extremes, so the variable-length form is tested at small boundaries and at full
			// width.
			int[] ints = { 0, 63, 64, -64, -65, 300, -300, int.MaxValue, int.MinValue };
			long[] longs = { -1L, 1L << 40, -(1L << 40), long.MaxValue, long.MinValue };
			byte[] data;
			using (ByteBuilder builder = ByteBuilder.Get())
			{
				builder.Write(-123456789);
				foreach (int value in ints)
				{
					builder.WriteVariable(value);
				}
				foreach (long value in longs)
				{
					builder.WriteVariable(value);
				}
				builder.WriteVariable(70000u);
				builder.Write(-2.75f);
				builder.Write("chunk ü€");
				builder.Write(new Vector3Int(-17, 250, 3));
				JSONHelper.SerializeTokenToMemory(builder, Token);
				builder.WriteChunkPosition(new Vector3Int(-32, 48, 1600));
				builder.Write(true);
				data = builder.ToArray();
			}
			using (ByteReader reader = ByteReader.Get(data))
			{
				Assert.Equal(-123456789, reader.ReadS32());
				foreach (int value in ints)
				{
					Assert.Equal(value, reader.ReadVariableInt());
				}
				foreach (long value in longs)
				{
					Assert.Equal(value, reader.ReadVariableLong());
				}
				Assert.Equal(70000u, reader.ReadVariableUInt());
				Assert.Equal(-2.75f, reader.ReadF32());
				Assert.Equal("chunk ü€", reader.ReadString());
				Assert.Equal(new Vector3Int(-17, 250, 3), reader.ReadVector3Int());
				Assert.True(JToken.DeepEquals(Token, JSONHelper.DeserializeToToken(reader)));
				Assert.Equal(new Vector3Int(-32, 48, 1600), reader.ReadChunkPosition());
				Assert.True(reader.ReadBool());
				// AtEnd shows that each Read consumed exactly the bytes its matching Write
				// produced, with nothing left over.
				Assert.True(reader.AtEnd);
			}
		}

		[Fact]
		public void CompressedBlockLargerThanOneChunkReadsBackAndLeavesTheRest()
		{
			// Six thousand entries plus the token make the payload pass the 48 KiB check below.
			// The repeating pattern lets compression shrink it.
			const int count = 6000;
			byte[] data;
			using (ByteBuilder outer = ByteBuilder.Get())
			using (ByteBuilder inner = ByteBuilder.Get())
			{
				for (int i = 0; i < count; i++)
				{
					inner.Write(i * 7919);
					inner.WriteVariable(-i);
					inner.Write("s" + i);
				}
				JSONHelper.SerializeTokenToMemory(inner, Token);
				inner.Write(0x5EED);
				Assert.True(inner.Length > 3 * 16 * 1024);
				outer.Write("before");
				outer.WriteCompressed(inner);
				outer.Write(-42);
				// The compressed block must come out smaller than the raw inner buffer.
				Assert.True(outer.Length < inner.Length);
				data = outer.ToArray();
			}
			using (ByteReader reader = ByteReader.Get(data))
			{
				Assert.Equal("before", reader.ReadString());
				// ReadCompressed returns a separate reader over the unpacked bytes. The outer
				// reader's -42 read after this block shows it skips the block as a whole.
				using (ByteReader compressed = reader.ReadCompressed())
				{
					for (int i = 0; i < count; i++)
					{
						Assert.Equal(i * 7919, compressed.ReadS32());
						Assert.Equal(-i, compressed.ReadVariableInt());
						Assert.Equal("s" + i, compressed.ReadString());
					}
					Assert.True(JToken.DeepEquals(Token, JSONHelper.DeserializeToToken(compressed)));
					Assert.Equal(0x5EED, compressed.ReadS32());
					Assert.True(compressed.AtEnd);
				}
				Assert.Equal(-42, reader.ReadS32());
				Assert.True(reader.AtEnd);
			}
		}
	}
}
