// Stand-in for Unity's UnityEngine.Bounds: the members this server calls.
namespace UnityEngine
{
	public struct Bounds
	{
		private Vector3 m_Center;
		private Vector3 m_Extents;

		public Bounds(Vector3 center, Vector3 size)
		{
			m_Center = center;
			m_Extents = new Vector3(size.x * 0.5f, size.y * 0.5f, size.z * 0.5f);
		}

		public Vector3 min
		{
			get
			{
				return m_Center - m_Extents;
			}
		}

		public Vector3 max
		{
			get
			{
				return m_Center + m_Extents;
			}
		}
	}
}
