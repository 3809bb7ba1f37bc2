/*
 * Visualises pathfinding data around a player by running searches on the pathing thread, which
 * record coloured cube draw calls, and rendering those cubes with instanced drawing from Queue.
 * Queue and PathingThreadAction share two draw lists and the IsDone flag. While a pathing job
 * runs, Queue keeps redrawing the previous results. When the job finishes, Queue draws the new
 * results, swaps the lists and queues another job. The worker clears and refills the list it was
 * handed, and the cubes are grouped by colour into cached materials so each colour costs one
 * instanced call per 1000 cubes.
 */
using NPC;
using Welremex;
using Welremex.Collections;
using static Players;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using Vector3Int = Welremex.Vector3Int;

namespace AI
{
	public class PathDataDebuggingAction : PathingManager.IPathingThreadAction
	{
		/// <summary>
		/// Player whose voxel position and active colony drive each debug search.
		/// </summary>
		private Player Player { get; }
		/// <summary>
		/// False only while a job is queued or running on the pathing thread; PathingThreadAction
		/// sets it back to true as its last step.
		/// </summary>
		private bool IsDone { get; set; }
		/// <summary>
		/// Min-heap of chunk nav meshes waiting to be expanded, keyed by the walk distance
		/// accumulated so far.
		/// </summary>
		private BinaryHeap<float, NavMeshNode> OpenNodes { get; } = new BinaryHeap<float, NavMeshNode>(1000);
		/// <summary>
		/// Nav meshes already expanded; a mesh can sit in OpenNodes more than once, and this set
		/// makes later copies get skipped.
		/// </summary>
		private HashSet<NavMeshPointer> ClosedNodes { get; } = new HashSet<NavMeshPointer>();

		/// <summary>
		/// Only DebugDrawNearby checks this cap, as an extra stop condition for its flood;
		/// DrawCubeWrapper itself appends without a limit.
		/// </summary>
		const int MAX_DRAWS = 50000;
		/// <summary>
		/// Filled by the pathing thread through DrawCubeWrapper; Queue swaps it with DrawsPrevious
		/// so the list being rendered is never the one being cleared.
		/// </summary>
		private StructList<DrawCall> Draws = new StructList<DrawCall>(10000);
		private StructList<DrawCall> DrawsPrevious = new StructList<DrawCall>(10000);

		/// <summary>
		/// Cached per colour, keyed by packed RGB, and kept for the object's lifetime, so each
		/// distinct colour creates one material.
		/// </summary>
		private Dictionary<int, DrawMaterial> Materials { get; } = new Dictionary<int, DrawMaterial>(10000);
		class DrawMaterial
		{
			public Material Material { get; set; }
			public StructList<Matrix4x4> Matrices = new StructList<Matrix4x4>(1000);
		}
		/// <summary>
		/// IsDone starts true so that the first Queue call dispatches a job instead of only
		/// drawing.
		/// </summary>
		public PathDataDebuggingAction(Player player)
		{
			Player = player;
			IsDone = true;
		}
		/// <summary>
		/// Unity graphics calls made through DrawList need the main thread, so this must be called
		/// there.
		/// </summary>
		public void Queue()
		{
			if (!IsDone)
			{
				DrawList(ref DrawsPrevious);
				return; // Already processing another action
			}

			// Here the worker has finished, so Draws holds complete results; they are drawn, then
			// become DrawsPrevious and are redrawn on each call until the next job completes.
			DrawList(ref Draws);
			IsDone = false;
			// Swap the draw lists, don't want to start clearing it up for the next draw while actively drawing this one
			var oldDrawList = Draws;
			Draws = DrawsPrevious;
			DrawsPrevious = oldDrawList;

			ServerManager.PathingManager.QueueAction(this);
		}
		/// <summary>
		/// Runs on the pathing thread and writes only to Draws, which Queue does not read until
		/// IsDone turns true again.
		/// </summary>
		public void PathingThreadAction(PathingManager.PathingContext context)
		{
			Draws.Clear();
			if (Player.ActiveColony != null
				&& PathingManager.TryCanStandAt(Player.VoxelPosition, out var canStand) && canStand)
			{
				// Needs the player to belong to a colony and to be standing on a walkable voxel;
				// otherwise the cleared list is left empty and nothing is drawn.
				DebugFlowfieldPathFinding(context, Player.VoxelPosition, Player.ActiveColony);
			}

			IsDone = true;
		}

