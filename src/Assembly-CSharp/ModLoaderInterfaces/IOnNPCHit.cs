using NPC;
using ModLoader;
namespace ModLoaderInterfaces;

public interface IOnNPCHit : IModCallbackConsumer
{
	void OnNPCHit(NPCBase npc, OnHitData hit);
}
