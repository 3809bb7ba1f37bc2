/*
 * Lets mods change the researchables map, which is keyed by name.
 */
using System.Collections.Generic;
using Science;
namespace ModLoaderInterfaces;

public interface IOnModifyResearchables : IModCallbackConsumer
{
	void OnModifyResearchables(Dictionary<string, IResearchable> researchables);
}