		/// <summary>
		/// Bakes a flowfield around the colony's first banner and finds a path from the given position.
		/// </summary>
		private void DebugFlowfieldPathFinding(PathingManager.PathingContext context, Vector3Int voxelPosition, Colony activeColony)
		{
			// Reads the first banner directly, so this search needs the colony to have at least
			// one banner.
			var origin = activeColony.Banners[0].Position;
			int radius = ServerManager.ServerSettings.Banner.MaximumZombieSpawnRadius;
			var flowfield = PathFinder.Flowfield.New((int3)origin, radius);

			NativeTimer timer = new NativeTimer();
			timer.Start();
			var resultBake = context.Pathing.TryBakeFlowfield(ref context, ref flowfield);
			timer.Stop();

			// On a failed bake the flowfield is disposed here because the shared disposal at the
			// end is never reached.
			if (resultBake != PathFinder.EFlowFieldBakeResult.Success)
			{
				flowfield.Dispose();
				return;
			}

			Path path;
			timer.Restart();
			var resultDijkstra = context.Pathing.TryFindFlowfieldPath(ref context, ref flowfield, (int3)voxelPosition, out path, 1.2f, 1000);
			timer.Stop();

			// Walks the raw slots of the chunk lookup: an _IsSet entry of 0 marks an empty slot,
			// and each filled slot maps a chunk origin to a range of indices in flowfield.Entries.
			for (var c = 0; c < flowfield.ChunkHeuristics._IsSet.Length; c++)
			{
				if (flowfield.ChunkHeuristics._IsSet[c] == 0)
					continue;
				var chunk = flowfield.ChunkHeuristics._Entries[c].Key;
				var chunkRange = flowfield.ChunkHeuristics._Entries[c].Value;
				for (var i = chunkRange.IndexStart; i < chunkRange.IndexMaxExclusive; i++)
				{
					var boundsPair = flowfield.Entries.GetRef(i);
					// Entry bounds are stored relative to their chunk, so the chunk origin is
					// added to get world voxel corners.
					var pos0 = chunk + boundsPair.Min.Int3;
					var pos1 = chunk + boundsPair.MaxInclusive.Int3;

					// The distance cycles the colour ramp once every 100 units, and the lerp with
					// black halves the brightness; for example, a distance of 250 gives ramp input
					// 0.5.
					var color = Color32.Lerp(Color.black, ColorRamp.GetColor((boundsPair.Distance / 100) % 1), 0.5f);
					ThreadManager.InvokeOnMainThread(() =>
					{
					});
				}
			}

			// A partial result still yields a path, so it is handed back through Path.Return on
			// the main thread just like a full success.
			if (resultDijkstra == PathFinder.EFlowFieldPathResult.Success || resultDijkstra == PathFinder.EFlowFieldPathResult.SuccessPartial)
			{
				ThreadManager.InvokeOnMainThread(() =>
				{
					Path.Return(path);
				});

			}
			else
			{
				Log.WriteWarning(string.Format("Result = {0}", resultDijkstra));
			}

			flowfield.Dispose();
		}

		/// <summary>
		/// Seeds the heap with each neighbour of the start mesh, keyed by the estimated walk from
		/// the start to the connection start plus the connection's internal distance.
		/// </summary>
		private void PathToNeighboursStartChunk(Vector3Byte startPosition, ref NavMesh startMesh)
		{
			var start = startPosition.ToWorld(startMesh.ChunkPosition);
			for (var i = 0; i < startMesh.Neighbours.Count; i++)
			{
				// Calculate the distance to get to the start of a connection, then add the internal connections distance
				ref var connection = ref startMesh.Neighbours.GetRef(i);
				var distance = PathFinder.EstimatedWalkDistance(connection.Connection.start, start) + connection.Connection.InternalDistance;

				OpenNodes.Add(distance, new NavMeshNode(connection.Connection.end, new NavMeshPointer(ref startMesh), connection.Pointer));
			}
		}

