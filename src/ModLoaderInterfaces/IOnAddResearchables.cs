/*
 * Callback through which mods add their researchables.
 */
namespace ModLoaderInterfaces;

public interface IOnAddResearchables : IModCallbackConsumer
{
	void OnAddResearchables();
}
