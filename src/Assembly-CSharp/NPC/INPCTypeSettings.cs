/*
 * Settings contract tied to an NPCType, with a key name and ByteBuilder serialization.
 */
using Welremex;
namespace NPC;

public interface INPCTypeSettings
{
	NPCType Type { get; set; }

	string KeyName { get; }

	void WriteTo(ByteBuilder b);
}