		/// <summary>
		/// Floods outward from the player's chunk mesh in order of distance, giving each expanded
		/// mesh the next ColorMap colour. The flood stops when the heap empties, the smallest key
		/// reaches 300 or Draws reaches MAX_DRAWS.
		/// </summary>
		private void DebugDrawNearby(PathingManager.PathingContext context, Vector3Int playerPosition)
		{

			if (context.NavWorld.TryGetAssociatedList((int3)playerPosition, out var pointer))
			{
				ref var list = ref pointer.GetRef();
				DrawList(ref list, ColorRamp.GetColor(0));

				// Both collections are fields reused between runs, so they are reset before the
				// flood; the start mesh is closed first so no neighbour leads back into it.
				ClosedNodes.Clear();
				ClosedNodes.Add(pointer);

				OpenNodes.Clear();

				PathToNeighboursStartChunk(playerPosition.ToChunkLocal(), ref list);


				var colorIndex = 0;
				while (OpenNodes.TryExtractKeyValueMin(out var minKey, out var minValue)
					&& minKey < 300f
					&& Draws.Count < MAX_DRAWS)
				{
					// Skip all items that have already been closed
					if (ClosedNodes.Add(minValue.Current) == false)
						continue;

					// Visualization
					ref var currentList = ref minValue.Current.GetRef();
					// The index wraps over the 28 ColorMap entries, so the 29th mesh expanded
					// reuses the first colour.
					Color32 color = ColorMap[colorIndex++ % ColorMap.Length];
					DrawList(ref currentList, color);

					// Moving to next nodes
					for (var i = 0; i < currentList.Neighbours.Count; i++)
					{
						ref var connectionPair = ref currentList.Neighbours.GetRef(i);
						// Skips the mesh the node came from and any already closed mesh, which
						// keeps the heap from growing with back-edges.
						if (connectionPair.Pointer == minValue.Previous
							|| ClosedNodes.Contains(connectionPair.Pointer))
							continue;

						// The new key adds the walk from where this mesh was entered to the
						// connection start, plus the connection's internal distance, to the
						// distance already travelled.
						var newKey = minKey + connectionPair.Connection.InternalDistance + PathFinder
								.EstimatedWalkDistance(connectionPair.Connection.start, minValue.Entry);

						OpenNodes.Add(newKey, new NavMeshNode(connectionPair.Connection.end, minValue.Current, connectionPair.Pointer));
					}
				}
			}
		}

		private void DebugBannerPathFinding(PathingManager.PathingContext context, Vector3Int playerPos)
		{
			var banner = Player.ActiveColony?.GetClosestBanner(playerPos);
			if (banner != null)
			{
				DebugVisualizePathTo(context, playerPos, banner.Position);
			}
		}

		private void DebugVisualizePathTo(PathingManager.PathingContext context, Vector3Int start, Vector3Int goal)
		{

		}

		private void DebugShopPathFinding(PathingManager.PathingContext context, Vector3Int start, Colony colony, Color color)
		{
			// The path is returned on the main thread when it has positions and returned straight
			// away otherwise.
			context.Pathing.TryFindClosestLandmark(ref context, start, LandmarkManager.NPCShopType, GoalNPCShop.NPCShopFilterInstance, colony, 2000000, out var point, out var itemToUse, out Path path);

			if (path != null)
			{
				if (path.HasPositions)
				{
					ThreadManager.InvokeOnMainThread(() =>
					{
						Path.Return(path);
					});
				}
				else
				{
					Path.Return(path);
				}
			}
		}

		private void DebugBannerPathFinding(PathingManager.PathingContext context, Vector3Int start, Vector3Int goal, Color color)
		{
			context.Pathing.TryFindPath(ref context, start, goal, out var path, 2000000000);

			if (path != null)
			{
				if (path.HasPositions)
				{
					ThreadManager.InvokeOnMainThread(() =>
					{
						Path.Return(path);
					});
				}
				else
				{
					Path.Return(path);
				}
			}
		}

