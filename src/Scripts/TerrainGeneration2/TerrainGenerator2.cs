/*
 * Generates deterministic voxel terrain for an island world and answers main-thread queries about
 * it. World x and z are shifted by 2048, so the world origin sits at the center of a 4096-wide
 * meta tile. A Burst job seeded from the world seed and the meta tile position places that meta
 * tile's hills, heaths, fens, rivers and big trees. Each 128-wide tile job runs after its meta
 * tile job and draws those features into an 8×8 grid of 16×16 height and terrain-type columns,
 * collecting trees and ores as post-process blocks. OnEndMainThread groups queued chunks by tile,
 * OnStartReadOnly schedules three fill jobs per tile plus a finalize job that hands the chunks
 * back, and OnEndReadOnly waits for that job; both caches are trimmed by least recently used
 * frame.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BlockTypes;
using Welremex;
using Welremex.Collections;
using Welremex.Collections.Native;
using Welremex.Jobs;
using Welremex.Noise;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Jobs.LowLevel.Unsafe;
using Unity.Mathematics;
using Unity.Profiling;
using Random = Unity.Mathematics.Random;
namespace TerrainGeneration2
{
	public partial class TerrainGenerator2 : ITerrainGenerator2, ITerrainGenerator
	{
		/// <summary>
		/// Base land height in blocks. Height sampling returns this plus an offset, and features
		/// and spawn flattening shape terrain relative to it.
		/// </summary>
		public const ushort TERRAIN_HEIGHT_DEFAULT = 166;

		/// <summary>
		/// Every empty block at or below this height becomes water. Columns whose rounded surface
		/// is at or below it get sand instead of grass and get no trees.
		/// </summary>
		public const ushort TERRAIN_WATER_LEVEL = 164;

		/// <summary>
		/// Half the width of the 56..72 spawn square.
		/// </summary>
		public const int SPAWN_RADIUS = 8;

		/// <summary>
		/// Bounds of the spawn square in unshifted world x and z. GetDefaultSpawnLocation draws
		/// from this range, and FlattenSpawn levels the same square inside the tile whose
		/// meta-local origin is 2048,2048.
		/// </summary>
		public const int SPAWN_MIN = 56;

		public const int SPAWN_MAX = 72;

		public const int CHUNK_SIZE = 16;

		/// <summary>
		/// log2 of CHUNK_SIZE, so shifting right by 4 turns a block coordinate into a chunk index,
		/// as GetChunk does.
		/// </summary>
		public const int CHUNK_SIZE_BITS = 4;

		/// <summary>
		/// 8 chunks of 16 blocks make one 128-block tile, and 32 tiles make one 4096-block meta
		/// tile.
		/// </summary>
		public const int CHUNKS_PER_TILE = 8;

		public const int TILES_PER_META_TILE = 32;

		public const int META_TILE_SIZE = 4096;

		/// <summary>
		/// AND with 4095 keeps the offset inside a meta tile, and AND with -4096 rounds down to the
		/// meta tile origin. For example, 5000 gives local 904 and origin 4096.
		/// </summary>
		public const int META_TILE_MASK_TO_LOCAL_POS = 4095;

		public const int META_TILE_MASK_TO_META_POS = -4096;

		public const int TILE_SIZE = 128;

		/// <summary>
		/// AND with -128 rounds a coordinate down to its tile origin, e.g. 300 &amp; -128 = 256.
		/// GetChunk uses the complementary &amp; 0x7F.
		/// </summary>
		public const int TILE_MASK = -128;

		/// <summary>
		/// Chunk columns per tile, 8 by 8, which is the length TileHeightMap allocates.
		/// </summary>
		public const int HEIGHTMAP_LENGTH = 64;

		/// <summary>
		/// Half the meta tile size. Meta-local 2048,2048 is the center from which the island shape,
		/// the spawn area and the river cutoff are measured.
		/// </summary>
		public const float META_TILE_RADIUS = 2048f;

		/// <summary>
		/// 0.6 of META_TILE_RADIUS. Island land is at full strength within this Chebyshev distance
		/// from the center and fades to sea by ISLAND_RADIUS_MAX (0.9 of it), which is also where
		/// river tracing stops.
		/// </summary>
		public const float ISLAND_RADIUS_MIN = 1228.8f;

		public const float ISLAND_RADIUS_RELAXED = 1638.4f;

		public const float ISLAND_RADIUS_MAX = 1843.2f;

		/// <summary>
		/// 0.2 and 0.8 of META_TILE_SIZE: the meta-local range that hill rectangles are placed in.
		/// </summary>
		public const float ISLAND_CORNER_MIN = 819.19995f;

		public const float ISLAND_CORNER_MAX = 3276.8f;

		/// <summary>
		/// 0.1 and 0.9 of META_TILE_SIZE: the wider range used for heaths, fens and big tree
		/// candidates.
		/// </summary>
		public const float ISLAND_CORNER_MIN_RELAXED = 409.59998f;

		public const float ISLAND_CORNER_MAX_RELAXED = 3686.4f;

		/// <summary>
		/// Depths below the rounded surface at which FillChunk switches materials. Deeper than 12
		/// is dark stone and deeper than 3 is stone; on heath sand columns, 10 to 12 down is silica
		/// sand.
		/// </summary>
		public const int DEPTH_STONE_DARK = 12;

		public const int DEPTH_STONE = 3;

		public const int DEPTH_HEATH_SAND = 9;

		/// <summary>
		/// Cache limits and the per-tick tile creation cap read by OnEndMainThread. Assign it
		/// through SetSettings so that a non-positive cap gets replaced.
		/// </summary>
		public TerrainGeneratorSettings Settings;

		/// <summary>
		/// Wraps FinalizeChunks so the FinalizeTerrainChunks job can call back into this instance.
		/// It is created once, reused by every finalize job, and disposed in OnQuit.
		/// </summary>
		private FunctionPointerHelper<Action> FinalizeChunksJobPtr;

		/// <summary>
		/// World seed that SetupRandom mixes with positions and fixed salts, so every meta tile and
		/// tile can be reproduced from the seed and its location.
		/// </summary>
		private readonly int Seed;

		/// <summary>
		/// Chunks waiting to be assigned to tiles. QueueChunk fills it and OnEndMainThread drains
		/// it.
		/// </summary>
		private StructList<Chunk> QueuedChunks = new StructList<Chunk>(100);

		/// <summary>
		/// Scratch list for chunks deferred by the per-tick tile cap. It is swapped with
		/// QueuedChunks at the end of OnEndMainThread, so deferred chunks are retried on the next
		/// call.
		/// </summary>
		private StructList<Chunk> QueuedChunksNext = new StructList<Chunk>(100);

		/// <summary>
		/// Meta tile cache. MetaTileTracker is a struct, so callers take a ref through
		/// UnsafeGetValue to update LastFrameUsed in place.
		/// </summary>
		private Hashmap<MetaTileLocation, MetaTileTracker> MetaTiles = new Hashmap<MetaTileLocation, MetaTileTracker>(4);

		/// <summary>
		/// Tile cache. TileTracker is a class, so a value fetched with TryGetValue is the same
		/// object that the map holds, and edits to it persist.
		/// </summary>
		private Hashmap<TileLocation, TileTracker> Tiles = new Hashmap<TileLocation, TileTracker>(4);

		/// <summary>
		/// Chunk-filling job handles collected by OnStartReadOnly and combined into the finalize
		/// job's dependency.
		/// </summary>
		private UnsafeNativeList<JobHandle, UnsafePersistentAllocator> TileJobs = new UnsafeNativeList<JobHandle, UnsafePersistentAllocator>(10);

		/// <summary>
		/// Handle of the finalize job; OnEndReadOnly and OnQuit wait on it.
		/// </summary>
		private JobHandle terrainGenHandle;

		public int GetSeed()
		{
			return Seed;
		}

		public TerrainGenerator2(int seed)
		{
			Seed = seed;
			FinalizeChunksJobPtr = new FunctionPointerHelper<Action>(FinalizeChunks);
			SetSettings(TerrainGeneratorSettings.New());
		}

		public void SetSettings(TerrainGeneratorSettings settings)
		{
			// With a cap of zero, OnEndMainThread would defer every chunk whose tile does not
			// exist yet. A non-positive cap therefore falls back to one new tile per job worker
			// thread.
			if (settings.CacheMaxTileRegenerationPerTick <= 0)
			{
				settings.CacheMaxTileRegenerationPerTick = JobsUtility.JobWorkerCount;
			}
			Settings = settings;
		}

		/// <summary>
		/// Waits for every outstanding job before freeing anything those jobs may still read: first
		/// the finalize job, then each chunk-filling job, then the list of handles.
		/// </summary>
		public void OnQuit()
		{
			terrainGenHandle.Complete();
			for (int i = 0; i < TileJobs.Count; i++)
			{
				TileJobs[i].Complete();
			}
			TileJobs.Dispose();
			// Tiles are freed before meta tiles because tile jobs read meta tile data. Each
			// TileTracker.Dispose also completes its own generator job.
			Hashmap<TileLocation, TileTracker>.ValueEnumerator tileEnumerator = Tiles.GetValueEnumerator();
			while (tileEnumerator.MoveNext())
			{
				tileEnumerator.Current.Dispose();
			}
			Hashmap<MetaTileLocation, MetaTileTracker>.ValueEnumerator metaTileEnumerator = MetaTiles.GetValueEnumerator();
			while (metaTileEnumerator.MoveNext())
			{
				metaTileEnumerator.Current.Dispose();
			}
			FinalizeChunksJobPtr.Dispose();
		}

		public Vector3Int GetDefaultSpawnLocation()
		{
			// Tries up to five random points in the spawn square; the first point with a free
			// two-block space wins. The fifth iteration always leaves the loop, so the throw after
			// it only marks that path as impossible.
			for (int i = 0; i < 5; i++)
			{
				int spawnX = Welremex.Random.Next(56, 72);
				int spawnZ = Welremex.Random.Next(56, 72);
				Vector3Int? spawnPosition = FindSpawnPosition(spawnX, spawnZ);
				if (spawnPosition.HasValue || i == 4)
				{
					return spawnPosition.Value;
				}
			}
			throw new NotSupportedException("should've returned last loop result");
		}

		public Vector3Int? FindSpawnPosition(int x, int z)
		{
			// Shifts into generator space so that the world origin maps to meta-local 2048,2048.
			x += 2048;
			z += 2048;
			Vector3Int chunkPosition = new Vector3Int(x, 0, z).ToChunk();
			MetaTileLocation metaTileLocation = MetaTileLocation.FromChunk((int3)chunkPosition);
			int index;
			// Creates the meta tile on demand. SetupJob must run before Insert because the tracker
			// is a struct and the map stores a copy. The second lookup fetches the index of the
			// stored copy for the ref below.
			if (!MetaTiles.TryFindInternalEntryIndex(metaTileLocation, out index))
			{
				MetaTileTracker metaTileTracker = MetaTileTracker.New(metaTileLocation);
				metaTileTracker.SetupJob(this);
				MetaTiles.Insert(metaTileLocation, metaTileTracker);
				MetaTiles.TryFindInternalEntryIndex(metaTileLocation, out index);
			}
			ref MetaTileTracker metaTile = ref MetaTiles.UnsafeGetValue(index);
			// Blocks until the meta tile has been generated, then refreshes its frame stamp so
			// eviction in OnEndMainThread treats it as recently used.
			metaTile.GeneratorJob.Complete();
			metaTile.LastFrameUsed = UnityEngine.Time.frameCount;
			TileLocation tileLocation = TileLocation.FromChunk((int3)chunkPosition);
			TileTracker tileTracker;
			// A missing tile is scheduled here outside the per-tick cap, and its job is completed
			// immediately. This call can therefore stall the main thread for a full tile
			// generation.
			if (!Tiles.TryGetValue(tileLocation, out tileTracker))
			{
				tileTracker = TileTracker.New(tileLocation, metaTile.Tile);
				tileTracker.SetupTileCreationJob(this, ref metaTile);
				Tiles.Insert(tileLocation, tileTracker);
			}
			tileTracker.LastFrameUsed = UnityEngine.Time.frameCount;
			tileTracker.GeneratorJob.Complete();
			// The tracker checks the spawn cell for post-process blocks. On success, the position
			// is shifted back to world coordinates.
			if (tileTracker.FindSpawnPosition(x, z, out var spawnPosition))
			{
				spawnPosition.x -= 2048;
				spawnPosition.z -= 2048;
				return spawnPosition;
			}
			return null;
		}

		public void GetLocationData(Vector3Int position, out float basicTerrainHeight, out float temperature, out float moisture, out ushort leavesType, out ushort logType)
		{
			int x = position.x + 2048;
			int z = position.z + 2048;
			Vector3Int shiftedPosition = new Vector3Int(x, 0, z);
			MetaTileLocation metaTileLocation = MetaTileLocation.FromChunk((int3)shiftedPosition.ToChunk());
			int index;
			if (!MetaTiles.TryFindInternalEntryIndex(metaTileLocation, out index))
			{
				MetaTileTracker metaTileTracker = MetaTileTracker.New(metaTileLocation);
				metaTileTracker.SetupJob(this);
				MetaTiles.Insert(metaTileLocation, metaTileTracker);
				MetaTiles.TryFindInternalEntryIndex(metaTileLocation, out index);
			}
			ref MetaTileTracker metaTile = ref MetaTiles.UnsafeGetValue(index);
			metaTile.GeneratorJob.Complete();
			metaTile.LastFrameUsed = UnityEngine.Time.frameCount;
			// metaPos is meta-tile-local: the shifted position minus the meta tile origin. For
			// example, world x 100 becomes shifted 2148, which is local 2148 in the meta tile
			// whose origin is 0.
			int2 metaPos = math.int2(x, z) - metaTile.Position.Value;
			ref MetaTile refRO = ref metaTile.Tile.GetRef();
			// This is only the island base shape. Hills, heaths, fens, rivers and spawn flattening
			// are not applied, so it can differ from the generated surface.
			basicTerrainHeight = MetaTile.FeatureMainIsland.SampleHeight(ref refRO, metaPos);
			// Terrain type 0 makes GetFoliageData derive temperature and moisture from noise
			// instead of using the fixed heath or fen values.
			Tile.Generator.GetFoliageData(ref refRO, ref TerrainBlockTypes.Get(), in metaPos, basicTerrainHeight, 0, out temperature, out moisture, out var temperateLeavesType, out var treeMask);
			ref TerrainBlockTypes blockTypes = ref TerrainBlockTypes.Get();
			// Takes the first biome whose temperature band and tree mask admit trees, checking
			// temperate, taiga and tropic in that order. Unlike the overload with treeHeight, no
			// random roll is made.
			if (Tile.Generator.CanBeTemperate(treeMask, temperature, out var rescaledTemperature))
			{
				logType = blockTypes.logTemperate;
				leavesType = temperateLeavesType;
			}
			else if (Tile.Generator.CanBeTaiga(temperature, treeMask, out rescaledTemperature))
			{
				logType = blockTypes.logTaiga;
				leavesType = blockTypes.leavesTaiga;
			}
			else if (Tile.Generator.CanBeTropic(temperature, treeMask, out rescaledTemperature))
			{
				logType = blockTypes.logTemperate;
				leavesType = temperateLeavesType;
			}
			else
			{
				logType = blockTypes.logTaiga;
				leavesType = blockTypes.leavesTaiga;
			}
		}

		public void GetLocationData(Vector3Int position, out float basicTerrainHeight, out float temperature, out float moisture, out ushort leavesType, out ushort logType, out float treeHeight)
		{
			int x = position.x + 2048;
			int z = position.z + 2048;
			Vector3Int shiftedPosition = new Vector3Int(x, 0, z);
			MetaTileLocation metaTileLocation = MetaTileLocation.FromChunk((int3)shiftedPosition.ToChunk());
			int index;
			if (!MetaTiles.TryFindInternalEntryIndex(metaTileLocation, out index))
			{
				MetaTileTracker metaTileTracker = MetaTileTracker.New(metaTileLocation);
				metaTileTracker.SetupJob(this);
				MetaTiles.Insert(metaTileLocation, metaTileTracker);
				MetaTiles.TryFindInternalEntryIndex(metaTileLocation, out index);
			}
			ref MetaTileTracker metaTile = ref MetaTiles.UnsafeGetValue(index);
			metaTile.GeneratorJob.Complete();
			metaTile.LastFrameUsed = UnityEngine.Time.frameCount;
			int2 metaPos = math.int2(x, z) - metaTile.Position.Value;
			ref MetaTile refRO = ref metaTile.Tile.GetRef();
			basicTerrainHeight = MetaTile.FeatureMainIsland.SampleHeight(ref refRO, metaPos);
			Tile.Generator.GetFoliageData(ref refRO, ref TerrainBlockTypes.Get(), in metaPos, basicTerrainHeight, 0, out temperature, out moisture, out var temperateLeavesType, out var treeMask);
			// Seeding from the position's hash makes the answer repeatable for the same position.
			Random rand = new Random((uint)position.GetHashCode());
			// With a roll of zero, each TryAdd call accepts whenever its biome admits the point
			// and its chance is not negative. The chances are then rolled again below to pick one
			// type.
			float treeRoll = 0.0f;
			bool hasTemperate = Tile.Generator.TryAddTemperate(temperature, moisture, ref rand, treeMask, ref treeRoll, 1f, out var temperateHeight, out var temperateChance);
			bool hasTaiga = Tile.Generator.TryAddTaiga(temperature, moisture, ref rand, treeMask, ref treeRoll, 1f, out var taigaHeight, out var taigaChance);
			bool hasTropic = Tile.Generator.TryAddTropic(temperature, moisture, ref rand, treeMask, ref treeRoll, 1f, out var tropicHeight, out var tropicChance);
			int chosenTree = -1;
			float chosenHeight = 0.0f;
			float chosenRoll = 0.0f;
			// Each eligible type draws a roll up to its own chance, and the highest roll wins;
			// checks run in tropic, taiga, temperate order, and any type wins if nothing was
			// chosen yet. Example: for chances 0.02 and 0.04, the 0.04 type wins three quarters of
			// the time.
			if (hasTropic)
			{
				chosenTree = 2;
				chosenHeight = tropicHeight;
				chosenRoll = rand.NextFloat(tropicChance);
			}
			if (hasTaiga)
			{
				float taigaRoll = rand.NextFloat(taigaChance);
				if (taigaRoll > chosenRoll || chosenTree == -1)
				{
					chosenTree = 1;
					chosenHeight = taigaHeight;
					chosenRoll = taigaRoll;
				}
			}
			if (hasTemperate)
			{
				float temperateRoll = rand.NextFloat(temperateChance);
				if (temperateRoll > chosenRoll || chosenTree == -1)
				{
					chosenTree = 0;
					chosenHeight = temperateHeight;
					chosenRoll = temperateRoll;
				}
			}
			ref TerrainBlockTypes blockTypes = ref TerrainBlockTypes.Get();
			switch (chosenTree)
			{
			case 0:
				logType = blockTypes.logTemperate;
				leavesType = temperateLeavesType;
				treeHeight = chosenHeight;
				break;
			case 1:
				logType = blockTypes.logTaiga;
				leavesType = blockTypes.leavesTaiga;
				treeHeight = chosenHeight;
				break;
			case 2:
				logType = blockTypes.logTemperate;
				leavesType = temperateLeavesType;
				treeHeight = chosenHeight;
				break;
			// With no eligible type, the point still reports temperate logs and leaves and a
			// random height of 4 to 6.
			default:
				logType = blockTypes.logTemperate;
				leavesType = temperateLeavesType;
				treeHeight = rand.NextFloat(4f, 6f);
				break;
			}
		}

		public void GetMetaBiomeLocations(Vector3Int position, List<BiomeLocation> results)
		{
			int x = position.x + 2048;
			int z = position.z + 2048;
			Vector3Int shiftedPosition = new Vector3Int(x, 0, z);
			Vector3Int chunk = shiftedPosition.ToChunk();
			// Generates the meta tile containing the position if needed. The results describe all
			// of that meta tile's features, not only those near the position.
			MetaTileLocation metaTileLocation = MetaTileLocation.FromChunk((int3)chunk);
			if (!MetaTiles.TryFindInternalEntryIndex(metaTileLocation, out var index))
			{
				MetaTileTracker metaTileTracker = MetaTileTracker.New(metaTileLocation);
				metaTileTracker.SetupJob(this);
				MetaTiles.Insert(metaTileLocation, metaTileTracker);
				MetaTiles.TryFindInternalEntryIndex(metaTileLocation, out index);
			}
			MetaTileLocalPosition localPosition = MetaTileLocalPosition.FromChunk((int3)chunk);
			ref MetaTileTracker metaTile = ref MetaTiles.UnsafeGetValue(index);
			metaTile.GeneratorJob.Complete();
			metaTile.LastFrameUsed = UnityEngine.Time.frameCount;
			ref MetaTile refRO = ref metaTile.Tile.GetRef();
			// Feature bounds are meta-local. Subtracting 2048 undoes the shift, and the loop at
			// the end adds the meta tile origin to reach world coordinates.
			for (int i = 0; i < refRO.Fens.Count; i++)
			{
				ref MetaTile.FeatureFen fen = ref refRO.Fens.GetRef(i);
				results.Add(new BiomeLocation
				{
					Minimum = fen.PositionMin - 2048f,
					Maximum = fen.PositionMax - 2048f,
					Type = EBiomeType.Marsh,
					RoughHeight = 166f
				});
			}
			for (int j = 0; j < refRO.Heaths.Count; j++)
			{
				ref MetaTile.FeatureHeath heath = ref refRO.Heaths.GetRef(j);
				results.Add(new BiomeLocation
				{
					Minimum = heath.PositionMin - 2048f,
					Maximum = heath.PositionMax - 2048f,
					Type = EBiomeType.Heath,
					RoughHeight = 166f
				});
			}
			// Hill entries add their height offset so that RoughHeight approximates the peak; all
			// other entries use the base height.
			for (int k = 0; k < refRO.Hills.Length; k++)
			{
				ref MetaTile.FeatureHill hill = ref refRO.Hills.GetRef(k);
				results.Add(new BiomeLocation
				{
					Minimum = hill.PositionMin - 2048f,
					Maximum = hill.PositionMax - 2048f,
					Type = EBiomeType.Mountain,
					RoughHeight = 166f + hill.HeightOffset
				});
			}
			// Big trees are single points, so Minimum and Maximum are equal.
			for (int l = 0; l < refRO.BigTrees.Count; l++)
			{
				ref MetaTile.FeatureBigTree bigTree = ref refRO.BigTrees.GetRef(l);
				results.Add(new BiomeLocation
				{
					Minimum = bigTree.Position - 2048,
					Maximum = bigTree.Position - 2048,
					Type = EBiomeType.BigTree,
					RoughHeight = 166f
				});
			}
			// For each river, only the node nearest the queried chunk is reported, found by a
			// linear scan over its nodes.
			float2 pos = localPosition.Value;
			for (int m = 0; m < refRO.Rivers.Count; m++)
			{
				ref MetaTile.FeatureRiver river = ref refRO.Rivers.GetRef(m);
				float2 closestPosition = river.Positions[0].Position;
				float closestDistSq = math.distancesq(closestPosition, pos);
				for (int n = 1; n < river.Positions.Count; n++)
				{
					float2 nodePosition = river.Positions[n].Position;
					float distSq = math.distancesq(pos, nodePosition);
					if (distSq < closestDistSq)
					{
						closestPosition = nodePosition;
						closestDistSq = distSq;
					}
				}
				results.Add(new BiomeLocation
				{
					Minimum = closestPosition - 2048f,
					Maximum = closestPosition - 2048f,
					Type = EBiomeType.River,
					RoughHeight = 166f
				});
			}
			// This loop runs over the whole list, so entries the caller added before this call are
			// offset too.
			for (int i = 0; i < results.Count; i++)
			{
				BiomeLocation location = results[i];
				location.Minimum += (float2)metaTileLocation.Value;
				location.Maximum += (float2)metaTileLocation.Value;
				results[i] = location;
			}
		}

		public static Vector3Int GetShiftedPosition(Vector3Int position)
		{
			Vector3Int result = default(Vector3Int);
			result.x = position.x + 2048;
			result.y = position.y;
			result.z = position.z + 2048;
			return result;
		}

		public void OnEndMainThread()
		{
			// Calls with an empty queue neither evict nor schedule anything.
			if (QueuedChunks.Count <= 0)
			{
				return;
			}
			// Evicts the meta tile with the smallest LastFrameUsed until the cache fits, scanning
			// the whole map for each removal. Dispose completes the meta tile's generator job
			// before freeing its memory.
			while (MetaTiles.Count > Settings.CacheMaximumMetaTiles)
			{
				MetaTileLocation? oldestMetaTileLocation = null;
				int oldestFrame = 0;
				Hashmap<MetaTileLocation, MetaTileTracker>.RawEnumerator metaTileEnumerator = MetaTiles.GetRawEnumerator();
				while (metaTileEnumerator.MoveNext())
				{
					int lastFrameUsed = metaTileEnumerator.CurrentValue.LastFrameUsed;
					if (!oldestMetaTileLocation.HasValue || lastFrameUsed < oldestFrame)
					{
						oldestFrame = lastFrameUsed;
						oldestMetaTileLocation = metaTileEnumerator.CurrentKey;
					}
				}
				if (!oldestMetaTileLocation.HasValue)
				{
					break;
				}
				if (MetaTiles.Remove(oldestMetaTileLocation.Value, out var removedMetaTile))
				{
					removedMetaTile.Dispose();
				}
			}
			// Same least-recently-used eviction for tiles. TileTracker.Dispose also waits for the
			// tile's job.
			while (Tiles.Count > Settings.CacheMaxTiles)
			{
				TileLocation? oldestTileLocation = null;
				int oldestFrame = 0;
				Hashmap<TileLocation, TileTracker>.RawEnumerator tileEnumerator = Tiles.GetRawEnumerator();
				while (tileEnumerator.MoveNext())
				{
					int lastFrameUsed = tileEnumerator.CurrentValue.LastFrameUsed;
					if (!oldestTileLocation.HasValue || lastFrameUsed < oldestFrame)
					{
						oldestFrame = lastFrameUsed;
						oldestTileLocation = tileEnumerator.CurrentKey;
					}
				}
				if (!oldestTileLocation.HasValue)
				{
					break;
				}
				if (Tiles.Remove(oldestTileLocation.Value, out var removedTile))
				{
					removedTile.Dispose();
				}
			}
			QueuedChunksNext.Clear();
			int tilesCreated = 0;
			// Routes each queued chunk to the tile containing it, creating its meta tile and tile
			// as needed. Creation stops after CacheMaxTileRegenerationPerTick new tiles, but
			// chunks whose tile already exists are still assigned. With a cap of 2 and chunks in
			// four new tiles, the chunks of the last two tiles wait for the next call.
			for (int i = 0; i < QueuedChunks.Count; i++)
			{
				Chunk chunk = QueuedChunks.GetAt(i);
				Vector3Int shiftedPosition = GetShiftedPosition(chunk.Position);
				MetaTileLocation metaTileLocation = MetaTileLocation.FromChunk((int3)shiftedPosition);
				if (!MetaTiles.TryFindInternalEntryIndex(metaTileLocation, out var index))
				{
					MetaTileTracker metaTileTracker = MetaTileTracker.New(metaTileLocation);
					metaTileTracker.SetupJob(this);
					MetaTiles.Insert(metaTileLocation, metaTileTracker);
					MetaTiles.TryFindInternalEntryIndex(metaTileLocation, out index);
				}
				ref MetaTileTracker metaTile = ref MetaTiles.UnsafeGetValue(index);
				// The meta tile job is not completed here; the tile job created below takes it as
				// a dependency instead.
				metaTile.LastFrameUsed = UnityEngine.Time.frameCount;
				TileLocation tileLocation = TileLocation.FromChunk((int3)shiftedPosition);
				if (!Tiles.TryGetValue(tileLocation, out var tileTracker))
				{
					if (tilesCreated >= Settings.CacheMaxTileRegenerationPerTick)
					{
						QueuedChunksNext.Add(chunk);
						continue;
					}
					tilesCreated++;
					tileTracker = TileTracker.New(tileLocation, metaTile.Tile);
					tileTracker.SetupTileCreationJob(this, ref metaTile);
					Tiles.Insert(tileLocation, tileTracker);
				}
				// The chunk is only recorded here. Filling happens in the jobs that
				// OnStartReadOnly schedules.
				tileTracker.AddChunk(chunk);
				tileTracker.LastFrameUsed = UnityEngine.Time.frameCount;
			}
			QueuedChunks.Clear();
			// Deferred chunks become the queue for the next call.
			UnsafeNativeHelper.Swap(ref QueuedChunks, ref QueuedChunksNext);
			// Flushes the newly scheduled meta tile and tile jobs to the worker threads.
			JobHandle.ScheduleBatchedJobs();
		}

		public void OnStartReadOnly()
		{
			// Each tile with pending chunks adds three fill jobs that wait for its generator job,
			// and the finalize job waits on all of them. Fill jobs read each tile's Chunks list
			// until OnEndReadOnly, so no chunks may be added to tiles in between.
			TileJobs.Clear();
			Hashmap<TileLocation, TileTracker>.RawEnumerator rawEnumerator = Tiles.GetRawEnumerator();
			while (rawEnumerator.MoveNext())
			{
				rawEnumerator.CurrentValue.TrySetupChunkGenerationJob(ref TileJobs);
			}
			if (TileJobs.Count > 0)
			{
				// The borrowed slice only needs to live long enough to build the combined
				// dependency handle.
				UnsafeNativeArray<JobHandle, UnsafePersistentAllocator>.BorrowedNativeSlice tileJobsSlice = TileJobs.BorrowNativeSlice();
				terrainGenHandle = new FinalizeTerrainChunks(FinalizeChunksJobPtr).Schedule(JobHandle.CombineDependencies(tileJobsSlice.Slice));
				tileJobsSlice.Dispose();
				JobHandle.ScheduleBatchedJobs();
			}
		}

		public void OnEndReadOnly()
		{
			terrainGenHandle.Complete();
		}

		/// <summary>
		/// Runs inside the finalize job after all fill jobs. It hands each tile's filled chunks on
		/// and clears the tile's list.
		/// </summary>
		private void FinalizeChunks()
		{
			Hashmap<TileLocation, TileTracker>.RawEnumerator rawEnumerator = Tiles.GetRawEnumerator();
			while (rawEnumerator.MoveNext())
			{
				rawEnumerator.CurrentValue.CompleteProcessing();
			}
		}

		/// <summary>
		/// Only appends to the queue. The chunk is not assigned to a tile until the next
		/// OnEndMainThread.
		/// </summary>
		public void QueueChunk(Chunk chunk)
		{
			QueuedChunks.Add(chunk);
		}

		/// <summary>
		/// Hashes the position, a per-purpose salt and the seed together. Different features of the
		/// same tile therefore get independent streams, and the same inputs always give the same
		/// stream.
		/// </summary>
		private static Random SetupRandom(int2 position, int manualSeed, int seed)
		{
			return new Random(math.hash(math.int4(position, manualSeed, seed)));
		}

		/// <summary>
		/// Turns a uniform angle in [0, 2π) into a direction vector using the approximate cosine
		/// and sine, so its length is only close to 1.
		/// </summary>
		private static float2 RandomFloat2Direction(ref Random rand)
		{
			float angle = rand.NextFloat() * math.PI * 2f;
			return math.float2(ApproxCos(angle), ApproxSin(angle));
		}

		/// <summary>
		/// Passes the 2D cross product and the dot product to ApproxAtan2.
		/// </summary>
		private static float Angle(float2 a, float2 b)
		{
			float cross = a.y * b.x - a.x * b.y;
			float dot = math.dot(a, b);
			return ApproxAtan2(cross, dot);
		}

		/// <summary>
		/// Rotates by -rad using the approximate sine and cosine, so the result's length drifts
		/// slightly from the input's.
		/// </summary>
		private static float2 Rotate(float2 vec, float rad)
		{
			float cos = ApproxCos(0f - rad);
			float sin = ApproxSin(0f - rad);
			return math.float2(vec.x * cos - vec.y * sin, vec.x * sin + vec.y * cos);
		}

		/// <summary>
		/// Returns the angle of the point (x, y) from the +x axis. The smaller magnitude is divided
		/// by the larger, so ApproxAtan only sees ratios in [-1, 1]; π/2 minus the result covers
		/// the steep case. Examples: x 0, y 1 gives ratio 0 and then π/2; x -1, y 0 gives 0 plus π.
		/// </summary>
		private static float ApproxAtan2(float x, float y)
		{
			bool absXSmaller = math.abs(x) < math.abs(y);
			float ratio = (absXSmaller ? x : y) / (absXSmaller ? y : x);
			float angle = ApproxAtan(ratio);
			angle = (absXSmaller ? ((ratio >= 0f) ? 1.5707964f : -1.5707964f) - angle : angle);
			if (x < 0f)
			{
				angle += ((y >= 0f) ? math.PI : (-math.PI));
			}
			return angle;
		}

		/// <summary>
		/// Odd polynomial fit for atan on [-1, 1]. At x = 1 the terms sum to about 0.7854, close to
		/// π/4.
		/// </summary>
		private static float ApproxAtan(float x)
		{
			float a1 = 0.99997723f;
			float a3 = -0.33262348f;
			float a5 = 0.19354346f;
			float a7 = -0.11643287f;
			float a9 = 0.05265332f;
			float a11 = -0.0117212f;
			float xSquared = x * x;
			return x * (a1 + xSquared * (a3 + xSquared * (a5 + xSquared * (a7 + xSquared * (a9 + xSquared * a11)))));
		}

		/// <summary>
		/// Parabola fit for sin on [-π, π]. It wraps only once, so inputs must lie within one
		/// period of that range. At π/2 it gives 2.0 - 1.0 = 1.0; at π/4 it gives 1.0 - 0.25 = 0.75
		/// rather than 0.707.
		/// </summary>
		private static float ApproxSin(float x)
		{
			if (x < -3.1415927f)
			{
				x += 6.2831855f;
			}
			else if (x > 3.1415927f)
			{
				x -= 6.2831855f;
			}
			if (x < 0f)
			{
				return 1.2732395f * x + 0.4052847f * x * x;
			}
			return 1.2732395f * x - 0.4052847f * x * x;
		}

		/// <summary>
		/// Computes cos(x) as sin(x + π/2). The extra wrap keeps the shifted value from exceeding
		/// 2π before ApproxSin wraps again.
		/// </summary>
		private static float ApproxCos(float x)
		{
			x += 1.5707964f;
			if (x > 6.2831855f)
			{
				x -= 6.2831855f;
			}
			return ApproxSin(x);
		}

		/// <summary>
		/// Job shell that calls one tile's ProcessChunks through a function pointer, passing a
		/// stripe index from 0 to 2.
		/// </summary>
		private struct ProcessTerrainChunks : IJob
		{
			private FunctionPointerPip<Action<int>> functionPtr;

			private int jobIndex;

			public ProcessTerrainChunks(FunctionPointerHelper<Action<int>> ProcessTerrainChunksPtr, int jobIndex)
			{
				functionPtr = ProcessTerrainChunksPtr.PointerPip;
				this.jobIndex = jobIndex;
			}

			public void Execute()
			{
				functionPtr.GetDelegate()(jobIndex);
			}
		}

		/// <summary>
		/// Job shell that runs the generator's FinalizeChunks once all of its dependencies finish.
		/// </summary>
		private struct FinalizeTerrainChunks : IJob
		{
			private FunctionPointerPip<Action> functionPtr;

			public FinalizeTerrainChunks(FunctionPointerHelper<Action> jobPtr)
			{
				functionPtr = jobPtr.PointerPip;
			}

			public void Execute()
			{
				functionPtr.GetDelegate()();
			}
		}

		public partial struct Tile
		{
			/// <summary>
			/// 8×8 chunk columns of heights and terrain types for the tile, indexed x*8+z as
			/// GetChunk computes.
			/// </summary>
			public TileHeightMap HeightMap;

			/// <summary>
			/// Trees, leaves and ores stamped over the height-derived blocks, grouped by chunk
			/// column.
			/// </summary>
			public PostProcessBlocks PostBlocks;

			/// <summary>
			/// FillChunk treats chunks above the larger of this value and the water level as empty,
			/// and chunks whose top is below MinRelevantHeight as solid dark stone.
			/// </summary>
			public ushort MaxRelevantHeight;

			public ushort MinRelevantHeight;

			public ref TileHeightMapChunk GetChunk(Vector3Int chunkPosition)
			{
				// Reduces any world or meta-local coordinate to the tile: & 0x7F keeps 0..127 and
				// >> 4 gives the chunk column 0..7. Example: x 2200 and z 2110 give 24 and 62, so
				// columns 1 and 3 and index 11.
				int2 chunkCoords = (math.int2(chunkPosition.x, chunkPosition.z) & 0x7F) >> 4;
				return ref HeightMap.Chunks.GetRef(chunkCoords.x * 8 + chunkCoords.y);
			}

			public ref TileHeightMapChunk GetChunk(int x, int z)
			{
				int2 chunkCoords = (math.int2(x, z) & 0x7F) >> 4;
				return ref HeightMap.Chunks.GetRef(chunkCoords.x * 8 + chunkCoords.y);
			}

			public void Dispose()
			{
				HeightMap.Dispose();
				PostBlocks.Dispose();
			}

			[BurstCompile(OptimizeFor = OptimizeFor.Performance)]
			public partial struct Generator : IJob
			{
				/// <summary>
				/// Meta tile data read by every tile job of that meta tile; the meta tile's
				/// generator job is a scheduling dependency of each of them.
				/// </summary>
				public UnsafeReference<MetaTile, UnsafePersistentAllocator> MetaTile;

				public UnsafeReference<Tile, UnsafePersistentAllocator> Tile;

				public TileLocation Position;

				public MetaTileLocation MetaPosition;

				public int Seed;

				public TerrainBlockTypes BlockTypes;

				public ProfilerMarker SampleDrawMainIsland;

				public ProfilerMarker SampleDrawRivers;

				public ProfilerMarker SampleDrawHills;

				public ProfilerMarker SampleDrawHeaths;

				public ProfilerMarker SampleDrawFen;

				public ProfilerMarker SampleDrawTrees;

				public ProfilerMarker SampleDrawPostprocess;

				public ProfilerMarker SampleDrawOres;

				public ProfilerMarker SampleDrawBigTrees;

				/// <summary>
				/// The 0..1 temperature maps onto the -10..34 scale used by the biome thresholds
				/// below. For example, 7 on that scale is unlerp(-10, 34, 7) = 17/44 ≈ 0.386.
				/// </summary>
				private const float TEMP_MIN = -10f;

				private const float TEMP_MAX = 34f;

				/// <summary>
				/// Tree masks below these values rule out temperate and tropic trees (-0.7) and
				/// taiga (-0.6).
				/// </summary>
				private const float MASK_MIN_FOR_TEMPERATE_TREE = -0.7f;

				private const float MASK_MIN_FOR_TAIGA = -0.6f;

				/// <summary>
				/// Order matters. The island base sets every height and clears terrain types, each
				/// feature then blends over it, and spawn flattening runs after the features so the
				/// spawn square stays at least at base height. ResolveTrees also writes the climate
				/// terrain types that FillChunk reads later.
				/// </summary>
				public void Execute()
				{
					ref Tile tile = ref Tile.GetRef();
					// The heightmap and post blocks are allocated on each run. The Tile memory
					// itself was allocated uninitialized by TileTracker.New.
					tile.HeightMap = TileHeightMap.New();
					tile.PostBlocks = PostProcessBlocks.New();
					ref MetaTile metaTile = ref MetaTile.GetRef();
					TerrainGenerator2.MetaTile.FeatureMainIsland.Draw(ref metaTile, Position.ToMetaTileLocalPosition(), ref tile.HeightMap);
					for (int i = 0; i < metaTile.Fens.Count; i++)
					{
						metaTile.Fens.GetRef(i).OverlapDraw(ref metaTile, Position, ref tile.HeightMap);
					}
					// Scratch buffer sized to the maximum node count per river segment. It is
					// reused for every segment and freed before the hills are drawn.
					UnsafeNativeArray<float2, UnsafePersistentAllocator> RiverNodePositions = new UnsafeNativeArray<float2, UnsafePersistentAllocator>(23, NativeArrayOptions.UninitializedMemory);
					for (int j = 0; j < metaTile.Rivers.Count; j++)
					{
						metaTile.Rivers.GetRef(j).OverlapDraw(Position, ref tile.HeightMap, ref RiverNodePositions);
					}
					RiverNodePositions.Dispose();
					for (int k = 0; k < metaTile.Hills.Length; k++)
					{
						metaTile.Hills.GetRef(k).OverlapDraw(ref metaTile, Position, ref tile.HeightMap);
					}
					for (int l = 0; l < metaTile.Heaths.Count; l++)
					{
						metaTile.Heaths.GetRef(l).OverlapDraw(ref metaTile, Position, ref tile.HeightMap);
					}
					FlattenSpawn(Position, ref tile);
					ResolveTrees(Position, Seed, ref BlockTypes, ref tile.HeightMap, ref tile.PostBlocks, ref metaTile);
					ResolveOres(Position, Seed, ref BlockTypes, ref tile.HeightMap, ref tile.PostBlocks);
					ResolveBigTrees(Position.ToMetaTileLocalPosition(), ref BlockTypes, ref tile, ref tile.PostBlocks, ref metaTile, Seed);
					ProcessHeightBounds(ref tile);
				}

				/// <summary>
				/// Only the tile whose meta-local origin is 2048,2048 contains the spawn square.
				/// Columns 32..95 on both axes are raised toward at least base height by an S-curve
				/// of their Chebyshev distance from the 56..72 square: full at distance 0 and none
				/// from 15 on. Heights above base are kept, so terrain here is never lowered.
				/// </summary>
				private static void FlattenSpawn(TileLocation position, ref Tile tile)
				{
					if (math.any(2048 != position.ToMetaTileLocalPosition().Value))
					{
						return;
					}
					int spawnAreaMin = 32;
					int spawnAreaMax = 80;
					for (int i = spawnAreaMin; i <= spawnAreaMax; i += 16)
					{
						for (int j = spawnAreaMin; j <= spawnAreaMax; j += 16)
						{
							ref TileHeightMapChunk chunk = ref tile.GetChunk(i, j);
							for (int k = 0; k < 16; k++)
							{
								for (int l = 0; l < 16; l++)
								{
									int x = i + k;
									int z = j + l;
									// Distance outside the square along one axis: x 40 gives 16, x
									// 60 gives 0 and x 80 gives 8.
									int distX = ((x >= 56) ? ((x <= 72) ? 0 : (x - 72)) : (56 - x));
									int distZ = ((z >= 56) ? ((z <= 72) ? 0 : (z - 72)) : (56 - z));
									int dist = ((distX <= distZ) ? distZ : distX);
									ref float heightRef = ref chunk.GetHeight(chunk.GetIndex(k, l));
									float raisedHeight = math.max(166f, heightRef);
									float blend = Welremex.Math.SCurvePow3(math.saturate((float)(-dist + 15) / 15f));
									heightRef = math.lerp(heightRef, raisedHeight, blend);
								}
							}
						}
					}
				}

				/// <summary>
				/// Gives every column of the tile one deep ore block and, on feature terrain,
				/// possibly a second. The low 10 bits of one draw pick clay (0..254), copper
				/// (255..764) or iron (765..1023). Each choice comes with a depth of 15/16 or 22/23
				/// below the block above the surface.
				/// </summary>
				private static void ResolveOres(TileLocation tilePos, int seed, ref TerrainBlockTypes types, ref TileHeightMap heightMap, ref PostProcessBlocks postBlocks)
				{
					// A separate salt keeps ore placement independent of the tree stream for the
					// same tile.
					Random random = SetupRandom(tilePos.Value, 9139583, seed);
					ref UnsafeNativeArray<TileHeightMapChunk, UnsafePersistentAllocator> chunks = ref heightMap.Chunks;
					int chunkIndex = -1;
					for (int i = 0; i < 128; i += 16)
					{
						for (int j = 0; j < 128; j += 16)
						{
							chunkIndex++;
							ref TileHeightMapChunk chunk = ref chunks.GetRef(chunkIndex);
							int2 key = math.int2(i, j);
							// Columns are keyed by their tile-local chunk origin, the same key
							// that AddBlock and FillChunk use.
							if (!postBlocks.PerColumnBlocks.TryFindInternalEntryIndex(key, out var index))
							{
								PostProcessColumn newColumn = new PostProcessColumn(286);
								index = postBlocks.PerColumnBlocks.InsertNewInline(ref key, ref newColumn);
							}
							ref PostProcessColumn column = ref postBlocks.PerColumnBlocks.GetInternalValueRef(index);
							for (int k = 0; k < 16; k++)
							{
								for (int l = 0; l < 16; l++)
								{
									int cellIndex = chunk.GetIndex(k, l);
									ref byte terrainTypeRef = ref chunk.GetTerrainType(cellIndex);
									// surfaceY is the first block above the rounded surface, so
									// depth 15 places the ore 14 blocks under the surface block.
									int surfaceY = (int)(chunk.GetHeight(cellIndex) + 0.5f) + 1;
									uint randomBits = random.NextUInt();
									uint oreRoll = randomBits & 0x3FF;
									ushort blockType;
									int depth;
									if (oreRoll < 255)
									{
										blockType = types.infiniteclay;
										depth = ((oreRoll < 123) ? 15 : 16);
									}
									else if (oreRoll < 765)
									{
										blockType = types.infinitecopper;
										depth = ((oreRoll < 510) ? 15 : 16);
									}
									else
									{
										blockType = types.infiniteiron;
										depth = ((oreRoll < 888) ? 22 : 23);
									}
									column.Add(k, surfaceY - depth, l, blockType);
									// Types 0 to 6 are climate terrain and get no second ore.
									if (terrainTypeRef <= 6)
									{
										continue;
									}
									// Second 10-bit roll. Hills (7) get tin below 204 or gold from
									// 204 to 407; fens (11) get lead from 204 to 407; heaths (8 to
									// 10) get sulfur below 204. About one hill column in five
									// therefore gets tin.
									oreRoll = (randomBits & 0xFFC00) >> 10;
									switch (terrainTypeRef)
									{
									case 7:
										if (oreRoll < 204)
										{
											blockType = types.infinitetin;
											depth = ((oreRoll < 102) ? 22 : 23);
											column.Add(k, surfaceY - depth, l, blockType);
											continue;
										}
										if (oreRoll >= 408)
										{
											continue;
										}
										blockType = types.infinitegold;
										depth = ((oreRoll < 306) ? 29 : 30);
										column.Add(k, surfaceY - depth, l, blockType);
										continue;
									case 11:
										if (oreRoll < 204 || oreRoll >= 408)
										{
											continue;
										}
										blockType = types.infinitelead;
										depth = ((oreRoll < 102) ? 22 : 23);
										column.Add(k, surfaceY - depth, l, blockType);
										continue;
									case 8:
									case 9:
									case 10:
										break;
									default:
										continue;
									}
									if (oreRoll < 204)
									{
										blockType = types.infinitesulfur;
										depth = ((oreRoll < 102) ? 29 : 30);
										column.Add(k, surfaceY - depth, l, blockType);
									}
								}
							}
						}
					}
				}

				/// <summary>
				/// Draws only the big trees whose trunk column lies inside this tile. Around each
				/// trunk, within BottomRadius + 10 and clipped to the tile, it places coal (rolls
				/// below 409) or zinc (409 to 817) 22 or 23 below the surface; other rolls leave
				/// the column empty.
				/// </summary>
				private static void ResolveBigTrees(MetaTileLocalPosition tilePos, ref TerrainBlockTypes types, ref Tile tile, ref PostProcessBlocks postBlocks, ref MetaTile metaTile, int seed)
				{
					for (int i = 0; i < metaTile.BigTrees.Count; i++)
					{
						ref MetaTile.FeatureBigTree bigTree = ref metaTile.BigTrees.GetRef(i);
						if (math.any(bigTree.Position < tilePos.Value | bigTree.Position >= tilePos.Value + 128))
						{
							continue;
						}
						// & -16 and & 0xF split the meta-local position into chunk and in-chunk
						// parts. GetChunk masks the chunk part down to this tile.
						int2 treeChunkPos = bigTree.Position & -16;
						int2 treeLocalPos = bigTree.Position & 0xF;
						ref TileHeightMapChunk treeChunk = ref tile.GetChunk(treeChunkPos.x, treeChunkPos.y);
						float height = treeChunk.GetHeight(treeChunk.GetIndex(treeLocalPos.x, treeLocalPos.y));
						bigTree.Draw(tilePos, ref postBlocks, (int)(height + 0.5f), types.logTemperate);
						// Salt 7127 * i gives each tree index its own stream; index 0 uses salt 0.
						Random random = SetupRandom(tilePos.Value, 7127 * i, seed);
						int oreRadius = (int)(bigTree.BottomRadius + 0.5f) + 10;
						// Tile-local bounds of the ore square. Example: a tree at tile-local 5
						// with BottomRadius 3 gets radius 13, so the minimum clamps to 0 and the
						// maximum is 18.
						int2 areaMin = math.max(bigTree.Position - oreRadius - tilePos.Value, (int2)0);
						int2 areaMax = math.min(bigTree.Position + oreRadius - tilePos.Value, (int2)127);
						int2 chunkMin = areaMin & -16;
						int2 chunkMax = areaMax & -16;
						for (int j = chunkMin.x; j <= chunkMax.x; j += 16)
						{
							for (int k = chunkMin.y; k <= chunkMax.y; k += 16)
							{
								int2 chunkOrigin = math.int2(j, k);
								ref TileHeightMapChunk chunk = ref tile.GetChunk(j, k);
								int2 localMin = math.max(chunkOrigin, areaMin) - chunkOrigin;
								// The square's overlap with this chunk, in chunk-local
								// coordinates.
								int2 localMax = math.min(chunkOrigin + 16 - 1, areaMax) - chunkOrigin;
								if (!postBlocks.PerColumnBlocks.TryFindInternalEntryIndex(chunkOrigin, out var index))
								{
									PostProcessColumn newColumn = new PostProcessColumn(286);
									index = postBlocks.PerColumnBlocks.InsertNewInline(ref chunkOrigin, ref newColumn);
								}
								ref PostProcessColumn column = ref postBlocks.PerColumnBlocks.GetInternalValueRef(index);
								for (int l = localMin.x; l <= localMax.x; l++)
								{
									for (int m = localMin.y; m <= localMax.y; m++)
									{
										uint oreRoll = random.NextUInt() & 0x3FF;
										int depth;
										ushort blockType;
										if (oreRoll < 409)
										{
											blockType = types.infinitecoal;
											depth = ((oreRoll < 205) ? 22 : 23);
										}
										else
										{
											if (oreRoll >= 818)
											{
												continue;
											}
											blockType = types.infinitezinc;
											depth = ((oreRoll < 614) ? 22 : 23);
										}
										int surfaceY = (int)(chunk.GetHeight(chunk.GetIndex(l, m)) + 0.5f) + 1;
										column.Add(l, surfaceY - depth, m, blockType);
									}
								}
							}
						}
					}
				}

				/// <summary>
				/// Walks all 16,384 columns in chunk order with one salted stream, so a tile always
				/// places the same trees. Hill columns and columns whose rounded surface is at or
				/// below the water level are skipped. Heath sand and purple heath get palms or
				/// bushes; every other type goes through the climate tree rules.
				/// </summary>
				private static void ResolveTrees(TileLocation tilePos, int seed, ref TerrainBlockTypes types, ref TileHeightMap heightMap, ref PostProcessBlocks postBlocks, ref MetaTile metaTile)
				{
					Random tileRand = SetupRandom(tilePos.Value, 8459189, seed);
					ref UnsafeNativeArray<TileHeightMapChunk, UnsafePersistentAllocator> chunks = ref heightMap.Chunks;
					int chunkIndex = -1;
					int cX = 0;
					while (cX < 128)
					{
						int cY = 0;
						while (cY < 128)
						{
							chunkIndex++;
							ref TileHeightMapChunk chunk = ref chunks.GetRef(chunkIndex);
							// Meta-local chunk origin, so that noise lookups line up across tile
							// borders.
							int2 chunkPosMetaLocal = tilePos.ToMetaTileLocalPosition().Value + math.int2(cX, cY);
							for (int x = 0; x < 16; x++)
							{
								for (int z = 0; z < 16; z++)
								{
									int index = chunk.GetIndex(x, z);
									ref byte terrainTypeRef = ref chunk.GetTerrainType(index);
									if (terrainTypeRef == 7)
									{
										continue;
									}
									float height = chunk.GetHeight(index);
									int baseY = (int)(height + 0.5f);
									if (baseY <= 164)
									{
										continue;
									}
									switch (terrainTypeRef)
									{
									case 8:
									case 10:
										TryAddPalmTree(ref metaTile, ref types, ref postBlocks, ref tileRand, cX, cY, chunkPosMetaLocal, x, z, baseY, height);
										break;
									default:
										TryAddNormalTree(ref metaTile, ref terrainTypeRef, ref types, ref postBlocks, ref tileRand, cX, cY, chunkPosMetaLocal, x, z, baseY, height);
										break;
									}
								}
							}
							cY += 16;
						}
						cX += 16;
					}
				}

				/// <summary>
				/// Samples domain-warped noise at a meta-local position, so the result is the same
				/// wherever that point is queried. Temperature and moisture come from noise
				/// remapped to 0.4..1.05, or fixed values on heath grass (9) and fen (11). Both
				/// then drop with height above base: at height 186, moisture loses (20 - 10) *
				/// 0.008 = 0.08 and temperature 20 * 0.008 = 0.16, and both are clamped to 0..1.
				/// </summary>
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				[BurstCompile]
				public static void GetFoliageData(ref MetaTile metaTile, ref TerrainBlockTypes types, in int2 position, float height, byte terrainType, out float temperature, out float moisture, out ushort temperateLeavesType, out float treeMask)
				{
					float4 warpNoise = MathNoise.snoise4x((Unity.Mathematics.float2)position * 0.003f + metaTile.RandomOffset1.xy, (Unity.Mathematics.float2)position * 0.003f + metaTile.RandomOffset1.yz, (Unity.Mathematics.float2)position * 0.003f + metaTile.RandomOffset1.zw, (Unity.Mathematics.float2)position * 0.001f + metaTile.RandomOffset1.wx);
					float4 climateNoise = MathNoise.snoise4x((position + warpNoise.xy * 50f) * 0.0003f + metaTile.RandomOffset2.xy, (position + warpNoise.xz * 50f) * 0.0003f + metaTile.RandomOffset2.yz, (position + warpNoise.yx * 50f) * 0.003f + metaTile.RandomOffset2.zw, (position + warpNoise.zy * 50f) * 0.003f + metaTile.RandomOffset2.wx);
					if (terrainType == 9)
					{
						moisture = 0.6f;
						temperature = 0.7f;
					}
					else if (terrainType == 11)
					{
						moisture = 0.6f;
						temperature = 0.5f;
					}
					else
					{
						temperature = math.remap(-1f, 1f, 0.4f, 1.05f, climateNoise.x);
						moisture = math.remap(-1f, 1f, 0.4f, 1.05f, climateNoise.y);
					}
					treeMask = climateNoise.z;
					float heightAboveDefault = height - 166f;
					moisture = math.saturate(moisture - (heightAboveDefault - 10f) * 0.008f);
					temperature = math.saturate(temperature - heightAboveDefault * 0.008f);
					float treeChoice = warpNoise.w * 0.8f + climateNoise.w * 0.2f;
					temperateLeavesType = GetTemperateTreeType(treeChoice, position, ref types);
				}

				/// <summary>
				/// Heath grass and fen keep their types. Temperature at or below unlerp(-10, 34,
				/// -4) ≈ 0.136 becomes arctic (5). Otherwise both values are mapped to 0.5..1 and
				/// multiplied: temperature 0.6 and moisture 0.4 give 0.8 * 0.7 = 0.56, which falls
				/// in the 0.5..0.7 band, type 2. Desert (6) is never produced here.
				/// </summary>
				public static void ResolveTerrainType(float temperature, float moisture, ref byte terrainType)
				{
					if (terrainType == 9)
					{
						return;
					}
					if (terrainType == 11)
					{
						return;
					}
					if (temperature <= math.unlerp(-10f, 34f, -4f))
					{
						terrainType = 5;
						return;
					}
					float lushness = math.remap(0f, 1f, 0.5f, 1f, temperature) * math.remap(0f, 1f, 0.5f, 1f, moisture);
					if (lushness < 0.5f)
					{
						terrainType = 1;
					}
					else if (lushness < 0.7f)
					{
						terrainType = 2;
					}
					else if (lushness < 0.85f)
					{
						terrainType = 3;
					}
					else
					{
						terrainType = 4;
					}
				}

				/// <summary>
				/// Admits temperatures from unlerp(-10, 34, 25) ≈ 0.795 up to unlerp(-10, 34, 40) ≈
				/// 1.136. Because GetFoliageData clamps temperature to 1, values from there never
				/// reach the upper limit. rescaledTemperature runs from -1 to 1 across the band.
				/// </summary>
				public static bool CanBeTropic(float temperature, float treemask, out float rescaledTemperature)
				{
					rescaledTemperature = 0f;
					if (treemask < -0.7f)
					{
						return false;
					}
					float minTemperature = math.unlerp(-10f, 34f, 25f);
					float maxTemperature = math.unlerp(-10f, 34f, 40f);
					if (temperature < minTemperature || temperature >= maxTemperature)
					{
						return false;
					}
					rescaledTemperature = math.remap(minTemperature, maxTemperature, -1f, 1f, temperature);
					return true;
				}

				/// <summary>
				/// The three TryAdd methods share treeRoll: a type that fails subtracts its chance,
				/// so the chances form consecutive bands on one roll. Chance is (moisture - 0.25) *
				/// 4/3 * (1 - |rescaled|) * 0.07 * treeScale, so moisture 1 at the band middle
				/// gives 0.07. Height averages two draws in 2..2 + 20 * moisture and is scaled down
				/// for treeMask below 0.3, reaching 0 at -0.7.
				/// </summary>
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public static bool TryAddTropic(float temperature, float moisture, ref Random rand, float treemask, ref float treeRoll, float treeScale, out float height, out float treeChance)
				{
					height = 0f;
					if (!CanBeTropic(temperature, treemask, out var rescaledTemperature))
					{
						treeChance = 0f;
						return false;
					}
					rescaledTemperature = 1f - math.abs(rescaledTemperature);
					float moistureFactor = (moisture - 0.25f) * 1.3333334f;
					float temperatureFactor = rescaledTemperature * 0.07f;
					treeChance = moistureFactor * temperatureFactor * treeScale;
					if (treeChance < treeRoll)
					{
						treeRoll -= treeChance;
						return false;
					}
					float maskScale = ((!(treemask > 0.3f)) ? math.remap(-0.7f, 0.3f, 0f, 1f, treemask) : 1f);
					float minHeight = 2f;
					float maxHeight = 2f + moisture * 20f;
					height = 0.5f * (rand.NextFloat(minHeight, maxHeight) + rand.NextFloat(minHeight, maxHeight)) * maskScale * treeScale;
					return true;
				}

				/// <summary>
				/// Band from unlerp(-10, 34, 7) ≈ 0.386 to unlerp(-10, 34, 30) ≈ 0.909, with the
				/// same mask cutoff as tropic.
				/// </summary>
				public static bool CanBeTemperate(float treemask, float temperature, out float rescaledTemperature)
				{
					rescaledTemperature = 0f;
					if (treemask < -0.7f)
					{
						return false;
					}
					float minTemperature = math.unlerp(-10f, 34f, 7f);
					float maxTemperature = math.unlerp(-10f, 34f, 30f);
					if (temperature < minTemperature || temperature >= maxTemperature)
					{
						return false;
					}
					rescaledTemperature = math.remap(minTemperature, maxTemperature, -1f, 1f, temperature);
					return true;
				}

				/// <summary>
				/// Same shape as TryAddTropic with factor 0.04, heights up to 2 + 12 * moisture,
				/// and a mask ramp that reaches full scale at 0. Moisture 0.7 at the band middle
				/// gives 0.45 * 4/3 * 0.04 = 0.024.
				/// </summary>
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public static bool TryAddTemperate(float temperature, float moisture, ref Random rand, float treemask, ref float treeRoll, float treeScale, out float height, out float treeChance)
				{
					height = 0f;
					if (!CanBeTemperate(treemask, temperature, out var rescaledTemperature))
					{
						treeChance = 0f;
						return false;
					}
					rescaledTemperature = 1f - math.abs(rescaledTemperature);
					float moistureFactor = (moisture - 0.25f) * 1.3333334f;
					float temperatureFactor = rescaledTemperature * 0.04f;
					treeChance = moistureFactor * temperatureFactor * treeScale;
					if (treeRoll > treeChance)
					{
						treeRoll -= treeChance;
						return false;
					}
					float maskScale = ((!(treemask > 0f)) ? math.remap(-0.7f, 0f, 0f, 1f, treemask) : 1f);
					float minHeight = 2f;
					float maxHeight = 2f + moisture * 12f;
					height = 0.5f * (rand.NextFloat(minHeight, maxHeight) + rand.NextFloat(minHeight, maxHeight)) * maskScale * treeScale;
					return true;
				}

				/// <summary>
				/// roll is a 0..1 value from the position hash, so a position always gets the same
				/// leaves. Below -0.8, cherry's chance runs from 0.9 at -1 to 0.3 at -0.8. From
				/// -0.8 to 0, the light and dark thresholds always sum to 0.5. From 0 to 0.8, dark
				/// and light get equal shares shrinking from 0.2 each to 0. Above 0.8, orange, red
				/// and yellow each get up to 0.3. Any remaining roll gives plain temperate leaves.
				/// </summary>
				public static ushort GetTemperateTreeType(float treechoice, int2 position, ref TerrainBlockTypes types)
				{
					float roll = (float)(math.hash(position) & 0xFFFFFF) / 1.6777215E+07f;
					if (treechoice < -0.8f)
					{
						float cherryChance = (1f - math.unlerp(-1f, -0.8f, treechoice)) * 0.6f + 0.3f;
						if (roll < cherryChance)
						{
							return types.leavesCherry;
						}
					}
					else if (treechoice < 0f)
					{
						float threshold = (0f - treechoice) * 0.3f + 0.1f;
						if (roll < threshold)
						{
							return types.leavesTemperateLight;
						}
						threshold += (treechoice + 1f) * 0.3f + 0.1f;
						if (roll < threshold)
						{
							return types.leavesTemperateDark;
						}
					}
					else if (treechoice <= 0.8f)
					{
						float darkChance = 0.2f - math.unlerp(0f, 0.8f, treechoice) * 0.2f;
						if (roll < darkChance)
						{
							return types.leavesTemperateDark;
						}
						if (roll < darkChance + darkChance)
						{
							return types.leavesTemperateLight;
						}
					}
					else
					{
						float fallChance = math.unlerp(0.8f, 1f, treechoice) * 0.3f;
						if (roll < fallChance)
						{
							return types.leavesTemperateOrange;
						}
						if (roll < fallChance + fallChance)
						{
							return types.leavesTemperateRed;
						}
						if (roll < fallChance + fallChance + fallChance)
						{
							return types.leavesTemperateYellow;
						}
					}
					return types.leavesTemperate;
				}

				/// <summary>
				/// Band from unlerp(-10, 34, -5) ≈ 0.114 to exactly 0.5 at 12, with the looser mask
				/// cutoff of -0.6.
				/// </summary>
				public static bool CanBeTaiga(float temperature, float treemask, out float rescaledTemperature)
				{
					rescaledTemperature = 0f;
					if (treemask < -0.6f)
					{
						return false;
					}
					float minTemperature = math.unlerp(-10f, 34f, -5f);
					float maxTemperature = math.unlerp(-10f, 34f, 12f);
					if (temperature < minTemperature || temperature >= maxTemperature)
					{
						return false;
					}
					rescaledTemperature = math.remap(minTemperature, maxTemperature, -1f, 1f, temperature);
					return true;
				}

				/// <summary>
				/// Factor 0.03 and a mask ramp from -0.6 to 0.2; otherwise the same as
				/// TryAddTemperate.
				/// </summary>
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				public static bool TryAddTaiga(float temperature, float moisture, ref Random rand, float treemask, ref float treeRoll, float treeScale, out float height, out float chanceTree)
				{
					height = 0f;
					if (!CanBeTaiga(temperature, treemask, out var rescaledTemperature))
					{
						chanceTree = 0f;
						return false;
					}
					rescaledTemperature = 1f - math.abs(rescaledTemperature);
					float moistureFactor = (moisture - 0.25f) * 1.3333334f;
					float temperatureFactor = rescaledTemperature * 0.03f;
					chanceTree = moistureFactor * temperatureFactor * treeScale;
					if (chanceTree < treeRoll)
					{
						treeRoll -= chanceTree;
						return false;
					}
					float maskScale = ((!(treemask > 0.2f)) ? math.remap(-0.6f, 0.2f, 0f, 1f, treemask) : 1f);
					float minHeight = 2f;
					float maxHeight = 2f + moisture * 12f;
					height = 0.5f * (rand.NextFloat(minHeight, maxHeight) + rand.NextFloat(minHeight, maxHeight)) * maskScale * treeScale;
					return true;
				}

				/// <summary>
				/// Noise sets odds out of 4096: trees get 40 or 6 where noise.x is not negative,
				/// bushes get 500 or 4 where noise.y is at least 0.5, and the higher value applies
				/// where noise.z is high. From the tree draw, bits 12..15 pick leaves (light for
				/// 0–1, dark for 2–3, plain for the other twelve) and bits 16..21 set the height
				/// 3.5 + 5 * n / 63, from 3.5 to 8.5. A separate draw places the bush, so a column
				/// can get both.
				/// </summary>
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				internal static void TryAddPalmTree(ref MetaTile metaTile, ref TerrainBlockTypes types, ref PostProcessBlocks postBlocks, ref Random tileRand, int cX, int cY, int2 chunkPosMetaLocal, int x, int z, int baseY, float height)
				{
					Unity.Mathematics.float2 metaLocalPos = chunkPosMetaLocal + math.int2(x, z);
					float4 noise = MathNoise.snoise4x(metaLocalPos * 0.005f + metaTile.RandomOffset8.xy, metaLocalPos * 0.01f + metaTile.RandomOffset8.yz, metaLocalPos * 0.1f + metaTile.RandomOffset8.zw, default(Unity.Mathematics.float2));
					int tileX = cX + x;
					int tileZ = cY + z;
					// The tree base is tile-local and one block above the rounded surface block.
					int3 treeBase = math.int3(tileX, baseY + 1, tileZ);
					int treeOdds = 0;
					int bushOdds = 0;
					if (noise.x >= 0f)
					{
						treeOdds = ((noise.z > 0.7f) ? 40 : 6);
					}
					if (noise.y >= 0.5f)
					{
						bushOdds = ((noise.z > 0.5f) ? 500 : 4);
					}
					uint randomBits = tileRand.NextUInt();
					if ((int)(randomBits & 0xFFF) < treeOdds)
					{
						randomBits >>= 12;
						ushort leavesType = ((randomBits & 0xF) switch
						{
							0u => types.leavesTemperateLight, 
							1u => types.leavesTemperateLight, 
							2u => types.leavesTemperateDark, 
							3u => types.leavesTemperateDark, 
							_ => types.leavesTemperate, 
						});
						randomBits >>= 4;
						float treeHeight = (float)(randomBits & 0x3F) * 0.015873017f * 5f + 3.5f;
						SpawnTemperate<PostProcessBlocks, FitCheck>(treeBase, ref postBlocks, types.logTemperate, leavesType, types.grassHeathPurple, treeHeight);
					}
					if ((int)(tileRand.NextUInt() & 0xFFF) < bushOdds)
					{
						postBlocks.AddBlock(treeBase, types.leavesTemperate);
					}
				}

				/// <summary>
				/// Sets the column's climate terrain type as a side effect. It then tries
				/// temperate, taiga and tropic in that order against one roll; the first that
				/// accepts decides, and a height under 1 block places nothing. Tropic trees are
				/// drawn with temperate logs and leaves.
				/// </summary>
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				internal static void TryAddNormalTree(ref MetaTile metaTile, ref byte terrainType, ref TerrainBlockTypes types, ref PostProcessBlocks postBlocks, ref Random tileRand, int cX, int cY, int2 chunkPosMetaLocal, int x, int z, int baseY, float height)
				{
					GetFoliageData(ref metaTile, ref types, chunkPosMetaLocal + math.int2(x, z), height, terrainType, out var temperature, out var moisture, out var temperateLeavesType, out var treeMask);
					ResolveTerrainType(temperature, moisture, ref terrainType);
					float treeRoll = tileRand.NextFloat();
					float treeScale = 1f;
					float heightAboveWater = height + 1.5f - 164f;
					if (heightAboveWater >= 0f && heightAboveWater < 1.5f)
					{
						treeScale = (1.5f - heightAboveWater) * 0.6666667f;
					}
					int tileX = cX + x;
					int tileZ = cY + z;
					int3 treeBase = math.int3(tileX, baseY + 1, tileZ);
					if (TryAddTemperate(temperature, moisture, ref tileRand, treeMask, ref treeRoll, treeScale, out var temperateHeight, out var _))
					{
						if (temperateHeight >= 1f)
						{
							SpawnTemperate<PostProcessBlocks, FitCheck>(treeBase, ref postBlocks, types.logTemperate, temperateLeavesType, types.berryBush, temperateHeight);
						}
					}
					else if (TryAddTaiga(temperature, moisture, ref tileRand, treeMask, ref treeRoll, treeScale, out var taigaHeight, out var _))
					{
						if (taigaHeight >= 1f)
						{
							SpawnTaiga<PostProcessBlocks, FitCheck>(treeBase, ref postBlocks, types.logTaiga, types.leavesTaiga, taigaHeight);
						}
					}
					else if (TryAddTropic(temperature, moisture, ref tileRand, treeMask, ref treeRoll, treeScale, out var tropicHeight, out var _) && tropicHeight >= 1f)
					{
						SpawnTemperate<PostProcessBlocks, FitCheck>(treeBase, ref postBlocks, types.logTemperate, temperateLeavesType, types.berryBush, tropicHeight);
					}
				}

				/// <summary>
				/// True when a tree of the given radius fits inside the 128-wide tile with a
				/// margin. Radius 2 accepts 3..124 on both axes.
				/// </summary>
				public struct FitCheck : IFitCheck
				{
					public bool Fits(int2 p, int treeradius)
					{
						return math.all(p > treeradius & p < 128 - (treeradius + 1));
					}
				}

				/// <summary>
				/// Accepts every position.
				/// </summary>
				public struct FitCheckDummy : IFitCheck
				{
					public bool Fits(int2 p, int treeradius)
					{
						return true;
					}
				}

				public interface IFitCheck
				{
					bool Fits(int2 p, int treeradius);
				}
			}
		}

		/// <summary>
		/// Block writers that stamp single blocks, vertical pillars and flat discs. Disc shapes
		/// come from one shared offset table.
		/// </summary>
		public interface IEditCache
		{
			protected struct CirclePoint
			{
				public int3 Offset;

				public float Radius;

				public CirclePoint(int3 offset, float radius)
				{
					Offset = offset;
					Radius = radius;
				}
			}

			/// <summary>
			/// Largest radius in CirclePoints; asking for more adds no further blocks.
			/// </summary>
			public const float MAX_CIRCLE_RADIUS = 3.3f;

			protected static readonly CirclePoint[] CirclePoints;

			void AddBlockCircle(int3 midpoint, float radius, ushort blockType);

			void AddBlockPillar(int3 pillarBase, int height, ushort blockType);

			void AddBlock(int3 v, ushort blockType);

			static IEditCache()
			{
				// 37 offsets in the xz plane, sorted by distance from the center. AddBlockCircle
				// stops at the first entry beyond the radius, so the order must stay ascending.
				// Radius 1 gives the center and 4 neighbors, 1.5 adds the diagonals for 9, and 3.3
				// uses all 37.
				CirclePoints = new CirclePoint[]
				{
					new CirclePoint(math.int3(0, 0, 0), 0.2f),
					new CirclePoint(math.int3(-1, 0, 0), 1f),
					new CirclePoint(math.int3(1, 0, 0), 1f),
					new CirclePoint(math.int3(0, 0, -1), 1f),
					new CirclePoint(math.int3(0, 0, 1), 1f),
					new CirclePoint(math.int3(-1, 0, -1), 1.41f),
					new CirclePoint(math.int3(-1, 0, 1), 1.41f),
					new CirclePoint(math.int3(1, 0, -1), 1.41f),
					new CirclePoint(math.int3(1, 0, 1), 1.41f),
					new CirclePoint(math.int3(-2, 0, 0), 2f),
					new CirclePoint(math.int3(2, 0, 0), 2f),
					new CirclePoint(math.int3(0, 0, -2), 2f),
					new CirclePoint(math.int3(0, 0, 2), 2f),
					new CirclePoint(math.int3(-2, 0, -1), 2.15f),
					new CirclePoint(math.int3(1, 0, -2), 2.15f),
					new CirclePoint(math.int3(2, 0, 1), 2.15f),
					new CirclePoint(math.int3(-1, 0, 2), 2.15f),
					new CirclePoint(math.int3(-2, 0, 1), 2.3f),
					new CirclePoint(math.int3(-1, 0, -2), 2.3f),
					new CirclePoint(math.int3(2, 0, -1), 2.3f),
					new CirclePoint(math.int3(1, 0, 2), 2.3f),
					new CirclePoint(math.int3(-2, 0, -2), 2.82f),
					new CirclePoint(math.int3(-2, 0, 2), 2.82f),
					new CirclePoint(math.int3(2, 0, -2), 2.82f),
					new CirclePoint(math.int3(2, 0, 2), 2.82f),
					new CirclePoint(math.int3(-3, 0, 0), 3f),
					new CirclePoint(math.int3(3, 0, 0), 3f),
					new CirclePoint(math.int3(0, 0, -3), 3f),
					new CirclePoint(math.int3(0, 0, 3), 3f),
					new CirclePoint(math.int3(-3, 0, -1), 3.15f),
					new CirclePoint(math.int3(1, 0, -3), 3.15f),
					new CirclePoint(math.int3(3, 0, 1), 3.15f),
					new CirclePoint(math.int3(-1, 0, 3), 3.15f),
					new CirclePoint(math.int3(-3, 0, 1), 3.3f),
					new CirclePoint(math.int3(-1, 0, -3), 3.3f),
					new CirclePoint(math.int3(3, 0, -1), 3.3f),
					new CirclePoint(math.int3(1, 0, 3), 3.3f)
				};
			}
		}

		/// <summary>
		/// Managed variant that records edits in a hashmap keyed by block position.
		/// </summary>
		public class PostProcessBlocksManaged : IEditCache
		{
			public Hashmap<int3, ushort> Edits = new Hashmap<int3, ushort>(10);

			public void AddBlockCircle(int3 midpoint, float radius, ushort blockType)
			{
				for (int i = 0; i < IEditCache.CirclePoints.Length; i++)
				{
					if (IEditCache.CirclePoints[i].Radius > radius)
					{
						break;
					}
					AddBlock(midpoint + IEditCache.CirclePoints[i].Offset, blockType);
				}
			}

			/// <summary>
			/// Places height blocks from the base upward; zero or negative height places nothing.
			/// </summary>
			public void AddBlockPillar(int3 pillarBase, int height, ushort blockType)
			{
				for (int i = 0; i < height; i++)
				{
					AddBlock(pillarBase + math.int3(0, i, 0), blockType);
				}
			}

			public void AddBlock(int3 v, ushort blockType)
			{
				Edits.Insert(v, blockType);
			}
		}

		/// <summary>
		/// Native edit cache usable inside jobs. It groups blocks by 16×16 column, keyed by the
		/// column's tile-local origin, so FillChunk fetches a single list per chunk.
		/// </summary>
		public struct PostProcessBlocks : IEditCache
		{
			public UnsafeNativeDictionary<int2, PostProcessColumn, UnsafeInt2Hasher, UnsafePersistentAllocator> PerColumnBlocks;

			public static PostProcessBlocks New()
			{
				return new PostProcessBlocks
				{
					PerColumnBlocks = new UnsafeNativeDictionary<int2, PostProcessColumn, UnsafeInt2Hasher, UnsafePersistentAllocator>(10)
				};
			}

			/// <summary>
			/// Each column owns its block list, so the lists are freed before the dictionary.
			/// </summary>
			public void Dispose()
			{
				UnsafeNativeDictionary<int2, PostProcessColumn, UnsafeInt2Hasher, UnsafePersistentAllocator>.EnumeratorRaw enumeratorRaw = PerColumnBlocks.GetEnumeratorRaw();
				while (enumeratorRaw.MoveNext())
				{
					enumeratorRaw.GetCurrentValue().Dispose();
				}
				PerColumnBlocks.Dispose();
			}

			public void AddBlockCircle(int3 midpoint, float radius, ushort blockType)
			{
				for (int i = 0; i < IEditCache.CirclePoints.Length; i++)
				{
					if (IEditCache.CirclePoints[i].Radius > radius)
					{
						break;
					}
					AddBlock(midpoint + IEditCache.CirclePoints[i].Offset, blockType);
				}
			}

			public void AddBlockPillar(int3 pillarBase, int height, ushort blockType)
			{
				for (int i = 0; i < height; i++)
				{
					AddBlock(pillarBase + math.int3(0, i, 0), blockType);
				}
			}

			/// <summary>
			/// Splits tile-local x and z into the column key (&amp; -16) and the 0..15 offset: x
			/// 37, z 5 gives key 32,0 and offset 5,5. Blocks are appended, never replaced, and
			/// FillChunk applies them in order, so a later block at the same cell wins.
			/// </summary>
			public void AddBlock(int3 v, ushort blockType)
			{
				int2 columnKey = v.xz & -16;
				int2 localPos = v.xz & 0xF;
				if (PerColumnBlocks.TryFindInternalEntryIndex(columnKey, out var index))
				{
					PerColumnBlocks.GetInternalValueRef(index).Add(localPos.x, v.y, localPos.y, blockType);
					return;
				}
				PostProcessColumn newColumn = new PostProcessColumn(localPos.x, v.y, localPos.y, blockType);
				PerColumnBlocks.InsertNewInline(ref columnKey, ref newColumn);
			}

			/// <summary>
			/// Linear scan of one column's list. Returns true when any entry matches the exact
			/// cell, whatever its type.
			/// </summary>
			public bool Exists(Vector3Int tileLocalBlockPos)
			{
				int2 key = math.int2(tileLocalBlockPos.x & -16, tileLocalBlockPos.z & -16);
				if (PerColumnBlocks.TryFindInternalEntryIndex(key, out var index))
				{
					ref PostProcessColumn column = ref PerColumnBlocks.GetInternalValueRef(index);
					int localX = tileLocalBlockPos.x & 0xF;
					int localZ = tileLocalBlockPos.z & 0xF;
					for (int i = 0; i < column.Blocks.Count; i++)
					{
						ref PostProcessBlock block = ref column.Blocks.GetRef(i);
						if (block.x == localX && block.z == localZ && block.y == tileLocalBlockPos.y)
						{
							return true;
						}
					}
				}
				return false;
			}
		}

		public struct PostProcessColumn
		{
			/// <summary>
			/// Initial capacity of each column's block list.
			/// </summary>
			public const int DEFAULT_SIZE = 286;

			public UnsafeNativeList<PostProcessBlock, UnsafePersistentAllocator> Blocks;

			public PostProcessColumn(int capacity)
			{
				Blocks = new UnsafeNativeList<PostProcessBlock, UnsafePersistentAllocator>(capacity);
			}

			public PostProcessColumn(int x, int y, int z, ushort type)
			{
				Blocks = new UnsafeNativeList<PostProcessBlock, UnsafePersistentAllocator>(286);
				// PrepareAddNoResize is enough here because the list was just created with room
				// for 286 entries.
				Blocks.PrepareAddNoResize() = new PostProcessBlock
				{
					x = (byte)x,
					y = (ushort)y,
					z = (byte)z,
					Type = type
				};
			}

			/// <summary>
			/// x and z are stored as bytes and y as ushort, so x and z are expected in 0..15 and y
			/// at or above zero.
			/// </summary>
			public void Add(int x, int y, int z, ushort type)
			{
				Blocks.PrepareAdd() = new PostProcessBlock
				{
					x = (byte)x,
					y = (ushort)y,
					z = (byte)z,
					Type = type
				};
			}

			public void Dispose()
			{
				Blocks.Dispose();
			}
		}

		/// <summary>
		/// 64 chunk columns, left uninitialized until FeatureMainIsland.Draw writes every height
		/// and type.
		/// </summary>
		public struct TileHeightMap
		{
			public UnsafeNativeArray<TileHeightMapChunk, UnsafePersistentAllocator> Chunks;

			public static TileHeightMap New()
			{
				return new TileHeightMap
				{
					Chunks = new UnsafeNativeArray<TileHeightMapChunk, UnsafePersistentAllocator>(64, NativeArrayOptions.UninitializedMemory)
				};
			}

			public void Dispose()
			{
				Chunks.Dispose();
			}
		}

		public unsafe partial struct TileHeightMapChunk
		{
			public const int HEIGHTS_LENGTH = 256;

			/// <summary>
			/// Per-cell data for 16×16 cells in x-major order.
			/// </summary>
			public fixed float Heights[256];

			public fixed byte TerrainTypes[256];

			/// <summary>
			/// x * 16 + z, the same order in which the drawing loops advance cellIndex.
			/// </summary>
			public int GetIndex(int x, int z)
			{
				return x * 16 + z;
			}
		}

		/// <summary>
		/// Cache entry that pairs a meta tile's native data with its generator job and its frame
		/// stamp.
		/// </summary>
		private struct MetaTileTracker
		{
			public MetaTileLocation Position;

			public UnsafeReference<MetaTile, UnsafePersistentAllocator> Tile;

			public JobHandle GeneratorJob;

			public int LastFrameUsed;

			/// <summary>
			/// The tile memory is uninitialized, so nothing may read it until GeneratorJob
			/// completes.
			/// </summary>
			public static MetaTileTracker New(MetaTileLocation position)
			{
				return new MetaTileTracker
				{
					Position = position,
					Tile = new UnsafeReference<MetaTile, UnsafePersistentAllocator>(NativeArrayOptions.UninitializedMemory)
				};
			}

			/// <summary>
			/// Schedules the meta tile job with no dependencies. The handle is stored on this
			/// struct, so call this before the tracker is copied into the cache.
			/// </summary>
			public void SetupJob(TerrainGenerator2 generator)
			{
				ref MetaTileTracker tracker = ref this;
				// The job gets a copy of the block types, taken now on the calling thread.
				MetaTile.Generator jobData = new MetaTile.Generator
				{
					Seed = generator.Seed,
					Tile = Tile,
					Position = Position,
					Types = TerrainBlockTypes.Get()
				};
				tracker.GeneratorJob = jobData.Schedule();
			}

			/// <summary>
			/// Completes the job first so the memory is not freed while the job is still writing
			/// it.
			/// </summary>
			public void Dispose()
			{
				GeneratorJob.Complete();
				Tile.GetRef().Dispose();
				Tile.Dispose();
			}
		}

		/// <summary>
		/// Data for one 4096-block meta tile: nine random noise offsets and the feature lists that
		/// tile jobs draw from. Rivers own their node lists, which Dispose frees before the river
		/// list.
		/// </summary>
		public struct MetaTile
		{
			/// <summary>
			/// Offsets are drawn in 0..300 and added to noise inputs, so each meta tile samples a
			/// different region of the noise.
			/// </summary>
			public const float OFFSET_SCALE = 300f;

			public float4 RandomOffset0;

			public float4 RandomOffset1;

			public float4 RandomOffset2;

			public float4 RandomOffset3;

			public float4 RandomOffset4;

			public float4 RandomOffset5;

			public float4 RandomOffset6;

			public float4 RandomOffset7;

			public float4 RandomOffset8;

			public UnsafeNativeArray<FeatureHill, UnsafePersistentAllocator> Hills;

			public UnsafeNativeList<FeatureHeath, UnsafePersistentAllocator> Heaths;

			public UnsafeNativeList<FeatureFen, UnsafePersistentAllocator> Fens;

			public UnsafeNativeList<FeatureRiver, UnsafePersistentAllocator> Rivers;

			public UnsafeNativeList<FeatureBigTree, UnsafePersistentAllocator> BigTrees;

			public void Dispose()
			{
				Hills.Dispose();
				Heaths.Dispose();
				Fens.Dispose();
				for (int i = 0; i < Rivers.Count; i++)
				{
					Rivers.GetRef(i).Positions.Dispose();
				}
				Rivers.Dispose();
				BigTrees.Dispose();
			}

			[BurstCompile]
			public struct Generator : IJob
			{
				public UnsafeReference<MetaTile, UnsafePersistentAllocator> Tile;

				public MetaTileLocation Position;

				public int Seed;

				public TerrainBlockTypes Types;

				/// <summary>
				/// Fills the meta tile from one stream seeded by position and world seed. The
				/// feature order is fixed: heaths avoid hills; fens avoid hills, heaths and other
				/// fens; rivers start on hills and steer around hills and heaths; big trees keep
				/// away from everything. Adding or removing any draw shifts every later value and
				/// so changes the whole layout.
				/// </summary>
				public void Execute()
				{
					ref MetaTile tile = ref Tile.GetRef();
					Random rand = SetupRandom(Position.Value, 13441451, Seed);
					tile.RandomOffset0 = rand.NextFloat4(300f);
					tile.RandomOffset1 = rand.NextFloat4(300f);
					tile.RandomOffset2 = rand.NextFloat4(300f);
					tile.RandomOffset3 = rand.NextFloat4(300f);
					tile.RandomOffset4 = rand.NextFloat4(300f);
					tile.RandomOffset5 = rand.NextFloat4(300f);
					tile.RandomOffset6 = rand.NextFloat4(300f);
					tile.RandomOffset7 = rand.NextFloat4(300f);
					tile.RandomOffset8 = rand.NextFloat4(300f);
					// NextInt's upper bound is exclusive, so 3 or 4 hills, heaths and fens and 3
					// to 6 big trees are attempted.
					int hillCount = rand.NextInt(3, 5);
					tile.Hills = new UnsafeNativeArray<FeatureHill, UnsafePersistentAllocator>(hillCount, NativeArrayOptions.UninitializedMemory);
					CreateHills(ref tile, ref rand);
					int heathCount = rand.NextInt(3, 5);
					// The create loops stop when Count reaches the list's Capacity, so the
					// capacity given here is the target count.
					tile.Heaths = new UnsafeNativeList<FeatureHeath, UnsafePersistentAllocator>(heathCount);
					CreateHeaths(ref tile, ref rand);
					int fenCount = rand.NextInt(3, 5);
					tile.Fens = new UnsafeNativeList<FeatureFen, UnsafePersistentAllocator>(fenCount);
					CreateFens(ref tile, ref rand);
					tile.Rivers = new UnsafeNativeList<FeatureRiver, UnsafePersistentAllocator>(20);
					CreateRivers(ref tile, ref rand);
					int bigTreeCount = rand.NextInt(3, 7);
					tile.BigTrees = new UnsafeNativeList<FeatureBigTree, UnsafePersistentAllocator>(bigTreeCount);
					CreateBigTrees(ref tile, ref Types, ref rand);
				}

				/// <summary>
				/// Fills every slot, retrying any candidate whose rectangle touches the spawn box
				/// 2054..2170, with no retry limit. Sizes are 400..1000 by 400..500, swapped half
				/// the time. placement is 0.7692308 * (a + 0.3 b) for a and b in 0..1, so it stays
				/// below 1.0 and leans toward the middle. positionMin is lerped from 819.2 to
				/// 3276.8 minus the size, keeping the whole hill within that range. Hills may
				/// overlap each other.
				/// </summary>
				internal static void CreateHills(ref MetaTile tile, ref Random rand)
				{
					for (int i = 0; i < tile.Hills.Length;)
					{
						ref FeatureHill hill = ref tile.Hills.GetRef(i);
						float sizeX = rand.NextFloat(400f, 1000f);
						float sizeY = rand.NextFloat(400f, 500f);
						float heightOffset = rand.NextFloat(100f, 150f);
						if (rand.NextBool())
						{
							UnsafeNativeHelper.Swap(ref sizeX, ref sizeY);
						}
						float2 size = math.float2(sizeX, sizeY);
						float2 placement = 0.7692308f * (rand.NextFloat2() + rand.NextFloat2() * 0.3f);
						float2 positionMin = math.lerp(819.19995f, 3276.8f - size, placement);
						float2 positionMax = positionMin + size;
						BoundsPipBurst2D bounds = new BoundsPipBurst2D(positionMin, positionMax);
						BoundsPipBurst2D spawnBounds = new BoundsPipBurst2D(2054f, 2170f);
						if (!bounds.Intersects(spawnBounds))
						{
							hill = new FeatureHill
							{
								HeightOffset = heightOffset,
								PositionMin = positionMin,
								PositionMax = positionMax
							};
							i++;
						}
					}
				}

				/// <summary>
				/// Rejection sampling: a candidate is blocked by the spawn box, by any hill grown
				/// by 50, or by any placed heath grown by 500. failedTries rises by 2 per rejection
				/// and resets on success, so 25 rejections in a row end the loop and leave fewer
				/// heaths. Height offsets are drawn only for accepted candidates.
				/// </summary>
				internal static void CreateHeaths(ref MetaTile tile, ref Random rand)
				{
					int failedTries = 0;
					while (tile.Heaths.Count < tile.Heaths.Capacity)
					{
						float sizeX = rand.NextFloat(350f, 450f);
						float sizeY = rand.NextFloat(400f, 550f);
						if (rand.NextBool())
						{
							UnsafeNativeHelper.Swap(ref sizeX, ref sizeY);
						}
						float2 size = math.float2(sizeX, sizeY);
						float2 positionMin = math.lerp(409.59998f, 3686.4f - size, rand.NextFloat2());
						float2 positionMax = positionMin + size;
						BoundsPipBurst2D bounds = new BoundsPipBurst2D(positionMin, positionMax);
						BoundsPipBurst2D spawnBounds = new BoundsPipBurst2D(2054f, 2170f);
						bool blocked = bounds.Intersects(spawnBounds);
						if (!blocked)
						{
							for (int j = 0; j < tile.Hills.Length; j++)
							{
								BoundsPipBurst2D hillBounds = new BoundsPipBurst2D(tile.Hills.GetRef(j).PositionMin - 50f, tile.Hills.GetRef(j).PositionMax + 50f);
								if (hillBounds.Intersects(bounds))
								{
									blocked = true;
									break;
								}
							}
						}
						if (!blocked)
						{
							for (int k = 0; k < tile.Heaths.Count; k++)
							{
								BoundsPipBurst2D heathBounds = new BoundsPipBurst2D(tile.Heaths.GetRef(k).PositionMin - 500f, tile.Heaths.GetRef(k).PositionMax + 500f);
								if (heathBounds.Intersects(bounds))
								{
									blocked = true;
									break;
								}
							}
						}
						if (blocked)
						{
							failedTries += 2;
							if (failedTries == 50)
							{
								break;
							}
							continue;
						}
						float heightOffsetConstant = rand.NextFloat(5f, 15f);
						float heightOffsetScale = rand.NextFloat(5f, 10f);
						tile.Heaths.Add(new FeatureHeath
						{
							HeightOffsetConstant = heightOffsetConstant,
							HeightOffsetScale = heightOffsetScale,
							PositionMin = positionMin,
							PositionMax = positionMax
						});
						failedTries = 0;
					}
				}

				/// <summary>
				/// Same sampling as CreateHeaths. Fens keep 500 from other fens and 50 from hills
				/// and heaths.
				/// </summary>
				internal static void CreateFens(ref MetaTile tile, ref Random rand)
				{
					int failedTries = 0;
					while (tile.Fens.Count < tile.Fens.Capacity)
					{
						float sizeX = rand.NextFloat(350f, 450f);
						float sizeY = rand.NextFloat(400f, 550f);
						if (rand.NextBool())
						{
							UnsafeNativeHelper.Swap(ref sizeX, ref sizeY);
						}
						float2 size = math.float2(sizeX, sizeY);
						float2 positionMin = math.lerp(409.59998f, 3686.4f - size, rand.NextFloat2());
						float2 positionMax = positionMin + size;
						BoundsPipBurst2D bounds = new BoundsPipBurst2D(positionMin, positionMax);
						BoundsPipBurst2D spawnBounds = new BoundsPipBurst2D(2054f, 2170f);
						bool blocked = bounds.Intersects(spawnBounds);
						if (!blocked)
						{
							for (int j = 0; j < tile.Fens.Count; j++)
							{
								BoundsPipBurst2D fenBounds = new BoundsPipBurst2D(tile.Fens.GetRef(j).PositionMin - 500f, tile.Fens.GetRef(j).PositionMax + 500f);
								if (fenBounds.Intersects(bounds))
								{
									blocked = true;
									break;
								}
							}
						}
						if (!blocked)
						{
							for (int k = 0; k < tile.Hills.Length; k++)
							{
								BoundsPipBurst2D hillBounds = new BoundsPipBurst2D(tile.Hills.GetRef(k).PositionMin - 50f, tile.Hills.GetRef(k).PositionMax + 50f);
								if (hillBounds.Intersects(bounds))
								{
									blocked = true;
									break;
								}
							}
						}
						if (!blocked)
						{
							for (int l = 0; l < tile.Heaths.Count; l++)
							{
								BoundsPipBurst2D heathBounds = new BoundsPipBurst2D(tile.Heaths.GetRef(l).PositionMin - 50f, tile.Heaths.GetRef(l).PositionMax + 50f);
								if (heathBounds.Intersects(bounds))
								{
									blocked = true;
									break;
								}
							}
						}
						if (!blocked)
						{
							tile.Fens.Add(new FeatureFen
							{
								PositionMin = positionMin,
								PositionMax = positionMax
							});
							failedTries = 0;
							continue;
						}
						failedTries += 2;
						if (failedTries == 50)
						{
							break;
						}
					}
				}

				/// <summary>
				/// Each hill sources 1 to 4 rivers with probabilities 0.4, 0.45, 0.12 and 0.03. A
				/// river starts on the hill rectangle's diagonal, between 20% and 80% along it, and
				/// grows up to 100 segments; each step simulates 15 candidates and keeps the one
				/// ending lowest on the island base height. Tracing stops once a node is more than
				/// 1843.2 from the center on either axis. Water width is 2..5, skewed low by
				/// squaring the roll, plus 10..20 of bank blend.
				/// </summary>
				internal static void CreateRivers(ref MetaTile tile, ref Random rand)
				{
					for (int i = 0; i < tile.Hills.Length; i++)
					{
						ref FeatureHill hill = ref tile.Hills.GetRef(i);
						int riverCount;
						float countRoll = rand.NextFloat();
						riverCount = ((!(countRoll < 0.4f)) ? ((!(countRoll < 0.85f)) ? ((!(countRoll < 0.97f)) ? 4 : 3) : 2) : 1);
						for (int j = 0; j < riverCount; j++)
						{
							float2 pos = math.lerp(hill.PositionMin, hill.PositionMax, rand.NextFloat(0.2f, 0.8f));
							float2 posStart = pos;
							float2 dir = RandomFloat2Direction(ref rand);
							float outwardPressure = rand.NextFloat(0.125f, 0.25f);
							float widthRoll = rand.NextFloat();
							FeatureRiver river = new FeatureRiver
							{
								WidthWater = math.lerp(2f, 5f, widthRoll * widthRoll),
								WidthLerp = rand.NextFloat(10f, 20f),
								Positions = new UnsafeNativeList<FeatureRiver.RiverPosition, UnsafePersistentAllocator>(2)
							};
							river.Positions.Add(new FeatureRiver.RiverPosition(pos));
							for (int k = 0; k < 100; k++)
							{
								(float2, float2, float) best = Simulate(ref rand, posStart, pos, dir, outwardPressure, ref tile);
								float2 bestPos = best.Item1;
								float2 bestDir = best.Item2;
								float bestHeightDist = best.Item3;
								for (int l = 1; l < 15; l++)
								{
									(float2, float2, float) candidate = Simulate(ref rand, posStart, pos, dir, outwardPressure, ref tile);
									float2 candidatePos = candidate.Item1;
									float2 candidateDir = candidate.Item2;
									float candidateHeightDist = candidate.Item3;
									if (candidateHeightDist < bestHeightDist)
									{
										bestPos = candidatePos;
										bestDir = candidateDir;
										bestHeightDist = candidateHeightDist;
									}
								}
								river.Positions.Add(new FeatureRiver.RiverPosition(bestPos));
								pos = bestPos;
								dir = bestDir;
								if (math.cmax(math.abs(pos - 2048f)) > 1843.2f)
								{
									break;
								}
							}
							// Directions are computed only after all nodes exist, because each one
							// uses its neighboring nodes.
							river.PostProcess();
							tile.Rivers.Add(river);
						}
					}
				}

				/// <summary>
				/// Draws a length of 30..70 and a turn within ±0.3π. Once the river has left its
				/// start, the turn is pulled toward the angle relative to the start by
				/// outwardPressure (0.125..0.25). Hills, heaths and the spawn area then bend the
				/// direction before the step. heightDist is the base height at the end point minus
				/// 166; lower is better.
				/// </summary>
				internal static (float2 pos, float2 dir, float heightDist) Simulate(ref Random rand, float2 posStart, float2 pos, float2 dir, float outwardPressure, ref MetaTile tile)
				{
					float segmentLength = rand.NextFloat(30f, 70f);
					float turnAngle = rand.NextFloat(-math.PI * 0.3f, math.PI * 0.3f);
					if (math.any(pos != posStart))
					{
						float2 vec = math.normalize(pos - posStart);
						float outwardAngle = Angle(dir, vec);
						turnAngle = math.lerp(turnAngle, outwardAngle, outwardPressure);
					}
					dir = Rotate(dir, turnAngle);
					ProcessHills(pos, segmentLength, ref dir, ref tile.Hills);
					ProcessHeaths(pos, segmentLength, ref dir, ref tile.Heaths);
					ProcessBorders(pos, segmentLength, ref dir);
					pos += dir * segmentLength;
					float heightDist = FeatureMainIsland.SampleHeight(ref tile, pos) - 166f;
					return (pos: pos, dir: dir, heightDist: heightDist);
				}

				/// <summary>
				/// Only when the step's end lands strictly inside the box 2064..2160 around the
				/// spawn is dir blended 30% toward pointing away from the box center.
				/// </summary>
				internal static void ProcessBorders(float2 pos, float segmentLength, ref float2 dir)
				{
					float2 nextPos = pos + dir * segmentLength;
					float2 avoidMin = 2064f;
					float2 avoidMax = 2160f;
					if (math.any(avoidMin >= nextPos))
					{
						return;
					}
					if (math.any(avoidMax <= nextPos))
					{
						return;
					}
					float2 avoidCenter = math.lerp(avoidMin, avoidMax, 0.5f);
					float2 away = math.normalizesafe(pos - avoidCenter);
					dir = math.normalizesafe(math.lerp(dir, away, 0.3f));
				}

				/// <summary>
				/// For each hill, grown by 20, that contains the step's end, dir is blended 20%
				/// away from the hill center and the end point recomputed. Later hills therefore
				/// react to the already bent direction.
				/// </summary>
				internal static void ProcessHills(float2 pos, float segmentLength, ref float2 dir, ref UnsafeNativeArray<FeatureHill, UnsafePersistentAllocator> hills)
				{
					float2 nextPos = pos + dir * segmentLength;
					for (int i = 0; i < hills.Length; i++)
					{
						ref FeatureHill hill = ref hills.GetRef(i);
						float2 hillMin = hill.PositionMin - 20f;
						float2 hillMax = hill.PositionMax + 20f;
						if (!math.any(hillMin >= nextPos) && !math.any(hillMax <= nextPos))
						{
							float2 hillCenter = math.lerp(hillMin, hillMax, 0.5f);
							float2 away = math.normalizesafe(pos - hillCenter);
							dir = math.normalizesafe(math.lerp(dir, away, 0.2f));
							nextPos = pos + dir * segmentLength;
						}
					}
				}

				/// <summary>
				/// Same as ProcessHills, with a margin of 80 and a 60% blend.
				/// </summary>
				internal static void ProcessHeaths(float2 pos, float segmentLength, ref float2 dir, ref UnsafeNativeList<FeatureHeath, UnsafePersistentAllocator> heaths)
				{
					float2 nextPos = pos + dir * segmentLength;
					for (int i = 0; i < heaths.Count; i++)
					{
						ref FeatureHeath heath = ref heaths.GetRef(i);
						float2 heathMin = heath.PositionMin - 80f;
						float2 heathMax = heath.PositionMax + 80f;
						if (!math.any(heathMin >= nextPos) && !math.any(heathMax <= nextPos))
						{
							float2 heathCenter = math.lerp(heathMin, heathMax, 0.5f);
							float2 away = math.normalizesafe(pos - heathCenter);
							dir = math.normalizesafe(math.lerp(dir, away, 0.6f));
							nextPos = pos + dir * segmentLength;
						}
					}
				}

				/// <summary>
				/// For each slot, 50 candidates are drawn inside tiles lying between 409.6 and
				/// 3686.4, 15 to 113 blocks into their tile. A candidate is rejected inside the
				/// spawn box or on land at or below base height. Otherwise it is scored by its
				/// smallest distance to placed trees (half Manhattan), fens, hills and heaths
				/// (Manhattan distance to the rectangle), and river nodes (Manhattan). The best
				/// score above 200 becomes a tree; if no candidate beats 200, the slot stays empty.
				/// </summary>
				internal static void CreateBigTrees(ref MetaTile tile, ref TerrainBlockTypes types, ref Random rand)
				{
					for (int i = 0; i < tile.BigTrees.Capacity; i++)
					{
						int2 bestPosition = default(int2);
						float bestDistance = 200f;
						for (int j = 0; j < 50; j++)
						{
							int2 tileCoords = math.int2(rand.NextFloat2(409.59998f, 3686.4f) / 128f);
							float2 offsetInTile = rand.NextFloat2(15f, 113f);
							float2 candidate = tileCoords * 128 + offsetInTile;
							float minDistance = float.MaxValue;
							BoundsPipBurst2D spawnBounds = new BoundsPipBurst2D(2054f, 2170f);
							if (spawnBounds.Contains(candidate))
							{
								continue;
							}
							for (int k = 0; k < tile.BigTrees.Count; k++)
							{
								float2 otherTreePosition = tile.BigTrees.GetRef(k).Position;
								minDistance = math.min(minDistance, math.csum(math.abs(otherTreePosition - candidate)) * 0.5f);
							}
							if (minDistance < bestDistance || FeatureMainIsland.SampleHeight(ref tile, candidate) <= 166f)
							{
								continue;
							}
							for (int l = 0; l < tile.Fens.Count; l++)
							{
								BoundsPipBurst2D fenBounds = new BoundsPipBurst2D(tile.Fens.GetRef(l).PositionMin, tile.Fens.GetRef(l).PositionMax);
								minDistance = math.min(minDistance, fenBounds.ManhattenDistance(candidate));
							}
							if (minDistance < bestDistance)
							{
								continue;
							}
							for (int m = 0; m < tile.Hills.Length; m++)
							{
								BoundsPipBurst2D hillBounds = new BoundsPipBurst2D(tile.Hills.GetRef(m).PositionMin, tile.Hills.GetRef(m).PositionMax);
								minDistance = math.min(minDistance, hillBounds.ManhattenDistance(candidate));
							}
							if (minDistance < bestDistance)
							{
								continue;
							}
							for (int n = 0; n < tile.Heaths.Count; n++)
							{
								BoundsPipBurst2D heathBounds = new BoundsPipBurst2D(tile.Heaths.GetRef(n).PositionMin, tile.Heaths.GetRef(n).PositionMax);
								minDistance = math.min(minDistance, heathBounds.ManhattenDistance(candidate));
							}
							if (minDistance >= bestDistance)
							{
								int riverIndex = 0;
								while (true)
								{
									if (riverIndex < tile.Rivers.Count)
									{
										ref FeatureRiver river = ref tile.Rivers.GetRef(riverIndex);
										for (int nodeIndex = 0; nodeIndex < river.Positions.Count; nodeIndex++)
										{
											float2 nodePosition = river.Positions.GetRef(nodeIndex).Position;
											minDistance = math.min(minDistance, math.csum(math.abs(nodePosition - candidate)));
										}
										if (minDistance < bestDistance)
										{
											break;
										}
										riverIndex++;
										continue;
									}
									bestDistance = minDistance;
									bestPosition = math.int2(candidate);
									break;
								}
							}
						}
						if (!(bestDistance <= 200f))
						{
							FeatureBigTree bigTree = default(FeatureBigTree);
							// rand is passed by value, so the tree keeps a snapshot of the stream,
							// and Setup's draws do not advance this loop's stream.
							bigTree.Setup(ref tile, ref types, bestPosition, rand);
							tile.BigTrees.Add(bigTree);
						}
					}
				}
			}

			public struct FeatureMainIsland
			{
				private const float ISLAND_WATER_DEPTH = 8f;

				/// <summary>
				/// Sets every height of the tile from SampleHeight and resets every terrain type to
				/// 0, overwriting the uninitialized memory. It must run before any OverlapDraw.
				/// </summary>
				public static void Draw(ref MetaTile metaTile, MetaTileLocalPosition tileMin, ref TileHeightMap heightMap)
				{
					ref UnsafeNativeArray<TileHeightMapChunk, UnsafePersistentAllocator> chunks = ref heightMap.Chunks;
					int index = -1;
					for (int i = 0; i < 128; i += 16)
					{
						for (int j = 0; j < 128; j += 16)
						{
							float2 chunkOrigin = math.int2(i, j) + tileMin.Value;
							ref TileHeightMapChunk chunk = ref chunks.GetRef(++index);
							int cellIndex = -1;
							for (int k = 0; k < 16; k++)
							{
								for (int l = 0; l < 16; l++)
								{
									float2 position = chunkOrigin + math.float2(k, l);
									float height = SampleHeight(ref metaTile, position);
									chunk.GetHeight(++cellIndex) = height;
								}
							}
							for (int m = 0; m < 256; m++)
							{
								chunk.GetTerrainType(m) = 0;
							}
						}
					}
				}

				/// <summary>
				/// Domain-warped noise: three octaves weighted 1, 0.5 and 0.25 (sum 1.75, matching
				/// the unlerp range) are mapped to 0..1 and raised to the fourth power. A mid value
				/// of 0.5 therefore gives 0.0625, or 5.6 blocks of land. The fourth channel digs
				/// depressions of up to 10 blocks. Beyond 1228.8 from the center on either axis,
				/// land fades toward 8 below base, reached at 1843.2.
				/// </summary>
				public static float SampleHeight(ref MetaTile metaTile, float2 position)
				{
					float4 warpNoise = MathNoise.snoise4x(position * 0.003f + metaTile.RandomOffset5.xy, position * 0.003f + metaTile.RandomOffset5.yz, position * 0.003f + metaTile.RandomOffset5.zw, position * 0.001f + metaTile.RandomOffset5.wx);
					float4 heightNoise = MathNoise.snoise4x((position + warpNoise.xy * 50f) * 0.0023f + metaTile.RandomOffset6.xy, (position + warpNoise.yz * 50f) * 0.0041f + metaTile.RandomOffset6.yz, (position + warpNoise.zx * 50f) * 0.0079f + metaTile.RandomOffset6.zw, (position + warpNoise.xz * 50f) * 0.00127f + metaTile.RandomOffset6.wx);
					float elevation = math.dot(heightNoise, math.float4(1f, 0.5f, 0.25f, 0f));
					elevation = math.unlerp(-1.75f, 1.75f, elevation);
					elevation *= elevation;
					elevation *= elevation;
					float depression = 2f * (math.max(0.5f, heightNoise.w) - 0.5f);
					// The depression fades out as elevation rises from 0.25 to 0.5.
					depression = math.lerp(depression, 0f, math.saturate(4f * (elevation - 0.25f)));
					float centerDistance = math.cmax(math.abs(position - 2048f));
					float islandMask = 1f - math.unlerp(1228.8f, 1843.2f, math.clamp(centerDistance, 1228.8f, 1843.2f));
					float seaHeight = -8f;
					float landHeight = elevation * 90f + depression * -10f;
					if (landHeight < -3f)
					{
						// Land below -3 is compressed to a tenth, e.g. -13 becomes -4.
						landHeight = (landHeight + 3f) * 0.1f - 3f;
					}
					float heightOffset = math.lerp(seaHeight, landHeight, islandMask);
					return 166f + heightOffset;
				}
			}

			public struct FeatureRiver
			{
				/// <summary>
				/// Node count limits per segment; RiverNodePositions in Tile.Generator.Execute is
				/// sized to the maximum.
				/// </summary>
				public const int NODE_COUNT_PER_SEGMENT_MAX = 23;

				public const int NODE_COUNT_PER_SEGMENT_MIN = 10;

				public const float SEGMENT_LENGTH_MIN = 30f;

				public const float SEGMENT_LENGTH_MAX = 70f;

				/// <summary>
				/// Node list built by CreateRivers; the Direction fields are set by PostProcess.
				/// </summary>
				public UnsafeNativeList<RiverPosition, UnsafePersistentAllocator> Positions;

				/// <summary>
				/// WidthWater is the distance carved fully down to the riverbed; WidthLerp is the
				/// extra band that blends back to the land.
				/// </summary>
				public float WidthWater;

				public float WidthLerp;

				/// <summary>
				/// Tests each segment as a ray against the tile grown by the full river width. A
				/// segment is drawn when its ray enters that box no farther along than the segment
				/// length plus the width.
				/// </summary>
				public void OverlapDraw(TileLocation tilePos, ref TileHeightMap heightMap, ref UnsafeNativeArray<float2, UnsafePersistentAllocator> RiverNodePositions)
				{
					MetaTileLocalPosition tileMin = tilePos.ToMetaTileLocalPosition();
					float2 tileMinPos = tileMin.Value;
					float2 tileMaxPos = (float2)tileMin.Value + 128f;
					float riverWidth = WidthWater + WidthLerp;
					BoundsPipBurst2D bounds = new BoundsPipBurst2D(tileMinPos - riverWidth, tileMaxPos + riverWidth);
					for (int i = 0; i < Positions.Count - 1; i++)
					{
						ref RiverPosition current = ref Positions.GetRef(i);
						ref RiverPosition next = ref Positions.GetRef(i + 1);
						float2 segmentDir = next.Position - current.Position;
						float segmentLength = math.length(segmentDir);
						segmentDir /= segmentLength;
						RayPip2D ray = new RayPip2D(current.Position, segmentDir);
						if (bounds.IntersectsRay(ray, out var tminOut) && !(tminOut > segmentLength + riverWidth))
						{
							Draw(ref current, ref next, tileMin, ref heightMap, ref RiverNodePositions);
						}
					}
				}

				private void Draw(ref RiverPosition a, ref RiverPosition b, MetaTileLocalPosition tileMin, ref TileHeightMap heightMap, ref UnsafeNativeArray<float2, UnsafePersistentAllocator> RiverNodePositions)
				{
					// Node count grows with segment length, from 10 at 30 to 23 at 70; a length of
					// 50 gives 16.5, truncated to 16. Clamping keeps the count within the scratch
					// buffer.
					int nodeCount = (int)math.remap(30f, 70f, 10f, 23f, math.distance(a.Position, b.Position));
					nodeCount = math.clamp(nodeCount, 10, 23);
					for (int i = 0; i < nodeCount; i++)
					{
						// Each node blends a point advanced from a along a's direction with a
						// point backed off from b along b's direction, weighted by an S-curve of
						// t. The path thus leaves a and reaches b along their directions; with
						// zero directions it reduces to a straight line.
						float t = (float)i / (float)(nodeCount - 1);
						float segmentLength = math.distance(a.Position, b.Position);
						float2 fromStart = a.Position + a.Direction * segmentLength * t;
						float2 fromEnd = b.Position - b.Direction * segmentLength * (1f - t);
						float2 nodePosition = math.lerp(fromStart, fromEnd, Welremex.Math.SCurvePow3(t));
						RiverNodePositions[i] = nodePosition;
					}
					float riverWidth = WidthWater + WidthLerp;
					ref UnsafeNativeArray<TileHeightMapChunk, UnsafePersistentAllocator> chunks = ref heightMap.Chunks;
					int chunkIndex = -1;
					// Chunks whose center is farther than 1.45 * (width + 16) from every node are
					// skipped.
					float chunkReach = 1.45f * (riverWidth + 16f);
					float chunkReachSq = chunkReach * chunkReach;
					for (int j = 0; j < 128; j += 16)
					{
						for (int k = 0; k < 128; k += 16)
						{
							chunkIndex++;
							float2 pos = math.int2(j, k) + tileMin.Value;
							float2 chunkCenter = pos + 8f;
							if (!(ApproxNodeDistsq(ref RiverNodePositions, nodeCount, chunkCenter) >= chunkReachSq))
							{
								ref TileHeightMapChunk chunk = ref chunks.GetRef(chunkIndex);
								for (int l = 0; l < 16; l++)
								{
									for (int m = 0; m < 16; m++)
									{
										float2 position = pos + math.float2(l, m);
										// Distance is measured to the nearest node rather than to
										// the curve between nodes.
										float distance = math.sqrt(ApproxNodeDistsq(ref RiverNodePositions, nodeCount, position));
										if (!(distance > riverWidth))
										{
											// Cells within WidthWater drop to height 161. Between
											// WidthWater and the full width, the S-curve blends
											// back to the current height, which earlier features
											// may already have changed.
											float riverbedHeight = 161f;
											int index = chunk.GetIndex(l, m);
											ref float heightRef = ref chunk.GetHeight(index);
											if (distance < WidthWater)
											{
												heightRef = riverbedHeight;
											}
											else
											{
												float blend = Welremex.Math.SCurvePow3(math.unlerp(WidthWater, riverWidth, distance));
												heightRef = math.lerp(riverbedHeight, heightRef, blend);
											}
										}
									}
								}
							}
						}
					}
				}

				/// <summary>
				/// End nodes point along the line to or from their single neighbor, and inner nodes
				/// along the line between their two neighbors. With only two nodes the end branch
				/// is skipped and both directions stay zero.
				/// </summary>
				public void PostProcess()
				{
					if (Positions.Count > 2)
					{
						int lastIndex = Positions.Count - 1;
						Positions.GetRef(0).Direction = math.normalize(Positions.GetRef(1).Position - Positions.GetRef(0).Position);
						Positions.GetRef(lastIndex).Direction = math.normalize(Positions.GetRef(lastIndex).Position - Positions.GetRef(lastIndex - 1).Position);
					}
					for (int i = 1; i < Positions.Count - 1; i++)
					{
						Positions.GetRef(i).Direction = math.normalize(Positions.GetRef(i + 1).Position - Positions.GetRef(i - 1).Position);
					}
				}

				/// <summary>
				/// Brute-force search for the nearest of the first nodeCount entries; expects
				/// nodeCount to be at least 1.
				/// </summary>
				internal static float ApproxNodeDistsq(ref UnsafeNativeArray<float2, UnsafePersistentAllocator> positions, int nodeCount, float2 position)
				{
					float minDistSq = math.distancesq(positions[0], position);
					for (int i = 1; i < nodeCount; i++)
					{
						float distSq = math.distancesq(positions[i], position);
						if (distSq < minDistSq)
						{
							minDistSq = distSq;
						}
					}
					return minDistSq;
				}

				public struct RiverPosition
				{
					public float2 Position;

					public float2 Direction;

					public RiverPosition(float2 pos)
					{
						Position = pos;
						Direction = default(float2);
					}
				}
			}

			public struct FeatureBigTree
			{
				public int2 Position;

				public float Height;

				public float TopRadius;

				public float BottomRadius;

				public float BranchMinHeight;

				public float BranchInterval;

				/// <summary>
				/// Copy of the stream taken at setup. Draw replays it, so every call draws the same
				/// branches.
				/// </summary>
				public Random RandomSeeder;

				public ushort LeavesType;

				/// <summary>
				/// Height 40..60, with a trunk tapering from 2.5..3.5 to 1.2..1.6. Branch levels
				/// start at 35%..50% of the height and repeat every 6..8 blocks. Leaves come from
				/// the temperate leaf choice at the tree's position.
				/// </summary>
				public void Setup(ref MetaTile metaTile, ref TerrainBlockTypes types, int2 position, Random rand)
				{
					Position = position;
					Height = rand.NextFloat(40f, 60f);
					TopRadius = rand.NextFloat(1.2f, 1.6f);
					BottomRadius = rand.NextFloat(2.5f, 3.5f);
					BranchMinHeight = rand.NextFloat(0.35f, 0.5f) * Height;
					BranchInterval = rand.NextFloat(6f, 8f);
					RandomSeeder = rand;
					float height = FeatureMainIsland.SampleHeight(ref metaTile, position);
					Tile.Generator.GetFoliageData(ref metaTile, ref types, in position, height, 0, out var _, out var _, out LeavesType, out var _);
				}

				/// <summary>
				/// Draws the branch levels first, then the trunk discs, then an 8-block root taper.
				/// Because FillChunk applies post blocks in insertion order, the trunk overwrites
				/// any leaves it passes through, and each branch's end log overwrites that branch's
				/// leaves.
				/// </summary>
				public void Draw(MetaTileLocalPosition tilePos, ref PostProcessBlocks postBlocks, int positionY, ushort logType)
				{
					int3 basePos = math.int3(Position.x - tilePos.Value.x, positionY, Position.y - tilePos.Value.y);
					float branchY = BranchMinHeight;
					Random random = RandomSeeder;
					do
					{
						float trunkRadius = math.remap(0f, Height, BottomRadius, TopRadius, branchY);
						// Normal levels get 2 to 4 branches. The top level, at exactly Height,
						// always gets 4, with leaf clusters shrunk to 75%.
						int branchCount = random.NextInt(2, 5);
						if (branchY >= Height)
						{
							branchCount = 4;
						}
						float2 branchDir = RandomFloat2Direction(ref random);
						for (int i = 0; i < branchCount; i++)
						{
							float leafRadius = random.NextFloat(2f, 3.3f);
							if (branchY >= Height)
							{
								leafRadius *= 0.75f;
							}
							float branchLength = trunkRadius + random.NextFloat(2f, leafRadius);
							// Branches point along branchDir, its opposite and the two
							// perpendiculars, in that order.
							float2 direction = i switch
							{
								0 => branchDir, 
								1 => 0f - branchDir, 
								2 => math.float2(0f - branchDir.y, branchDir.x), 
								_ => math.float2(branchDir.y, 0f - branchDir.x), 
							};
							int3 branchEnd = basePos + math.int3(0, (int)branchY, 0) + math.int3(math.float3(direction.x, 0f, direction.y) * branchLength + 0.5f);
							// Leaves form a ball of stacked discs with layerRadius = sqrt(1 -
							// relY²) * leafRadius. For leafRadius 3, layers run from -3 to 3; the
							// middle disc has radius 3, and the end layers have radius 0 and place
							// nothing, since the smallest table radius is 0.2.
							for (int j = 0 - (int)leafRadius; j <= (int)(leafRadius + 0.5f); j++)
							{
								float relY = math.unlerp(0f - leafRadius, leafRadius, j);
								relY = relY * 2f - 1f;
								float layerRadius = math.sqrt(1f - relY * relY) * leafRadius;
								postBlocks.AddBlockCircle(branchEnd + math.int3(0, j, 0), layerRadius, LeavesType);
							}
							postBlocks.AddBlock(branchEnd, logType);
						}
						if (branchY >= Height)
						{
							break;
						}
						// Clamping to Height guarantees a final level at the top, which ends the
						// loop.
						branchY = math.min(branchY + BranchInterval, Height);
					}
					while (true);
					for (int k = 0; k < Height; k++)
					{
						float trunkRadius = math.remap(0f, Height, BottomRadius, TopRadius, k);
						postBlocks.AddBlockCircle(basePos + math.int3(0, k, 0), trunkRadius, logType);
					}
					// Eight layers below the base taper from radius 0.5 at -8 to just under
					// BottomRadius at -1.
					for (int l = -8; l < 0; l++)
					{
						postBlocks.AddBlockCircle(basePos + math.int3(0, l, 0), math.lerp(0.5f, BottomRadius, math.unlerp(-8f, 0f, l)), logType);
					}
				}
			}

			public struct FeatureFen
			{
				public float2 PositionMin;

				public float2 PositionMax;

				/// <summary>
				/// Draws only when the tile's 128-block square overlaps the fen rectangle, edges
				/// included.
				/// </summary>
				public void OverlapDraw(ref MetaTile metaTile, TileLocation tilePos, ref TileHeightMap heightMap)
				{
					MetaTileLocalPosition tileMin = tilePos.ToMetaTileLocalPosition();
					if (math.all((float2)tileMin.Value + 128f >= PositionMin & (float2)tileMin.Value <= PositionMax))
					{
						Draw(ref metaTile, tileMin, ref heightMap);
					}
				}

				/// <summary>
				/// Skips chunks whose origin is more than 15 blocks outside the rectangle, and
				/// skips cells outside it. Inside, blend is the distance to the nearest edge over a
				/// noisy fade width of 20..100, squared: 50 blocks in with width 100 gives 0.25.
				/// The target height is a bumpy level near 164 that drops to 163 in pools; blend
				/// above 0.8 marks the cell as fen (11).
				/// </summary>
				private void Draw(ref MetaTile metaTile, MetaTileLocalPosition tileMin, ref TileHeightMap heightMap)
				{
					int2 areaMin = (math.int2(math.floor(PositionMin)) - 16) + 1;
					int2 areaMax = (math.int2(math.ceil(PositionMax)) + 16) - 1;
					ref UnsafeNativeArray<TileHeightMapChunk, UnsafePersistentAllocator> chunks = ref heightMap.Chunks;
					int index = -1;
					for (int i = 0; i < 128; i += 16)
					{
						for (int j = 0; j < 128; j += 16)
						{
							index++;
							int2 chunkOrigin = math.int2(i, j) + tileMin.Value;
							if (math.any(chunkOrigin < areaMin | chunkOrigin > areaMax))
							{
								continue;
							}
							ref TileHeightMapChunk chunk = ref chunks.GetRef(index);
							for (int k = 0; k < 16; k++)
							{
								for (int l = 0; l < 16; l++)
								{
									Unity.Mathematics.float2 pos = (Unity.Mathematics.float2)chunkOrigin + math.float2(k, l);
									if (math.any(pos < PositionMin | pos > PositionMax))
									{
										continue;
									}
									float4 noise = MathNoise.snoise4x(pos * 0.02f + metaTile.RandomOffset7.xy, pos * 0.01f + metaTile.RandomOffset7.yz, pos * 0.007f + metaTile.RandomOffset7.zw, pos * 0.007f + metaTile.RandomOffset7.wx);
									float fadeWidth = math.lerp(20f, 100f, math.remap(-1f, 1f, 0f, 1f, noise.z * 0.5f + noise.w * 0.5f));
									float edgeDistance = math.cmin(math.abs(pos.xyxy - math.float4(PositionMin, PositionMax)));
									edgeDistance = math.unlerp(0f, fadeWidth, edgeDistance);
									float edgeFactor = math.saturate(edgeDistance);
									float blend = edgeFactor * edgeFactor;
									float heightNoise = noise.x;
									float lowHeight = 164.15f + heightNoise;
									float highHeight = 164.5f + (heightNoise + 0.3f) * 1.5f;
									// The steep ramp switches from the low profile to the high one
									// as heightNoise goes from -0.3 to -0.1.
									float fenHeight = math.lerp(lowHeight, highHeight, math.saturate((heightNoise + 0.2f) * 5f + 0.5f));
									// poolBlend is 1 where 0.5*noise.y + 0.5*noise.z is within
									// about 0.033 of zero and 0 once it reaches 0.2, pulling those
									// cells toward 163.
									float poolBlend = 1f - math.saturate(6f * math.abs(0.5f * noise.y + 0.5f * noise.z) - 0.2f);
									fenHeight = math.lerp(fenHeight, 163f, poolBlend);
									int cellIndex = chunk.GetIndex(k, l);
									ref float heightRef = ref chunk.GetHeight(cellIndex);
									heightRef = math.lerp(heightRef, fenHeight, blend);
									if (blend > 0.8f)
									{
										chunk.GetTerrainType(cellIndex) = 11;
									}
								}
							}
						}
					}
				}
			}

			public struct FeatureHeath
			{
				public float2 PositionMin;

				public float2 PositionMax;

				public float HeightOffsetConstant;

				public float HeightOffsetScale;

				public void OverlapDraw(ref MetaTile metaTile, TileLocation tilePos, ref TileHeightMap heightMap)
				{
					MetaTileLocalPosition tileMin = tilePos.ToMetaTileLocalPosition();
					if (math.all((float2)tileMin.Value + 128f >= PositionMin & (float2)tileMin.Value <= PositionMax))
					{
						Draw(ref metaTile, tileMin, ref heightMap);
					}
				}

				/// <summary>
				/// Uses the same rectangle test, chunk culling and edge fade as FeatureFen. The
				/// target height is 166 + HeightOffsetConstant + HeightOffsetScale * noise, e.g. 10
				/// + 7 * 0.5 = 13.5 above base. Where blend exceeds 0.8, the cell becomes heath
				/// sand (8), heath grass (9) or purple heath (10).
				/// </summary>
				private void Draw(ref MetaTile metaTile, MetaTileLocalPosition tileMin, ref TileHeightMap heightMap)
				{
					int2 areaMin = (math.int2(math.floor(PositionMin)) - 16) + 1;
					int2 areaMax = (math.int2(math.ceil(PositionMax)) + 16) - 1;
					ref UnsafeNativeArray<TileHeightMapChunk, UnsafePersistentAllocator> chunks = ref heightMap.Chunks;
					int index = -1;
					for (int i = 0; i < 128; i += 16)
					{
						for (int j = 0; j < 128; j += 16)
						{
							index++;
							int2 chunkOrigin = math.int2(i, j) + tileMin.Value;
							if (math.any(chunkOrigin < areaMin | chunkOrigin > areaMax))
							{
								continue;
							}
							ref TileHeightMapChunk chunk = ref chunks.GetRef(index);
							for (int k = 0; k < 16; k++)
							{
								for (int l = 0; l < 16; l++)
								{
									Unity.Mathematics.float2 pos = (Unity.Mathematics.float2)chunkOrigin + math.float2(k, l);
									if (math.any(pos < PositionMin | pos > PositionMax))
									{
										continue;
									}
									float4 noise = MathNoise.snoise4x(pos * 0.003f + metaTile.RandomOffset7.xy, pos * 0.005f + metaTile.RandomOffset7.yz, pos * 0.007f + metaTile.RandomOffset7.zw, pos * 0.007f + metaTile.RandomOffset7.wx);
									float fadeWidth = math.lerp(20f, 100f, math.remap(-1f, 1f, 0f, 1f, noise.z * 0.5f + noise.w * 0.5f));
									float edgeDistance = math.cmin(math.abs(pos.xyxy - math.float4(PositionMin, PositionMax)));
									edgeDistance = math.unlerp(0f, fadeWidth, edgeDistance);
									float edgeFactor = math.saturate(edgeDistance);
									float blend = edgeFactor * edgeFactor;
									float heightNoise = noise.x;
									float heightOffset = HeightOffsetConstant + HeightOffsetScale * heightNoise;
									float heathHeight = 166f + heightOffset;
									int cellIndex = chunk.GetIndex(k, l);
									ref float heightRef = ref chunk.GetHeight(cellIndex);
									heightRef = math.lerp(heightRef, heathHeight, blend);
									if (!(blend > 0.8f))
									{
										continue;
									}
									// The sand and purple scores mirror each other around
									// typeNoise, so the larger one follows typeNoise's sign; it
									// must also beat noise.z, or the cell becomes heath grass.
									// Example: typeNoise 0.8 gives sand 0.3 and purple -1.3, and
									// with noise.z 0.1 the cell is sand.
									float typeNoise = blend * noise.y;
									float sandScore = typeNoise - 0.5f;
									float purpleScore = 0f - typeNoise - 0.5f;
									float grassScore = noise.z;
									byte terrainType = (byte)((sandScore > purpleScore) ? ((!(sandScore > grassScore)) ? 9 : 8) : ((!(purpleScore > grassScore)) ? 9 : 10));
									chunk.GetTerrainType(cellIndex) = terrainType;
								}
							}
						}
					}
				}
			}

			public struct FeatureHill
			{
				public float2 PositionMin;

				public float2 PositionMax;

				public float HeightOffset;

				public void OverlapDraw(ref MetaTile metaTile, TileLocation tilePos, ref TileHeightMap heightMap)
				{
					MetaTileLocalPosition tileMin = tilePos.ToMetaTileLocalPosition();
					if (math.all((float2)tileMin.Value + 128f >= PositionMin & (float2)tileMin.Value <= PositionMax))
					{
						Draw(ref metaTile, tileMin, ref heightMap);
					}
				}

				/// <summary>
				/// Blend reaches 1 at 350 blocks from the nearest edge, is shaped by two S-curves,
				/// and is then raised by up to double by detail noise, capped at 1. Height is 166
				/// plus HeightOffset scaled by 0.5..1 from low-frequency noise. Cells with blend
				/// above 0.98 become ore hill (7).
				/// </summary>
				private void Draw(ref MetaTile metaTile, MetaTileLocalPosition tileMin, ref TileHeightMap heightMap)
				{
					int2 areaMin = (math.int2(math.floor(PositionMin)) - 16) + 1;
					int2 areaMax = (math.int2(math.ceil(PositionMax)) + 16) - 1;
					ref UnsafeNativeArray<TileHeightMapChunk, UnsafePersistentAllocator> chunks = ref heightMap.Chunks;
					int index = -1;
					for (int i = 0; i < 128; i += 16)
					{
						for (int j = 0; j < 128; j += 16)
						{
							index++;
							int2 chunkOrigin = math.int2(i, j) + tileMin.Value;
							if (math.any(chunkOrigin < areaMin | chunkOrigin > areaMax))
							{
								continue;
							}
							ref TileHeightMapChunk chunk = ref chunks.GetRef(index);
							for (int k = 0; k < 16; k++)
							{
								for (int l = 0; l < 16; l++)
								{
									float2 pos = (float2)chunkOrigin + math.float2(k, l);
									if (math.any(pos < PositionMin | pos > PositionMax))
									{
										continue;
									}
									float heightNoise = math.dot(MathNoise.snoise4x(pos * 0.003f + metaTile.RandomOffset3.xy, pos * 0.01f + metaTile.RandomOffset3.yz, default(float2), default(float2)), math.float4(1f, 0.1f, 0f, 0f));
									float detailNoise = math.dot(MathNoise.snoise4x(pos * 0.01f + metaTile.RandomOffset3.zw, pos * 0.02f + metaTile.RandomOffset3.wx, pos * 0.04f + metaTile.RandomOffset4.xy, default(float2)), math.float4(0.5f, 0.4f, 0.1f, 0f));
									detailNoise = 0.5f * (detailNoise + 1f);
									float blend = Welremex.Math.SCurvePow3(math.saturate(math.cmin(math.abs(pos.xyxy - math.float4(PositionMin, PositionMax))) * (2f / 700f)));
									blend = Welremex.Math.SCurvePow3(blend);
									blend = math.min(1f, blend * detailNoise + blend);
									float heightScale = math.remap(-1.1f, 1.1f, 0.5f, 1f, heightNoise);
									float heightOffset = HeightOffset * heightScale;
									float hillHeight = 166f + heightOffset;
									int cellIndex = chunk.GetIndex(k, l);
									ref float heightRef = ref chunk.GetHeight(cellIndex);
									heightRef = math.lerp(heightRef, hillHeight, blend);
									if (blend > 0.98f)
									{
										chunk.GetTerrainType(cellIndex) = 7;
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Per-tile cache entry. It owns the tile's native data, its generator job, the chunks
		/// waiting for it, and scratch memory for three fill jobs.
		/// </summary>
		private class TileTracker
		{
			public TileLocation Position;

			public UnsafeReference<MetaTile, UnsafePersistentAllocator> MetaTile;

			public UnsafeReference<Tile, UnsafePersistentAllocator> Tile;

			/// <summary>
			/// Chunks assigned in OnEndMainThread, read by the fill jobs and cleared by
			/// CompleteProcessing.
			/// </summary>
			public List<Chunk> Chunks;

			public JobHandle GeneratorJob;

			public FunctionPointerHelper<Action<int>> ProcessChunkJobPtr;

			public int LastFrameUsed;

			private static ProfilerMarker SampleDrawMainIsland = new ProfilerMarker("DrawMainIsland");

			private static ProfilerMarker SampleDrawRivers = new ProfilerMarker("DrawRivers");

			private static ProfilerMarker SampleDrawHills = new ProfilerMarker("DrawHills");

			private static ProfilerMarker SampleDrawHeaths = new ProfilerMarker("DrawHeaths");

			private static ProfilerMarker SampleDrawTrees = new ProfilerMarker("DrawTrees");

			private static ProfilerMarker SampleDrawPostprocess = new ProfilerMarker("DrawPostprocess");

			private static ProfilerMarker SampleDrawOres = new ProfilerMarker("DrawOres");

			private static ProfilerMarker SampleDrawFen = new ProfilerMarker("DrawFen");

			private static ProfilerMarker SampleDrawBigTrees = new ProfilerMarker("DrawBigTrees");

			private static ProfilerMarker SampleFillChunk = new ProfilerMarker("FillChunk");

			/// <summary>
			/// 12288 = 3 × 16 × 16 × 16 ushorts: one chunk's worth of data for each fill job index.
			/// </summary>
			private UnsafeNativeArray<ushort, UnsafePersistentAllocator> TempChunkData;

			private const int FILL_CHUNKS_JOB_COUNT = 3;

			public void AddChunk(Chunk chunk)
			{
				Chunks.Add(chunk);
			}

			/// <summary>
			/// The tile memory stays uninitialized until the job from SetupTileCreationJob runs.
			/// The metaTile reference is shared with the meta tile cache, not owned, and Dispose
			/// does not free it.
			/// </summary>
			public static TileTracker New(TileLocation position, UnsafeReference<MetaTile, UnsafePersistentAllocator> metaTile)
			{
				TileTracker tileTracker = new TileTracker
				{
					Position = position,
					Tile = new UnsafeReference<Tile, UnsafePersistentAllocator>(NativeArrayOptions.UninitializedMemory),
					MetaTile = metaTile,
					Chunks = new List<Chunk>(),
					TempChunkData = new UnsafeNativeArray<ushort, UnsafePersistentAllocator>(12288, NativeArrayOptions.UninitializedMemory)
				};
				// The helper is bound to this instance's ProcessChunks, so each job stripe calls
				// back into this tracker.
				tileTracker.ProcessChunkJobPtr = new FunctionPointerHelper<Action<int>>(tileTracker.ProcessChunks);
				return tileTracker;
			}

			/// <summary>
			/// The tile job depends on the meta tile job, so callers need not complete the meta
			/// tile job first.
			/// </summary>
			public void SetupTileCreationJob(TerrainGenerator2 generator, ref MetaTileTracker metaTile)
			{
				GeneratorJob = new Tile.Generator
				{
					Seed = generator.Seed,
					Tile = Tile,
					Position = Position,
					MetaPosition = metaTile.Position,
					MetaTile = metaTile.Tile,
					BlockTypes = TerrainBlockTypes.Get(),
					SampleDrawHills = SampleDrawHills,
					SampleDrawHeaths = SampleDrawHeaths,
					SampleDrawFen = SampleDrawFen,
					SampleDrawMainIsland = SampleDrawMainIsland,
					SampleDrawPostprocess = SampleDrawPostprocess,
					SampleDrawRivers = SampleDrawRivers,
					SampleDrawTrees = SampleDrawTrees,
					SampleDrawOres = SampleDrawOres,
					SampleDrawBigTrees = SampleDrawBigTrees
				}.Schedule(metaTile.GeneratorJob);
			}

			public void Dispose()
			{
				GeneratorJob.Complete();
				Tile.GetRef().Dispose();
				Tile.Dispose();
				ProcessChunkJobPtr.Dispose();
				TempChunkData.Dispose();
			}

			/// <summary>
			/// Adds three jobs for a tile with chunks, each waiting for the tile generator; tiles
			/// without chunks add nothing.
			/// </summary>
			public void TrySetupChunkGenerationJob(ref UnsafeNativeList<JobHandle, UnsafePersistentAllocator> handles)
			{
				if (Chunks.Count <= 0)
				{
					return;
				}
				for (int i = 0; i < 3; i++)
				{
					handles.Add(new ProcessTerrainChunks(ProcessChunkJobPtr, i).Schedule(GeneratorJob));
				}
			}

			/// <summary>
			/// Stripe jobIndex handles chunks jobIndex, jobIndex + 3 and so on, so the three jobs
			/// never share a chunk or a scratch slab. Chunks not in the QueuedTerrainManager state
			/// are logged and left unfilled.
			/// </summary>
			private void ProcessChunks(int jobIndex)
			{
				ref Tile tile = ref Tile.GetRef();
				for (int i = jobIndex; i < Chunks.Count; i += 3)
				{
					Chunk chunk = Chunks[i];
					if (chunk.DataState != Chunk.ChunkDataState.QueuedTerrainManager)
					{
						Welremex.Log.WriteWarning("Unexpected unqueued chunk in terrainmanager");
					}
					else
					{
						FillChunk(chunk, ref tile, jobIndex);
					}
				}
			}

			/// <summary>
			/// Runs in the finalize job after all fill jobs. Chunks the loaded-data check wants
			/// kept are marked for finalizing and queued for a complete load; the rest are marked
			/// ready and added to ChunkUpdating with the returned priority. The pooled check data
			/// is then returned and the list cleared.
			/// </summary>
			public void CompleteProcessing()
			{
				if (Chunks.Count <= 0)
				{
					return;
				}
				ChunkUpdating.KeepChunkLoadedData keepChunkLoadedData = ChunkUpdating.loadedDataPool.Get();
				for (int i = 0; i < Chunks.Count; i++)
				{
					Chunk chunk = Chunks[i];
					int priority;
					bool keepLoaded = ChunkUpdating.ShouldKeepChunkLoadedBulk(keepChunkLoadedData, chunk, ChunkUpdating.KeepChunkLoadedData.EChunkLoadedSource.LoadedGenerator, out priority);
					chunk.DataState = (keepLoaded ? Chunk.ChunkDataState.ReadDataReadyFinalizeQueued : Chunk.ChunkDataState.ReadDataReadyCanFinalize);
					if (keepLoaded)
					{
						ServerManager.ChunkQueue.EnqueueChunkCompleteLoad(chunk);
					}
					else
					{
						ChunkUpdating.Add(chunk.Position, priority);
					}
				}
				ChunkUpdating.loadedDataPool.Return(keepChunkLoadedData);
				Chunks.Clear();
			}

			/// <summary>
			/// Uniform chunks come from the deduplicator without the per-block fill: block 0 above
			/// the larger of the water level and MaxRelevantHeight, infinite stone at y 0, and dark
			/// stone when the chunk lies entirely below MinRelevantHeight. For example, a chunk at
			/// y 160 is dark stone when MinRelevantHeight is 180, since 175 &lt; 180. Other chunks
			/// are written into this stripe's slab and passed to SetData.
			/// </summary>
			protected unsafe void FillChunk(Chunk chunk, ref Tile tile, int jobIndex)
			{
				Vector3Int shiftedPosition = GetShiftedPosition(chunk.Position);
				int maxHeight = math.max(164, tile.MaxRelevantHeight);
				if (shiftedPosition.y > maxHeight)
				{
					chunk.Data = Chunk.ChunkDataDeduplicator.Get(0);
					return;
				}
				TerrainBlockTypes blockTypes = TerrainBlockTypes.Get();
				if (shiftedPosition.y == 0)
				{
					chunk.Data = Chunk.ChunkDataDeduplicator.Get(blockTypes.infinitestone);
					return;
				}
				if (shiftedPosition.y + 15 < tile.MinRelevantHeight)
				{
					chunk.Data = Chunk.ChunkDataDeduplicator.Get(blockTypes.stoneDarkType);
					return;
				}
				int3 chunkPosition = (int3)shiftedPosition;
				// jobIndex * 4096 selects this stripe's slab, so two stripes never write the same
				// memory.
				ushort* data = TempChunkData.GetPointer() + jobIndex * 16 * 16 * 16;
				Bursted.FillChunk(ref chunkPosition, data, ref tile.GetChunk(shiftedPosition), ref blockTypes, ref tile.PostBlocks);
				chunk.SetData(data);
			}

			[BurstCompile]
			private static class Bursted
			{
				/// <summary>
				/// Fills a 16³ chunk column by column from the surface height and terrain type,
				/// writing to data[x*256 + y*16 + z]. For a grass column with surface 170: y 157
				/// and below is dark stone, 158..166 stone, 167..169 dirt, 170 grass, and air
				/// above. Afterwards, the matching post-process column overwrites any of its blocks
				/// within this chunk's y range.
				/// </summary>
				[BurstCompile]
				public static unsafe void FillChunk(ref int3 chunkPosition, ushort* data, ref TileHeightMapChunk tileChunk, ref TerrainBlockTypes blockTypes, ref PostProcessBlocks postBlocks)
				{
					for (int i = 0; i < 16; i++)
					{
						for (int j = 0; j < 16; j++)
						{
							int worldY = j + chunkPosition.y;
							for (int k = 0; k < 16; k++)
							{
								int index = tileChunk.GetIndex(i, k);
								// Rounded surface height; the block at exactly this y is the top
								// block.
								ushort surfaceY = (ushort)(tileChunk.GetHeight(index) + 0.5f);
								byte terrainType = tileChunk.GetTerrainType(index);
								ushort block = 0;
								ushort blockType;
								switch (terrainType)
								{
								default:
									if (worldY < surfaceY)
									{
										if (worldY + 12 < surfaceY)
										{
											block = blockTypes.stoneDarkType;
										}
										else if (worldY + 3 < surfaceY)
										{
											block = blockTypes.stoneType;
										}
										else if (terrainType == 5)
										{
											block = blockTypes.stoneType;
										}
										else if (terrainType == 6)
										{
											block = blockTypes.sandType;
										}
										else
										{
											block = blockTypes.dirtType;
										}
										break;
									}
									// Surfaces at or below the water level become sand, and empty
									// cells up to 164 become water.
									if (worldY == surfaceY)
									{
										if (surfaceY > 164)
										{
											switch (terrainType)
											{
											case 6:
												blockType = blockTypes.sandType;
												break;
											case 5:
												blockType = blockTypes.stoneType;
												break;
											case 1:
												blockType = blockTypes.grassdry;
												break;
											case 2:
												blockType = blockTypes.grassmid;
												break;
											case 3:
												blockType = blockTypes.grasswet;
												break;
											case 4:
												blockType = blockTypes.grassmax;
												break;
											default:
												blockType = blockTypes.grassmax;
												break;
											}
											block = blockType;
											break;
										}
										block = blockTypes.sandType;
									}
									else if (worldY <= 164)
									{
										block = blockTypes.waterType;
									}
									break;
								// Ore hills: snow on top, stone and dark stone below, and no water
								// above.
								case 7:
									if (worldY == surfaceY)
									{
										block = blockTypes.snow;
									}
									else if (worldY < surfaceY)
									{
										if (worldY + 12 < surfaceY)
										{
											block = blockTypes.stoneDarkType;
										}
										else
										{
											block = blockTypes.stoneType;
										}
									}
									break;
								// Heath sand: sand down to 9 blocks deep, silica sand from 10 to
								// 12 deep, and dark stone below that.
								case 8:
									if (worldY == surfaceY)
									{
										block = blockTypes.sandType;
									}
									else if (worldY < surfaceY)
									{
										if (worldY + 12 < surfaceY)
										{
											block = blockTypes.stoneDarkType;
										}
										else if (worldY + 9 < surfaceY)
										{
											block = blockTypes.infinitesilicasand;
										}
										else
										{
											block = blockTypes.sandType;
										}
									}
									else if (worldY <= 164)
									{
										block = blockTypes.waterType;
									}
									break;
								// Heath grass or purple heath on top, over three layers of heath
								// dirt, then stone and dark stone.
								case 9:
								case 10:
									if (worldY == surfaceY)
									{
										switch (terrainType)
										{
										case 9:
											blockType = blockTypes.grassHeath;
											break;
										case 10:
											blockType = blockTypes.grassHeathPurple;
											break;
										default:
											blockType = blockTypes.sandType;
											break;
										}
										block = blockType;
									}
									else if (worldY < surfaceY)
									{
										if (worldY + 12 < surfaceY)
										{
											block = blockTypes.stoneDarkType;
										}
										else if (worldY + 3 < surfaceY)
										{
											block = blockTypes.stoneType;
										}
										else
										{
											block = blockTypes.dirtHeathType;
										}
									}
									else if (worldY <= 164)
									{
										block = blockTypes.waterType;
									}
									break;
								// Fen: fen dirt under the top, fen grass on top, and water above
								// it up to 164.
								case 11:
									if (worldY < surfaceY)
									{
										if (worldY + 12 < surfaceY)
										{
											block = blockTypes.stoneDarkType;
										}
										else if (worldY + 3 < surfaceY)
										{
											block = blockTypes.stoneType;
										}
										else
										{
											block = blockTypes.dirtFenType;
										}
									}
									else if (worldY == surfaceY)
									{
										block = blockTypes.grassFen;
									}
									else if (worldY <= 164)
									{
										block = blockTypes.waterType;
									}
									break;
								}
								data[i * 16 * 16 + j * 16 + k] = block;
							}
						}
					}
					// chunkPosition.xz & 0x7F is the chunk's tile-local origin, the same column
					// key that AddBlock used.
					if (!postBlocks.PerColumnBlocks.TryGetValue(chunkPosition.xz & 0x7F, out var column))
					{
						return;
					}
					int minY = chunkPosition.y;
					int endY = minY + 16;
					for (int l = 0; l < column.Blocks.Count; l++)
					{
						ref PostProcessBlock postBlock = ref column.Blocks.GetRef(l);
						// Post blocks store an absolute y; only those inside this chunk's 16-block
						// span are written.
						if (postBlock.y >= minY && postBlock.y < endY)
						{
							data[postBlock.x * 16 * 16 + (postBlock.y - minY) * 16 + postBlock.z] = postBlock.Type;
						}
					}
				}
			}

			/// <summary>
			/// The spawn y is one above the rounded surface block: height 170.3 gives 171. Returns
			/// false when any post-process block, such as a trunk or leaves, occupies that cell or
			/// the one above it.
			/// </summary>
			public bool FindSpawnPosition(int worldX, int worldZ, out Vector3Int position)
			{
				ref Tile tile = ref Tile.GetRef();
				ref TileHeightMapChunk chunk = ref tile.GetChunk(worldX, worldZ);
				int spawnY = (int)(chunk.GetHeight(chunk.GetIndex(worldX & 0xF, worldZ & 0xF)) + 1.5f);
				position = new Vector3Int(worldX, spawnY, worldZ);
				Vector3Int tileLocal = default(Vector3Int);
				tileLocal.x = worldX & 0x7F;
				tileLocal.y = spawnY;
				tileLocal.z = worldZ & 0x7F;
				Vector3Int tileLocalPos = tileLocal;
				if (tile.PostBlocks.Exists(tileLocalPos))
				{
					return false;
				}
				if (tile.PostBlocks.Exists(tileLocalPos.Add(0, 1, 0)))
				{
					return false;
				}
				return true;
			}
		}

		/// <summary>
		/// Block ids the generator writes, looked up once from BuiltinBlocks and cached in a
		/// static. Jobs receive a copy from Get when they are scheduled, so worker threads do not
		/// read the static.
		/// </summary>
		public struct TerrainBlockTypes
		{
			public ushort waterType;

			public ushort sandType;

			public ushort stoneType;

			public ushort dirtType;

			public ushort dirtFenType;

			public ushort dirtHeathType;

			public ushort stoneDarkType;

			public ushort logTemperate;

			public ushort logTaiga;

			public ushort leavesTemperate;

			public ushort leavesTaiga;

			public ushort leavesTemperateLight;

			public ushort leavesTemperateDark;

			public ushort leavesTemperateRed;

			public ushort leavesTemperateOrange;

			public ushort leavesTemperateYellow;

			public ushort leavesCherry;

			public ushort snow;

			public ushort berryBush;

			public ushort grassdry;

			public ushort grassmid;

			public ushort grasswet;

			public ushort grassmax;

			public ushort grassHeath;

			public ushort grassHeathPurple;

			public ushort grassFen;

			public ushort infiniteclay;

			public ushort infinitecopper;

			public ushort infiniteiron;

			public ushort infinitetin;

			public ushort infinitegold;

			public ushort infinitecoal;

			public ushort infinitestone;

			public ushort infinitesulfur;

			public ushort infinitesilicasand;

			public ushort infinitelead;

			public ushort infinitezinc;

			private static TerrainBlockTypes CachedTypes;

			private static bool HasCache;

			public static void EnsureHasCache()
			{
				if (!HasCache)
				{
					CachedTypes = new TerrainBlockTypes
					{
						waterType = BlockTypes.BuiltinBlocks.Indices.water,
						sandType = BlockTypes.BuiltinBlocks.Indices.sand,
						stoneDarkType = BlockTypes.BuiltinBlocks.Indices.darkstone,
						dirtType = BlockTypes.BuiltinBlocks.Indices.dirt,
						dirtFenType = BlockTypes.BuiltinBlocks.Indices.dirtfen,
						dirtHeathType = BlockTypes.BuiltinBlocks.Indices.dirtheath,
						stoneType = BlockTypes.BuiltinBlocks.Indices.stoneblock,
						logTemperate = BlockTypes.BuiltinBlocks.Indices.logtemperate,
						logTaiga = BlockTypes.BuiltinBlocks.Indices.logtaiga,
						leavesTemperate = BlockTypes.BuiltinBlocks.Indices.leavestemperate,
						leavesTaiga = BlockTypes.BuiltinBlocks.Indices.leavestaiga,
						grassHeath = BlockTypes.BuiltinBlocks.Indices.grassheath,
						grassFen = BlockTypes.BuiltinBlocks.Indices.grassfen,
						grassHeathPurple = BlockTypes.BuiltinBlocks.Indices.grassheathpurple,
						grassdry = BlockTypes.BuiltinBlocks.Indices.grassdry,
						grassmid = BlockTypes.BuiltinBlocks.Indices.grassmid,
						grasswet = BlockTypes.BuiltinBlocks.Indices.grasswet,
						grassmax = BlockTypes.BuiltinBlocks.Indices.grassmax,
						snow = BlockTypes.BuiltinBlocks.Indices.snow,
						leavesTemperateDark = BlockTypes.BuiltinBlocks.Indices.leavesgreendark,
						leavesTemperateLight = BlockTypes.BuiltinBlocks.Indices.leavesgreenlight,
						berryBush = BlockTypes.BuiltinBlocks.Indices.berrybush,
						leavesTemperateOrange = BlockTypes.BuiltinBlocks.Indices.leavesfallorange,
						leavesTemperateYellow = BlockTypes.BuiltinBlocks.Indices.leavesfallyellow,
						leavesTemperateRed = BlockTypes.BuiltinBlocks.Indices.leavesfallred,
						leavesCherry = BlockTypes.BuiltinBlocks.Indices.cherryblossom,
						infiniteclay = BlockTypes.BuiltinBlocks.Indices.infiniteclay,
						infinitecopper = BlockTypes.BuiltinBlocks.Indices.infinitecopper,
						infiniteiron = BlockTypes.BuiltinBlocks.Indices.infiniteiron,
						infinitegold = BlockTypes.BuiltinBlocks.Indices.infinitegold,
						infinitetin = BlockTypes.BuiltinBlocks.Indices.infinitetin,
						infinitecoal = BlockTypes.BuiltinBlocks.Indices.infinitecoal,
						infinitestone = BlockTypes.BuiltinBlocks.Indices.infinitestone,
						infinitesulfur = BlockTypes.BuiltinBlocks.Indices.infinitesulfur,
						infinitesilicasand = BlockTypes.BuiltinBlocks.Indices.infinitesilicasand,
						infinitelead = BlockTypes.BuiltinBlocks.Indices.infinitelead,
						infinitezinc = BlockTypes.BuiltinBlocks.Indices.infinitezinc
					};
					HasCache = true;
				}
			}

			/// <summary>
			/// Returns a ref to the static cache, so any write through it changes the ids for every
			/// later caller.
			/// </summary>
			public static ref TerrainBlockTypes Get()
			{
				EnsureHasCache();
				return ref CachedTypes;
			}
		}

		/// <summary>
		/// Terrain type bytes stored per cell; the generator code compares against these same
		/// numbers as literals. Values up to MAX_NORMAL get no second ore, while 7 to 11 are
		/// written by hill, heath and fen drawing.
		/// </summary>
		public static class ETerrainType
		{
			public const byte DEFAULT = 0;

			public const byte NORMAL_COLD_DRY = 1;

			public const byte NORMAL_COLD_MID = 2;

			public const byte NORMAL_COLD_WET = 3;

			public const byte NORMAL_HOT_MID = 4;

			public const byte NORMAL_ARCTIC = 5;

			public const byte NORMAL_DESERT = 6;

			public const byte MAX_NORMAL = 6;

			public const byte ORE_HILL = 7;

			public const byte HEATH_SAND = 8;

			public const byte HEATH_GRASS = 9;

			public const byte HEATH_PURPLE = 10;

			public const byte FEN_GRASS = 11;
		}

		/// <summary>
		/// x and z are offsets 0..15 inside the column; y is an absolute height.
		/// </summary>
		public struct PostProcessBlock
		{
			public byte x;

			public ushort y;

			public byte z;

			public ushort Type;
		}
	}
}
