// Stand-in for Unity's UnityEngine.UI.Button: a UI button; a server shows none.
namespace UnityEngine.UI
{
	public class Button : Behaviour
	{
	}
}
