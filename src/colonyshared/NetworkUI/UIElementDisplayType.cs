/*
 * Byte-backed choice between two display scopes for a UI element: Global (0) and Colony (1).
 */
namespace colonyshared.NetworkUI
{
	public enum UIElementDisplayType : byte
	{
		Global,
		Colony
	}
}
