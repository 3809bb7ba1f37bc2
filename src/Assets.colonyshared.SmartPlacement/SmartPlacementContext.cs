/*
 * Carries the placement position that conditions are checked against.
 */
using Welremex;

namespace Assets.colonyshared.SmartPlacement
{
	public struct SmartPlacementContext
	{
		public Vector3Int MainPosition;
	}
}
