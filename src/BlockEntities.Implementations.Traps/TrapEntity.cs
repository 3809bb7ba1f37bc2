using Welremex;

namespace BlockEntities.Implementations.Traps
{
	public class TrapEntity : IBlockEntity, IBlockEntitySerializable, IBlockEntityKeepLoaded
	{
		public Colony Owner;
		public TrapConfig Config;
		public int CurrentAmmo;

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
