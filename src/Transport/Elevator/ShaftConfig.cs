namespace Transport.Elevator
{
	public struct ShaftConfig
	{
		public ShaftFilterID FilterID;
	}
}
