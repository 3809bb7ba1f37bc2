// Stand-in for Unity's UnityEngine.Coroutine: a started coroutine; a server has no frames to step it through, so it only keeps the routine.
using System.Collections;

namespace UnityEngine
{
	public sealed class Coroutine
	{
		internal Coroutine(IEnumerator routine)
		{
			Routine = routine;
		}

		internal IEnumerator Routine { get; }
	}
}
