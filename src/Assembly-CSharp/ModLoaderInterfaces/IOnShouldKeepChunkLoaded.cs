/*
 * Mod callback contract receiving ChunkUpdating.KeepChunkLoadedData through
 * OnShouldKeepChunkLoaded.
 */
using static ChunkUpdating;
namespace ModLoaderInterfaces;

public interface IOnShouldKeepChunkLoaded : IModCallbackConsumer
{
	void OnShouldKeepChunkLoaded(KeepChunkLoadedData data);
}
