// Stand-in for Unity's UnityEngine.Events.UnityEvent<T0>: an event with one argument; listeners are kept as added, and the server's UI never raises it.
using System.Collections.Generic;

namespace UnityEngine.Events
{
	public class UnityEvent<T0>
	{
		private readonly List<UnityAction<T0>> m_Listeners = new List<UnityAction<T0>>();

		public void AddListener(UnityAction<T0> call)
		{
			m_Listeners.Add(call);
		}

		public void RemoveListener(UnityAction<T0> call)
		{
			m_Listeners.Remove(call);
		}
	}
}
