/*
 * Return type of INetwork.TryGetMessage; only Message names a received message, and the other two
 * are no-message outcomes.
 */
namespace Networking;

public enum EMessageResult
{
	NoMessageMoreLeft,
	NoMessageDone,
	Message
}
