/*
 * Byte particle kinds: TrailDefault is zero and TrailToNPC is one.
 */
namespace Shared;

public enum EParticleType : byte
{
	TrailDefault,
	TrailToNPC
}
