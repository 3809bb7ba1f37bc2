/*
 * Mod callback contract receiving the gathering job, its block position and the drop list.
 */
using System.Collections.Generic;
using Jobs;
using Welremex;
namespace ModLoaderInterfaces;

public interface IOnNPCGathered : IModCallbackConsumer
{
	void OnNPCGathered(IJob job, Vector3Int gatherPosition, List<ItemTypes.ItemTypeDrops> results);
}