		/// <summary>
		/// Groups the draw calls by colour and draws them with Graphics.DrawMeshInstanced, flushing
		/// a batch at 1000 matrices, below Unity's 1023-instance limit per call, then flushing any
		/// remainder for each material.
		/// </summary>
		private void DrawList(ref StructList<DrawCall> draws)
		{
			var mesh = PathDataDebugging.Instance.Mesh;
			
			// For each draw call, add it to material grouping
			for (var c = 0; c < draws.Count; c++)
			{
				ref var drawCall = ref draws.GetAt(c);
				// Grab the ColorKey
				var color = drawCall.color;
				// Packs RGB into one int and ignores alpha; for example, (255, 0, 0) gives 255 and
				// (0, 255, 0) gives 65280.
				var key = color.r + (color.g << 8) + (color.b << 16);

				if (Materials.TryGetValue(key, out var drawMaterial) == false)
				{
					drawMaterial = new DrawMaterial();
					// Each colour gets its own copy of the shared material with _Color set,
					// because one instanced call draws every instance with one material.
					drawMaterial.Material = new Material(PathDataDebugging.Instance.Material);
					drawMaterial.Material.SetColor("_Color", color);
					Materials[key] = drawMaterial;
				}

				drawMaterial.Matrices.Add(ref drawCall.TRSMatrix);
				if (drawMaterial.Matrices.Count == 1000)
				{
					Graphics.DrawMeshInstanced(mesh, 0, drawMaterial.Material, drawMaterial.Matrices.GetArrayUnsafe(), drawMaterial.Matrices.Count);
					// The matrix buffer is reused after a flush, so nothing from this batch
					// carries into the next one or into the final loop.
					drawMaterial.Matrices.ClearBlittables();
				}
			}
			// Draw each material
			foreach (var drawMaterial in Materials.Values)
			{
				if (drawMaterial.Matrices.Count > 0)
				{
					Graphics.DrawMeshInstanced(mesh, 0, drawMaterial.Material, drawMaterial.Matrices.GetArrayUnsafe(), drawMaterial.Matrices.Count);
					drawMaterial.Matrices.ClearBlittables();
				}
			}
		}

		/// <summary>
		/// Marks the two ends of a connection with thin 8-unit-tall posts, using ramp inputs 0 and
		/// 0.5 so start and end differ in colour.
		/// </summary>
		private void DrawConnectionWorld(ref NavMeshConnectionWorld connection)
		{

		   DrawCubeWrapper(((Vector3Int)connection.start).Vector, new Vector3(0.1f, 8f, 0.1f), 0);
		   DrawCubeWrapper(((Vector3Int)connection.end).Vector, new Vector3(0.1f, 8f, 0.1f), 50);
		}


		public void DrawList(ref NavMesh list, float distance)
		{
			DrawList(ref list, ColorRamp.GetColor((distance / 100f) % 1f));
		}
		/// <summary>
		/// Node keys are chunk-local byte coordinates turned into world positions. The 0.95 cube
		/// size leaves visible gaps between adjacent voxels.
		/// </summary>
		public void DrawList(ref NavMesh list, Color32 color)
		{
			for (var i = 0; i < list.Nodes.Count; i++)
			{
				var key = new Vector3Byte((int)list.Nodes.GetKeyAtIndex(ref i));
				
				var cubePosition = (Vector3)(float3)key.ToWorld(list.ChunkPosition);

				DrawCubeWrapper(cubePosition, new Vector3(0.95f, 0.95f, 0.95f), color);
			}
			if (list.Neighbours.IsAllocated)
			{
				// Draw connections between chunks
				for (var i = 0; i < list.Neighbours.Count; i++)
				{
					var connection = list.Neighbours[i].Connection;
					var start = (Vector3)(float3)connection.start;
					var end = (Vector3)(float3)connection.end;
					// Each connection gets a small cube 0.3 units from its start towards its end,
					// raised 0.85. Its colour comes from i * 6 through the distance overload, so
					// connection 5 maps to ramp input 0.3.
					var point = Vector3.MoveTowards(start, end, 0.3f) + new Vector3(0, 0.85f, 0);

					DrawCubeWrapper(point, Vector3.one * 0.3f, (i * 6));
				}
			} 
		}

		public void DrawCubeOutline(int3 cube, float dist)
		{
			var index = (dist / 100f) % 1f;
			var gray = ColorRamp.GetColor(index);
			DrawCubeOutline(cube, gray);
		}
		public void DrawCubeOutline(int3 cube, Color32 color)
		{

			ThreadManager.InvokeOnMainThread(() =>
			{
			});
		}

		public void DrawCubeWrapper(int3 cube, float dist)
		{
			var index = (dist / 100f) % 1f;
			var gray = ColorRamp.GetColor(index);
			DrawCubeWrapper((Vector3)(float3)cube, new Vector3(0.95f, 0.95f, 0.95f), gray);
		}

		public void DrawCubeWrapper(Vector3 position, Vector3 size, float dist)
		{
			var index = (dist / 100f) % 1f;
			var gray = ColorRamp.GetColor(index);
			DrawCubeWrapper(position, size, gray);
		}
		/// <summary>
		/// Only records a DrawCall in Draws; nothing is rendered until Queue passes the list to
		/// DrawList.
		/// </summary>
		public void DrawCubeWrapper(Vector3 position, Vector3 size, Color32 color)
		{
			color.r &= 0xFF;
			color.g &= 0xFF;
			color.b &= 0xFF;
			Draws.Add(new DrawCall()
			{
				TRSMatrix = Matrix4x4.TRS(position, Quaternion.identity, size),
				color = color
			});
		}

