// Stand-in for Unity's UnityEngine.Random: the engine's shared random number source; the server names it in a using alias but calls none of its members.
namespace UnityEngine
{
	public static class Random
	{
	}
}
