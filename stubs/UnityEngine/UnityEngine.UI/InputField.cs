// Stand-in for Unity's UnityEngine.UI.InputField: a UI text field; a server shows none, it only keeps the text.
using UnityEngine.Events;

namespace UnityEngine.UI
{
	public class InputField : Behaviour
	{
		public class SubmitEvent : UnityEvent<string>
		{
		}

		public string text { get; set; } = string.Empty;

		public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

		public void ActivateInputField()
		{
		}
	}
}
