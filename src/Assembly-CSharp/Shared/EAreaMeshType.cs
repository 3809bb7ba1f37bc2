/*
 * Byte mesh kinds in pairs, where each Active variant is its plain value plus one.
 */
namespace Shared;

public enum EAreaMeshType : byte
{
	ThreeD,
	ThreeDActive,
	AutoSelect,
	AutoSelectActive,
	TwoD,
	TwoDActive
}
