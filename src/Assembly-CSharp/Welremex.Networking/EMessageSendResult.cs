/*
 * Send outcomes: Success at zero, two uncertain successes, then NoConnection and MiscFail.
 */
namespace Welremex.Networking;

public enum EMessageSendResult
{
	Success,
	MaybeSuccessNoQueue,
	MaybeSuccessQueuedExternally,
	NoConnection,
	MiscFail
}
