/*
 * Byte overlap kinds, from None at zero to Any at three.
 */
namespace Shared;

public enum EAreaOverlapType : byte
{
	None,
	Job,
	Construction,
	Any
}
