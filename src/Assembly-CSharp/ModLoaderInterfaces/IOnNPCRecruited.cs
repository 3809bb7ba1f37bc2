/*
 * Mod callback contract that receives the NPCBase passed to OnNPCRecruited.
 */
using NPC;
namespace ModLoaderInterfaces;

public interface IOnNPCRecruited : IModCallbackConsumer
{
	void OnNPCRecruited(NPCBase npc);
}
