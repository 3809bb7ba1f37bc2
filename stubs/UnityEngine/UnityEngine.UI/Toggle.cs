// Stand-in for Unity's UnityEngine.UI.Toggle: a UI checkbox; a server shows none, it only keeps what is set.
using UnityEngine.Events;

namespace UnityEngine.UI
{
	public class Toggle : Behaviour
	{
		public class ToggleEvent : UnityEvent<bool>
		{
		}

		public bool isOn { get; set; }

		public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
	}
}