		/// <summary>
		/// Each offset unit moves the marker 0.3 world units from the source, so an offset of (1,
		/// 0, -1) places the red 0.1 cube at source + (0.3, 0, -0.3).
		/// </summary>
		private void DrawInternalConnection(Vector3 source, float xOffset, float yOffset, float zOffset)
		{
			source.x += xOffset * 0.3f;
			source.y += yOffset * 0.3f;
			source.z += zOffset * 0.3f;

			DrawCubeWrapper(source, Vector3.one * 0.1f, new Color32(255, 0, 0, 255));
		}



		/// <summary>
		/// 28 distinct colours so that neighbouring expanded meshes in DebugDrawNearby are easy to
		/// tell apart.
		/// </summary>
		private readonly static Color32[] ColorMap = new Color32[]
		{
			new Color32(255, 0, 0, 255), new Color32(228, 228, 0, 255), new Color32(0, 255, 0, 255), new Color32(0, 255, 255, 255),
			new Color32(176, 176, 255, 255), new Color32(255, 0, 255, 255), new Color32(228, 228, 228, 255), new Color32(176, 0, 0, 255),
			new Color32(186, 186, 0, 255), new Color32(0, 176, 0, 255), new Color32(0, 176, 176, 255), new Color32(132, 132, 255, 255),
			new Color32(176, 0, 176, 255), new Color32(186, 186, 186, 255), new Color32(135, 0, 0, 255), new Color32(135, 135, 0, 255),
			new Color32(0, 135, 0, 255), new Color32(0, 135, 135, 255), new Color32(73, 73, 255, 255), new Color32(135, 0, 135, 255),
			new Color32(135, 135, 135, 255), new Color32(85, 0, 0, 255), new Color32(84, 84, 0, 255), new Color32(0, 85, 0, 255),
			new Color32(0, 85, 85, 255), new Color32(0, 0, 255, 255), new Color32(85, 0, 85, 255), new Color32(84, 84, 84, 255)
		};
		/// <summary>
		/// Maps an input in 0..1 through blue, cyan, green, yellow and red. An input of 0 gives (0,
		/// 0, 0.5), 0.5 gives (0.5, 1, 0.5) and 1 gives (0.5, 0, 0).
		/// </summary>
		private static class ColorRamp
		{
			public static Color32 GetColor(float gray)
			{
				gray = (gray * 2) - 1;
				return new Color(red(gray), green(gray), blue(gray), 1);
			}
			/// <summary>
			/// Straight-line map that takes x0 to y0 and x1 to y1.
			/// </summary>
			private static float interpolate(float val, float y0, float x0, float y1, float x1)
			{
				return (val - x0) * (y1 - y0) / (x1 - x0) + y0;
			}

			/// <summary>
			/// Trapezoid that is 0 at or below -0.75, rises to 1 at -0.25, stays at 1 until 0.25
			/// and falls back to 0 at 0.75; the three channels are this shape shifted by half a
			/// unit.
			/// </summary>
			private static float b(float val)
			{
				if (val <= -0.75) return 0f;
				else if (val <= -0.25) return interpolate(val, 0f, -0.75f, 1f, -0.25f);
				else if (val <= 0.25) return 1f;
				else if (val <= 0.75) return interpolate(val, 1f, 0.25f, 0f, 0.75f);
				else return 0f;
			}
			private static float red(float gray) { return b(gray - 0.5f); }
			private static float green(float gray) { return b(gray); }
			private static float blue(float gray) { return b(gray + 0.5f); }
		}
		/// <summary>
		/// Heap entry for the flood: Entry is the world voxel where the search enters Current, and
		/// Previous is the mesh it came from.
		/// </summary>
		struct NavMeshNode
		{
			public int3 Entry;
			public NavMeshPointer Previous;
			public NavMeshPointer Current;
			public NavMeshNode(int3 entry, NavMeshPointer previous, NavMeshPointer current)
			{
				Entry = entry;
				Previous = previous;
				Current = current;
			}
		}

		/// <summary>
		/// One cube instance, holding its transform and the colour that picks its material batch.
		/// </summary>
		struct DrawCall
		{
			public Matrix4x4 TRSMatrix;
			public Color32 color;
		}
	}
}
