// Stand-in for Unity's UnityEngine.Texture2D: a 2D image held as pixels in memory; LoadImage decodes PNG and other image files with StbImageSharp.
using System;
using StbImageSharp;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
	public sealed class Texture2D : Texture
	{
		private Color[] m_Pixels;

		public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false)
		{
		}

		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
		{
			this.width = width;
			this.height = height;
			format = textureFormat;
			m_Pixels = new Color[width * height];
		}

		private TextureFormat format { get; }

		public GraphicsFormat graphicsFormat
		{
			get
			{
				return format == TextureFormat.ARGB32 ? GraphicsFormat.B8G8R8A8_UNorm : GraphicsFormat.R8G8B8A8_UNorm;
			}
		}

		public bool LoadImage(byte[] data)
		{
			ImageResult image;
			try
			{
				image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
			}
			catch (Exception)
			{
				return false;
			}
			width = image.Width;
			height = image.Height;
			m_Pixels = new Color[width * height];
			for (int i = 0; i < m_Pixels.Length; i++)
			{
				m_Pixels[i] = new Color32(image.Data[i * 4], image.Data[i * 4 + 1], image.Data[i * 4 + 2], image.Data[i * 4 + 3]);
			}
			return true;
		}

		public void SetPixels(Color[] colors)
		{
			if (colors.Length != m_Pixels.Length)
			{
				throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data available in the source array.");
			}
			Array.Copy(colors, m_Pixels, colors.Length);
		}

		public void Apply()
		{
		}

		/// <summary>
		/// In Unity, the returned array points into the texture's own memory and needs no Dispose.
		/// This version builds a new Persistent copy on each call that the caller must dispose,
		/// ignores mipLevel, and nothing written to it reaches the texture.
		/// </summary>
		public unsafe NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct
		{
			int byteCount = m_Pixels.Length * 4;
			NativeArray<T> data = new NativeArray<T>(byteCount / UnsafeUtility.SizeOf<T>(), Allocator.Persistent);
			byte* bytes = (byte*)data.GetUnsafePtr();
			for (int i = 0; i < m_Pixels.Length; i++)
			{
				Color32 pixel = m_Pixels[i];
				byte* target = bytes + i * 4;
				if (format == TextureFormat.ARGB32)
				{
					target[0] = pixel.a;
					target[1] = pixel.r;
					target[2] = pixel.g;
					target[3] = pixel.b;
				}
				else
				{
					target[0] = pixel.r;
					target[1] = pixel.g;
					target[2] = pixel.b;
					target[3] = pixel.a;
				}
			}
			return data;
		}
	}
}
