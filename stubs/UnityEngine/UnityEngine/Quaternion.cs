// Stand-in for Unity's UnityEngine.Quaternion: the members this server calls.
using System;

namespace UnityEngine
{
	public struct Quaternion
	{
		public float x;
		public float y;
		public float z;
		public float w;

		public Quaternion(float x, float y, float z, float w)
		{
			this.x = x;
			this.y = y;
			this.z = z;
			this.w = w;
		}

		public static Quaternion Lerp(Quaternion a, Quaternion b, float t)
		{
			if (t < 0f)
			{
				t = 0f;
			}
			else if (t > 1f)
			{
				t = 1f;
			}
			float dot = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
			float sign = dot < 0f ? -1f : 1f;
			float s = 1f - t;
			Quaternion r = new Quaternion(
				s * a.x + sign * t * b.x,
				s * a.y + sign * t * b.y,
				s * a.z + sign * t * b.z,
				s * a.w + sign * t * b.w);
			float length = (float)Math.Sqrt(r.x * r.x + r.y * r.y + r.z * r.z + r.w * r.w);
			if (length < 1e-6f)
			{
				return new Quaternion(0f, 0f, 0f, 1f);
			}
			float inv = 1f / length;
			return new Quaternion(r.x * inv, r.y * inv, r.z * inv, r.w * inv);
		}
	}
}
