// Stand-in for Unity's UnityEngine.GameObject: a named object holding components and a transform; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class GameObject : Object
	{
		private static readonly HashSet<GameObject> s_LiveObjects = new HashSet<GameObject>();

		private List<Component> m_Components = new List<Component>();
		private bool m_ActiveSelf = true;

		public GameObject() : this("New Game Object")
		{
		}

		public GameObject(string name, params Type[] components)
		{
			this.name = name;
			bool isRect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
			transform = isRect ? new RectTransform() : new Transform();
			Attach(transform);
			foreach (Type componentType in components)
			{
				if (componentType != typeof(Transform) && componentType != typeof(RectTransform))
				{
					AddComponent(componentType);
				}
			}
			lock (s_LiveObjects)
			{
				s_LiveObjects.Add(this);
			}
		}

		public Transform transform { get; private set; }

		public GameObject gameObject
		{
			get
			{
				return this;
			}
		}

		public int layer { get; set; }

		public bool activeInHierarchy
		{
			get
			{
				Transform parent = transform.parent;
				return m_ActiveSelf && (parent == null || parent.gameObject.activeInHierarchy);
			}
		}

		/// <summary>
		/// Only stores the flag; Unity also calls OnEnable or OnDisable on the object's components
		/// when its activity changes.
		/// </summary>
		public void SetActive(bool value)
		{
			m_ActiveSelf = value;
		}

		public T GetComponent<T>()
		{
			foreach (Component component in m_Components)
			{
				if (component is T found && component != null)
				{
					return found;
				}
			}
			return default(T);
		}

		public T AddComponent<T>() where T : Component
		{
			return (T)AddComponent(typeof(T));
		}

		internal Component AddComponent(Type componentType)
		{
			Component component = (Component)Activator.CreateInstance(componentType, true);
			component.name = name;
			Attach(component);
			return component;
		}

		internal static List<GameObject> LiveObjects()
		{
			lock (s_LiveObjects)
			{
				return new List<GameObject>(s_LiveObjects);
			}
		}

		internal override void DestroyObject()
		{
			for (int i = transform.childCount - 1; i >= 0; i--)
			{
				transform.GetChild(i).gameObject.DestroyObject();
			}
			transform.SetParent(null);
			foreach (Component component in m_Components)
			{
				component.DestroyObject();
			}
			lock (s_LiveObjects)
			{
				s_LiveObjects.Remove(this);
			}
			base.DestroyObject();
		}

		/// <summary>
		/// The clone keeps the original's name, while Unity's Instantiate appends "(Clone)" to it.
		/// </summary>
		internal override Object CloneObject(Transform parent)
		{
			GameObject clone = (GameObject)base.CloneObject(parent);
			clone.m_Components = new List<Component>();
			foreach (Component component in m_Components)
			{
				Component componentClone = (Component)component.CloneObject(null);
				clone.Attach(componentClone);
				if (component == transform)
				{
					clone.transform = (Transform)componentClone;
				}
			}
			clone.transform.ClearHierarchy();
			for (int i = 0; i < transform.childCount; i++)
			{
				transform.GetChild(i).gameObject.CloneObject(clone.transform);
			}
			clone.transform.SetParent(parent, false);
			lock (s_LiveObjects)
			{
				s_LiveObjects.Add(clone);
			}
			return clone;
		}

		private void Attach(Component component)
		{
			component.gameObject = this;
			m_Components.Add(component);
		}
	}
}
