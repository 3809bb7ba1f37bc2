namespace Transport.Elevator
{
	public enum EELevatorDirection
	{
		Up,
		Down,
		XForward,
		XBack,
		ZForward,
		ZBack
	}
}
