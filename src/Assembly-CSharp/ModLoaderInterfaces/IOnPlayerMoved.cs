/*
 * Mod callback contract receiving a player and its Vector3 location before the move.
 */
using static Players;
using UnityEngine;
namespace ModLoaderInterfaces;

public interface IOnPlayerMoved : IModCallbackConsumer
{
	void OnPlayerMoved(Player player, Vector3 oldLocation);
}
