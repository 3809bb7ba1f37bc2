/*
 * Returns a Vector3 holding the absolute value of each component.
 */
using UnityEngine;

namespace Welremex.Helpers
{
	public static class MathHelper
	{
		public static Vector3 Abs(Vector3 value)
		{
			return new Vector3(System.Math.Abs(value.x), System.Math.Abs(value.y), System.Math.Abs(value.z));
		}
	}
}
