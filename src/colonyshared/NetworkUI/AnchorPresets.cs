/*
 * Names sixteen anchor layouts for UI elements, stored as a byte. Nine are fixed points, three
 * stretch vertically, three stretch horizontally and one stretches both ways.
 */
namespace colonyshared.NetworkUI
{
	public enum AnchorPresets : byte
	{
		TopLeft,
		TopCenter,
		TopRight,
		MiddleLeft,
		MiddleCenter,
		MiddleRight,
		BottomLeft,
		BottomCenter,
		BottomRight,
		VertStretchLeft,
		VertStretchRight,
		VertStretchCenter,
		HorStretchTop,
		HorStretchMiddle,
		HorStretchBottom,
		StretchAll
	}
}
