/*
 * Three connection states; Connected is zero and is therefore the default.
 */
namespace Welremex.Networking;

public enum EConnectionStatusSimple
{
	Connected,
	Disconnected,
	Connecting
}
