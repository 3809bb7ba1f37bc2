/*
 * Settings for one trap kind: block types per ammo state, ammo, damage, reload time, hit slowdown,
 * target filter and reach.
 */
using Monsters;
using Welremex;

namespace BlockEntities.Implementations.Traps
{
	public class TrapConfig
	{
		public string TrapName;
		public ushort TrapEmptyType;
		public ushort TrapPartialType;
		public ushort TrapLoadedType;
		public ushort AmmoType;
		public int AmmoMax;
		public float Damage;
		public float ReloadTimeSeconds;
		public float HitSpeedMultiplier;
		public MonsterTracker.EMonsterFilter Filter;
		public Vector3Int Direction;
		public int Range;
	}
}
