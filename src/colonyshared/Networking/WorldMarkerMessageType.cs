/*
 * Byte-sized codes for five world-marker message kinds, numbered 0 to 4 in declaration order.
 */
namespace colonyshared.Networking
{
	public enum WorldMarkerMessageType : byte
	{
		AddorUpdateWorldMarker,
		AddorUpdateUIImage,
		AddorUpdateUILabel,
		AddedWorldMarker,
		RemovedWorldMarker
	}
}
