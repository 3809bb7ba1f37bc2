/*
 * Uint-backed client command codes: SetActiveColonyName is 0 and ProcessPlayerInputMeshed is 1.
 */
namespace Shared;

public enum EClientCommandType : uint
{
	SetActiveColonyName,
	ProcessPlayerInputMeshed
}
