namespace Transport
{
	public struct ShaftFilterID
	{
		public int Value;
	}
}
