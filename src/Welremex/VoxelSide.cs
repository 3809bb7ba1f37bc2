/*
 * Flags for the six faces of a voxel, one bit each, so several sides combine with bitwise OR.
 */
using System;

namespace Welremex
{
	[Flags]
	public enum VoxelSide : byte
	{
		None = 0,
		xPlus = 1,
		xMin = 2,
		yPlus = 4,
		yMin = 8,
		zPlus = 16,
		zMin = 32
	}
}
