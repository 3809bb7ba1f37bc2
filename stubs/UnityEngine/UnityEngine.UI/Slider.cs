// Stand-in for Unity's UnityEngine.UI.Slider: a UI slider; a server shows none, it only keeps what is set.
using UnityEngine.Events;

namespace UnityEngine.UI
{
	public class Slider : Behaviour
	{
		public class SliderEvent : UnityEvent<float>
		{
		}

		public bool wholeNumbers { get; set; }

		public float minValue { get; set; }

		public float maxValue { get; set; } = 1f;

		public float value { get; set; }

		public SliderEvent onValueChanged { get; set; } = new SliderEvent();
	}
}
