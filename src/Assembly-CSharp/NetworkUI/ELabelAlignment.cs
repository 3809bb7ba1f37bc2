/*
 * Each value adds a row part (256, 512 or 1024) to a column part (1, 2 or 4); for example,
 * LowerRight is 1024 + 4 = 1028.
 */
namespace NetworkUI;

public enum ELabelAlignment
{
	Default = 0,
	LowerCenter = 1026,
	LowerLeft = 1025,
	LowerRight = 1028,
	MiddleCenter = 514,
	MiddleLeft = 513,
	MiddleRight = 516,
	UpperCenter = 258,
	UpperLeft = 257,
	UpperRight = 260
}
