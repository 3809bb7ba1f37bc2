/*
 * Builds two outgoing test packets: a projectile hit aimed at a player id, and a statistics
 * request for a board position with an optional key. Each body is written in the field order the
 * server reads and is framed by Send.
 */
using Shared.Networking;
using Welremex;

namespace ColonyServer.Tests
{
	public sealed partial class TestClient
	{
		public void ShootPlayer(ushort weapon, int playerID)
		{
			Send(ServerMessageType.ProjectileHit, builder =>
			{
				builder.WriteVariable(weapon);
				builder.WriteVariable(2);
				builder.Write((sbyte)0);
				builder.Write((sbyte)-127);
				builder.Write((sbyte)0);
				builder.WriteVariable(playerID);
			});
		}

		public void RequestStatistics(Vector3Int board, string key)
		{
			Send(ServerMessageType.RequestStatistics, builder =>
			{
				builder.WriteVariable(0);
				builder.Write(board);
				builder.WriteOptionalString(key);
				builder.WriteVariable(0);
			});
		}
	}
}
