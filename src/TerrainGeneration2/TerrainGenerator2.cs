/*
 * Holds tile-generation helpers. One finds the vertical range of blocks that matter in a tile. Two
 * place temperate and taiga trees through an edit cache after checking a fit test. Two give
 * by-reference access to a height-map chunk's height and terrain-type buffers.
 */
using System;
using Unity.Mathematics;

namespace TerrainGeneration2
{
	public partial class TerrainGenerator2
	{
		public partial struct Tile
		{
			public partial struct Generator
			{
				private const float BUSH_HEIGHT_MAX = 2.5f;

				/// <summary>
				/// Rounds each height to the nearest integer by adding 0.5 and truncating. It
				/// extends the minimum down by DEPTH_STONE_DARK, then widens the range to cover
				/// every post-placed block's y. max starts at 0, so the stored maximum is never
				/// below 0.
				/// </summary>
				private static void ProcessHeightBounds(ref Tile tile)
				{
					int max = 0;
					int min = int.MaxValue;
					for (int i = 0; i < HEIGHTMAP_LENGTH; i++)
					{
						ref TileHeightMapChunk chunk = ref tile.HeightMap.Chunks.GetRef(i);
						for (int j = 0; j < TileHeightMapChunk.HEIGHTS_LENGTH; j++)
						{
							int height = (int)(chunk.GetHeight(j) + 0.5f);
							max = math.max(max, height);
							min = math.min(min, height);
						}
					}
					// Lowered so the range includes DEPTH_STONE_DARK layers below the lowest
					// surface point.
					min -= DEPTH_STONE_DARK;
					var enumerator = tile.PostBlocks.PerColumnBlocks.GetEnumeratorRaw();
					while (enumerator.MoveNext())
					{
						var column = enumerator.GetCurrentValue();
						for (int i = 0; i < column.Blocks.Count; i++)
						{
							int y = column.Blocks.GetRef(i).y;
							max = math.max(max, y);
							min = math.min(min, y);
						}
					}
					// Clamped to 0..65535 before the ushort cast so out-of-range values do not
					// wrap.
					tile.MaxRelevantHeight = (ushort)math.clamp(max, 0, ushort.MaxValue);
					tile.MinRelevantHeight = (ushort)math.clamp(min, 0, ushort.MaxValue);
				}

				/// <summary>
				/// Heights under 2.5 place a single bush block. Otherwise radius = 1 + height/4,
				/// clamped to 1.5..MAX_CIRCLE_RADIUS. For height 8 this gives radius 3, an 8-block
				/// trunk and a crown centred 7 above the base. Layers run from i = -3 to 3 with t =
				/// i/3 and circle radius sqrt(1 - t²) * 3: 3 at the centre, shrinking to 0 at i =
				/// ±3.
				/// </summary>
				public static void SpawnTemperate<TEditCache, TFitCheck>(int3 position, ref TEditCache editCache, ushort logType, ushort leavesType, ushort bushType, float height) where TEditCache : IEditCache where TFitCheck : struct, IFitCheck
				{
					if (height < BUSH_HEIGHT_MAX)
					{
						editCache.AddBlock(position, bushType);
						return;
					}
					float radius = math.clamp(1f + height * 0.25f, 1.5f, IEditCache.MAX_CIRCLE_RADIUS);
					// The fit test uses the radius rounded up. If the tree does not fit, nothing
					// is placed, not even the trunk.
					if (!default(TFitCheck).Fits(position.xz, (int)math.ceil(radius)))
					{
						return;
					}
					int trunkHeight = (int)height;
					int3 crown = position + math.int3(0, trunkHeight - 1, 0);
					int layers = (int)radius;
					for (int i = -layers; i <= (int)(radius + 0.5f); i++)
					{
						float t = math.unlerp(-radius, radius, i) * 2f - 1f;
						editCache.AddBlockCircle(crown + math.int3(0, i, 0), math.sqrt(math.max(0f, 1f - t * t)) * radius, leavesType);
					}
					editCache.AddBlockPillar(position, trunkHeight, logType);
				}

				/// <summary>
				/// radius = height/4, clamped to 1..MAX_CIRCLE_RADIUS. The trunk is height rounded,
				/// at least 1. Leaf layers start at trunk/4 (at least 1, at most trunk-1) and
				/// narrow toward 0.2 near the top. For height 12 this gives radius 3, trunk 12 and
				/// layers 3 to 11, with radii from 3 down to about 0.51. One leaves block caps y +
				/// 12.
				/// </summary>
				public static void SpawnTaiga<TEditCache, TFitCheck>(int3 position, ref TEditCache editCache, ushort logType, ushort leavesType, float height) where TEditCache : IEditCache where TFitCheck : struct, IFitCheck
				{
					float radius = math.clamp(height * 0.25f, 1f, IEditCache.MAX_CIRCLE_RADIUS);
					if (!default(TFitCheck).Fits(position.xz, (int)math.ceil(radius)))
					{
						return;
					}
					int trunkHeight = math.max(1, (int)(height + 0.5f));
					int leavesStart = math.min(trunkHeight - 1, math.max(1, trunkHeight / 4));
					for (int i = leavesStart; i < trunkHeight; i++)
					{
						float layerRadius = math.lerp(radius, 0.2f, math.unlerp(leavesStart, trunkHeight, i));
						editCache.AddBlockCircle(position + math.int3(0, i, 0), layerRadius, leavesType);
					}
					editCache.AddBlock(position + math.int3(0, trunkHeight, 0), leavesType);
					editCache.AddBlockPillar(position, trunkHeight, logType);
				}
			}
		}

		public unsafe partial struct TileHeightMapChunk
		{
			/// <summary>
			/// Pointer indexing performs no range check, so index must lie within the buffer.
			/// </summary>
			public ref float GetHeight(int index)
			{
				fixed (float* heights = Heights)
				{
					return ref heights[index];
				}
			}

			public ref byte GetTerrainType(int index)
			{
				fixed (byte* terrainTypes = TerrainTypes)
				{
					return ref terrainTypes[index];
				}
			}
		}
	}
}
