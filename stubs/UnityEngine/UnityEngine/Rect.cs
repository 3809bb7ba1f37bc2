// Stand-in for Unity's UnityEngine.Rect: the members this server calls.
using System;

namespace UnityEngine
{
	public struct Rect
	{
		private float m_XMin;
		private float m_YMin;
		private float m_Width;
		private float m_Height;

		public Rect(float x, float y, float width, float height)
		{
			m_XMin = x;
			m_YMin = y;
			m_Width = width;
			m_Height = height;
		}

		public float width
		{
			get
			{
				return m_Width;
			}
			set
			{
				m_Width = value;
			}
		}

		public float height
		{
			get
			{
				return m_Height;
			}
			set
			{
				m_Height = value;
			}
		}

		/// <summary>
		/// Internal here, unlike Unity, where xMin, yMin, xMax, yMax and size are public and
		/// settable.
		/// </summary>
		internal float xMin
		{
			get
			{
				return m_XMin;
			}
		}

		internal float yMin
		{
			get
			{
				return m_YMin;
			}
		}

		internal float xMax
		{
			get
			{
				return m_XMin + m_Width;
			}
		}

		internal float yMax
		{
			get
			{
				return m_YMin + m_Height;
			}
		}

		internal Vector2 size
		{
			get
			{
				return new Vector2(m_Width, m_Height);
			}
		}

		public Vector2 min
		{
			get
			{
				return new Vector2(xMin, yMin);
			}
			set
			{
				float oldXMax = xMax;
				float oldYMax = yMax;
				m_XMin = value.x;
				m_YMin = value.y;
				m_Width = oldXMax - m_XMin;
				m_Height = oldYMax - m_YMin;
			}
		}

		public Vector2 max
		{
			get
			{
				return new Vector2(xMax, yMax);
			}
			set
			{
				m_Width = value.x - m_XMin;
				m_Height = value.y - m_YMin;
			}
		}

		public void Set(float x, float y, float width, float height)
		{
			m_XMin = x;
			m_YMin = y;
			m_Width = width;
			m_Height = height;
		}

		public bool Overlaps(Rect other)
		{
			return other.xMax > xMin && other.xMin < xMax && other.yMax > yMin && other.yMin < yMax;
		}
	}
}
