/*
 * Sends health and icon indicators to clients. Each method encodes an IndicatorState message into
 * a pooled ByteBuilder, then sends it either to one player or to every player near a position.
 * Health and cancel messages use a fixed radius of 180; icon broadcasts use NearbyRadius instead.
 * Single-player sends are skipped while that player's connection isn't ready.
 */
using Welremex;
using UnityEngine;
using Vector3Int = Welremex.Vector3Int;

#pragma warning disable 0169, 0649

public class Indicator
{
	public static void SendHealthToAllNear(NPC.NPCID npcID, float timeToShow, float healthPercentage, Vector3Int near)
	{
		using (var sendData = ByteBuilder.Get()) {
			Shared.IndicatorState.WriteNewHealthIndicatorNPC(npcID, timeToShow, healthPercentage, sendData);
			Players.SendToNearby(near, sendData, 180);
		}
	}
	
	public static void SendHealthToAllNear(Vector3 indicatorLocation, float timeToShow, float healthPercentage)
	{
		using (var sendData = ByteBuilder.Get()) {
			Shared.IndicatorState.WriteNewHealthIndicatorPosition(indicatorLocation, timeToShow, healthPercentage, sendData);
			// The float position is converted to a Vector3Int only to pick nearby players; the
			// encoded message still carries the exact Vector3.
			Players.SendToNearby(new Vector3Int(indicatorLocation), sendData, 180);
		}
	}
	
	public static void SendIconIndicatorToPlayer(int npcID, Shared.IndicatorState state, Players.Player player)
	{
		// Returns before encoding anything, so nothing is built for a player who can't receive
		// yet.
		if (!player.IsConnectionReady) {
			return;
		}
		using (var sendData = ByteBuilder.Get()) {
			state.WriteToNPC(npcID, sendData);
			NetworkWrapper.Send(sendData, player);
		}
	}

	public static void SendIconIndicatorToPlayer(Vector3 location, Shared.IndicatorState state, Players.Player player)
	{
		if (!player.IsConnectionReady) {
			return;
		}
		using (var sendData = ByteBuilder.Get()) {
			state.WriteToPosition(location, sendData);
			NetworkWrapper.Send(sendData, player);
		}
	}

	/// <summary>
	/// Static and mutable, so changing it affects every later icon broadcast, but not health or
	/// cancel messages.
	/// </summary>
	public static int NearbyRadius = 75;

	public static void SendIconIndicatorNear(Vector3Int near, int npcID, Shared.IndicatorState state)
	{
		using (var sendData = ByteBuilder.Get()) {
			state.WriteToNPC(npcID, sendData);
			Players.SendToNearby(near, sendData, NearbyRadius);
		}
	}
	
	public static void SendIconIndicatorNear(Vector3 location, Shared.IndicatorState state)
	{
		using (var sendData = ByteBuilder.Get()) {
			state.WriteToPosition(location, sendData);
			Players.SendToNearby(new Vector3Int(location), sendData, NearbyRadius);
		}
	}

	public static void CancelIndicatorNear(NPC.NPCID npcID, Vector3Int near)
	{
		using (var sendData = ByteBuilder.Get()) {
			Shared.IndicatorState.WriteCancelNPCIndicator(npcID, sendData);
			Players.SendToNearby(near, sendData, 180);
		}
	}
}
