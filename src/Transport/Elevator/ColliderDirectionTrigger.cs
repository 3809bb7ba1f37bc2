namespace Transport.Elevator
{
	public struct ColliderDirectionTrigger
	{
		public int colliderIndex;
		public ETriggerType type;
	}
}
