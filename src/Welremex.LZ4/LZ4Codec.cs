/*
 * Forwards LZ4 compression calls to K4os.Compression.LZ4 behind a fixed static API.
 */
namespace Welremex.LZ4
{
	public static class LZ4Codec
	{
		public static void Initialize()
		{
		}

		public static int MaximumOutputLength(int inputLength)
		{
			// Gives the worst-case compressed size, used to size the output buffer passed to
			// Encode.
			return K4os.Compression.LZ4.LZ4Codec.MaximumOutputSize(inputLength);
		}

		public static int Encode(byte[] input, int inputOffset, int inputLength, byte[] output, int outputOffset, int outputLength)
		{
			// Returns the number of compressed bytes written into output.
			return K4os.Compression.LZ4.LZ4Codec.Encode(input, inputOffset, inputLength, output, outputOffset, outputLength);
		}

		public static int Decode(byte[] input, int inputOffset, int inputLength, byte[] output, int outputOffset, int outputLength, bool knownOutputLength)
		{
			return K4os.Compression.LZ4.LZ4Codec.Decode(input, inputOffset, inputLength, output, outputOffset, outputLength);
		}
	}
}
