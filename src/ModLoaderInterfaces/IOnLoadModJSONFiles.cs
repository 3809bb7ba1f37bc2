/*
 * Callback that receives the contexts of the loaded mod JSON files.
 */
using System.Collections.Generic;
using static ModLoader;
namespace ModLoaderInterfaces;

public interface IOnLoadModJSONFiles : IModCallbackConsumer
{
	void OnLoadModJSONFiles(List<LoadModJSONFileContext> contexts);
}
