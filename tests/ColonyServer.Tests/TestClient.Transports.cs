/*
 * Sends a right click on a voxel as seen from one block above it. It also collects meshed object
 * positions from received MeshedObjectUpdate packets, which the transport tests use to follow
 * elevators, carts and gliders.
 */
using System.Collections.Generic;
using Shared;
using Shared.Networking;
using UnityEngine;
using Welremex;
using Vector3Int = Welremex.Vector3Int;

namespace ColonyServer.Tests
{
	public sealed partial class TestClient
	{
		public void RightClick(Vector3Int position, ushort typeHit, int colliderIndex, ushort holding = 0, VoxelSide side = VoxelSide.yPlus, PlayerClickedData.EConsumedType consumed = PlayerClickedData.EConsumedType.Reserved)
		{
			Send(ServerMessageType.PlayerClicked, builder =>
			{
				PlayerClickedData click = PlayerClickedData.PoolGet();
				PlayerClickedData.VoxelHit hit = new PlayerClickedData.VoxelHit();
				hit.SetData(1f, position, side, typeHit, colliderIndex);
				click.SetHit(hit);
				click.TypeSelected = click.TypeToBuild = holding;
				// The eye sits one unit above the block and aims straight down at it.
				click.PlayerEyePosition = position.Vector + Vector3.up;
				click.PlayerAimDirection = -Vector3.up;
				click.ClickType = PlayerClickedData.EClickType.Right;
				click.ConsumedType = consumed;
				click.WriteTo(builder);
				PlayerClickedData.PoolReturn(click);
			});
		}

		public List<KeyValuePair<int, Vector3>> MeshedObjectMoves(int from)
		{
			List<KeyValuePair<int, Vector3>> moves = new List<KeyValuePair<int, Vector3>>();
			lock (Received)
			{
				for (int i = from; i < Received.Count; i++)
				{
					if (Received[i].Key != ClientMessageType.MeshedObjectUpdate)
					{
						continue;
					}
					using (ByteReader reader = ByteReader.Get(Received[i].Value))
					{
						reader.ReadClientMessageType();
						int id = reader.ReadVariableInt();
						reader.ReadVariableUShort();
						// Only updates whose bool is false carry a position, so the list holds
						// those moves in arrival order, starting at index from.
						if (!reader.ReadBool())
						{
							moves.Add(new KeyValuePair<int, Vector3>(id, reader.ReadVector3Single()));
						}
					}
				}
			}
			return moves;
		}
	}
}
