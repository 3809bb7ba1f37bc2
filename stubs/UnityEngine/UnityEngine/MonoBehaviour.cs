// Stand-in for Unity's UnityEngine.MonoBehaviour: a script component; the player program calls its message methods.
using System.Collections;

namespace UnityEngine
{
	public class MonoBehaviour : Behaviour
	{
		public Coroutine StartCoroutine(IEnumerator routine)
		{
			// Never runs the routine; Unity runs it to its first yield at once.
			return new Coroutine(routine);
		}
	}
}
