/*
 * Byte file kinds; value 3 is skipped after BlockTextureAlbedo, and Icon resumes the count at 4.
 */
namespace Shared;

public enum ECachedFileType : byte
{
	Invalid,
	Binary,
	BlockTextureAlbedo,
	Icon = 4,
	NPCTextureLinear,
	NPCTextureGamma,
	WaterTexture,
	MeshPly,
	MeshObj,
	OggRaw,
	OggCompressed,
	OggStreamed,
	Image,
	BlockTextureNormal,
	BlockTextureSpecial1,
	BlockTextureSpecial2,
	MeshGLB,
	OggCompressedStreamed = 12
}
