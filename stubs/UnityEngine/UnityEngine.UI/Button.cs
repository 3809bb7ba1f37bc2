// Stand-in for Unity's UnityEngine.UI.Button: a UI button; a server shows none, it only keeps what is set.
namespace UnityEngine.UI
{
	public class Button : Behaviour
	{
		public bool interactable { get; set; } = true;
	}
}
