// Stand-in for Unity's TMPro.TMP_Dropdown: a TextMesh Pro drop-down list; a server shows none, it only keeps what is set.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace TMPro
{
	public class TMP_Dropdown : Behaviour
	{
		public class OptionData
		{
			public OptionData(string text)
			{
				this.text = text;
			}

			public string text { get; set; }
		}

		public class DropdownEvent : UnityEvent<int>
		{
		}

		public List<OptionData> options { get; set; } = new List<OptionData>();

		public int value { get; set; }

		public bool interactable { get; set; } = true;

		public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
	}
}
