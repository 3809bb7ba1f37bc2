/*
 * Mod callback contract that receives the NPCBase passed to OnNPCDied.
 */
using NPC;
namespace ModLoaderInterfaces;

public interface IOnNPCDied : IModCallbackConsumer
{
	void OnNPCDied(NPCBase npc);
}
