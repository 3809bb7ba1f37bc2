// Stand-in for Unity's UnityEngine.Mathf: the members this server calls.
using System;

namespace UnityEngine
{
	public static class Mathf
	{
		public static float Pow(float f, float p)
		{
			return (float)Math.Pow(f, p);
		}

		public static float Sqrt(float f)
		{
			return (float)Math.Sqrt(f);
		}
	}
}
