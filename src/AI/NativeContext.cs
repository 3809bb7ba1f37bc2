/*
 * Bundles the native buffers a nav-mesh bake works with; Allocate creates them all and Dispose
 * frees them all. PathingImpactWorld maps chunk positions to compressed pathing-impact chunks, and
 * DecompressCache and CompressCache give scratch space for unpacking and repacking a chunk. Most
 * bit arrays hold 4096 per-block flags, matching DecompressCache, while canFitPlayer and
 * canStandPlayer hold 16 x 18 x 16 entries. Nav nodes live in navNodes and are found by position
 * through navNodeIndexByPosition, with navNodesToCheck and navNodesBFS as index queues into that
 * list. Found connections go to navConnections, and finished meshes collect in resultNavMeshes
 * until ClearResult or Dispose frees them.
 */
using System;
using Welremex;
using Welremex.Collections.Native;
using Unity.Collections;
using Unity.Mathematics;

namespace AI
{
	public struct NativeContext : IDisposable
	{
		/// <summary>
		/// One candidate nav node: its chunk-local position, processing state, the id and distance
		/// of its last breadth-first visit, and three connection masks.
		/// </summary>
		public struct ListNode
		{
			public enum EState : byte
			{
				Unprocessed,
				Processed,
				Denied
			}

			public Vector3Byte Position;
			public EState State;
			public short LastBFSVisitID;
			public short LastBFSVisitDistance;
			public ENavMeshNodeConnection PhysicalConnections;
			public ENavMeshNodeConnection InternalConnections;
			public ENavMeshNodeConnection ExternalConnections;

			public ListNode(Vector3Byte position)
			{
				Position = position;
				State = EState.Unprocessed;
				LastBFSVisitID = 0;
				LastBFSVisitDistance = 0;
				PhysicalConnections = ENavMeshNodeConnection.None;
				InternalConnections = ENavMeshNodeConnection.None;
				ExternalConnections = ENavMeshNodeConnection.None;
			}
		}

		/// <summary>
		/// Lets Vector3Byte keys go into the unsafe dictionary by delegating to the type's own
		/// equality operator and hash.
		/// </summary>
		public struct Vector3ByteHasher : IUnsafeHashing<Vector3Byte>
		{
			public bool Equals(ref Vector3Byte a, ref Vector3Byte b)
			{
				return a == b;
			}

			public int GetHashCode(ref Vector3Byte key)
			{
				return key.GetHashCode();
			}
		}

		public int3 MainPosition;
		public NavMeshBaker.ENavMeshBakeResult Result;
		public UnsafeNativeDictionary<int3, PathingImpactChunk, UnsafeInt3Hasher, UnsafePersistentAllocator> PathingImpactWorld;
		public UnsafeNativeArray<ItemTypes.EPathingImpact, UnsafePersistentAllocator> DecompressCache;
		public UnsafeNativeList<PathingImpactChunk.PathingImpactRLE, UnsafePersistentAllocator> CompressCache;
		public UnsafeNativeBitArray32<UnsafePersistentAllocator> isFreeMain;
		public UnsafeNativeBitArray32<UnsafePersistentAllocator> isFreeYN;
		public UnsafeNativeBitArray32<UnsafePersistentAllocator> isFreeYP;
		public UnsafeNativeBitArray32<UnsafePersistentAllocator> isUntouchableMain;
		public UnsafeNativeBitArray32<UnsafePersistentAllocator> isUntouchableYN;
		public UnsafeNativeBitArray32<UnsafePersistentAllocator> canFitPlayer;
		public UnsafeNativeBitArray32<UnsafePersistentAllocator> canStandPlayer;
		public UnsafeNativeBitArray32<UnsafePersistentAllocator> processedNodes;
		public UnsafeNativeDictionary<Vector3Byte, int, Vector3ByteHasher, UnsafePersistentAllocator> navNodeIndexByPosition;
		public UnsafeNativeList<ListNode, UnsafePersistentAllocator> navNodes;
		public UnsafeNativeDeque<int, UnsafePersistentAllocator> navNodesToCheck;
		public UnsafeNativeDeque<int, UnsafePersistentAllocator> navNodesBFS;
		public UnsafeNativeList<NavMeshConnectionLocal, UnsafePersistentAllocator> navConnections;
		public UnsafeNativeList<NavMesh, UnsafePersistentAllocator> resultNavMeshes;
		public NavMesh.NavMeshNeighbourMatrixContext matrixContext;

