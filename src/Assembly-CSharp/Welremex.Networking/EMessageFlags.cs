/*
 * Flags where Unreliable is zero; UnreliableNoDelay 5 = NoNagle | NoDelay, and ReliableNoNagle 9 =
 * Reliable | NoNagle.
 */
using System;
namespace Welremex.Networking;

[Flags]
public enum EMessageFlags
{
	Unreliable = 0,
	NoNagle = 1,
	UnreliableNoNagle = 1,
	NoDelay = 4,
	UnreliableNoDelay = 5,
	Reliable = 8,
	ReliableNoNagle = 9
}
