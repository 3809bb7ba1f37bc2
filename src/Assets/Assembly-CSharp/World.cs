/*
 * Keeps the loaded chunks in one dictionary keyed by chunk position and routes world-coordinate
 * queries and edits to the chunk that owns each block. Each lookup turns a position into a chunk
 * key with ToChunk and into a block address inside that chunk with ToChunkLocal. A missing chunk
 * makes the Try methods return false, or ChunkNotReady for block changes. Batch sampling sorts
 * requests by chunk so each chunk is looked up once per run of samples. Initialize marks the world
 * ready and fires the AfterWorldLoad callbacks.
 */
using System;
using System.Collections.Generic;
using Welremex;
using Welremex.Collections;
using static ModLoader;
using BlockEntities;

public static class World
{
  private static readonly Dictionary<Vector3Int, Chunk> chunks = new Dictionary<Vector3Int, Chunk>(30000);
  public static bool Initialized = false;
  public static int InitializedFrame = 0;
  /// <summary>
  /// Frames elapsed since Initialize. For example, initializing at frame 500 and reading at frame
  /// 530 gives 30; before Initialize it equals the current frame count.
  /// </summary>
  public static int FramesSinceInitialization => UnityEngine.Time.frameCount - World.InitializedFrame;

  public static void Initialize()
  {
    World.Initialized = true;
    World.InitializedFrame = UnityEngine.Time.frameCount;
    Callbacks.AfterWorldLoad.Invoke();
    Log.Write("Mod: AfterWorldLoad");
  }

  public static int CalculateCount() => World.chunks.Count;

  /// <summary>
  /// The indexer replaces any chunk already registered at the same position.
  /// </summary>
  public static void RegisterChunk(Chunk chunk) => World.chunks[chunk.Position] = chunk;

  public static Chunk GetChunk(Vector3Int pos) => World.chunks.TryGetValue(pos, out Chunk chunk) ? chunk : null;

  public static bool TryGetChunk(Vector3Int pos, out Chunk chunk) => World.chunks.TryGetValue(pos, out chunk);

  public static bool TryGetEntity(Vector3Int pos, out IBlockEntity entity)
  {
    entity = null;
    Chunk chunk;
    BlockEntityTracker.EntityChunk entityChunk;
    // Short-circuits: entity stays null unless the chunk is loaded, has an entity chunk and holds
    // an entity at the local position.
    return World.TryGetChunk(pos.ToChunk(), out chunk) && chunk.TryGetEntities(out entityChunk) && entityChunk.TryGet(pos.ToChunkLocal(), out entity);
  }

  public static bool TryGetEntity<T>(Vector3Int pos, out T entity) where T : IBlockEntity
  {
    entity = default (T);
    Chunk chunk;
    BlockEntityTracker.EntityChunk entityChunk;
    return World.TryGetChunk(pos.ToChunk(), out chunk) && chunk.TryGetEntities(out entityChunk) && entityChunk.TryGet<T>(pos.ToChunkLocal(), out entity);
  }

  public static void SendData(Players.Player player, ByteReader request)
  {
    using (ByteBuilder byteBuilder = ByteBuilder.Get())
    {
      byteBuilder.Write(Shared.Networking.ClientMessageType.SetPositionRotationHealth);
      byteBuilder.Write(new Vector3Int(player.Position).Vector);
      byteBuilder.Write(player.Rotation.eulerAngles);
      byteBuilder.Write(player.Health);
      byteBuilder.Write(player.HealthMax);
      // The client's requested draw distance is capped by the host setting. For example, a maximum
      // of 8 and a request of 12 sends and stores 8.
      int requestedDrawDistance = request.ReadS32();
      int drawDistance = Welremex.Math.Min(ServerManager.HostingSettings.MaxDrawDistance, requestedDrawDistance);
      byteBuilder.Write(drawDistance);
      player.DrawDistance = drawDistance;
      NetworkWrapper.Send(byteBuilder, player);
    }
  }

  public static bool TryGetTypeAt(Vector3Int pos, out ItemTypes.ItemType val)
  {
    if (World.TryGetTypeAt(pos, out ushort typeIndex))
    {
      val = ItemTypes.GetType(typeIndex);
      return true;
    }
    val = null;
    return false;
  }

  public static bool TryGetTypeAt(Vector3Int pos, out ushort val)
  {
    Chunk chunk = World.GetChunk(pos.ToChunk());
    if (chunk == null)
    {
      val = 0;
      return false;
    }
    return chunk.TryGetTypeAtLocal(pos.ToChunkLocal(), out val);
  }

  public static bool TryGetColumn(
    Vector3Int bottom,
    int yCount,
    ItemTypes.ItemType[] results,
    int resultsIndex = 0)
  {
    Chunk chunk;
    if (!World.TryGetChunk(bottom.ToChunk(), out chunk))
      return false;
    // Walks up from bottom one block at a time and looks up a new chunk only when a block crosses
    // a chunk boundary. results must have room for resultsIndex + yCount entries, and entries
    // already written stay in place if a later step fails.
    for (int index = 0; index < yCount; ++index)
    {
      Vector3Int blockPosition = new Vector3Int(bottom.x, bottom.y + index, bottom.z);
      if (blockPosition.ToChunk() != chunk.Position && !World.TryGetChunk(blockPosition.ToChunk(), out chunk))
        return false;
      if (!chunk.TryGetTypeAtLocal(blockPosition.ToChunkLocal(), out results[index + resultsIndex]))
        return false;
    }
    return true;
  }

