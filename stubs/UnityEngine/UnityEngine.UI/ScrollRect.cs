// Stand-in for Unity's UnityEngine.UI.ScrollRect: a scrolling UI area; a server shows none, it only keeps what is set.
using UnityEngine.Events;

namespace UnityEngine.UI
{
	public class ScrollRect : Behaviour
	{
		public class ScrollRectEvent : UnityEvent<Vector2>
		{
		}

		public RectTransform content { get; set; }

		public RectTransform viewport { get; set; }

		public float verticalNormalizedPosition { get; set; }

		public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
	}
}
