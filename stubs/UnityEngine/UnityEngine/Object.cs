// Stand-in for Unity's UnityEngine.Object: the base of engine objects; destroyed objects compare equal to null.
using System;

namespace UnityEngine
{
	public class Object
	{
		private bool m_Destroyed;

		public string name { get; set; }

		/// <summary>
		/// Destroys at once, so the object equals null right after the call; Unity delays Destroy
		/// until after the current frame's update.
		/// </summary>
		public static void Destroy(Object obj)
		{
			if (!ReferenceEquals(obj, null))
			{
				obj.DestroyObject();
			}
		}

		public static void DestroyImmediate(Object obj)
		{
			Destroy(obj);
		}

		public static T Instantiate<T>(T original, Transform parent) where T : Object
		{
			if (original == null)
			{
				throw new ArgumentException("The Object you want to instantiate is null.");
			}
			return (T)original.CloneObject(parent);
		}

		public static T FindObjectOfType<T>(bool includeInactive) where T : Object
		{
			foreach (GameObject gameObject in GameObject.LiveObjects())
			{
				if (!includeInactive && !gameObject.activeInHierarchy)
				{
					continue;
				}
				if (gameObject is T found)
				{
					return found;
				}
				T component = gameObject.GetComponent<T>();
				if (component != null)
				{
					return component;
				}
			}
			return null;
		}

		internal virtual void DestroyObject()
		{
			m_Destroyed = true;
		}

		internal virtual Object CloneObject(Transform parent)
		{
			Object clone = (Object)MemberwiseClone();
			clone.m_Destroyed = false;
			return clone;
		}

		public static bool operator ==(Object x, Object y)
		{
			bool xNull = ReferenceEquals(x, null) || x.m_Destroyed;
			bool yNull = ReferenceEquals(y, null) || y.m_Destroyed;
			if (xNull || yNull)
			{
				return xNull && yNull;
			}
			return ReferenceEquals(x, y);
		}

		public static bool operator !=(Object x, Object y)
		{
			return !(x == y);
		}

		public override bool Equals(object other)
		{
			return other is Object obj && this == obj;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		public override string ToString()
		{
			return name ?? string.Empty;
		}
	}
}