  public static int TryBatchGetTypes(StructList<World.WorldMultiSampleData> list)
  {
    // The struct serves as its own comparer, so a default instance orders the list by chunk and
    // then by in-chunk index.
    list.Sort<World.WorldMultiSampleData>(new World.WorldMultiSampleData());
    return World.TryBatchGetTypesPresorted(list);
  }

  public static int TryBatchGetTypesPresorted(StructList<World.WorldMultiSampleData> list)
  {
    if (list.Count <= 0)
      return 0;
    // Splits the sorted list into runs of samples that share a chunk and hands each run [runStart,
    // runEnd) to that chunk. For example, samples in chunks A, A, B give runs [0,2) and [2,3); the
    // count returned is 3 if both chunks are loaded, or 2 if only A is.
    int runStart = 0;
    int runEnd = 1;
    Vector3Int a = list.GetAt(0).Position.ToChunk();
    int sampledCount = 0;
    while (runEnd < list.Count)
    {
      Vector3Int b = list.GetAt(runEnd).Position.ToChunk();
      if (a != b)
      {
        Chunk chunk;
        if (World.TryGetChunk(a, out chunk))
        {
          sampledCount += runEnd - runStart;
          chunk.TryGetMultiPreSortedWorld(list, runStart, runEnd);
        }
        // The first sample of the new chunk opens the next run, and runEnd moves past it because
        // it has just been compared.
        runStart = runEnd++;
        a = b;
      }
      else
        ++runEnd;
    }
    // The loop ends with the last run still open, so it is handled here.
    Chunk lastChunk;
    if (World.TryGetChunk(a, out lastChunk))
    {
      sampledCount += runEnd - runStart;
      lastChunk.TryGetMultiPreSortedWorld(list, runStart, runEnd);
    }
    return sampledCount;
  }

  public static bool TryIsSolid(Vector3Int pos, out bool result)
  {
    if (World.TryGetTypeAt(pos, out ushort val))
    {
      result = ItemTypes.Solids[val];
      return true;
    }
    result = false;
    return false;
  }

  public static bool TryChangeBlock(
    Vector3Int position,
    ushort newType,
    BlockChangeRequestOrigin requestOrigin = new BlockChangeRequestOrigin(),
    ESetBlockFlags flags = ESetBlockFlags.Default)
  {
    // Both bool overloads pass null as the old type and treat every result other than Success as
    // false.
    return World.TryChangeBlock(position, null, ItemTypes.GetType(newType), requestOrigin, flags) == ESetBlockResult.Success;
  }

  public static bool TryChangeBlock(
    Vector3Int position,
    ItemTypes.ItemType type,
    BlockChangeRequestOrigin requestOrigin = new BlockChangeRequestOrigin(),
    ESetBlockFlags flags = ESetBlockFlags.Default)
  {
    return World.TryChangeBlock(position, null, type, requestOrigin, flags) == ESetBlockResult.Success;
  }

  public static ESetBlockResult TryChangeBlock(
    Vector3Int position,
    ushort oldType,
    ushort newType,
    BlockChangeRequestOrigin requestOrigin = new BlockChangeRequestOrigin(),
    ESetBlockFlags flags = ESetBlockFlags.Default)
  {
    return World.TryChangeBlock(position, ItemTypes.GetType(oldType), ItemTypes.GetType(newType), requestOrigin, flags);
  }

  public static ESetBlockResult TryChangeBlock(
    Vector3Int position,
    ItemTypes.ItemType oldType,
    ItemTypes.ItemType newType,
    BlockChangeRequestOrigin requestOrigin = new BlockChangeRequestOrigin(),
    ESetBlockFlags flags = ESetBlockFlags.Default)
  {
    // The thread check comes before the chunk lookup, so it runs even when the chunk is not
    // loaded.
    ThreadManager.AssertIsMainThreadUncoditional(nameof (TryChangeBlock));
    Chunk chunk = World.GetChunk(position.ToChunk());
    // A chunk that is not loaded gives ChunkNotReady without changing anything.
    return chunk == null ? ESetBlockResult.ChunkNotReady : chunk.TryChangeBlockLocal(position.ToChunkLocal(), oldType, newType, requestOrigin, flags);
  }

  public static void Unload(Chunk chunk)
  {
    // The chunk stays registered when TryUnload refuses.
    if (!chunk.TryUnload())
      return;
    World.chunks.Remove(chunk.Position);
  }

  /// <summary>
  /// One request in a batch sample: the position to read, plus TypeFound and Result, which the
  /// constructor sets to 0.
  /// </summary>
  public struct WorldMultiSampleData : IComparer<World.WorldMultiSampleData>
  {
    public Vector3Int Position;
    public ushort TypeFound;
    public World.WorldMultiSampleData.EResult Result;

    public WorldMultiSampleData(Vector3Int pos)
    {
      this.Position = pos;
      this.TypeFound = 0;
      this.Result = World.WorldMultiSampleData.EResult.Default;
    }

    public int Compare(World.WorldMultiSampleData x, World.WorldMultiSampleData y)
    {
      int chunkComparison = x.Position.ToChunk().CompareTo(y.Position.ToChunk());
      // Ties on chunk are broken by the block's local index, so samples of one chunk sit together
      // in index order, which the presorted batch relies on.
      return chunkComparison != 0 ? chunkComparison : x.Position.ToChunkLocal().Index.CompareTo(y.Position.ToChunkLocal().Index);
    }

    public enum EResult : ushort
    {
      Default = 0,
      /// <summary>
      /// ChunkNotFound shares the value 0 with Default, so a sample that was never filled in reads
      /// as ChunkNotFound.
      /// </summary>
      ChunkNotFound = 0,
      Success = 1,
    }
  }
}
