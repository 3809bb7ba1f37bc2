namespace Transport.Rail
{
	public struct AccelerationEntry
	{
		public float Speed;
		public float Acceleration;
	}
}
