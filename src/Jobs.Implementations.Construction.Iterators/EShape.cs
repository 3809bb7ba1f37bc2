/*
 * Area shapes a construction area fills; ConstructionArea.IsCandidatePosition interprets each one.
 */
namespace Jobs.Implementations.Construction.Iterators
{
	public enum EShape : byte
	{
		FullBox,
		HollowBox,
		Walls,
		WallsCylinder,
		SolidCylinder
	}
}
