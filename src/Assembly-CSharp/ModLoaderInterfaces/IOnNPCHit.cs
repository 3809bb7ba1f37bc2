/*
 * Mod callback contract receiving an NPC and the ModLoader.OnHitData for the hit.
 */
using NPC;
using static ModLoader;
namespace ModLoaderInterfaces;

public interface IOnNPCHit : IModCallbackConsumer
{
	void OnNPCHit(NPCBase npc, OnHitData hit);
}