		public static NativeContext Allocate()
		{
			// Result starts as Success, and MainPosition starts at the origin until a caller sets
			// it.
			return new NativeContext
			{
				MainPosition = new int3(0, 0, 0),
				Result = NavMeshBaker.ENavMeshBakeResult.Success,
				PathingImpactWorld = new UnsafeNativeDictionary<int3, PathingImpactChunk, UnsafeInt3Hasher, UnsafePersistentAllocator>(1000),
				DecompressCache = new UnsafeNativeArray<ItemTypes.EPathingImpact, UnsafePersistentAllocator>(4096, NativeArrayOptions.ClearMemory),
				CompressCache = new UnsafeNativeList<PathingImpactChunk.PathingImpactRLE, UnsafePersistentAllocator>(64),
				isFreeMain = new UnsafeNativeBitArray32<UnsafePersistentAllocator>(4096),
				isFreeYN = new UnsafeNativeBitArray32<UnsafePersistentAllocator>(4096),
				isFreeYP = new UnsafeNativeBitArray32<UnsafePersistentAllocator>(4096),
				isUntouchableMain = new UnsafeNativeBitArray32<UnsafePersistentAllocator>(4096),
				isUntouchableYN = new UnsafeNativeBitArray32<UnsafePersistentAllocator>(4096),
				canFitPlayer = new UnsafeNativeBitArray32<UnsafePersistentAllocator>(16 * 18 * 16),
				canStandPlayer = new UnsafeNativeBitArray32<UnsafePersistentAllocator>(16 * 18 * 16),
				processedNodes = new UnsafeNativeBitArray32<UnsafePersistentAllocator>(4096),
				navNodeIndexByPosition = new UnsafeNativeDictionary<Vector3Byte, int, Vector3ByteHasher, UnsafePersistentAllocator>(256),
				navNodes = new UnsafeNativeList<ListNode, UnsafePersistentAllocator>(256),
				navNodesToCheck = new UnsafeNativeDeque<int, UnsafePersistentAllocator>(256),
				navNodesBFS = new UnsafeNativeDeque<int, UnsafePersistentAllocator>(256),
				navConnections = new UnsafeNativeList<NavMeshConnectionLocal, UnsafePersistentAllocator>(64),
				resultNavMeshes = new UnsafeNativeList<NavMesh, UnsafePersistentAllocator>(4),
				matrixContext = NavMesh.NavMeshNeighbourMatrixContext.New()
			};
		}

		/// <summary>
		/// Splits the world position into a chunk and a local index. A chunk not present in
		/// PathingImpactWorld reports AsUntouchableSolid and false, so callers that ignore the
		/// return value see unknown blocks as untouchable solid.
		/// </summary>
		public bool TrySamplePathingImpactWorld(int3 worldPosition, out ItemTypes.EPathingImpact result)
		{
			int3 chunkPosition = Vector3Int.ToChunk(worldPosition);
			if (PathingImpactWorld.TryFindInternalEntryIndex(chunkPosition, out int index))
			{
				result = PathingImpactWorld.GetInternalValueRef(index).GetPathingImpactAt(Vector3Int.GetChunkLocalIndex(worldPosition));
				return true;
			}
			result = ItemTypes.EPathingImpact.AsUntouchableSolid;
			return false;
		}

		/// <summary>
		/// Uses the same chunk lookup as the sampler above; a missing chunk gives the default,
		/// invalid landmark type and false.
		/// </summary>
		public bool TrySampleIsLandmarkWorld(int3 worldPosition, out LandmarkType landmark)
		{
			int3 chunkPosition = Vector3Int.ToChunk(worldPosition);
			if (PathingImpactWorld.TryFindInternalEntryIndex(chunkPosition, out int index))
			{
				return PathingImpactWorld.GetInternalValueRef(index).TryGetLandmark((ushort)Vector3Int.GetChunkLocalIndex(worldPosition), out landmark);
			}
			landmark = default(LandmarkType);
			return false;
		}

		/// <summary>
		/// Each result mesh owns native memory of its own, so it is disposed before the list is
		/// cleared and its entries are dropped.
		/// </summary>
		public void ClearResult()
		{
			for (int i = 0; i < resultNavMeshes.Count; i++)
			{
				resultNavMeshes.GetRef(i).Dispose();
			}
			resultNavMeshes.Clear();
		}

		public void Dispose()
		{
			// Chunks own their own buffers, so each stored value is disposed before the dictionary
			// holding them.
			UnsafeNativeDictionary<int3, PathingImpactChunk, UnsafeInt3Hasher, UnsafePersistentAllocator>.EnumeratorRaw chunks = PathingImpactWorld.GetEnumeratorRaw();
			while (chunks.MoveNext())
			{
				chunks.GetCurrentValue().Dispose();
			}
			PathingImpactWorld.Dispose();
			DecompressCache.Dispose();
			CompressCache.Dispose();
			isFreeMain.Dispose();
			isFreeYN.Dispose();
			isFreeYP.Dispose();
			isUntouchableMain.Dispose();
			isUntouchableYN.Dispose();
			canFitPlayer.Dispose();
			canStandPlayer.Dispose();
			processedNodes.Dispose();
			navNodeIndexByPosition.Dispose();
			navNodes.Dispose();
			navNodesToCheck.Dispose();
			navNodesBFS.Dispose();
			navConnections.Dispose();
			// ClearResult must run before resultNavMeshes.Dispose because it walks that list to
			// dispose each mesh.
			ClearResult();
			resultNavMeshes.Dispose();
			matrixContext.Dispose();
		}
	}
}
