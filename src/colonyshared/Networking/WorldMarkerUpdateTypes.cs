/*
 * Byte-sized codes 0 to 2 for the three targets of a world-marker update: the marker, a UI image
 * or a UI label.
 */
namespace colonyshared.Networking
{
	public enum WorldMarkerUpdateTypes : byte
	{
		WorldMarker,
		UIImage,
		UILabel
	}
}
