// Stand-in for Unity's UnityEngine.Component: a part of a GameObject.
namespace UnityEngine
{
	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }

		public Transform transform
		{
			get
			{
				return gameObject?.transform;
			}
		}

		public T GetComponent<T>()
		{
			if (gameObject == null)
			{
				return this is T self ? self : default(T);
			}
			return gameObject.GetComponent<T>();
		}

		public T GetComponentInParent<T>()
		{
			// Inactive ancestors are searched too, which Unity's overload without arguments skips.
			for (Transform current = transform; current != null; current = current.parent)
			{
				T component = current.gameObject.GetComponent<T>();
				if (component != null)
				{
					return component;
				}
			}
			return default(T);
		}
	}
}
