// Stand-in for Unity's UnityEngine.ImageConversion: image file encoding, written here for PNG from RGBA pixels or from the ARGB pixels of ARGB32 textures, whose graphicsFormat here is B8G8R8A8_UNorm.
using System;
using System.IO;
using System.IO.Compression;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
	public static class ImageConversion
	{
		public static unsafe NativeArray<byte> EncodeNativeArrayToPNG<T>(NativeArray<T> input, GraphicsFormat format, uint width, uint height) where T : struct
		{
			byte* pixels = (byte*)input.GetUnsafePtr();
			long pixelBytes = (long)input.Length * UnsafeUtility.SizeOf<T>();
			if (pixelBytes < (long)width * height * 4)
			{
				throw new ArgumentException("The input array is smaller than width * height pixels.");
			}
			byte[] raw = new byte[height * (width * 4 + 1)];
			for (uint row = 0; row < height; row++)
			{
				long rowStart = row * (width * 4 + 1);
				raw[rowStart] = 0;
				for (uint column = 0; column < width; column++)
				{
					byte* source = pixels + (row * width + column) * 4;
					long target = rowStart + 1 + column * 4;
					// Only two byte layouts are handled: B8G8R8A8_UNorm is read as A, R, G, B
					// bytes, and every other format as R, G, B, A at four bytes per pixel, where
					// Unity converts each format it supports.
					if (format == GraphicsFormat.B8G8R8A8_UNorm)
					{
						raw[target] = source[1];
						raw[target + 1] = source[2];
						raw[target + 2] = source[3];
						raw[target + 3] = source[0];
					}
					else
					{
						raw[target] = source[0];
						raw[target + 1] = source[1];
						raw[target + 2] = source[2];
						raw[target + 3] = source[3];
					}
				}
			}
			using (MemoryStream png = new MemoryStream())
			{
				png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
				byte[] header = new byte[13];
				WriteBigEndian(header, 0, width);
				WriteBigEndian(header, 4, height);
				header[8] = 8;
				header[9] = 6;
				WriteChunk(png, "IHDR", header);
				using (MemoryStream compressed = new MemoryStream())
				{
					using (ZLibStream zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true))
					{
						zlib.Write(raw);
					}
					WriteChunk(png, "IDAT", compressed.ToArray());
				}
				WriteChunk(png, "IEND", Array.Empty<byte>());
				byte[] file = png.ToArray();
				NativeArray<byte> output = new NativeArray<byte>(file.Length, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
				fixed (byte* source = file)
				{
					UnsafeUtility.MemCpy(output.GetUnsafePtr(), source, file.Length);
				}
				return output;
			}
		}

		private static void WriteChunk(Stream stream, string type, byte[] data)
		{
			byte[] length = new byte[4];
			WriteBigEndian(length, 0, (uint)data.Length);
			stream.Write(length);
			byte[] typeBytes = System.Text.Encoding.ASCII.GetBytes(type);
			stream.Write(typeBytes);
			stream.Write(data);
			uint crc = Crc(typeBytes, 0xFFFFFFFFu);
			crc = Crc(data, crc) ^ 0xFFFFFFFFu;
			byte[] crcBytes = new byte[4];
			WriteBigEndian(crcBytes, 0, crc);
			stream.Write(crcBytes);
		}

		private static uint Crc(byte[] data, uint crc)
		{
			foreach (byte value in data)
			{
				crc ^= value;
				for (int bit = 0; bit < 8; bit++)
				{
					crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
				}
			}
			return crc;
		}

		private static void WriteBigEndian(byte[] target, int offset, uint value)
		{
			target[offset] = (byte)(value >> 24);
			target[offset + 1] = (byte)(value >> 16);
			target[offset + 2] = (byte)(value >> 8);
			target[offset + 3] = (byte)value;
		}
	}
}
