/*
 * OK is zero; refusal codes start at 1001 and count up, so InvalidPassword is 1008.
 */
namespace Shared.Networking;

public enum ConnectionRefusalReason
{
	OK = 0,
	MaxPlayerCount = 1001,
	NotOnWhiteList,
	BlackListed,
	VersionMismatchFromClient,
	Incompatible,
	VersionMismatchFromServer,
	InvalidTicket,
	InvalidPassword
}
