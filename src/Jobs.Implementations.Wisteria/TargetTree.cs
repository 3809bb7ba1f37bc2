/*
 * Holds a target block position and the position to stand at while working it.
 */
using Welremex;

namespace Jobs.Implementations.Wisteria
{
	public struct TargetTree
	{
		public Vector3Int BlockPosition;
		public Vector3Int StandPosition;
	}
}
