// Stand-in for Unity's UnityEngine.Transform: position, rotation and scale of a GameObject in a hierarchy.
using System.Collections.Generic;

namespace UnityEngine
{
	public class Transform : Component
	{
		private Transform m_Parent;
		private List<Transform> m_Children = new List<Transform>();

		public Vector3 localPosition { get; set; }

		public Quaternion localRotation { get; set; } = Quaternion.identity;

		public Vector3 localScale { get; set; } = Vector3.one;

		public Vector3 position
		{
			get
			{
				if (m_Parent == null)
				{
					return localPosition;
				}
				return m_Parent.TransformPoint(localPosition);
			}
			set
			{
				if (m_Parent == null)
				{
					localPosition = value;
				}
				else
				{
					localPosition = m_Parent.InverseTransformPoint(value);
				}
			}
		}

		public Quaternion rotation
		{
			get
			{
				if (m_Parent == null)
				{
					return localRotation;
				}
				return m_Parent.rotation * localRotation;
			}
			set
			{
				if (m_Parent == null)
				{
					localRotation = value;
				}
				else
				{
					localRotation = Quaternion.Inverse(m_Parent.rotation) * value;
				}
			}
		}

		public Vector3 forward
		{
			get
			{
				return rotation * Vector3.forward;
			}
			set
			{
				rotation = Quaternion.LookRotation(value);
			}
		}

		internal Transform parent
		{
			get
			{
				return m_Parent;
			}
			set
			{
				SetParent(value);
			}
		}

		public int childCount
		{
			get
			{
				return m_Children.Count;
			}
		}

		public Transform GetChild(int index)
		{
			// An index outside 0 to childCount minus 1 throws the List's
			// ArgumentOutOfRangeException here, while Unity throws UnityException.
			return m_Children[index];
		}

		public void SetParent(Transform parent)
		{
			SetParent(parent, true);
		}

		internal void SetParent(Transform parent, bool worldPositionStays)
		{
			Vector3 worldPosition = position;
			Quaternion worldRotation = rotation;
			if (m_Parent != null)
			{
				m_Parent.m_Children.Remove(this);
			}
			m_Parent = parent;
			if (parent != null)
			{
				parent.m_Children.Add(this);
			}
			// Only world position and rotation are kept here, while Unity also changes localScale
			// so the world scale stays the same.
			if (worldPositionStays)
			{
				position = worldPosition;
				rotation = worldRotation;
			}
		}

		internal Vector3 TransformPoint(Vector3 position)
		{
			Vector3 scaled = Vector3.Scale(localScale, position);
			Vector3 local = localPosition + localRotation * scaled;
			if (m_Parent == null)
			{
				return local;
			}
			return m_Parent.TransformPoint(local);
		}

		internal Vector3 InverseTransformPoint(Vector3 position)
		{
			Vector3 local = m_Parent == null ? position : m_Parent.InverseTransformPoint(position);
			Vector3 unrotated = Quaternion.Inverse(localRotation) * (local - localPosition);
			Vector3 scale = localScale;
			return new Vector3(scale.x == 0f ? 0f : unrotated.x / scale.x, scale.y == 0f ? 0f : unrotated.y / scale.y, scale.z == 0f ? 0f : unrotated.z / scale.z);
		}

		internal void ClearHierarchy()
		{
			m_Parent = null;
			m_Children = new List<Transform>();
		}
	}
}
