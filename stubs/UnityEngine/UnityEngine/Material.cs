// Stand-in for Unity's UnityEngine.Material: how a mesh is drawn; the server draws nothing, it only keeps colours that are set.
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class Material : Object
	{
		private readonly Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();

		public Material(Material source)
		{
			if (source != null)
			{
				name = source.name;
				foreach (KeyValuePair<string, Color> pair in source.m_Colors)
				{
					m_Colors[pair.Key] = pair.Value;
				}
			}
		}

		public void SetColor(string name, Color value)
		{
			m_Colors[name] = value;
		}
	}
}
