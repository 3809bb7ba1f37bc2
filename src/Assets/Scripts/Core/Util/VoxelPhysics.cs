/*
 * Tests line of sight through the voxel grid. A ray from source steps cell by cell across voxel
 * faces, and the chunk-local index of each visited cell goes into a cache. When the ray leaves a
 * chunk or reaches the goal cell, the cache is sorted and looked up in that chunk as one batch.
 * Any solid block found, or a chunk World cannot return, blocks sight.
 */
using System;
using System.Collections.Generic;
using System.Runtime;
using System.Runtime.CompilerServices;
using Welremex;
using Welremex.Collections;
using Welremex.Helpers;
using Welremex.LZ4;
using Shared;
using UnityEngine;
using Vector3Int = Welremex.Vector3Int;

public static class VoxelPhysics
{
	/// <summary>
	/// The direction is goal minus source, and its squared length bounds how far the ray walks.
	/// </summary>
	public static bool CanSee(Vector3 source, Vector3 goal)
	{
		Vector3 direction = goal - source;
		return VoxelPhysics.CanSee(source, direction, new Vector3Int(goal), direction.sqrMagnitude);
	}

	public static bool CanSee(Vector3 source, Vector3 direction, Vector3Int goal, float sqLength)
	{
		// The shared static cache is reused only while ThreadPhase.CanWrite; otherwise each call
		// allocates its own 30-entry list.
		if (ThreadPhase.CanWrite)
		{
			return VoxelPhysics.CanSee(source, direction, goal, sqLength, ref VoxelPhysics.MultiSampleCache);
		}
		StructList<Chunk.ChunkMultiSampleData> cache = new StructList<Chunk.ChunkMultiSampleData>(30);
		return VoxelPhysics.CanSee(source, direction, goal, sqLength, ref cache);
	}

	public static bool CanSee(Vector3 source, Vector3 direction, Vector3Int goal, float sqLength, ref StructList<Chunk.ChunkMultiSampleData> cache)
	{
		// The casts truncate toward zero, which gives the starting cell.
		Vector3Int position = new Vector3Int((int)source.x, (int)source.y, (int)source.z);
		Vector3 absDirection = MathHelper.Abs(direction);
		Vector3Int step = new Vector3Int(direction.x >= 0f ? 1 : -1, direction.y >= 0f ? 1 : -1, direction.z >= 0f ? 1 : -1);
		Vector3 delta;
		// delta is the ray parameter spent per whole cell on each axis, so direction.x = 4 gives
		// 0.25. A zero component gets 1E+07 so that axis never wins the comparison below.
		delta.x = ((direction.x != 0f) ? (1f / Welremex.Math.Abs(direction.x)) : 1E+07f);
		delta.y = ((direction.y != 0f) ? (1f / Welremex.Math.Abs(direction.y)) : 1E+07f);
		delta.z = ((direction.z != 0f) ? (1f / Welremex.Math.Abs(direction.z)) : 1E+07f);
		Vector3 boundary;
		// boundary is the ray parameter at the next face crossing on each axis, measured from a
		// face 0.5 past the cell coordinate. Example: source.x = 2.3, cell 2, step +1 and delta
		// 0.25 give (0.5 - 0.3) * 0.25 = 0.05.
		boundary.x = (0.5f - (source.x - (float)position.x) * (float)step.x) * delta.x;
		boundary.y = (0.5f - (source.y - (float)position.y) * (float)step.y) * delta.y;
		boundary.z = (0.5f - (source.z - (float)position.z) * (float)step.z) * delta.z;
		Vector3 travelled = default(Vector3);
		Vector3Int chunk = position.ToChunk();
		cache.ClearBlittables();
		for (;;)
		{
			// Every cell, the goal included, is queued for the current chunk before any test, so a
			// solid goal also blocks sight.
			cache.Add(new Chunk.ChunkMultiSampleData
			{
				Index = (ushort)position.ToChunkLocal().Index
			});
			if (goal.x == position.x && goal.y == position.y && goal.z == position.z)
			{
				// TryGetMultiPreSorted is given the indices sorted ascending by
				// MultiSampleComparer.
				cache.Sort<VoxelPhysics.MultiSampleComparer>(VoxelPhysics.MultiSampleComparerInstance);
				Chunk goalChunk;
				if (!World.TryGetChunk(chunk, out goalChunk))
				{
					return false;
				}
				if (!goalChunk.TryGetMultiPreSorted(cache))
				{
					return false;
				}
				for (int i = 0; i < cache.Count; i++)
				{
					if (ItemTypes.Solids[cache[i].TypeFound])
					{
						return false;
					}
				}
				return true;
			}
			// The walk advances along the axis with the nearest face crossing. An x/y tie goes to
			// y or z, and any tie involving z goes to z.
			if (boundary.x < boundary.y)
			{
				if (boundary.x < boundary.z)
				{
					travelled.x = boundary.x * boundary.x * absDirection.x;
					position.x += step.x;
					boundary.x += delta.x;
				}
				else
				{
					travelled.z = boundary.z * boundary.z * absDirection.z;
					position.z += step.z;
					boundary.z += delta.z;
				}
			}
			else if (boundary.y < boundary.z)
			{
				travelled.y = boundary.y * boundary.y * absDirection.y;
				position.y += step.y;
				boundary.y += delta.y;
			}
			else
			{
				travelled.z = boundary.z * boundary.z * absDirection.z;
				position.z += step.z;
				boundary.z += delta.z;
			}
			// Once the accumulated travelled sum exceeds sqLength, the walk counts as past the
			// goal distance and returns true.
			if (travelled.x + travelled.y + travelled.z > sqLength)
			{
				return true;
			}
			Vector3Int nextChunk = position.ToChunk();
			// Crossing into a new chunk checks the batch collected for the chunk just left, then
			// clears the cache for the new chunk.
			if (nextChunk != chunk)
			{
				Chunk previousChunk;
				if (!World.TryGetChunk(chunk, out previousChunk))
				{
					return false;
				}
				cache.Sort<VoxelPhysics.MultiSampleComparer>(VoxelPhysics.MultiSampleComparerInstance);
				if (!previousChunk.TryGetMultiPreSorted(cache))
				{
					return false;
				}
				for (int i = 0; i < cache.Count; i++)
				{
					if (ItemTypes.Solids[cache[i].TypeFound])
					{
						return false;
					}
				}
				cache.ClearBlittables();
				chunk = nextChunk;
			}
		}
	}

	/// <summary>
	/// Reusable buffer that is touched only under ThreadPhase.CanWrite.
	/// </summary>
	private static StructList<Chunk.ChunkMultiSampleData> MultiSampleCache = new StructList<Chunk.ChunkMultiSampleData>(30);

	private static readonly VoxelPhysics.MultiSampleComparer MultiSampleComparerInstance = new VoxelPhysics.MultiSampleComparer();

	/// <summary>
	/// Orders samples by chunk-local index for the batched lookup.
	/// </summary>
	private class MultiSampleComparer : IComparer<Chunk.ChunkMultiSampleData>
	{
		public int Compare(Chunk.ChunkMultiSampleData x, Chunk.ChunkMultiSampleData y)
		{
			return x.Index.CompareTo(y.Index);
		}
	}
}
