/*
 * Mod callback contract that receives the Chunk passed to OnSavedChunk.
 */
namespace ModLoaderInterfaces;

public interface IOnSavedChunk : IModCallbackConsumer
{
	void OnSavedChunk(Chunk chunk);
}
