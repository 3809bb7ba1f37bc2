/*
 * Forwards the mod loader's start-read-only, end-read-only, end-main-thread and quit callbacks to
 * the server's current terrain generator. Each call does nothing when that generator is not a
 * TerrainGenerator2. TerrainGeneratorSettings holds cache limits whose defaults come from New().
 */
using ModLoaderInterfaces;

namespace TerrainGeneration2
{
    public class TerrainGenerator2ModManager : 
        IOnStartReadOnly, IModCallbackConsumer, IOnEndReadOnly, IOnEndMainthread, IOnQuit
    {
        public void OnEndMainthread()
        {
            TerrainGenerator2 tg2 = ServerManager.TerrainGenerator as TerrainGenerator2;
            tg2?.OnEndMainThread();
        }

        public void OnEndReadOnly()
        {
            TerrainGenerator2 tg2 = ServerManager.TerrainGenerator as TerrainGenerator2;
            tg2?.OnEndReadOnly();
        }

        public void OnQuit()
        {
            TerrainGenerator2 tg2 = ServerManager.TerrainGenerator as TerrainGenerator2;
            tg2?.OnQuit();
        }

        public void OnStartReadOnly()
        {
            TerrainGenerator2 tg2 = ServerManager.TerrainGenerator as TerrainGenerator2;
            tg2?.OnStartReadOnly();
        }
    }

    public struct TerrainGeneratorSettings
    {
        public int CacheMaximumMetaTiles;
        public int CacheMaxTiles;
        public int CacheMaxTileRegenerationPerTick;

        /// <summary>
        /// New() sets both cache caps to 64 and per-tick regeneration to 0, whereas
        /// default(TerrainGeneratorSettings) would leave all three fields at zero.
        /// </summary>
        public static TerrainGeneratorSettings New() => new TerrainGeneratorSettings(){
            CacheMaximumMetaTiles = 64,
            CacheMaxTiles = 64,
            CacheMaxTileRegenerationPerTick = 0,
        };
    }
}
