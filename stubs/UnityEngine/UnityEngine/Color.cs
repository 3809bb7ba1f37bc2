// Stand-in for Unity's UnityEngine.Color: the members this server calls.
using System;

namespace UnityEngine
{
	public struct Color : IEquatable<Color>
	{
		public float r;
		public float g;
		public float b;
		public float a;

		public Color(float r, float g, float b, float a)
		{
			this.r = r;
			this.g = g;
			this.b = b;
			this.a = a;
		}

		public static Color white
		{
			get
			{
				return new Color(1f, 1f, 1f, 1f);
			}
		}

		public static Color black
		{
			get
			{
				return new Color(0f, 0f, 0f, 1f);
			}
		}

		public Color linear
		{
			get
			{
				return new Color(GammaToLinear(r), GammaToLinear(g), GammaToLinear(b), a);
			}
		}

		public bool Equals(Color other)
		{
			return r.Equals(other.r) && g.Equals(other.g) && b.Equals(other.b) && a.Equals(other.a);
		}

		public override bool Equals(object other)
		{
			return other is Color color && Equals(color);
		}

		public override int GetHashCode()
		{
			return HashCode.Combine(r, g, b, a);
		}

		public override string ToString()
		{
			return string.Format(System.Globalization.CultureInfo.InvariantCulture.NumberFormat, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
		}

		private static float GammaToLinear(float value)
		{
			if (value <= 0.04045f)
			{
				return value / 12.92f;
			}
			return (float)Math.Pow((value + 0.055f) / 1.055f, 2.4f);
		}
	}
}
