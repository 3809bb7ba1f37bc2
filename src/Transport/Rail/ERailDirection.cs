using System;

namespace Transport.Rail
{
	[Flags]
	public enum ERailDirection
	{
		None = 0,
		XForward = 1,
		XBack = 2,
		ZForward = 4,
		ZBack = 8,
		Up = 16,
		Down = 32,
		X = XForward | XBack,
		Z = ZForward | ZBack,
		HorizontalMask = X | Z,
		VerticalMask = Up | Down
	}
}
