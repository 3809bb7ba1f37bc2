/*
 * Records which vehicle each player rides, behind a lock, and raises mod callbacks on attach and
 * detach. Attach first detaches any earlier vehicle, so a change fires detach and then attach. The
 * callbacks run outside the lock.
 */
using System.Collections.Generic;
using static Players;

namespace MeshedObjects
{
	public static class MeshedObjectManager
	{
		static readonly Dictionary<Player, MeshedVehicleDescription> vehicleByPlayer = new Dictionary<Player, MeshedVehicleDescription>();

		public static bool TryGetVehicle(Player player, out MeshedVehicleDescription vehicle)
		{
			lock (vehicleByPlayer)
			{
				return vehicleByPlayer.TryGetValue(player, out vehicle);
			}
		}

		public static bool TryGetActiveAttachedPlayer(MeshedObjectID id, out Player player)
		{
			lock (vehicleByPlayer)
			{
				// Linear scan by object ID; returns the first matching player.
				foreach (KeyValuePair<Player, MeshedVehicleDescription> pair in vehicleByPlayer)
				{
					if (pair.Value.Object.ObjectID.ID == id.ID)
					{
						player = pair.Key;
						return true;
					}
				}
			}
			player = null;
			return false;
		}

		public static void Attach(Player player, MeshedVehicleDescription vehicle)
		{
			Detach(player);
			lock (vehicleByPlayer)
			{
				vehicleByPlayer[player] = vehicle;
			}
			ModLoader.Callbacks.OnPlayerAttachedToVehicle.Invoke(player, vehicle);
		}

		public static void Detach(Player player)
		{
			if (player == null)
			{
				return;
			}
			MeshedVehicleDescription vehicle;
			lock (vehicleByPlayer)
			{
				// A player without a vehicle returns without firing a callback.
				if (!vehicleByPlayer.Remove(player, out vehicle))
				{
					return;
				}
			}
			ModLoader.Callbacks.OnPlayerDetachedFromVehicle.Invoke(player, vehicle);
		}

		public static void Detach(MeshedVehicleDescription vehicle)
		{
			// Rescans after each detach until no player matches, which frees every rider of this
			// object.
			while (TryGetActiveAttachedPlayer(vehicle.Object.ObjectID, out Player player))
			{
				Detach(player);
			}
		}
	}
}
