/*
 * Saves chunks with the same double wrapping the loader undoes: the chunk writes its compressed
 * disk form into one builder, and that builder is written again as a compressed block. The bytes
 * go into a temporary SQLite chunk database, which is then closed and reopened. The reloaded chunk
 * must match block for block, and only the chunk flagged for startup may be listed. A second test
 * feeds hand-built entity data to a registered load callback to check how data is matched to
 * blocks in a run of equal types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BlockEntities;
using Saving;
using Welremex;
using Xunit;

namespace ColonyServer.Tests
{
	public class ChunkSavingTests
	{
		/// <summary>
		/// Produces the stored form: GetCompressedDisk fills entityData, and WriteCompressed wraps
		/// it again. Load below therefore calls ReadCompressed once before SetData.
		/// </summary>
		private static byte[] SaveBytes(Chunk chunk)
		{
			using (ByteBuilder bytes = ByteBuilder.Get())
			using (ByteBuilder entityData = ByteBuilder.Get())
			{
				chunk.GetCompressedDisk(entityData);
				bytes.WriteCompressed(entityData);
				return bytes.ToArray();
			}
		}

		/// <summary>
		/// TryLoad hands back a builder that this method disposes. The reader covers only the first
		/// Length bytes of its Array. AtEnd checks that SetData consumed the whole unpacked block.
		/// </summary>
		private static Chunk Load(ChunksDB db, Vector3Int position, out bool isLoadOnStart)
		{
			Assert.True(db.TryLoad(position, out ByteBuilder builder, out isLoadOnStart));
			var chunk = new Chunk(position);
			using (builder)
			using (ByteReader buffer = ByteReader.Get(builder.Array, 0, builder.Length))
			using (ByteReader compressed = buffer.ReadCompressed())
			{
				chunk.SetData(compressed);
				Assert.True(compressed.AtEnd);
			}
			return chunk;
		}

		[Fact]
		public unsafe void EditedChunkSavedToChunksDatabaseReadsBackBlockForBlock()
		{
			// Bits 4-7 of the index hold y, so layers 0-3 get type 1, 4-7 type 2, layer 8 type 3
			// and the rest air. Example: i = 300 gives (300 >> 4) & 15 = 2, so type 1.
			var blocks = new ushort[4096];
			for (int i = 0; i < blocks.Length; i++)
			{
				int y = (i >> 4) & 15;
				blocks[i] = (ushort)(y < 4 ? 1 : y < 8 ? 2 : y == 8 ? 3 : 0);
			}
			var position = new Vector3Int(-32, 48, 16);
			var chunk = new Chunk(position);
			fixed (ushort* ptr = blocks)
			{
				chunk.SetData(ptr);
			}
			// The first index is 768 + 16 + 5 = 789. Index 200 is set twice, so its final value is
			// 0. Indices 0 and 4095 hit both ends of the array.
			var edits = new List<(int index, ushort type)>
			{
				((3 << 8) | (1 << 4) | 5, 7),
				(64, 1),
				(127, 3),
				(200, 5),
				(200, 0),
				(4095, 9),
				(0, 8),
				(10, 1)
			};
			foreach (var (index, type) in edits)
			{
				// The result of Set is assigned back to Data. The same edit applied to blocks
				// keeps the expected copy in step.
				chunk.Data = chunk.Data.Set(new Vector3Byte(index), type);
				blocks[index] = type;
			}
			var other = new Vector3Int(0, 0, 0);

			string folder = Path.Combine(Path.GetTempPath(), "colonyserver-chunks-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			try
			{
				// Sets up the SQLite provider before any database is opened.
				SQLitePCL.Batteries.Init();
				var db = new ChunksDB(Path.Combine(folder, "chunks.sqlite3"));
				try
				{
					db.BeginTransaction();
					// A three-byte placeholder is saved first at the same position. Loading the
					// full chunk later shows the second save replaced it.
					db.Save(new ChunksDB.ChunkData(position, new byte[] { 1, 2, 3 }, ESerializeEntityResult.None));
					db.Save(new ChunksDB.ChunkData(position, SaveBytes(chunk), ESerializeEntityResult.WroteData | ESerializeEntityResult.LoadChunkOnStartup));
					// Saved without LoadChunkOnStartup, so it must be missing from the startup
					// list and load with isLoadOnStart false.
					db.Save(new ChunksDB.ChunkData(other, SaveBytes(chunk), ESerializeEntityResult.WroteData));
					db.CommitTransaction();
				}
				finally
				{
					db.Dispose();
				}

				// Reopening from the file shows the committed rows reached disk rather than living
				// only in the first instance.
				db = new ChunksDB(Path.Combine(folder, "chunks.sqlite3"));
				try
				{
					var startup = new List<Vector3Int>();
					db.ForeachLoadOnStartChunkPosition(startup.Add);
					Assert.Equal(new[] { position }, startup);
					Chunk loaded = Load(db, position, out bool isLoadOnStart);
					Assert.True(isLoadOnStart);
					for (int i = 0; i < blocks.Length; i++)
					{
						Assert.True(blocks[i] == loaded.Data[i], "block " + i);
					}
					Assert.True(db.TryLoad(other, out ByteBuilder otherBytes, out isLoadOnStart));
					otherBytes.Dispose();
					Assert.False(isLoadOnStart);
					// This position was never saved, so TryLoad must report nothing.
					Assert.False(db.TryLoad(new Vector3Int(16, 0, 0), out _, out _));
				}
				finally
				{
					db.Dispose();
				}
			}
			finally
			{
				// Removes the temporary folder even when an assertion fails.
				Directory.Delete(folder, true);
			}
		}

		[Fact]
		public unsafe void EntityDataOfLaterBlocksInARunReachesThemWhenTheRunsFirstBlockHasNone()
		{
			// Blocks 10, 11 and 12 form a run of type 5, and only type 5 is registered for
			// OnLoadWithData. The callback records the first data byte, or -1 when it gets no
			// data.
			var blocks = new ushort[4096];
			blocks[10] = blocks[11] = blocks[12] = 5;
			var chunk = new Chunk(new Vector3Int(16, 0, 32));
			fixed (ushort* ptr = blocks)
			{
				chunk.SetData(ptr);
			}
			var callbacks = new BlockEntityCallbacks();
			callbacks.RegisteredCallbackTypes = new ERegisteredEventTypes[8];
			callbacks.RegisteredCallbackTypes[5] = ERegisteredEventTypes.OnLoadWithData;
			var loaded = new List<int>();
			var events = new Welremex.Collections.StructList<Delegates.OnLoadWithDataDelegate>(1);
			events.Add((loadedChunk, position, type, data) => loaded.Add(data == null ? -1 : data.ReadU8()));
			callbacks.LoadedWithDataEvents[5] = events;

			// Two records, each a variable ushort, a variable uint and one byte. The expected list
			// shows block 10 getting no data, while blocks 11 and 12 get 7 and 8.
			using (ByteBuilder entityData = ByteBuilder.Get())
			{
				entityData.WriteVariable((ushort)11);
				entityData.WriteVariable(1u);
				entityData.Write((byte)7);
				entityData.WriteVariable((ushort)1);
				entityData.WriteVariable(1u);
				entityData.Write((byte)8);
				using (ByteReader reader = ByteReader.Get(entityData.ToArray()))
				{
					callbacks.TriggerOnChunkLoad(chunk, reader);
				}
			}
			Assert.Equal(new[] { -1, 7, 8 }, loaded);
		}
	}
}
