/*
 * A block entity that strikes monsters along a straight line of blocks. Each update waits until
 * NextUsable and then scans the cached line. With ammo and a matching monster, it hits and slows
 * the monster, spends one shot, waits out the reload, and may swap its block to the partial or
 * empty type. It keeps its chunk loaded and serializes its owner colony id and ammo.
 */
using Monsters;
using Welremex;
using Welremex.Collections;

namespace BlockEntities.Implementations.Traps
{
	public class TrapEntity : IBlockEntityUpdatable, IBlockEntity, IBlockEntitySerializable, IBlockEntityKeepLoaded
	{
		public Colony Owner;
		public TrapConfig Config;
		public int CurrentAmmo;
		private ServerTimeStamp NextUsable;
		private StructList<Vector3Int> Positions;

		/// <summary>
		/// Random gap between scans when nothing is hit, so traps don't all poll at the same
		/// moment.
		/// </summary>
		private ServerTimeSpan UpdateDelay = ServerTimeSpan.FromRandom(150, 250);

		public TrapEntity(Colony owner, TrapConfig config, int currentAmmo)
		{
			Owner = owner;
			Config = config;
			CurrentAmmo = currentAmmo;
		}

		public bool NeedsReloading => CurrentAmmo < Config.AmmoMax;

		public void Reload(int ammo)
		{
			CurrentAmmo = Welremex.Math.Min(Config.AmmoMax, CurrentAmmo + ammo);
		}

		public ServerTimeStamp GetFirstUpdate()
		{
			return NextUsable;
		}

		public EUpdatableBlockEntityResult OnEntityUpdate(Chunk chunk, Vector3Int blockPosition, ServerTimeStamp timeUpdate, out ServerTimeStamp nextUpdate)
		{
			if (!NextUsable.IsPassed)
			{
				nextUpdate = NextUsable;
				return EUpdatableBlockEntityResult.KeepUpdating;
			}
			nextUpdate = timeUpdate.Add(UpdateDelay);
			// Built on the first usable update, because the block position arrives only then. With
			// Range 3 it holds the trap's own block plus the next three along Direction.
			if (!Positions.IsAllocated)
			{
				Positions = new StructList<Vector3Int>(Config.Range + 1);
				for (int i = 0; i <= Config.Range; i++)
				{
					Positions.Add(blockPosition + Config.Direction * i);
				}
			}
			if (CurrentAmmo <= 0 || !MonsterTracker.TryFindAt(Positions, Config.Filter, out IMonster monster))
			{
				return EUpdatableBlockEntityResult.KeepUpdating;
			}
			monster.OnHit(Config.Damage, this, ModLoader.OnHitData.EHitSourceType.Trap);
			monster.SetSpeed(monster.MovementSpeedMultiplier * Config.HitSpeedMultiplier);
			CurrentAmmo--;
			chunk.SetDirty();
			// The next update is pushed to the end of the reload, replacing the short scan delay
			// set above.
			NextUsable = nextUpdate = timeUpdate.Add(ServerTimeSpan.FromSeconds(Config.ReloadTimeSeconds));
			ushort newType = CurrentAmmo > 0 ? Config.TrapPartialType : Config.TrapEmptyType;
			// The block only changes once ammo is at or below half and the current type differs.
			// With AmmoMax 4, that means after a shot leaves 2 or fewer.
			if (CurrentAmmo <= Config.AmmoMax / 2 && chunk.TryGetTypeAt(blockPosition.ToChunkLocal(), out ushort type) && type != newType)
			{
				ServerManager.TryChangeBlock(blockPosition, type, newType, Owner);
			}
			return EUpdatableBlockEntityResult.KeepUpdating;
		}

		public EKeepChunkLoadedResult OnKeepChunkLoaded(Vector3Int blockPosition)
		{
			return EKeepChunkLoadedResult.YesLong;
		}

		public ESerializeEntityResult SerializeToBytes(Chunk chunk, Vector3Byte blockPosition, ByteBuilder builder)
		{
			builder.WriteVariable(Owner.ColonyID.Value);
			builder.WriteVariable(CurrentAmmo);
			return ESerializeEntityResult.WroteData | ESerializeEntityResult.LoadChunkOnStartup;
		}
	}
}
