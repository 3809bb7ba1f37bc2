namespace Transport
{
	public struct GatewayFilterID
	{
		public int Value;
	}
}
