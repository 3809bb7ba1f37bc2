/*
 * Holds a 3D ray as an origin point and a direction vector, both stored exactly as passed in.
 */
using UnityEngine;

namespace Welremex
{
	public struct RayPip
	{
		public Vector3 origin;
		public Vector3 direction;

		public RayPip(Vector3 origin, Vector3 direction)
		{
			this.origin = origin;
			this.direction = direction;
		}
	}
}
