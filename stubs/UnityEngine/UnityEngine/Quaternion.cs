// Stand-in for Unity's UnityEngine.Quaternion: the members this server calls.
using System;

namespace UnityEngine
{
	public struct Quaternion : IEquatable<Quaternion>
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

		public static Quaternion identity
		{
			get
			{
				return new Quaternion(0f, 0f, 0f, 1f);
			}
		}

		public Vector3 eulerAngles
		{
			get
			{
				float xx = x * x;
				float yy = y * y;
				float zz = z * z;
				float m00 = 1f - 2f * (yy + zz);
				float m02 = 2f * (x * z + w * y);
				float m10 = 2f * (x * y + w * z);
				float m11 = 1f - 2f * (xx + zz);
				float m12 = 2f * (y * z - w * x);
				float m20 = 2f * (x * z - w * y);
				float m22 = 1f - 2f * (xx + yy);
				float sinX = Math.Clamp(-m12, -1f, 1f);
				float angleX = (float)Math.Asin(sinX);
				float angleY;
				float angleZ;
				if (Math.Abs(sinX) < 0.9999f)
				{
					angleY = (float)Math.Atan2(m02, m22);
					angleZ = (float)Math.Atan2(m10, m11);
				}
				else
				{
					angleY = (float)Math.Atan2(-m20, m00);
					angleZ = 0f;
				}
				return new Vector3(MakePositive(angleX * Mathf.Rad2Deg), MakePositive(angleY * Mathf.Rad2Deg), MakePositive(angleZ * Mathf.Rad2Deg));
			}
			set
			{
				this = Euler(value);
			}
		}

		public static Quaternion Euler(float x, float y, float z)
		{
			float hx = x * Mathf.Deg2Rad * 0.5f;
			float hy = y * Mathf.Deg2Rad * 0.5f;
			float hz = z * Mathf.Deg2Rad * 0.5f;
			Quaternion qx = new Quaternion((float)Math.Sin(hx), 0f, 0f, (float)Math.Cos(hx));
			Quaternion qy = new Quaternion(0f, (float)Math.Sin(hy), 0f, (float)Math.Cos(hy));
			Quaternion qz = new Quaternion(0f, 0f, (float)Math.Sin(hz), (float)Math.Cos(hz));
			return qy * qx * qz;
		}

		public static Quaternion Euler(Vector3 euler)
		{
			return Euler(euler.x, euler.y, euler.z);
		}

		public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
		{
			Vector3 zAxis = forward.normalized;
			// A zero or near-zero forward gives identity here with no message, while Unity's
			// LookRotation also logs that the look rotation viewing vector is zero before
			// returning identity.
			if (zAxis.sqrMagnitude < 1E-10f)
			{
				return identity;
			}
			Vector3 xAxis = Vector3.Cross(upwards, zAxis);
			if (xAxis.sqrMagnitude < 1E-10f)
			{
				xAxis = Vector3.Cross(Math.Abs(zAxis.y) < 0.9f ? Vector3.up : Vector3.right, zAxis);
			}
			xAxis = xAxis.normalized;
			Vector3 yAxis = Vector3.Cross(zAxis, xAxis);
			return FromAxes(xAxis, yAxis, zAxis);
		}

		public static Quaternion LookRotation(Vector3 forward)
		{
			return LookRotation(forward, Vector3.up);
		}

		public static Quaternion Inverse(Quaternion rotation)
		{
			float lengthSq = Dot(rotation, rotation);
			if (lengthSq < 1E-12f)
			{
				return identity;
			}
			float inv = 1f / lengthSq;
			return new Quaternion(-rotation.x * inv, -rotation.y * inv, -rotation.z * inv, rotation.w * inv);
		}

		private static float Dot(Quaternion a, Quaternion b)
		{
			return a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
		}

		private static float Angle(Quaternion a, Quaternion b)
		{
			float dot = Math.Min(Math.Abs(Dot(a, b)), 1f);
			if (dot > 0.999999f)
			{
				return 0f;
			}
			return (float)Math.Acos(dot) * 2f * Mathf.Rad2Deg;
		}

		public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
		{
			float angle = Angle(from, to);
			if (angle == 0f)
			{
				return to;
			}
			return SlerpUnclamped(from, to, Math.Min(1f, maxDegreesDelta / angle));
		}

