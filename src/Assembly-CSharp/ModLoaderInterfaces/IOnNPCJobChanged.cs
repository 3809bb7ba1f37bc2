/*
 * Mod callback contract taking one tuple: the NPC, its old job and its new job.
 */
using NPC;
using Jobs;
namespace ModLoaderInterfaces;

public interface IOnNPCJobChanged : IModCallbackConsumer
{
	void OnNPCJobChanged((NPCBase npc, IJob oldJob, IJob newJob) tuple);
}
