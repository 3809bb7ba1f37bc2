namespace Transport.Elevator
{
	public enum ETriggerType
	{
		DirectionUp,
		DirectionDown,
		DirectionXForward,
		DirectionXBack,
		DirectionZForward,
		DirectionZBack,
		Exit
	}
}