		private static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t)
		{
			float dot = Dot(a, b);
			if (dot < 0f)
			{
				b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
				dot = -dot;
			}
			float wa;
			float wb;
			if (dot > 0.9995f)
			{
				wa = 1f - t;
				wb = t;
			}
			else
			{
				float theta = (float)Math.Acos(Math.Min(dot, 1f));
				float sinTheta = (float)Math.Sin(theta);
				wa = (float)Math.Sin((1f - t) * theta) / sinTheta;
				wb = (float)Math.Sin(t * theta) / sinTheta;
			}
			return Normalize(new Quaternion(wa * a.x + wb * b.x, wa * a.y + wb * b.y, wa * a.z + wb * b.z, wa * a.w + wb * b.w));
		}

		public static Quaternion Lerp(Quaternion a, Quaternion b, float t)
		{
			t = Mathf.Clamp01(t);
			float sign = Dot(a, b) < 0f ? -1f : 1f;
			float s = 1f - t;
			return Normalize(new Quaternion(s * a.x + sign * t * b.x, s * a.y + sign * t * b.y, s * a.z + sign * t * b.z, s * a.w + sign * t * b.w));
		}

		/// <summary>
		/// Lengths below 1E-6 give identity here, while Unity's public Quaternion.Normalize does so
		/// only below Mathf.Epsilon, so a tiny but nonzero quaternion is rescaled to unit length
		/// there and reset to identity here.
		/// </summary>
		private static Quaternion Normalize(Quaternion q)
		{
			float length = (float)Math.Sqrt(Dot(q, q));
			if (length < 1E-6f)
			{
				return identity;
			}
			float inv = 1f / length;
			return new Quaternion(q.x * inv, q.y * inv, q.z * inv, q.w * inv);
		}

		public static Quaternion operator *(Quaternion lhs, Quaternion rhs)
		{
			return new Quaternion(
				lhs.w * rhs.x + lhs.x * rhs.w + lhs.y * rhs.z - lhs.z * rhs.y,
				lhs.w * rhs.y + lhs.y * rhs.w + lhs.z * rhs.x - lhs.x * rhs.z,
				lhs.w * rhs.z + lhs.z * rhs.w + lhs.x * rhs.y - lhs.y * rhs.x,
				lhs.w * rhs.w - lhs.x * rhs.x - lhs.y * rhs.y - lhs.z * rhs.z);
		}

		public static Vector3 operator *(Quaternion rotation, Vector3 point)
		{
			float x2 = rotation.x * 2f;
			float y2 = rotation.y * 2f;
			float z2 = rotation.z * 2f;
			float xx = rotation.x * x2;
			float yy = rotation.y * y2;
			float zz = rotation.z * z2;
			float xy = rotation.x * y2;
			float xz = rotation.x * z2;
			float yz = rotation.y * z2;
			float wx = rotation.w * x2;
			float wy = rotation.w * y2;
			float wz = rotation.w * z2;
			return new Vector3(
				(1f - (yy + zz)) * point.x + (xy - wz) * point.y + (xz + wy) * point.z,
				(xy + wz) * point.x + (1f - (xx + zz)) * point.y + (yz - wx) * point.z,
				(xz - wy) * point.x + (yz + wx) * point.y + (1f - (xx + yy)) * point.z);
		}

		public static bool operator ==(Quaternion lhs, Quaternion rhs)
		{
			return Dot(lhs, rhs) > 0.999999f;
		}

		public static bool operator !=(Quaternion lhs, Quaternion rhs)
		{
			return !(lhs == rhs);
		}

		public bool Equals(Quaternion other)
		{
			return x == other.x && y == other.y && z == other.z && w == other.w;
		}

		public override bool Equals(object other)
		{
			return other is Quaternion quaternion && Equals(quaternion);
		}

		public override int GetHashCode()
		{
			return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1);
		}

		public override string ToString()
		{
			return string.Format(System.Globalization.CultureInfo.InvariantCulture.NumberFormat, "({0:F5}, {1:F5}, {2:F5}, {3:F5})", x, y, z, w);
		}

		/// <summary>
		/// The modulo wraps every angle into [0, 360), so -0.001 becomes 359.999. Unity's
		/// eulerAngles instead adds or subtracts 360 at most once, with a tolerance of about 0.0057
		/// degrees. There an angle just below zero stays negative, and one just under 360 comes
		/// back slightly negative.
		/// </summary>
		private static float MakePositive(float degrees)
		{
			degrees %= 360f;
			if (degrees < 0f)
			{
				degrees += 360f;
			}
			return degrees;
		}

		private static Quaternion FromAxes(Vector3 xAxis, Vector3 yAxis, Vector3 zAxis)
		{
			float m00 = xAxis.x;
			float m10 = xAxis.y;
			float m20 = xAxis.z;
			float m01 = yAxis.x;
			float m11 = yAxis.y;
			float m21 = yAxis.z;
			float m02 = zAxis.x;
			float m12 = zAxis.y;
			float m22 = zAxis.z;
			float trace = m00 + m11 + m22;
			if (trace > 0f)
			{
				float s = (float)Math.Sqrt(trace + 1f) * 2f;
				return new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
			}
			if (m00 > m11 && m00 > m22)
			{
				float s = (float)Math.Sqrt(1f + m00 - m11 - m22) * 2f;
				return new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
			}
			if (m11 > m22)
			{
				float s = (float)Math.Sqrt(1f + m11 - m00 - m22) * 2f;
				return new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
			}
			float t = (float)Math.Sqrt(1f + m22 - m00 - m11) * 2f;
			return new Quaternion((m02 + m20) / t, (m12 + m21) / t, 0.25f * t, (m10 - m01) / t);
		}
	}
}
